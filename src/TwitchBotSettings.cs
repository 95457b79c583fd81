/*
 * Holds the mod's user settings: channel, token, hot key, timing, range, queue, spell level and
 * point limits, and familiar options. Static minimum and maximum pairs accompany the numeric
 * settings. Save persists the instance through UnityModManager's ModSettings helper.
 */
using UnityModManagerNet;

namespace KingmakerTwitchBot
{
    public class TwitchBotSettings : UnityModManager.ModSettings
    {
        public string TwitchChannel = "";
        public string TwitchOAuthToken = "";
        public string OverlayHotKey = "f";
        public float FamiliarControlTime = 120f;
        public float SubControlMultiplier = 2f;
        public float SpellCooldown = 12f;
        public float SubCooldownScale = 1f;
        public float SpellRange = 100f;
        public int QueueLength = 5;
        public int MaxSpellLevel = 7;
        /// <summary>
        /// Added to party level in TryLevelUp; negative values lower the familiar's level, which
        /// never drops below 1.
        /// </summary>
        public int FamiliarLevel = 0;
        public bool UseSpellPoints = true;
        public int MaxSpellPoints = 9;
        public float SpellPointRecharge = 12f;

        /// <summary>
        /// When true, SpawnFamiliar adds each new familiar to the party as a companion.
        /// </summary>
        public bool AddFamiliarToParty = true;

        /// <summary>
        /// Limits paired with the numeric settings above; nothing in this class clamps the values
        /// to them.
        /// </summary>
        public static float FamiliarControlMin = 30f;
        public static float FamiliarControlMax = 600f;
        public static float SubControlScaleMin = 1f;
        public static float SubControlScaleMax = 10f;
        public static float SpellCooldownMin = 6f;
        public static float SpellCooldownMax = 120f;
        public static float SubCooldownScaleMin = .1f;
        public static float SubCooldownScaleMax = 1f;
        public static float SpellRangeMin = 50f;
        public static float SpellRangeMax = 500f;
        public static int QueueLengthMin = 0;
        public static int QueueLengthMax = 20;
        public static int MaxSpellPointsMin = 1;
        public static int MaxSpellPointsMax = 30;
        public static float SpellPointRechargeMin = 1f;
        public static float SpellPointRechargeMax = 60f;

        /// <summary>
        /// Passes this instance and the mod entry to the base class's static Save.
        /// </summary>
        public override void Save(UnityModManager.ModEntry modEntry)
        {
            Save(this, modEntry);
        }
    }
}
