using BepInEx.Configuration;
using UnityEngine;

namespace MadaraMod
{
    /// <summary>
    /// Central tuning values, bound to the BepInEx config file so balancing
    /// needs only a config change, not a rebuild.
    /// </summary>
    public static class Tuning
    {
        public static ConfigEntry<bool> Verbose;

        public static ConfigEntry<float> WallSpeed;
        public static ConfigEntry<float> WallMinimumAngle;

        // Body
        public static ConfigEntry<float> BaseHealth;
        public static ConfigEntry<float> BaseArmor;
        public static ConfigEntry<float> BaseDamage;
        public static ConfigEntry<float> MoveSpeed;

        // M1
        public static ConfigEntry<float> M1Hit1;
        public static ConfigEntry<float> M1Hit2;
        public static ConfigEntry<float> M1Hit3;      // per hit, 2 hits
        public static ConfigEntry<float> M1Hit4;
        public static ConfigEntry<float> M1Shockwave;
        public static ConfigEntry<float> M1Proc;
        public static ConfigEntry<float> M1Duration;  // multiplier on swing durations; attack speed still applies
        public static ConfigEntry<float> PrimaryVoiceChance;   // chance per combo that one string plays a voice line (M1 and Susanoo sword)
        public static ConfigEntry<float> PrimaryVoiceCooldown; // minimum seconds between two primary voice lines

        // M2
        public static ConfigEntry<float> FireTick;
        public static ConfigEntry<float> FireTicksPerTarget;
        public static ConfigEntry<float> FireProc;
        public static ConfigEntry<float> FireCooldown;
        public static ConfigEntry<float> FireWidth;
        public static ConfigEntry<float> FireReach;
        public static ConfigEntry<float> FireHeight;
        public static ConfigEntry<float> FireAdvance;   // seconds for the front to roll to full reach
        public static ConfigEntry<float> FireLinger;    // seconds the finished wall keeps burning

        // Util
        public static ConfigEntry<float> DashCooldown;
        public static ConfigEntry<float> DashSpeed;
        public static ConfigEntry<float> DashIFrames;
        public static ConfigEntry<float> PerfectWindow;
        public static ConfigEntry<float> PerfectInvuln;
        public static ConfigEntry<float> PerfectRefund;
        public static ConfigEntry<int>   DashCharges;

        // Special
        public static ConfigEntry<float> GazeCooldown;
        public static ConfigEntry<float> GazeRange;
        public static ConfigEntry<float> GazeAngle;
        public static ConfigEntry<float> GazeStun;
        public static ConfigEntry<float> GazeBossSlow;
        public static ConfigEntry<float> GazeVulnerable;
        public static ConfigEntry<float> GazeVulnerableBonus;
        public static ConfigEntry<float> GazeDamage;

        public static ConfigEntry<float> ReturnCooldown;
        public static ConfigEntry<float> ReturnWindow;
        public static ConfigEntry<float> ReturnBase;
        public static ConfigEntry<float> ReturnFraction;
        public static ConfigEntry<float> ReturnCap;
        public static ConfigEntry<float> ReturnRange;
        public static ConfigEntry<float> ReturnAngle;

        // Susanoo
        public static ConfigEntry<float> SusanooCooldown;
        public static ConfigEntry<float> SusanooDuration;
        public static ConfigEntry<float> SusanooArmor;
        public static ConfigEntry<float> SusanooCameraBack;    // metres behind Madara while Susanoo is active
        public static ConfigEntry<float> SusanooCameraUp;      // extra pivot height while Susanoo is active
        public static ConfigEntry<float> SusanooAlpha;

        // Susanoo M1: sword.
        public static ConfigEntry<float> SwordHit1;
        public static ConfigEntry<float> SwordHit2;
        public static ConfigEntry<float> SwordHit3;
        public static ConfigEntry<float> SwordHit4;
        public static ConfigEntry<float> SwordProc;
        public static ConfigEntry<float> SwordDuration;
        public static ConfigEntry<float> SwordRadius;

        // Susanoo M2: Yasaka Magatama.
        public static ConfigEntry<float> MagatamaCooldown;
        public static ConfigEntry<float> MagatamaDamage;
        public static ConfigEntry<float> MagatamaRadius;
        public static ConfigEntry<float> MagatamaSpeed;
        public static ConfigEntry<float> MagatamaProc;
        public static ConfigEntry<int> MagatamaCount;

