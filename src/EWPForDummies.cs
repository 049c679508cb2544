/*
 * Loads the plugin: it binds the settings, starts the translations, installs the Harmony patches
 * and the network hooks, then attaches the script window. Each frame it keeps the RPC registration
 * and the admin check going while the routed RPC object exists. On a server it also flushes traces
 * and rescans peers every five seconds. Patches are installed under the plugin Guid, so shutdown
 * removes only these.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UIScriptingForEWP
{
    [BepInPlugin(Guid, DisplayName, Version)]
    [BepInDependency(EwpGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, which ties PatchAll in Awake to UnpatchAll in OnDestroy.
        /// </summary>
        public const string Guid = "com.Brightwood.EWPForDummies";
        public const string DisplayName = "EWP for Dummies";
        public const string Version = "0.2.0";
        public const string EwpGuid = "expand_world_prefabs";
        public const string TargetEwp = "1.65.0";

        /// <summary>
        /// Both are set at the start of Awake and stay null until then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        internal static ConfigEntry<KeyboardShortcut> Hotkey;
        internal static ConfigEntry<bool> ClickDebug;
        /// <summary>
        /// For the position and size entries, -1 means a computed default rather than a pixel
        /// value.
        /// </summary>
        internal static ConfigEntry<float> WinX, WinY, WinW, WinH, Opacity, ScrollSpeed, UiScale;
        internal static ConfigEntry<string> PreviewPlace;
        internal static ConfigEntry<bool> PreviewDockButtons;
        internal static ConfigEntry<float> PvFloatX, PvFloatY, PvFloatW, PvFloatH;
        internal static ConfigEntry<string> Language;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Hotkey = Config.Bind("General", "Open key",
                new KeyboardShortcut(KeyCode.F12, KeyCode.LeftControl),
                "Opens the script window. Anyone may look; saving and other server actions need admin on the server.");

            // One shared attribute object; with Browsable false, a configuration manager hides
            // every entry that passes it, though the value still lives in the config file.
            var hidden = new ConfigurationManagerAttributes { Browsable = false };

            WinX = Config.Bind("Layout", "X", -1f, new ConfigDescription("Window left edge (-1 = centred).", null, hidden));
            WinY = Config.Bind("Layout", "Y", -1f, new ConfigDescription("Window top edge (-1 = centred).", null, hidden));
            WinW = Config.Bind("Layout", "Width", -1f, new ConfigDescription("Window width (-1 = default 1100 at 1080p, scaled).", null, hidden));
            WinH = Config.Bind("Layout", "Height", -1f, new ConfigDescription("Window height (-1 = default 760 at 1080p, scaled).", null, hidden));
            // The range entries clamp out-of-range values read from the file, so opacity stays
            // between 0.4 and 1.
            Opacity = Config.Bind("Layout", "Opacity", 1f, new ConfigDescription("Window opacity.", new AcceptableValueRange<float>(0.4f, 1f), hidden));
            ScrollSpeed = Config.Bind("Layout", "Scroll speed", 1f, new ConfigDescription("Mouse-wheel speed multiplier (1 = 120 px per notch, the Brightwood family speed).", new AcceptableValueRange<float>(0.1f, 5f), hidden));
            UiScale = Config.Bind("Layout", "UI scale", 1f, new ConfigDescription("Extra size multiplier on top of the automatic screen-height scale (1080p = 1).", new AcceptableValueRange<float>(0.5f, 3f), hidden));
            PreviewPlace = Config.Bind("Layout", "Preview place", "Auto", new ConfigDescription(
                "Where the Write tab's preview sits: Auto (on the right when the window is wider than tall, otherwise under the recipe), Right, Left or Below. Right and Left need a window wide enough for three columns; otherwise it goes Below. Floating = its own panel (drag the Preview title in game to dock or float it).",
                new AcceptableValueList<string>("Auto", "Right", "Left", "Below", "Floating")));
            PvFloatX = Config.Bind("Layout", "Preview float x", -1f, "Floating preview position x (pixels; -1 = next to the window). Set by dragging.");
            PvFloatY = Config.Bind("Layout", "Preview float y", -1f, "Floating preview position y (pixels; -1 = next to the window). Set by dragging.");
            PvFloatW = Config.Bind("Layout", "Preview float width", -1f, "Floating preview width at 1080p (-1 = default). Set by resizing.");
            PvFloatH = Config.Bind("Layout", "Preview float height", -1f, "Floating preview height at 1080p (-1 = default). Set by resizing.");
            PreviewDockButtons = Config.Bind("Layout", "Preview dock buttons", false,
                "Shows small Left / Below / Right / Auto buttons on the preview to move it (they change 'Preview place'). Off by default.");
            Language = Config.Bind("General", "Language", "Auto",
                new ConfigDescription("Language of the window: Auto (the game's language), en, fr, es, pt or vi. The texts are in BepInEx/config/EWPForDummies/lang and can be edited.",
                    new AcceptableValueList<string>("Auto", "en", "fr", "es", "pt", "vi")));
            // Translations are loaded before the window component is added, and again whenever the
            // setting changes, so the window always reads the current language.
            Model.Loc.Init(Language.Value);
            Language.SettingChanged += (_, __) => Model.Loc.Init(Language.Value);

            ClickDebug = Config.Bind("Debug", "Click debug", false,
                new ConfigDescription("Logs footer button rects and every click in the window, outlines the buttons, and logs requests/replies. Off = no cost.", null, hidden));

            // One-time migration of the old translucent default: only that exact value is
            // upgraded, so anyone who chose another opacity keeps it.
            if (Mathf.Approximately(Opacity.Value, 0.96f))
            {
                Opacity.Value = 1f;
            }

            // The Harmony id is the plugin Guid, so UnpatchAll(Guid) in OnDestroy removes only this
            // plugin's patches.
            _harmony = new Harmony(Guid);
            // PatchAll runs before Trace.Install, which receives the same Harmony instance, so its
            // patches are also removed by UnpatchAll(Guid).
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Net.Trace.Install(_harmony);
            Net.EwpLogTap.Install();

            // Added last, once the config entries and translations it reads already exist.
            gameObject.AddComponent<Ui.UisWindow>();
            Log.LogInfo(DisplayName + " " + Version + " loaded.");
        }

        /// <summary>
        /// Starts at 0, so the first peer scan happens on the first server frame after time passes
        /// zero.
        /// </summary>
        private float _nextPeerScan;

        private void Update()
        {
            // Skipped entirely until ZRoutedRpc.instance exists; from then on both calls run every
            // frame.
            if (ZRoutedRpc.instance != null)
            {
                Net.Rpc.EnsureRegistered();
                Net.Rpc.TickAdminAsk();
            }

            // Server-only work; clients never flush traces or track peers.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Net.Trace.Flush();
                if (Time.time > _nextPeerScan)
                {
                    // For example, a scan at Time.time 12.3 sets the next one for 17.3, so peers
                    // are rescanned about every five seconds.
                    _nextPeerScan = Time.time + 5f;
                    Net.SavedKeys.TrackPeers();
                }
            }
        }


        private Harmony _harmony;
        /// <summary>
        /// The null check covers a destroy that happens before Awake created the Harmony instance.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchAll(Guid); }
    }

    /// <summary>
    /// Configuration managers look this class up by name and read these fields; here only Browsable
    /// is ever set.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public bool? IsAdvanced;
        public int? Order;
        public string Category;
    }
}
