/*
 * Stand-in for the Wwise sound engine's Unity integration (AkSoundEngine, AkGameObj, AK.Wwise);
 * it holds only what the mod calls. Nothing is heard: a posted event is recorded under a new
 * playing id and traced as "sound <event> on <object>".
 */
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    /// <summary>Events still playing, by playing id; StopPlayingID removes them.</summary>
    internal static readonly Dictionary<uint, string> Playing = new Dictionary<uint, string>();
    static uint lastId;

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        Playing[++lastId] = in_pszEventName;
        StandIn.Engine.Trace("sound " + in_pszEventName + " on " + (in_gameObjectID ? in_gameObjectID.name : "none"));
        return lastId;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        Playing.Remove(in_playingID);
    }
}

/// <summary>Marks a GameObject as a sound emitter; the stand-in needs nothing more of it.</summary>
public class AkGameObj : MonoBehaviour { }

namespace AK.Wwise
{
    /// <summary>The mod imports this namespace but names none of its types; this one keeps the namespace present.</summary>
    public class Event { }
}