        // Susanoo Shift: Stride.
        public static ConfigEntry<float> StrideCooldown;
        public static ConfigEntry<float> StrideDistance;
        public static ConfigEntry<float> StrideDamage;
        public static ConfigEntry<float> StrideRadius;
        public static ConfigEntry<float> StridePathDamage;

        // Susanoo X: Perfect Guard.
        public static ConfigEntry<float> GuardCooldown;
        public static ConfigEntry<float> GuardDuration;
        public static ConfigEntry<float> GuardReduction;

        // Susanoo R: Mountain Cleaver.
        public static ConfigEntry<float> CleaverDamage;
        public static ConfigEntry<float> CleaverProc;
        public static ConfigEntry<float> CleaverLength;
        public static ConfigEntry<float> CleaverWidth;
        public static ConfigEntry<float> CleaverHeight;
        public static ConfigEntry<float> CleaverScale;
        public static ConfigEntry<float> CleaverReduction;
        public static ConfigEntry<float> CleaverCamera;

        public static void Bind(ConfigFile c)
        {
            BaseHealth = c.Bind("Body", "Base health", 160f, "Base max health (+30% per level like vanilla, 48/level).");
            BaseArmor = c.Bind("Body", "Base armor", 20f, "Base armor.");
            BaseDamage = c.Bind("Body", "Base damage", 12f, "Base damage (+2.4/level).");
            MoveSpeed = c.Bind("Body", "Move speed", 7f, "Base move speed (m/s).");

            M1Hit1 = c.Bind("M1 Battlefield Martial Arts", "Hit 1 damage", 2.8f, "Opening palm strike coefficient.");
            M1Hit2 = c.Bind("M1 Battlefield Martial Arts", "Hit 2 damage", 3.0f, "Gunbai sweep coefficient.");
            M1Hit3 = c.Bind("M1 Battlefield Martial Arts", "Hit 3 damage (each of 2)", 1.8f, "Spinning kama/gunbai combination, per hit (2 hits).");
            M1Hit4 = c.Bind("M1 Battlefield Martial Arts", "Hit 4 damage", 5.5f, "Devastating Gunbai Strike coefficient.");
            M1Shockwave = c.Bind("M1 Battlefield Martial Arts", "Hit 4 shockwave radius", 7.0f, "Radius (m) of the wind-pressure shockwave on hit 4.");
            M1Proc = c.Bind("M1 Battlefield Martial Arts", "Proc coefficient", 1.0f, "Proc coefficient of every M1 hit.");
            M1Duration = c.Bind("M1 Battlefield Martial Arts", "Speed scale", 1f, "Multiplier on every M1 swing duration (lower = faster). Attack speed still applies.");

            PrimaryVoiceChance = c.Bind("Voice", "Primary voice chance per combo", 0.35f,
                "Chance (0-1) that one combo string (normal M1 or Susanoo sword, first swing to chain reset) says one voice line. At most one line per string.");
            PrimaryVoiceCooldown = c.Bind("Voice", "Primary voice cooldown", 8f,
                "Minimum seconds between two primary-attack voice lines (grunts included).");

            FireTick = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Damage per tick", 3.0f, "Coefficient per 0.25 s tick.");
            FireTicksPerTarget = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Ticks per target", 6f, "Most ticks one target can take per cast (6 x 300% = 1800%).");
            FireProc = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Proc coefficient per tick", 0.7f, "Proc coefficient per tick.");
            FireCooldown = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Cooldown", 20f, "Cooldown (s).");
            FireWidth = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Front width", 45f, "Width (m) of the fire front at full spread.");
            FireReach = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Reach", 70f, "Forward reach (m) of the wall.");
            FireHeight = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Height", 24f, "Height (m) of the wall at full spread.");
            FireAdvance = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Advance time", 1.8f,
                "Seconds for the front to roll from Madara to full reach.");
            FireLinger = c.Bind("M2 Fire Style: Majestic Destroyer Flame", "Linger time", 1.5f,
                "Seconds the inferno lingers (still burning) after the front stops.");

            DashCooldown = c.Bind("Shift Sharingan Evasion", "Cooldown", 4f, "Cooldown per charge (s).");
            DashCharges = c.Bind("Shift Sharingan Evasion", "Charges", 2, "Charges.");
            DashSpeed = c.Bind("Shift Sharingan Evasion", "Dash speed", 30f, "Dash speed (m/s) at base move speed.");
            DashIFrames = c.Bind("Shift Sharingan Evasion", "Ordinary i-frames", 0.2f, "Invulnerability (s) at the start of every dash.");
            PerfectWindow = c.Bind("Shift Sharingan Evasion", "Perfect dodge window", 0.25f,
                "A hostile hit in the first N seconds of a dash (or a flagged threat landing within N s of the press) is a perfect dodge.");
            PerfectInvuln = c.Bind("Shift Sharingan Evasion", "Perfect dodge invulnerability", 0.5f, "Extra invulnerability (s) after a perfect dodge.");
            PerfectRefund = c.Bind("Shift Sharingan Evasion", "Perfect dodge refund", 0.5f, "Fraction of the Shift cooldown refunded by a perfect dodge (once per dash).");

