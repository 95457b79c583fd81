using System;
using System.Reflection;
using UnityEngine;
using UnityModManagerNet;
using Harmony12;

namespace KingmakerTwitchBot
{
    static class TwitchMod
    {
        private static GameObject gameObject = null;
        public static string LoggerPrefix = "[TwitchMod] ";
        public static string ModFolder = "";
        public static TwitchBotSettings Settings;

        public static void Log(string message)
        {
            UnityModManager.Logger.Log(message, LoggerPrefix);
        }

        public static void DebugLog(string message)
        {
#if DEBUG
            Log(message);
#endif
        }

        static bool Load(UnityModManager.ModEntry modEntry)
        {
            DebugLog("Loading TwitchMod");
            ModFolder = modEntry.Path;

            // Patching runs before the settings are loaded, so patched game code can run while
            // Settings is still null.
            OnLoad();

            Settings = UnityModManager.ModSettings.Load<TwitchBotSettings>(modEntry);
            // Saved values are clamped on load because a hand-edited settings file can hold
            // anything. The sliders only keep values inside their bounds while they are being
            // drawn.
            Settings.FamiliarControlTime = Mathf.Clamp(Settings.FamiliarControlTime, TwitchBotSettings.FamiliarControlMin, TwitchBotSettings.FamiliarControlMax);
            Settings.SubControlMultiplier = Mathf.Clamp(Settings.SubControlMultiplier, TwitchBotSettings.SubControlScaleMin, TwitchBotSettings.SubControlScaleMax);

            Settings.SpellCooldown = Mathf.Clamp(Settings.SpellCooldown, TwitchBotSettings.SpellCooldownMin, TwitchBotSettings.SpellCooldownMax);
            Settings.SubCooldownScale = Mathf.Clamp(Settings.SubCooldownScale, TwitchBotSettings.SubCooldownScaleMin, TwitchBotSettings.SubCooldownScaleMax);
            Settings.SpellRange = Mathf.Clamp(Settings.SpellRange, TwitchBotSettings.SpellRangeMin, TwitchBotSettings.SpellRangeMax);
            Settings.QueueLength = Mathf.Clamp(Settings.QueueLength, TwitchBotSettings.QueueLengthMin, TwitchBotSettings.QueueLengthMax);

            Settings.MaxSpellLevel = Mathf.Clamp(Settings.MaxSpellLevel, 1, 9);
            Settings.FamiliarLevel = Mathf.Clamp(Settings.FamiliarLevel, -5, 5);

            Settings.MaxSpellPoints = Mathf.Clamp(Settings.MaxSpellPoints, TwitchBotSettings.MaxSpellPointsMin, TwitchBotSettings.MaxSpellPointsMax);
            Settings.SpellPointRecharge = Mathf.Clamp(Settings.SpellPointRecharge, TwitchBotSettings.SpellPointRechargeMin, TwitchBotSettings.SpellPointRechargeMax);

            modEntry.OnGUI = OnGui;
            modEntry.OnSaveGUI = OnSaveGUI;
            modEntry.OnToggle = OnToggle;
            modEntry.OnUnload = entry => { Unload(); return true; };
            return true;
        }

        static void OnLoad()
        {
            HarmonyInstance instance = HarmonyInstance.Create("KingmakerTwitchBot");
            instance.PatchAll(Assembly.GetExecutingAssembly());
            // Resolves an assembly request against assemblies already loaded in this domain,
            // matched only by exact full name. Returning null lets the runtime carry on with its
            // normal failure.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                foreach (Assembly assembly in ((AppDomain)sender).GetAssemblies())
                {
                    if (assembly.FullName == args.Name)
                        return assembly;
                }
                return null;
            };
        }

        public static void Unload()
        {
            DebugLog("Unloading TwitchMod");
            Disable();
        }

        /// <summary>
        /// Creates at most one host object, so toggling on repeatedly never adds a second manager.
        /// DontDestroyOnLoad keeps the bot alive across scene changes.
        /// </summary>
        static void Enable()
        {
            DebugLog("Enabling TwitchMod");
            if (gameObject == null)
            {
                gameObject = new GameObject();
                gameObject.AddComponent<TwitchBotManager>();
                GameObject.DontDestroyOnLoad(gameObject);
            }
        }

