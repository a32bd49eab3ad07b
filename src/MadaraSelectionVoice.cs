/*
 * Plays a character-select voice line in the lobby. Every 0.1 s of unscaled time it checks each
 * local user's body choice and voice language. When that pair changes, any playing line is
 * stopped, and if the new body is this survivor, a select event is posted from a short-lived
 * emitter in front of the camera. Leaving the lobby clears all remembered choices and stops
 * playback.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MadaraMod
{
    public sealed class MadaraSelectionVoice : MonoBehaviour
    {
        /// <summary>
        /// Holds each user's last body-and-language key, so a line plays only when the selection
        /// actually changes.
        /// </summary>
        readonly Dictionary<NetworkUser, int> choices = new Dictionary<NetworkUser, int>();
        GameObject emitter; uint playing; float nextPoll;
        /// <summary>
        /// Counts every line played since startup. It is only written to the log.
        /// </summary>
        public static int Plays;
        void Update()
        {
            if (!PreGameController.instance)
            {
                // Forgetting the choices means the line plays again when a new lobby opens with
                // the same selection.
                if (choices.Count > 0) choices.Clear();
                Stop();
                return;
            }
            // Unscaled time keeps the polling going even if the time scale is zero.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.1f;
            var madara = BodyCatalog.FindBodyIndex(Plugin.Body);
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !user.isLocalPlayer) continue;
                var body = user.bodyIndexPreference;
                // Japanese is the default. The loadout is read only for this survivor, and any
                // exception keeps the default.
                var lang = VoiceLoadout.Lang.Japanese;
                try
                {
                    var profile = user.localUser?.userProfile;
                    if (profile != null && body == madara) lang = VoiceLoadout.Get(profile.loadout, body);
                }
                catch { }
                // Packs body and language into one integer, e.g. body index 40 with language value
                // 1 gives 81.
                int key = (int)body * 2 + (int)lang;
                if (choices.TryGetValue(user, out int old) && old == key) continue;
                choices[user] = key;
                // Stops the current line on any change, including switching to another survivor,
                // which plays nothing.
                Stop();
                if (body != madara) continue;
                string e = "Play_Madara_" + (lang == VoiceLoadout.Lang.English ? "VE_Select" : "V_Select");
                var cam = Camera.main;
                emitter = new GameObject("Madara selection voice");
                if (cam) emitter.transform.position = cam.transform.position + cam.transform.forward;
                emitter.AddComponent<AkGameObj>();
                playing = AkSoundEngine.PostEvent(e, emitter);
                Plays++;
                // The emitter is destroyed after 3.2 s even if Stop is never called.
                Object.Destroy(emitter, 3.2f);
                Plugin.Log.LogInfo("MADARA_SELECT_VOICE lang=" + lang + " event=" + e + " id=" + playing + " plays=" + Plays);
            }
        }
        void Stop()
        {
            // Stops the tracked playing ID with an 80 ms fade, then drops every reference to it.
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 80);
            playing = 0;
            if (emitter) Object.Destroy(emitter, .1f);
            emitter = null;
        }
        void OnDestroy() { Stop(); }
    }
}