            GazeCooldown = c.Bind("R Sovereign Gaze", "Cooldown", 10f, "Cooldown (s).");
            GazeRange = c.Bind("R Sovereign Gaze", "Range", 50f, "Cone range (m).");
            GazeAngle = c.Bind("R Sovereign Gaze", "Cone half-angle", 30f, "Cone half-angle (deg).");
            GazeStun = c.Bind("R Sovereign Gaze", "Stun", 2.5f, "Stun (s) on normal enemies; they also lose their target.");
            GazeBossSlow = c.Bind("R Sovereign Gaze", "Boss slow", 1.5f, "Slow (s) on bosses (no stun).");
            GazeVulnerable = c.Bind("R Sovereign Gaze", "Vulnerable duration", 4f, "Vulnerable debuff (s) on bosses.");
            GazeVulnerableBonus = c.Bind("R Sovereign Gaze", "Vulnerable bonus", 0.2f, "Extra damage taken while Vulnerable (0.2 = +20%).");
            GazeDamage = c.Bind("R Sovereign Gaze", "Damage", 1f, "Damage coefficient of the gaze itself (small; it is control).");

            ReturnCooldown = c.Bind("X Uchiha Return", "Cooldown", 8f, "Cooldown (s).");
            ReturnWindow = c.Bind("X Uchiha Return", "Counter window", 2f,
                "Longest time (s) the gunbai stays raised while X is held (a tap still guards ~0.25 s).");
            ReturnBase = c.Bind("X Uchiha Return", "Base damage", 6f, "Shockwave coefficient (600%).");
            ReturnFraction = c.Bind("X Uchiha Return", "Absorbed fraction", 0.5f, "Fraction of the absorbed damage added to the shockwave.");
            ReturnCap = c.Bind("X Uchiha Return", "Cap", 20f, "Shockwave coefficient cap (2000%).");
            ReturnRange = c.Bind("X Uchiha Return", "Range", 40f,
                "Minimum blast reach (m); it stretches to reach the attacker (attacker distance + 6 m, up to 100 m).");
            ReturnAngle = c.Bind("X Uchiha Return", "Cone half-angle", 35f,
                "Shockwave cone half-angle (deg) near Madara; the blast keeps that width further out.");

            // Older config layouts get the current values written once.
            ConfigEntry<int> ver = c.Bind("General", "Config version", 1, "Internal: config layout version (do not edit).");
            if (ver.Value < 2)
            {
                FireCooldown.Value = 20f;
                GazeRange.Value = 50f;
                ReturnWindow.Value = 2f;
                ReturnRange.Value = 40f;
                ver.Value = 2;
            }
            if (ver.Value < 3)
            {
                PerfectWindow.Value = 0.25f;
                ver.Value = 3;
            }

            SusanooCooldown = c.Bind("C Susanoo", "Cooldown", 90f, "Cooldown (s) from activation.");
            SusanooDuration = c.Bind("C Susanoo", "Duration", 30f, "Active duration (s).");
            SusanooArmor = c.Bind("C Susanoo", "Armor", 100f, "Bonus armor while Susanoo is active.");
            SusanooCameraBack = c.Bind("C Susanoo", "Camera distance", 17f, "Camera distance behind Madara while Susanoo is active (default camera is ~10 m).");
            SusanooCameraUp = c.Bind("C Susanoo", "Camera height", 2.6f, "Extra camera pivot height (m) while Susanoo is active.");
            SusanooAlpha = c.Bind("C Susanoo", "Construct opacity (own view)", 0.5f, "Opacity of the Susanoo construct on your own screen (other players see it a little more solid).");