        /// <summary>
        /// The Unity bool check treats an already destroyed object as false. Resetting to null lets
        /// Enable create a fresh host later.
        /// </summary>
        static void Disable()
        {
            DebugLog("Disabling TwitchMod");
            if (gameObject)
            {
                GameObject.Destroy(gameObject);
                gameObject = null;
            }
        }

        /// <summary>
        /// Returns null while the mod is disabled, so every caller must check the result before
        /// using it.
        /// </summary>
        public static TwitchBotManager GetActiveTwitchBotManager()
        {
            if (gameObject == null)
                return null;
            return gameObject.GetComponent<TwitchBotManager>();
        }

        /// <summary>
        /// Always returns true, so the mod manager accepts every toggle.
        /// </summary>
        static bool OnToggle(UnityModManager.ModEntry modEntry, bool value)
        {
            if (value)
                Enable();
            else
                Disable();
            return true;
        }

        static void OnGui(UnityModManager.ModEntry modEntry)
        {
            GUILayout.Label("Twitch Settings");
            GUILayout.BeginHorizontal();
            {
                GUILayout.Label("Twitch Username:", GUILayout.ExpandWidth(false));
                Settings.TwitchChannel = GUILayout.TextField(Settings.TwitchChannel, GUILayout.Width(200));
                GUILayout.Space(20);

                GUILayout.Label("OAuth Token:", GUILayout.ExpandWidth(false));
                Settings.TwitchOAuthToken = GUILayout.PasswordField(Settings.TwitchOAuthToken, '*', GUILayout.Width(200));
                if (GUILayout.Button("Get Token"))
                    Application.OpenURL("https://twitchapps.com/tmi/");

                // Reconnecting without saving uses the credentials currently typed in the fields,
                // because they are written to Settings straight away.
                if (GUILayout.Button("Re-Connect"))
                {
                    TwitchBotManager manager = GetActiveTwitchBotManager();
                    if (manager)
                        manager.ReinitializeTwitchBot();
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(20);
            GUILayout.Label("Hot Keys");
            GUILayout.BeginHorizontal();
            {
                GUILayout.Label("Toggle Twitch Familiar Overlay: Ctrl+Shift+", GUILayout.ExpandWidth(false));
                string hotKey = GUILayout.TextField(Settings.OverlayHotKey, GUILayout.Width(100));
                // Keeps only the last character typed, so the field always holds at most one key.
                // Typing "ab" stores "b", and clearing the field stores an empty string.
                Settings.OverlayHotKey = hotKey.Length > 0 ? hotKey[hotKey.Length - 1].ToString() : "";
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(20);
            GUILayout.Label("Core Settings");

            GUILayout.BeginHorizontal();
            {
                GUILayout.Label("Familiar Control Time (s):", GUILayout.Width(150));
                GUILayout.Space(10);
                // Snaps to whole tens by flooring, so dragging to 247 stores 240. The slider
                // bounds are FamiliarControlMin/Max, the same bounds used when loading.
                Settings.FamiliarControlTime = Mathf.Floor(GUILayout.HorizontalSlider(Settings.FamiliarControlTime, TwitchBotSettings.FamiliarControlMin, TwitchBotSettings.FamiliarControlMax, GUILayout.Width(200)) / 10) * 10;
                GUILayout.Label($" {Settings.FamiliarControlTime}", GUILayout.Width(50));
                GUILayout.Space(20);

                GUILayout.Label("Sub Multiplier:", GUILayout.Width(150));
                GUILayout.Space(10);
                // Floors to one decimal place, so 2.37 stores 2.3. The label's p0 format shows 2.3
                // as "230 %".
                Settings.SubControlMultiplier = Mathf.Floor(GUILayout.HorizontalSlider(Settings.SubControlMultiplier, TwitchBotSettings.SubControlScaleMin, TwitchBotSettings.SubControlScaleMax, GUILayout.Width(200)) * 10) / 10;
                GUILayout.Label($" {Settings.SubControlMultiplier:p0}", GUILayout.Width(50));
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            {
                GUILayout.Label("Casting Cooldown (s):", GUILayout.Width(150));
                GUILayout.Space(10);
                Settings.SpellCooldown = Mathf.Floor(GUILayout.HorizontalSlider(Settings.SpellCooldown, TwitchBotSettings.SpellCooldownMin, TwitchBotSettings.SpellCooldownMax, GUILayout.Width(200)));
                GUILayout.Label($" {Settings.SpellCooldown}", GUILayout.Width(50));
                GUILayout.Space(20);

                GUILayout.Label("Sub Multiplier:", GUILayout.Width(150));
                GUILayout.Space(10);
                // Uses the same one-decimal flooring as the control multiplier, so 1.49 stores
                // 1.4.
                Settings.SubCooldownScale = Mathf.Floor(GUILayout.HorizontalSlider(Settings.SubCooldownScale, TwitchBotSettings.SubCooldownScaleMin, TwitchBotSettings.SubCooldownScaleMax, GUILayout.Width(200)) * 10) / 10;
                GUILayout.Label($" {Settings.SubCooldownScale:p0}", GUILayout.Width(50));
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            {
                GUILayout.Label("Spell Range (?):", GUILayout.Width(150));
                GUILayout.Space(10);
                Settings.SpellRange = Mathf.Floor(GUILayout.HorizontalSlider(Settings.SpellRange, TwitchBotSettings.SpellRangeMin, TwitchBotSettings.SpellRangeMax, GUILayout.Width(200)));
                GUILayout.Label($" {Settings.SpellRange}", GUILayout.Width(50));
                GUILayout.Space(20);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(10);

            GUILayout.BeginHorizontal();
            {
                GUILayout.Label("Max Spell Level:", GUILayout.Width(150));
                GUILayout.Space(10);
                // The cast to int after Floor keeps the stored level whole. The 1 and 9 bounds
                // match the clamp applied on load.
                Settings.MaxSpellLevel = (int)Mathf.Floor(GUILayout.HorizontalSlider(Settings.MaxSpellLevel, 1, 9, GUILayout.Width(200)));
                GUILayout.Label($" {Settings.MaxSpellLevel}", GUILayout.Width(50));
                GUILayout.Space(20);

                GUILayout.Label("Familiar Level Delta:", GUILayout.Width(150));
                GUILayout.Space(10);
                // Mathf.Floor rounds negative values down, so -2.3 becomes -3 rather than -2.
                Settings.FamiliarLevel = (int)Mathf.Floor(GUILayout.HorizontalSlider(Settings.FamiliarLevel, -5, 5, GUILayout.Width(200)));
                GUILayout.Label($" {Settings.FamiliarLevel}", GUILayout.Width(50));
                GUILayout.Space(20);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(20);
            GUILayout.Label("Spell Points");

            GUILayout.BeginHorizontal();
            {
                GUILayout.Label("Use Spell Points: ", GUILayout.Width(120));
                GUILayout.Space(10);
                Settings.UseSpellPoints = GUILayout.Toggle(Settings.UseSpellPoints, Settings.UseSpellPoints ? "On" : "Off", GUILayout.Width(50));
                GUILayout.Space(20);

                GUILayout.Label("Max Spell Points:", GUILayout.Width(140));
                GUILayout.Space(10);
                Settings.MaxSpellPoints = (int)Mathf.Floor(GUILayout.HorizontalSlider(Settings.MaxSpellPoints, TwitchBotSettings.MaxSpellPointsMin, TwitchBotSettings.MaxSpellPointsMax, GUILayout.Width(150)));
                GUILayout.Label($" {Settings.MaxSpellPoints}", GUILayout.Width(50));
                GUILayout.Space(20);

                GUILayout.Label("Recharge Time (s):", GUILayout.Width(140));
                GUILayout.Space(10);
                Settings.SpellPointRecharge = Mathf.Floor(GUILayout.HorizontalSlider(Settings.SpellPointRecharge, TwitchBotSettings.SpellPointRechargeMin, TwitchBotSettings.SpellPointRechargeMax, GUILayout.Width(150)));
                GUILayout.Label($" {Settings.SpellPointRecharge}", GUILayout.Width(50));
                GUILayout.Space(20);
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(20);
        }

        /// <summary>
        /// Settings are saved before reconnecting, so the bot restarts with the credentials just
        /// entered. While the mod is disabled, saving does not reconnect anything.
        /// </summary>
        static void OnSaveGUI(UnityModManager.ModEntry modEntry)
        {
            Settings.Save(modEntry);

            TwitchBotManager manager = GetActiveTwitchBotManager();
            if (manager)
                manager.ReinitializeTwitchBot();
        }
    }
}
