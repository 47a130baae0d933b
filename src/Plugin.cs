using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ShipPins
{
    /// <summary>
    /// Every ship and cart in the world gets a map pin, modded ones included. The pins move to
    /// where the ships and carts are, and when a ship is steered its own pin goes. With
    /// ValheimPlus installed its own boat and cart pins are switched off, so each ship has one pin.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(VPlusGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "eldero.ShipPins";
        public const string ModName = "ShipPins";
        public const string ModVersion = "1.2.0";

        private const string VPlusGuid = "org.bepinex.plugins.valheim_plus";
        private const string VPlusPins = "ValheimPlus.GameClasses.displayCartsAndBoatsOnMap";
        private const string VPlusConfig = "ValheimPlus.Configurations.Configuration";

        internal static ManualLogSource Log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _updateSeconds;
        private static ConfigEntry<float> _iconSize;
        private static ConfigEntry<bool> _showMapToggles;
        private static ConfigEntry<bool> _hideOverlappingLabels;
        private static ConfigEntry<bool>[] _shows;

        // Which spawns are ships, carts, siege machines, and the pins kept per spawned object.
        private enum Category { VanillaShip, ModdedShip, VanillaCart, ModdedCart, Siege }
        /// <summary>
        /// One shared instance per prefab hash. Move compares instances by reference.
        /// </summary>
        private sealed class Kind
        {
            internal string Label;
            internal Sprite Icon;
            internal bool Vanilla;
            internal Category Category;
        }

        // ZDOs are told apart by reference, not by their own equality.
        private sealed class SameZdo : IEqualityComparer<ZDO>
        {
            /// <summary>
            /// Reference equality with the runtime's identity hash keeps two ZDO objects apart even
            /// when ZDO's own equality would match them.
            /// </summary>
            public bool Equals(ZDO a, ZDO b) => ReferenceEquals(a, b);
            public int GetHashCode(ZDO zdo) => RuntimeHelpers.GetHashCode(zdo);
        }

        /// <summary>
        /// Reads ZDOMan's private sector array. Sectors may be null.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> ObjectsBySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        // The pin name for vanilla ships and carts.
        private static readonly Dictionary<string, string> VanillaLabels = new Dictionary<string, string>
        {
            { "Cart", "Cart" },
            { "Raft", "Raft" },
            { "Karve", "Karve" },
            { "VikingShip", "Longship" },
        };

        private static readonly HashSet<string> VanillaShipNames = new HashSet<string>
        {
            "Raft", "Karve", "VikingShip", "VikingShip_Ashlands"
        };

        // Vanilla siege machines, pinned under their own switch.
        private static readonly HashSet<string> SiegeNames = new HashSet<string> { "Catapult", "BatteringRam" };

        private static readonly string[] CategoryLabels =
            { "Vanilla ships", "Modded ships", "Vanilla carts", "Modded carts", "Siege carts" };

        // Spawn prefab hash -> its kind.
        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();

        /// <summary>
        /// Holds only the pins this mod added, keyed by ZDO reference. Clear and Unpin remove
        /// nothing else from the map.
        /// </summary>
        private static readonly Dictionary<ZDO, Minimap.PinData> Pins =
            new Dictionary<ZDO, Minimap.PinData>(new SameZdo());

        // Every ship and cart found so far in this world, by the search or as it loads.
        private static readonly Dictionary<ZDO, Kind> Known = new Dictionary<ZDO, Kind>(new SameZdo());

        // reused between moves, so a move does not build a new list of what is no more
        private static readonly List<ZDO> Gone = new List<ZDO>();
        /// <summary>
        /// Starting at float.MaxValue makes the first update after a map or world change run Move
        /// at once instead of waiting out UpdateSeconds. Every later reset to MaxValue does the
        /// same.
        /// </summary>
        private static float _timer = float.MaxValue;

        // World sectors walked over several frames, so a search does not stop play.
        private const int FirstScanPerFrame = 20000;
        private const int ScanPerFrame = 2000;
        private const float SearchSeconds = 30f;
        /// <summary>
        /// -1 means no search is in progress. 0 or more is the next sector index to read.
        /// </summary>
        private static int _scanAt = -1;
        /// <summary>
        /// Starts at float.MaxValue so a search begins on the first update. After that a new search
        /// starts only SearchSeconds (30 s) after the last one began.
        /// </summary>
        private static float _searchTimer = float.MaxValue;
        private static bool _firstPass = true;

        // Pin name rectangles already placed this fill, in map-view coordinates.
        private static readonly List<Rect> LabelRects = new List<Rect>();

        // ValheimPlus also pins ships and carts on the map.
        private static bool _vplus; // ValheimPlus is installed
        private static bool _vplusSilenced; // V+'s pin code is switched off for us
        private static bool _failed;
        private static Minimap _map;

        // V+'s map settings, read by reflection.
        private static PropertyInfo _configCurrent;
        private static PropertyInfo _configMap;
        private static PropertyInfo _mapEnabled;
        private static PropertyInfo _mapDisplay;

        // Gap between a pin's icon and its name, as a share of the pin size.
        private const float NameGap = 0.1f;

        // The options menu and a toggle per category, cloned from the game's public position
        // row. Shown only while the map is the large one. Moving a toggle moves its category's
        // pins at once rather than waiting out the update interval.
        private static Toggle[] _switches;
        private static RectTransform[] _switchRows;
        private static Button _optionsButton;
        private static RectTransform _optionsPanel;
        private static TMP_Text _optionsArrow;
        private static bool _optionsOpen;
        private static readonly AccessTools.FieldRef<Minimap, Toggle> PublicPosition =
            AccessTools.FieldRefAccess<Minimap, Toggle>("m_publicPosition");
        private static readonly AccessTools.FieldRef<Minimap, GameObject> SharedMapHint =
            AccessTools.FieldRefAccess<Minimap, GameObject>("m_sharedMapHint");
        private const float RowGap = 6f;

        private void Awake()
        {
            Log = Logger;
            _enabled = Config.Bind("General", "Enabled", true,
                "Pin every ship and cart on the map, modded ones included. With ValheimPlus installed, " +
                "its own four boat and cart pins are replaced, so each ship has one pin. Off: no pins " +
                "from this mod (V+ shows its own again).");
            _updateSeconds = Config.Bind("General", "UpdateSeconds", 2f,
                new ConfigDescription("How often the pins move to where the ships and carts are, in seconds (V+ uses 5).",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            _iconSize = Config.Bind("General", "IconSize", 1.5f,
                new ConfigDescription("Size of the ship and cart pins. 1 is the game's normal pin size, 2 is V+'s.",
                    new AcceptableValueRange<float>(1f, 2f)));
            _showMapToggles = Config.Bind("Map", "ShowMapToggles", true,
                "Shows ShipPins Options on the large map. Click to expand the category switches. Off: the menu " +
                "is hidden, and the pins still follow the values below.");
            _hideOverlappingLabels = Config.Bind("Map", "HideOverlappingLabels", true,
                "Hide a ship or cart label when it overlaps another ShipPins label. Icons stay visible. " +
                "Zoom in to separate the labels. Off: show every label.");
            _shows = new[]
            {
                Config.Bind("Map", "ShowVanillaShips", true, "Pins for the vanilla ships: Raft, Karve, Longship and Drakkar."),
                Config.Bind("Map", "ShowModdedShips", true, "Pins for every other ship, modded ones included."),
                Config.Bind("Map", "ShowVanillaCarts", true, "Pins for the vanilla Cart."),
                Config.Bind("Map", "ShowModdedCarts", true, "Pins for every other cart, wagon and siege machine, modded ones included."),
                Config.Bind("Map", "ShowSiegeCarts", true, "Pins for the vanilla Catapult and battering ram."),
            };
            // V+ is detected by its plugin GUID. It is a soft dependency, so this mod loads
            // without it.
            _vplus = Chainloader.PluginInfos.ContainsKey(VPlusGuid);

            Harmony harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.Method(typeof(Minimap), "UpdateMap"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(UpdatePins)));
            harmony.Patch(AccessTools.Method(typeof(Minimap), "UpdatePins"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(FitPins)));
            // If the Ship or Vagon Awake patch cannot be applied, only the periodic search finds
            // vehicles.
            try
            {
                HarmonyMethod loaded = new HarmonyMethod(typeof(Plugin), nameof(Loaded));
                harmony.Patch(AccessTools.Method(typeof(Ship), "Awake"), postfix: loaded);
                harmony.Patch(AccessTools.Method(typeof(Vagon), "Awake"), postfix: loaded);
            }
            catch (Exception e)
            {
                // A later game update can rename these. The sector search still finds every ship
                // and cart; one that loads later waits for the next search.
                Logger.LogWarning("ships and carts that load are found by the search only (the game's Awake changed?): " + e.Message);
            }

            // Switch off V+'s own pins so each ship has one.
            if (_vplus) SilenceVPlus(harmony);

            if (!_vplus) Logger.LogInfo($"{ModName} {ModVersion} loaded, pinning every ship and cart");
            else if (_vplusSilenced) Logger.LogInfo($"{ModName} {ModVersion} loaded, pinning every ship and cart in place of V+'s boat and cart pins");
            else Logger.LogWarning($"{ModName} {ModVersion} loaded, V+'s boat pin code not found (V+ update?): " +
                "V+ keeps its four vanilla pins whenever its map setting shows them, ShipPins pins the rest");
        }

        // Finds V+'s map settings and its pin postfix by name; either may be missing after a V+ update.
        internal static MethodInfo ResolveVPlus()
        {
            Type config = AccessTools.TypeByName(VPlusConfig);
            _configCurrent = config == null ? null : AccessTools.Property(config, "Current");
            _configMap = _configCurrent == null ? null : AccessTools.Property(_configCurrent.PropertyType, "Map");
            _mapEnabled = _configMap == null ? null : AccessTools.Property(_configMap.PropertyType, "IsEnabled");
            _mapDisplay = _configMap == null ? null : AccessTools.Property(_configMap.PropertyType, "displayCartsAndBoats");
            Type pins = AccessTools.TypeByName(VPlusPins);
            Type patch = pins == null ? null : AccessTools.Inner(pins, "Minimap_UpdateMap_Patch");
            // Returns null when V+'s pin patch cannot be found. V+ is then left alone.
            return patch == null ? null : AccessTools.Method(patch, "Postfix");
        }

        private static void SilenceVPlus(Harmony harmony)
        {
            try
            {
                MethodInfo pins = ResolveVPlus();
                if (pins == null) return;
                harmony.Patch(pins, prefix: new HarmonyMethod(typeof(Plugin), nameof(SkipVPlusPins)));
                // Set only after the prefix is applied. Otherwise V+ keeps drawing its vanilla
                // pins and this mod skips them.
                _vplusSilenced = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("V+'s boat pin code changed shape: " + e.Message);
            }
        }

        // When this returns false the runtime skips V+'s pin code.
        private static bool SkipVPlusPins() => _failed || !_enabled.Value;

        // Whether V+ still draws its own pins for the vanilla ships and carts. When its
        // settings cannot be read, it is taken to draw them.
        internal static bool VPlusDrawsPins()
        {
            if (!_vplus || _vplusSilenced) return false;
            try
            {
                // If any property could not be found, V+ is assumed to draw its pins.
                if (_configCurrent == null || _configMap == null ||
                    _mapEnabled == null || _mapDisplay == null) return true;
                object map = _configMap.GetValue(_configCurrent.GetValue(null, null), null);
                // When V+'s Map section returns null, V+ is assumed to draw its pins, so this mod
                // leaves the vanilla pins to V+.
                return map == null || ((bool)_mapEnabled.GetValue(map, null)
                    && (bool)_mapDisplay.GetValue(map, null));
            }
            catch { return true; }
        }

        /// <summary>
        /// Pin and unpin after the game's UpdateMap. The pins follow on the map's own dt clock.
        /// </summary>
        private static void UpdatePins(Minimap __instance, Player player, float dt)
        {
            if (_failed) return;
            try
            {
                // Minimap is compared by reference, so a rebuilt map starts fresh: the pins and
                // the toggle UI built for the old instance are dropped.
                if (!ReferenceEquals(__instance, _map))
                {
                    // New map, new pins. The old ones went with the previous map's pin list,
                    // and the first update after opening comes sooner than the interval.
                    Pins.Clear();
                    _map = __instance;
                    _timer = float.MaxValue;
                    _searchTimer = float.MaxValue;
                    _scanAt = -1;
                    _firstPass = true;
                    // A rebuilt Minimap has none of the old toggles.
                    _switches = null;
                    _switchRows = null;
                    _optionsButton = null;
                    _optionsPanel = null;
                    _optionsArrow = null;
                    _optionsOpen = false;
                }
                if (_switches == null) MakeSwitches(__instance);
                SetSwitchesActive(_enabled.Value && _showMapToggles.Value);

                if (!_enabled.Value)
                {
                    Clear(__instance);
                    // A search cut off here restarts from the first sector once the mod is on
                    // again.
                    _scanAt = -1; // stop any search in progress
                    return;
                }
                // Nothing is pinned until a player, ZDOMan and ZNetScene all exist, and the timers
                // do not advance meanwhile.
                if (!player || ZDOMan.instance == null || !ZNetScene.instance) return;
                ForgetOtherWorld();

                _searchTimer += dt;
                // A search only starts when none is running, so a slow pass is never restarted
                // midway.
                if (_scanAt < 0 && _searchTimer >= SearchSeconds)
                {
                    _searchTimer = 0;
                    _scanAt = 0;
                }
                if (_scanAt >= 0) Search(__instance, player);

                _timer += dt;
                // The update interval is read on every call, so a config change takes effect on
                // the next update.
                if (_timer < _updateSeconds.Value) return;
                _timer = 0;
                Move(__instance, player);
            }
            catch (Exception e)
            {
                // Stop for the session rather than log the same exception every frame.
                _failed = true;
                Log.LogError($"pin update failed, {ModName} stops (V+ shows its own pins again if installed): {e}");
                // If clearing fails as well, the pin entries are still dropped so no stale pins
                // are kept.
                try { Clear(__instance); } catch (Exception) { Pins.Clear(); }
            }
        }

        private static void Search(Minimap map, Player player)
        {
            List<ZDO>[] sectors = ObjectsBySector(ZDOMan.instance);
            // The first pass of a world reads 20000 units per frame; later passes read 2000.
            int left = _firstPass ? FirstScanPerFrame : ScanPerFrame;

            while (_scanAt < sectors.Length && left > 0)
            {
                List<ZDO> list = sectors[_scanAt++];
                // Each sector costs one unit even when it is empty or null, so the budget also
                // caps how many sectors are walked. With 2000 units and only empty sectors, one
                // frame reads at most 2000 sectors. A sector's list is always read whole, so one
                // busy sector can take the budget below zero.
                left--;
                if (list == null) continue;
                left -= list.Count;
                foreach (ZDO zdo in list)
                {
                    Kind kind = KindOf(zdo.GetPrefab());
                    if (kind == null || Known.ContainsKey(zdo)) continue;
                    Known[zdo] = kind;
                    // Vanilla kinds are pinned only while V+ is not drawing them, so no ship gets
                    // two pins.
                    if (Shown(kind) && (!kind.Vanilla || !VPlusDrawsPins()))
                    {
                        Pin(map, player.GetControlledShip(), zdo, kind);
                    }
                }
            }

            // Only a finished pass ends the search and ends the first pass.
            if (_scanAt < sectors.Length) return;
            _scanAt = -1;
            _firstPass = false;
        }

        // Move the pins of the known ships and carts, and forget the ones long gone.
        private static void Move(Minimap map, Player player)
        {
            bool replaced = VPlusDrawsPins();
            Ship steered = player.GetControlledShip();

            Gone.Clear();
            foreach (KeyValuePair<ZDO, Kind> found in Known)
            {
                ZDO zdo = found.Key;
                // Kinds holds one Kind per prefab hash, so comparing references detects a ZDO that
                // now carries another prefab. Such a ZDO is dropped like an invalid one and is
                // picked up again by the next search if it is still a vehicle.
                if (!zdo.IsValid() || !ReferenceEquals(KindOf(zdo.GetPrefab()), found.Value))
                {
                    Gone.Add(zdo);
                }
                else if (!Shown(found.Value) || (found.Value.Vanilla && replaced))
                {
                    Unpin(map, zdo);
                }
                else
                {
                    Pin(map, steered, zdo, found.Value);
                }
            }
            // Entries are removed after the loop because Known cannot change while it is being
            // enumerated.
            foreach (ZDO zdo in Gone)
            {
                Known.Remove(zdo);
                Unpin(map, zdo);
            }
        }

        /// <summary>
        /// Category values index _shows directly, so the enum order must match _shows and
        /// CategoryLabels.
        /// </summary>
        private static bool Shown(Kind kind) => _shows[(int)kind.Category].Value;

        private static void Unpin(Minimap map, ZDO zdo)
        {
            if (!Pins.TryGetValue(zdo, out Minimap.PinData pin)) return;
            map.RemovePin(pin);
            Pins.Remove(zdo);
        }

        // Records a ship or cart as it loads, so it is pinned on the next update.
        private static void Loaded(Component __instance)
        {
            if (_failed) return;
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view ? view.GetZDO() : null;
                // Only objects with a ZNetView and a ZDO are recorded.
                if (zdo == null || ZDOMan.instance == null) return;
                ForgetOtherWorld();
                Kind kind = KindOf(zdo.GetPrefab());
                if (kind == null || Known.ContainsKey(zdo)) return;
                Known[zdo] = kind;
                // A newly loaded ship or cart makes the next update call Move, so it gets its pin
                // without waiting out the interval.
                _timer = float.MaxValue;
            }
            catch (Exception e)
            {
                Log.LogWarning("a loaded ship or cart was not added, the search finds it: " + e.Message);
            }
        }

        // The world the known ships and carts belong to.
        private static ZDOMan _knownFor;

        private static void ForgetOtherWorld()
        {
            // A new ZDOMan instance is taken as a new world, so ZDOs from the old one are
            // forgotten.
            if (ReferenceEquals(ZDOMan.instance, _knownFor)) return;
            _knownFor = ZDOMan.instance;
            Known.Clear();
        }

        private static void Pin(Minimap map, Ship steered, ZDO zdo, Kind kind)
        {
            Vector3 at = zdo.GetPosition();
            bool pinned = Pins.TryGetValue(zdo, out Minimap.PinData pin);
            // The steered ship is matched by its ZDO, as its synced position lags its transform.
            ZNetView view = steered ? steered.GetComponent<ZNetView>() : null;
            if (view && view.GetZDO() == zdo)
            {
                // The steered ship has no pin of its own; it comes back when the player lets go.
                if (pinned)
                {
                    map.RemovePin(pin);
                    Pins.Remove(zdo);
                }
                return;
            }
            // A pin that already exists only has its position updated, so no pin is added again.
            if (pinned) { pin.m_pos = at; return; }
            pin = map.AddPin(at, Minimap.PinType.Death, kind.Label, false, false);
            // The kind's icon replaces the default icon only when the prefab's Piece has one.
            if (kind.Icon) pin.m_icon = kind.Icon;
            // IconSize is applied in FitPins rather than here
            pin.m_doubleSize = true;
            Pins.Add(zdo, pin);
        }

        /// <summary>
        /// Sizes the pins by IconSize after the game's UpdatePins, and moves their names down
        /// to clear the larger icon. With HideOverlappingLabels on, a name that overlaps one
        /// already placed is hidden.
        /// </summary>
        private static void FitPins(Minimap __instance)
        {
            // Nothing to fit when this mod has no pins.
            if (Pins.Count == 0) return;
            // The large and small maps have different base pin sizes.
            float size = __instance.m_mode == Minimap.MapMode.Large ? __instance.m_pinSizeLarge : __instance.m_pinSizeSmall;
            float fit = size * _iconSize.Value;
            // The name moves down by half the extra icon size plus the gap. Example: a pin size of
            // 32 with IconSize 1.5 gives fit 48 and lift (48 - 32) * 0.5 + 3.2 = 11.2.
            float lift = (fit - size) * 0.5f + size * NameGap;
            // The rectangles are rebuilt on every fill. Pins are visited in Pins order, so the
            // earlier pin of an overlapping pair keeps its label.
            LabelRects.Clear();
            foreach (Minimap.PinData pin in Pins.Values)
            {
                // Pins without a UI element are skipped.
                if (!pin.m_uiElement) continue;
                pin.m_uiElement.sizeDelta = new Vector2(fit, fit);
                // The game placed the name for the normal size.
                RectTransform name = pin.m_NamePinData?.PinNameRectTransform;
                if (name)
                {
                    name.anchoredPosition = pin.m_uiElement.anchoredPosition + new Vector2(0, -lift);
                    TMP_Text text = pin.m_NamePinData?.PinNameText;
                    if (text)
                    {
                        bool keep = true;
                        if (_hideOverlappingLabels.Value && name.gameObject.activeInHierarchy)
                        {
                            RectTransform label = text.rectTransform;
                            // The label's centre and half size are mapped into the name's parent
                            // space, so all rectangles in LabelRects share one coordinate space.
                            Vector3 at = name.parent.InverseTransformPoint(label.TransformPoint(label.rect.center));
                            // The width is capped at the text rect, so a long name is measured
                            // only as wide as its box.
                            float width = Math.Min(text.preferredWidth, label.rect.width);
                            Vector3 half = name.parent.InverseTransformVector(
                                label.TransformVector(new Vector3(width, label.rect.height, 0))) * 0.5f;
                            float gap = size * NameGap;
                            // Each rectangle is padded by the gap on every side, so labels that
                            // nearly touch also count as overlapping.
                            keep = KeepLabel(new Rect(at.x - half.x - gap, at.y - half.y - gap,
                                half.x * 2 + gap * 2, half.y * 2 + gap * 2));
                        }
                        // The property is written only when it changes, so labels that are already
                        // right are not touched every fill.
                        if (text.enabled != keep) text.enabled = keep;
                    }
                }
            }
        }

        // Keeps a label unless it overlaps one already placed in this fill.
        internal static bool KeepLabel(Rect bounds)
        {
            foreach (Rect shown in LabelRects)
                if (shown.Overlaps(bounds)) return false;
            LabelRects.Add(bounds);
            return true;
        }

        /// <summary>
        /// Vertical offset of a row above the public position panel, rows listed from the bottom up.
        /// </summary>
        internal static float RowOffset(int index, int count, float bottom, float top, float height) =>
            top - bottom + RowGap + (count - index - 1) * (height + RowGap);

        // Height of the panel that holds count rows.
        internal static float OptionsHeight(int count, float height) => count * height + (count + 1) * RowGap;

        // The category panel shows only when the menu is on, the map is large and it is expanded.
        internal static bool MenuVisible(bool on, bool large, bool expanded) =>
            on & large & expanded;

        private static void MakeSwitches(Minimap map)
        {
            Toggle publicToggle = PublicPosition(map);
            if (!publicToggle) return;
            RectTransform template = publicToggle.transform.parent as RectTransform;
            if (!template) return;
            // Start above the shared map hint when there is one
            Bounds panel = RectTransformUtility.CalculateRelativeRectTransformBounds(template.parent, template);
            float top = panel.max.y;
            GameObject hint = SharedMapHint(map);
            // The rows start above whichever is higher, the public position panel or the shared
            // map hint.
            if (hint) top = Math.Max(top,
                RectTransformUtility.CalculateRelativeRectTransformBounds(template.parent, hint.transform).max.y);
            float height = template.rect.height;

            // The options header, a clone of the public position row with its toggle hidden.
            RectTransform options = UnityEngine.Object.Instantiate(template, template.parent);
            options.name = "ShipPins Options";
            options.anchoredPosition = template.anchoredPosition + new Vector2(
                0, RowOffset(0, 1, panel.min.y, top, height));
            Toggle optionsSwitch = options.GetComponentInChildren<Toggle>(true);
            // The cloned toggle still carries the public position handlers. A fresh event keeps
            // the hidden toggle from switching the player's public position.
            optionsSwitch.onValueChanged = new Toggle.ToggleEvent();
            optionsSwitch.gameObject.SetActive(false);
            TMP_Text optionsText = UnityEngine.Object.Instantiate(
                publicToggle.GetComponentInChildren<TMP_Text>(true), options);
            optionsText.text = ModName + " Options";
            optionsText.rectTransform.anchorMax =
                optionsText.rectTransform.anchorMin = new Vector2(1, 0.5f);
            // The text is shifted by the toggle's offset so it sits in line with the public
            // position label.
            optionsText.rectTransform.anchoredPosition += publicToggle.GetComponent<RectTransform>().anchoredPosition;
            _optionsArrow = UnityEngine.Object.Instantiate(optionsText, options);
            _optionsArrow.name = "ShipPins options arrow";
            _optionsArrow.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _optionsArrow.rectTransform.anchoredPosition = publicToggle.GetComponent<RectTransform>().anchoredPosition;
            _optionsArrow.rectTransform.sizeDelta = publicToggle.GetComponent<RectTransform>().rect.size;
            _optionsArrow.alignment = TextAlignmentOptions.Center;
            // The arrow does not take clicks, so clicks fall through to the header button.
            _optionsArrow.raycastTarget = false;
            _optionsButton = options.gameObject.AddComponent<Button>();
            _optionsButton.targetGraphic = options.GetComponent<Image>();
            _optionsButton.transition = Selectable.Transition.None;
            _optionsButton.navigation = publicToggle.navigation;
            _optionsButton.onClick.AddListener(() =>
            {
                _optionsOpen = !_optionsOpen;
                SetSwitchesActive(_enabled.Value && _showMapToggles.Value);
            });

            // The category panel sits above the header, one row per category.
            _optionsPanel = UnityEngine.Object.Instantiate(template, template.parent);
            _optionsPanel.name = "ShipPins categories";
            _optionsPanel.anchoredPosition = options.anchoredPosition +
                new Vector2(0, height + RowGap);
            _optionsPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                OptionsHeight(_shows.Length, height));
            Toggle panelSwitch = _optionsPanel.GetComponentInChildren<Toggle>(true);
            // The panel's own cloned toggle is cut loose from the public position handlers and
            // hidden in the same way.
            panelSwitch.onValueChanged = new Toggle.ToggleEvent();
            panelSwitch.gameObject.SetActive(false);
            _optionsOpen = false; // collapsed when made
            _switches = new Toggle[_shows.Length];
            _switchRows = new RectTransform[_shows.Length];
            for (int i = 0; i < _shows.Length; i++)
            {
                RectTransform row = UnityEngine.Object.Instantiate(template, _optionsPanel);
                row.name = "ShipPins " + CategoryLabels[i];
                row.anchoredPosition = new Vector2(0, RowOffset(i, _shows.Length, 0, 0, height));
                // The row's border image is turned off so each row does not draw its own frame.
                row.GetComponent<Image>().enabled = false;
                Toggle toggle = row.GetComponentInChildren<Toggle>(true);
                toggle.name = "ShipPins " + CategoryLabels[i];
                toggle.onValueChanged = new Toggle.ToggleEvent(); // the clone still carries the Public one
                SetLabel(toggle.gameObject, CategoryLabels[i]);
                // isOn is set before the listener is added, so setting the first value does not
                // write the config or reset the timer.
                toggle.isOn = _shows[i].Value;
                int index = i;
                toggle.onValueChanged.AddListener(on =>
                {
                    _shows[index].Value = on;
                    // A changed toggle makes the next update call Move, which pins or unpins that
                    // category at once.
                    _timer = float.MaxValue;
                });
                _switches[i] = toggle;
                _switchRows[i] = row;
            }
            Log.LogInfo("ShipPins Options opens the category panel, collapsed whenever the map opens");
        }

        // Sets the first writable text property found on the object or its children
        private static void SetLabel(GameObject go, string text)
        {
            foreach (Component candidate in go.GetComponentsInChildren<Component>(true))
            {
                // Only a writable string property named text counts. The first such component
                // among the children gets the label, and the others keep the template's text.
                PropertyInfo textProp = candidate.GetType().GetProperty("text");
                if (textProp == null || textProp.PropertyType != typeof(string) || !textProp.CanWrite) continue;
                textProp.SetValue(candidate, text, null);
                return;
            }
        }

        private static void SetSwitchesActive(bool on)
        {
            bool large = _map && _map.m_mode == Minimap.MapMode.Large;
            // Hiding the menu or leaving the large map also clears the open state, so the panel
            // always comes back collapsed.
            _optionsOpen = MenuVisible(on, large, _optionsOpen);
            if (_optionsButton && _optionsButton.gameObject.activeSelf != (on && large)) _optionsButton.gameObject.SetActive(on && large);
            if (_optionsPanel && _optionsPanel.gameObject.activeSelf != _optionsOpen) _optionsPanel.gameObject.SetActive(_optionsOpen);
            if (_optionsArrow) _optionsArrow.text = _optionsOpen ? "v" : ">";
            if (_switchRows == null) return;
            foreach (RectTransform row in _switchRows)
                if (row && row.gameObject.activeSelf != _optionsOpen) row.gameObject.SetActive(_optionsOpen);
        }

        private static void Clear(Minimap map)
        {
            // Every pin is removed from the map before the list is dropped. The timer reset makes
            // pins return on the first update after re-enabling.
            foreach (Minimap.PinData pin in Pins.Values) map.RemovePin(pin);
            Pins.Clear();
            _timer = float.MaxValue;
        }

        // The kind of a spawn prefab, null unless it is a ship or cart. Cached per prefab hash.
        private static Kind KindOf(int hash)
        {
            if (Kinds.TryGetValue(hash, out Kind known)) return known;
            if (!ZNetScene.instance) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab && (prefab.GetComponent<Ship>() || prefab.GetComponent<Vagon>()))
            {
                Piece piece = prefab.GetComponent<Piece>();
                bool vanilla = VanillaLabels.TryGetValue(prefab.name, out string vanillaLabel);
                string label;
                // Vanilla prefabs use the fixed names. Other vehicles use the localized piece
                // name, or the prefab name when there is none.
                if (vanilla) label = vanillaLabel;
                else if (piece && !string.IsNullOrEmpty(piece.m_name)) label = Localization.instance.Localize(piece.m_name);
                else label = prefab.name;
                known = new Kind { Label = label, Icon = piece ? piece.m_icon : null,
                    Vanilla = vanilla, Category = CategoryOf(prefab) };
                Log.LogInfo($"{prefab.name} is pinned as {known.Category}");
            }
            // A null result is cached too, so prefabs that are not ships or carts are looked up
            // only once. When ZNetScene is missing, the early return caches nothing, and the hash
            // is tried again later.
            Kinds[hash] = known;
            return known;
        }

        // Vanilla ships, carts and siege machines go by the game's prefab names; anything else is modded.
        private static Category CategoryOf(GameObject prefab)
        {
            // Anything with a Ship component is a ship. Otherwise only the exact prefab name Cart
            // is a vanilla cart.
            if (prefab.GetComponent<Ship>())
                return VanillaShipNames.Contains(prefab.name) ? Category.VanillaShip : Category.ModdedShip;
            if (prefab.name == "Cart") return Category.VanillaCart;
            // Any other cart that is not a known siege machine is counted as modded.
            return SiegeNames.Contains(prefab.name) ? Category.Siege : Category.ModdedCart;
        }
    }
}