            SwordHit1 = c.Bind("Susanoo M1 Sword", "Hit 1", 6f, "Damage coefficient (600%).");
            SwordHit2 = c.Bind("Susanoo M1 Sword", "Hit 2", 6.5f, "Damage coefficient.");
            SwordHit3 = c.Bind("Susanoo M1 Sword", "Hit 3", 7f, "Damage coefficient.");
            SwordHit4 = c.Bind("Susanoo M1 Sword", "Hit 4", 10f, "Damage coefficient of the overhead finisher (1000%).");
            SwordProc = c.Bind("Susanoo M1 Sword", "Proc coefficient", 1f, "Proc coefficient per hit.");
            SwordDuration = c.Bind("Susanoo M1 Sword", "Duration scale", 1f, "Multiplier on every swing duration (before attack speed).");
            SwordRadius = c.Bind("Susanoo M1 Sword", "Blade radius", 2.2f, "Radius (m) of the capsule swept along the animated chakra blade.");

            MagatamaCooldown = c.Bind("Susanoo M2 Yasaka Magatama", "Cooldown", 5f, "Cooldown (s).");
            MagatamaDamage = c.Bind("Susanoo M2 Yasaka Magatama", "Damage", 5f, "Blast coefficient per magatama (500%).");
            MagatamaRadius = c.Bind("Susanoo M2 Yasaka Magatama", "Blast radius", 6f, "Blast radius (m).");
            MagatamaSpeed = c.Bind("Susanoo M2 Yasaka Magatama", "Speed", 85f, "Projectile speed (m/s).");
            MagatamaProc = c.Bind("Susanoo M2 Yasaka Magatama", "Proc coefficient", 1f, "Proc coefficient per blast.");
            MagatamaCount = c.Bind("Susanoo M2 Yasaka Magatama", "Count", 3, "Magatama per throw.");

            StrideCooldown = c.Bind("Susanoo Shift Stride", "Cooldown", 6f, "Cooldown (s).");
            StrideDistance = c.Bind("Susanoo Shift Stride", "Distance", 18f, "Distance (m).");
            StrideDamage = c.Bind("Susanoo Shift Stride", "Landing damage", 4f, "Landing slam coefficient (400%).");
            StrideRadius = c.Bind("Susanoo Shift Stride", "Landing radius", 8f, "Landing slam radius (m).");
            StridePathDamage = c.Bind("Susanoo Shift Stride", "Path damage", 1f, "Damage to enemies shoved aside along the path (100%).");

            GuardCooldown = c.Bind("Susanoo X Guard", "Cooldown", 10f, "Cooldown (s).");
            GuardDuration = c.Bind("Susanoo X Guard", "Duration", 2.5f,
                "Guard duration (s).");
            GuardReduction = c.Bind("Susanoo X Guard", "Damage reduction", 0.8f, "Fraction of incoming hostile damage blocked while guarding (0.8 = 80%).");

            CleaverDamage = c.Bind("Susanoo R Mountain Cleaver", "Damage", 50f, "Damage coefficient per target (5000%). Every target is hit once per cast.");
            CleaverProc = c.Bind("Susanoo R Mountain Cleaver", "Proc coefficient", 1f, "Proc coefficient.");
            CleaverLength = c.Bind("Susanoo R Mountain Cleaver", "Length", 120f, "How far (m) the cut and its shockwave reach in front of Madara.");
            CleaverWidth = c.Bind("Susanoo R Mountain Cleaver", "Width", 60f, "Width (m) of the swept band.");
            CleaverHeight = c.Bind("Susanoo R Mountain Cleaver", "Height", 100f, "Height (m) above Madara's ground the cut reaches (it also reaches 40 m below).");
            CleaverScale = c.Bind("Susanoo R Mountain Cleaver", "Perfect Susanoo scale", 8f, "Size of the Perfect Susanoo relative to the armored Susanoo (8 = ~50 m tall).");
            CleaverReduction = c.Bind("Susanoo R Mountain Cleaver", "Damage reduction while casting", 0.5f, "Fraction of incoming hostile damage blocked while Madara is rooted in the cast.");
            CleaverCamera = c.Bind("Susanoo R Mountain Cleaver", "Camera flourish", 1f,
                "1 = pull your camera back and up during the cut, 0 = keep the normal Susanoo camera.");
            WallSpeed = c.Bind("Wall Run", "Speed at base movement", 9f,
                new ConfigDescription("Wall-run speed (m/s) at base movement speed; scales with movement speed.",
                    new AcceptableValueRange<float>(2f, 25f)));
            WallMinimumAngle = c.Bind("Wall Run", "Minimum travel angle", -12f,
                new ConfigDescription("Most downward diagonal (degrees) that keeps him on the wall.",
                    new AcceptableValueRange<float>(-30f, 0f)));

            Verbose = c.Bind("Debug", "Verbose log", false, "Extra log lines for troubleshooting.");
        }
    }
}
