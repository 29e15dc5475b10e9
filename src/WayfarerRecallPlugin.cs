/*
 * Adds a Port to Player panel to Valheim, opened by a hotkey or by a compass button placed beside
 * the small minimap. From it the local player can teleport to another connected player, or recall
 * to spawn, a saved departure location, the last death point or the last boat. Update drives the
 * work each frame: it attaches the UI to the current InventoryGui, frees the cursor, advances any
 * pending boat search, records the boat the player is aboard and reads the hotkey. Recall data
 * lives in a separate state config file, split into sections per character and world and written
 * only by explicit Save calls. Harmony patches read the static menu and cursor-key flags to
 * swallow Escape, camera movement and combat buttons while the menu or cursor key is active.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace WayfarerRecall
{
    /// <summary>
    /// One MonoBehaviour holds all state: the UI objects it builds on the HUD, the boat tracking
    /// and search fields, and the notice shown through OnGUI.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class WayfarerRecallPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ZallaTra.WayfarerRecall";
        public const string PluginName = "Wayfarer Recall";
        public const string PluginVersion = "1.2.1";

        /// <summary>
        /// Names the .cfg and .state.cfg files that Awake copies into the PluginGuid-named files
        /// and then retires.
        /// </summary>
        private const string LegacyPluginGuid = "ZaldeDor.WayfarerRecall";
        /// <summary>
        /// Key under which each boat's token is written into the boat's own ZDO, so the token is
        /// stored with the boat in world data and can tell it apart from other boats of the same
        /// prefab.
        /// </summary>
        private const string BoatTokenZdoKey = "ZaldeDor.WayfarerRecall.BoatToken";
        /// <summary>
        /// Gap between accepted hotkey presses, measured against Time.unscaledTime so it keeps
        /// running while the game is paused or slowed.
        /// </summary>
        private const float InputCooldownSeconds = 0.35f;
        /// <summary>
        /// TrackCurrentBoat refreshes the saved boat entries when this many seconds have passed
        /// since the last save, or when the boat has moved at least BoatMoveSaveDistance units.
        /// </summary>
        private const float BoatSaveIntervalSeconds = 3f;
        private const float BoatMoveSaveDistance = 1f;
        /// <summary>
        /// While the menu is open, Update rebuilds the player list once per this interval so joins,
        /// leaves and position-sharing changes show up.
        /// </summary>
        private const float PlayerListRefreshSeconds = 1f;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<KeyboardShortcut> _playerMenuKey;
        /// <summary>
        /// Static because IsCursorKeyHeld is called from the static Harmony patches, which have no
        /// plugin instance.
        /// </summary>
        private static ConfigEntry<KeyCode> _cursorKey;
        private ConfigEntry<float> _playerStatusFontSize;
        private ConfigEntry<NotificationMode> _notificationMode;
        private ConfigEntry<float> _notificationDuration;
        /// <summary>
        /// Holds the saved recall data. Awake creates it with SaveOnConfigSet off, so values change
        /// in memory until a Save call writes them.
        /// </summary>
        private ConfigFile _stateFile;
        private Harmony _harmony;
        /// <summary>
        /// Set by the two migration methods and read once in Awake to decide whether the matching
        /// legacy file is renamed away.
        /// </summary>
        private bool _legacyConfigReadyToRetire;
        private bool _legacyStateReadyToRetire;

        /// <summary>
        /// Caches one RecallState per section prefix ("Character_&lt;id&gt;_World_&lt;uid&gt;"), so
        /// switching character or world gets a separate set of saved points.
        /// </summary>
        private readonly Dictionary<string, RecallState> _states = new Dictionary<string, RecallState>();
        private float _nextInputTime;
        private float _nextBoatSaveTime;
        /// <summary>
        /// Starts at the zero vector and is updated by SaveBoat. TrackCurrentBoat measures boat
        /// movement against this value.
        /// </summary>
        private Vector3 _lastTrackedBoatPosition;
        /// <summary>
        /// Empty at start, so the first boat boarded always counts as a different boat and forces a
        /// file save.
        /// </summary>
        private string _lastTrackedBoatId = string.Empty;
        /// <summary>
        /// The incremental boat search spans several frames. The token and prefab name are fixed
        /// when it starts, the index is the cursor passed by ref to ZDOMan, and the results list
        /// keeps collecting matches across steps.
        /// </summary>
        private bool _boatTokenSearchActive;
        private string _boatTokenSearchToken = string.Empty;
        private string _boatTokenSearchPrefab = string.Empty;
        private int _boatTokenSearchIndex;
        private readonly List<ZDO> _boatTokenSearchResults = new List<ZDO>();
        /// <summary>
        /// Remembers whether the player was aboard last frame, so the state file is written once on
        /// stepping off a boat.
        /// </summary>
        private bool _wasAboardBoat;
        private string _noticeText = string.Empty;
        /// <summary>
        /// Unscaled time after which OnGUI stops drawing the current notice.
        /// </summary>
        private float _noticeUntil;
        private bool _noticeIsError;
        private GUIStyle _noticeStyle;
        private GUIStyle _outlineStyle;
        private bool _playerMenuOpen;
        /// <summary>
        /// Static because the Harmony patches read it. It is true while the player menu is open and
        /// frees the cursor just as holding the cursor key does.
        /// </summary>
        private static bool _playerMenuCursorActive;
        private bool _playerDropdownOpen;
        /// <summary>
        /// Index into _playerDestinations. RefreshPlayerList and UpdatePlayerMenuUi keep it in
        /// range, or at 0 when the list is empty.
        /// </summary>
        private int _selectedPlayerIndex;
        /// <summary>
        /// Concatenated id, name and visibility of the listed players. The option buttons are
        /// rebuilt only when this string changes.
        /// </summary>
        private string _playerListSignature = string.Empty;
        private float _nextPlayerListRefreshTime;
        /// <summary>
        /// After a failed UI attach, further attempts wait until this unscaled time.
        /// </summary>
        private float _nextUiAttachAttemptTime;
        private InventoryGui _attachedInventoryGui;
        private GameObject _minimapPlayerButton;
        private GameObject _playerMenuBlocker;
        private GameObject _playerMenuPanel;
        private GameObject _playerDropdownButton;
        private GameObject _playerOptionsRoot;
        private GameObject _playerStatusLabel;
        private GameObject _playerPortButton;
        private GameObject _playerRefreshButton;
        private GameObject _playerCloseButton;
        private readonly List<GameObject> _playerOptionButtons = new List<GameObject>();
        private readonly List<PlayerDestination> _playerDestinations = new List<PlayerDestination>();
        /// <summary>
        /// Native Valheim controls used as templates: buttons are cloned from the first, and label
        /// font and style are copied from the second.
        /// </summary>
        private Component _nativeButtonSource;
        private Component _nativeTextSource;
        private Texture2D _compassTexture;
        private Sprite _compassSprite;
        private Texture2D _spawnIconTexture;
        private Sprite _spawnIconSprite;
        private Texture2D _locationIconTexture;
        private Sprite _locationIconSprite;
        private Texture2D _boatIconTexture;
        private Sprite _boatIconSprite;
        private Texture2D _deathIconTexture;
        private Sprite _deathIconSprite;
        /// <summary>
        /// Frame in which the plugin's Escape handler closed the menu. The Escape patch also
        /// swallows Escape for vanilla code during that frame. -1 matches no frame.
        /// </summary>
        private static int _suppressVanillaEscapeFrame = -1;

        /// <summary>
        /// Rewrites a config file without the listed retired keys and keeps every other line,
        /// comments included, in its original order.
        /// </summary>
        private void RemoveRetiredConfigEntries(string configPath)
        {
            if (!File.Exists(configPath)) { return; }
            string[] lines = File.ReadAllLines(configPath);
            var retained = new List<string>();
            string section = string.Empty;
            int removed = 0;
            foreach (string line in lines)
            {
                string trimmed = line.Trim();
                // A bracketed line such as "[Hotkeys]" becomes the current section, so each key is
                // only tested against the section it sits under.
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) { section = trimmed; }
                // Remove only retired keys.
                bool removeHotkey = string.Equals(section, "[Hotkeys]", StringComparison.OrdinalIgnoreCase) &&
                    (trimmed.StartsWith("SpawnPoint =", StringComparison.OrdinalIgnoreCase) ||
                     trimmed.StartsWith("LastLocations =", StringComparison.OrdinalIgnoreCase) ||
                     trimmed.StartsWith("KilledLocation =", StringComparison.OrdinalIgnoreCase) ||
                     trimmed.StartsWith("LastBoat =", StringComparison.OrdinalIgnoreCase));
                bool removePlayerTravel = string.Equals(section, "[Player Travel]", StringComparison.OrdinalIgnoreCase) &&
                    (trimmed.StartsWith("ShowInventoryButton =", StringComparison.OrdinalIgnoreCase) ||
                     trimmed.StartsWith("InterfaceVersion =", StringComparison.OrdinalIgnoreCase));
                if (removeHotkey || removePlayerTravel) { removed++; }
                else { retained.Add(line); }
            }
            // The file is written back only when at least one line was dropped, so an already
            // clean file is left untouched.
            if (removed > 0) { File.WriteAllLines(configPath, retained); Logger.LogInfo($"Removed {removed} retired Wayfarer Recall config entries."); }
        }

        /// <summary>
        /// Runs before any Config.Bind in Awake, so the entries bound afterwards read the migrated
        /// and pruned values rather than defaults.
        /// </summary>
        private void PrepareLegacyConfigMigration()
        {
            string legacyPath = Path.Combine(Paths.ConfigPath, LegacyPluginGuid + ".cfg");
            string namespacePath = Path.Combine(Paths.ConfigPath, PluginGuid + ".cfg");

            try
            {
                bool legacyExists = File.Exists(legacyPath);
                if (legacyExists && !File.Exists(namespacePath))
                {
                    // A new-name file that already exists is never overwritten. Copying happens
                    // only when it is absent.
                    File.Copy(legacyPath, namespacePath, false);
                    Logger.LogInfo($"Migrated settings from {Path.GetFileName(legacyPath)} to {Path.GetFileName(namespacePath)}.");
                }
                // Reload makes the plugin's ConfigFile re-read the copied or pruned file from disk
                // before the entries are bound.
                if (File.Exists(namespacePath)) { RemoveRetiredConfigEntries(namespacePath); Config.Reload(); }
                // Retiring the legacy file is deferred to Awake, after Config.Save, and only
                // happens when both the legacy and the new file exist. If an exception is thrown,
                // the flag stays false and the legacy file stays in place.
                _legacyConfigReadyToRetire = legacyExists && File.Exists(namespacePath);
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Could not migrate legacy {PluginName} config: {exception.Message}");
            }
        }

        /// <summary>
        /// Returns the new state-file path in every case, even when no legacy file exists or the
        /// copy fails, so Awake always opens the same file name.
        /// </summary>
        private string PrepareLegacyStateMigration()
        {
            string legacyPath = Path.Combine(Paths.ConfigPath, LegacyPluginGuid + ".state.cfg");
            string namespacePath = Path.Combine(Paths.ConfigPath, PluginGuid + ".state.cfg");

            if (!File.Exists(legacyPath)) { return namespacePath; }

            try
            {
                if (!File.Exists(namespacePath))
                {
                    File.Copy(legacyPath, namespacePath, false);
                    Logger.LogInfo($"Migrated saved recall state from {Path.GetFileName(legacyPath)} to {Path.GetFileName(namespacePath)}.");
                }
                // The legacy state file is marked for retirement only when the new file exists
                // after the copy attempt.
                _legacyStateReadyToRetire = File.Exists(namespacePath);
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Could not migrate legacy {PluginName} state: {exception.Message}");
            }

            return namespacePath;
        }

        /// <summary>
        /// Keeps a ".migrated" copy next to the legacy file before deleting it, overwriting any
        /// earlier copy. If the copy throws, the delete is skipped and the legacy file remains.
        /// </summary>
        private void RetireLegacyFile(string legacyPath)
        {
            if (!File.Exists(legacyPath)) { return; }
            try
            {
                string backupPath = legacyPath + ".migrated";
                File.Copy(legacyPath, backupPath, true);
                File.Delete(legacyPath);
            }
            catch (Exception exception)
            {
                Logger.LogWarning($"Migration succeeded, but the legacy file could not be retired: {exception.Message}");
            }
        }

        /// <summary>
        /// Order matters here: patches are applied first, the config is migrated before binding,
        /// the legacy config is retired only after Config.Save has written the new file, and the
        /// state file is migrated before it is opened.
        /// </summary>
        private void Awake()
        {
            Game.isModded = true;
            _harmony = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in this assembly, including the nested patch
            // classes at the end of this type.
            _harmony.PatchAll();
            PrepareLegacyConfigMigration();

            _enabled = Config.Bind("General", "Enabled", true, "Enable or disable Wayfarer Recall.");
            _playerMenuKey = Config.Bind("Hotkeys", "PlayerMenu", new KeyboardShortcut(KeyCode.O), "Open the menu used to teleport to another player on the server.");
            _cursorKey = Config.Bind("Hotkeys", "CursorKey", KeyCode.LeftAlt, "Hold this key to free the mouse cursor for Wayfarer Recall controls.");
            // AcceptableValueRange keeps the status font between 12 and 30. Values outside that
            // range are clamped by BepInEx.
            _playerStatusFontSize = Config.Bind("Player Travel", "StatusFontSize", 18f, new ConfigDescription("Font size used for the Port to Player status message.", new AcceptableValueRange<float>(12f, 30f)));
            _notificationMode = Config.Bind("Notifications", "Mode", NotificationMode.ErrorsOnly, "ErrorsOnly shows only problems, All shows success and error notices, and Off hides all notices.");
            _notificationDuration = Config.Bind("Notifications", "DurationSeconds", 4f, new ConfigDescription("How long a notice remains visible.", new AcceptableValueRange<float>(1f, 10f)));
            // Writes the file so any newly bound keys appear with their defaults.
            Config.Save();

            if (_legacyConfigReadyToRetire)
            {
                RetireLegacyFile(Path.Combine(Paths.ConfigPath, LegacyPluginGuid + ".cfg"));
            }

            string stateFilePath = PrepareLegacyStateMigration();
            // The second argument saves the file on creation. With SaveOnConfigSet off,
            // RecallState writes stay in memory until a Save call, which happens on forced boat
            // saves, on disembarking, after recalls and in OnDestroy.
            _stateFile = new ConfigFile(stateFilePath, true) { SaveOnConfigSet = false };
            if (_legacyStateReadyToRetire)
            {
                RetireLegacyFile(Path.Combine(Paths.ConfigPath, LegacyPluginGuid + ".state.cfg"));
            }

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Defaults: O player menu, configurable cursor key.");
        }

        /// <summary>
        /// Per-frame driver. After the disabled and not-in-game checks it keeps the UI attached,
        /// the cursor free when needed, and the boat search, boat tracking, open menu and hotkey
        /// handled in that priority.
        /// </summary>
        private void Update()
        {
            // When the plugin is disabled at runtime, an open menu is closed so its cursor flag
            // does not keep the camera frozen.
            if (_enabled == null || !_enabled.Value) { if (_playerMenuOpen) { ClosePlayerMenu(); } return; }

            Player player = Player.m_localPlayer;
            if (player == null || Game.instance == null || ZNet.instance == null) { return; }

            // Called for its side effect: it creates and caches the RecallState for the current
            // character and world before any recall uses it.
            GetCurrentState();
            EnsurePlayerTravelUi();
            // Both the held cursor key and the open menu unlock and show the cursor every frame,
            // because the game would otherwise recapture it.
            if (IsCursorKeyHeld() || _playerMenuCursorActive)
            {
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }

            // While a boat search runs, each frame performs one step and returns, so boat
            // tracking, menu refresh and the hotkey wait until the search finishes.
            if (_boatTokenSearchActive) { ProcessBoatTokenSearch(player); return; }
            TrackCurrentBoat();

            if (_playerMenuOpen)
            {
                // Escape is read through UnityEngine.Input, which the ZInput patch does not touch.
                // Recording the frame lets the patch keep Escape from vanilla code for the rest of
                // this frame, after ClosePlayerMenu has cleared _playerMenuCursorActive.
                if (Input.GetKeyDown(KeyCode.Escape)) { _suppressVanillaEscapeFrame = Time.frameCount; ClosePlayerMenu(); return; }
                if (Time.unscaledTime >= _nextPlayerListRefreshTime) { RefreshPlayerList(); }
                return;
            }

            // Hotkeys are ignored during the cooldown and whenever CanUseHotkeys reports a
            // blocking game state such as an open inventory or a focused chat.
            if (Time.unscaledTime < _nextInputTime || !CanUseHotkeys(player)) { return; }
            try
            {
                // The cooldown only starts on a press, so holding other keys never delays the menu
                // key.
                if (_playerMenuKey.Value.IsDown()) { OpenPlayerMenu(); _nextInputTime = Time.unscaledTime + InputCooldownSeconds; }
            }
            catch (Exception exception)
            {
                // Any exception from opening the menu is logged in full, reported as a short
                // notice, and still starts the cooldown so a failing press is not retried every
                // frame.
                Logger.LogError($"Recall failed: {exception}");
                ShowError("Recall failed; see the BepInEx log for details.");
                _nextInputTime = Time.unscaledTime + InputCooldownSeconds;
            }
        }

        /// <summary>
        /// Teardown: removes the HUD objects and generated textures, removes this plugin's patches,
        /// and flushes any boat data still held only in memory.
        /// </summary>
        private void OnDestroy()
        {
            DestroyPlayerTravelUi();
            _harmony?.UnpatchSelf();
            _stateFile?.Save();
        }

        private void OnGUI()
        {
            // Nothing is drawn once the notice time has passed. The text stays in the field until
            // the next SetNotice replaces it.
            if (string.IsNullOrEmpty(_noticeText) || Time.unscaledTime >= _noticeUntil) { return; }
            DrawNotice();
        }
        /// <summary>
        /// Draws the notice centred near the top of the screen. For a 1920x1080 screen: font
        /// 1080/36 = 30, width min(1612.8, 1100) = 1100 at x = 410, y = 194.4, height max(72, 96) =
        /// 96, outline 1080/360 = 3 pixels.
        /// </summary>
        private void DrawNotice()
        {
            EnsureNoticeStyles();
            int fontSize = Mathf.Clamp(Screen.height / 36, 20, 34);
            _noticeStyle.fontSize = fontSize;
            _outlineStyle.fontSize = fontSize;
            // Errors are tinted a pale yellow, and success notices are white.
            _noticeStyle.normal.textColor = _noticeIsError ? new Color(1f, 0.93f, 0.55f, 1f) : Color.white;
            float width = Mathf.Min(Screen.width * 0.84f, 1100f);
            float height = Mathf.Max(72f, fontSize * 3.2f);
            var rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.18f, width, height);
            float outline = Mathf.Clamp(Screen.height / 360f, 2f, 4f);
            // A negative depth puts this IMGUI output in front of other OnGUI drawing.
            GUI.depth = -1000;
            // Eight black copies shifted by the outline distance in every direction form a border
            // behind the final coloured label, keeping the text readable over bright scenes.
            GUI.Label(new Rect(rect.x - outline, rect.y, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(new Rect(rect.x + outline, rect.y, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(new Rect(rect.x, rect.y - outline, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(new Rect(rect.x, rect.y + outline, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(new Rect(rect.x - outline, rect.y - outline, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(new Rect(rect.x + outline, rect.y - outline, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(new Rect(rect.x - outline, rect.y + outline, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(new Rect(rect.x + outline, rect.y + outline, rect.width, rect.height), _noticeText, _outlineStyle);
            GUI.Label(rect, _noticeText, _noticeStyle);
        }

        /// <summary>
        /// Attaches the minimap button and the player menu to the current InventoryGui. It rebuilds
        /// them whenever that instance changes or one of the two root objects has been destroyed.
        /// </summary>
        private void EnsurePlayerTravelUi()
        {
            InventoryGui inventory = InventoryGui.instance;
            if (inventory == null) { return; }

            // Fast path: the same InventoryGui with both root objects still alive means nothing
            // needs rebuilding.
            if (_attachedInventoryGui == inventory && _minimapPlayerButton != null && _playerMenuPanel != null) { return; }
            if (Time.unscaledTime < _nextUiAttachAttemptTime) { return; }

            try
            {
                // Old objects are torn down first, because they may belong to an InventoryGui from
                // an earlier scene.
                DestroyPlayerTravelUi();
                _attachedInventoryGui = inventory;
                // The upgrade tab is the preferred button template, falling back to the craft tab.
                // Text styling comes from the crafting station name, or else from the first
                // TMP_Text under the chosen button.
                _nativeButtonSource = inventory.m_tabUpgrade ?? inventory.m_tabCraft;
                _nativeTextSource = inventory.m_craftingStationName ?? (_nativeButtonSource != null ? _nativeButtonSource.gameObject.GetComponentInChildren<TMP_Text>(true) : null);
                if (_nativeButtonSource == null || _nativeTextSource == null || inventory.m_inventoryRoot == null)
                {
                    throw new InvalidOperationException("The required Valheim inventory UI templates were not available.");
                }

                CreateMinimapCompassButton();
                CreatePlayerMenu(inventory);
            }
            catch (Exception exception)
            {
                Logger.LogError($"{PluginName} {PluginVersion}: could not attach the native player UI: {exception}");
                DestroyPlayerTravelUi();
                // A failed attach leaves no half-built UI and waits 2 seconds before the next
                // attempt, rather than retrying every frame.
                _nextUiAttachAttemptTime = Time.unscaledTime + 2f;
            }
        }

        /// <summary>
        /// Creates a 42x42 compass button as a sibling of the small minimap, placed just under it
        /// and right-aligned to it, using the native button's colours and transitions.
        /// </summary>
        private void CreateMinimapCompassButton()
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null || minimap.m_smallRoot == null) { throw new InvalidOperationException("The Valheim small minimap was not available."); }

            // Throws rather than returning, so EnsurePlayerTravelUi's catch removes any partly
            // built UI and schedules a retry.
            RectTransform smallRoot = minimap.m_smallRoot.GetComponent<RectTransform>();
            Button nativeButton = FindButtonComponent(_nativeButtonSource != null ? _nativeButtonSource.gameObject : null);
            if (smallRoot == null || smallRoot.parent == null || nativeButton == null) { throw new InvalidOperationException("The minimap anchor or Valheim button style was not available."); }

            _minimapPlayerButton = new GameObject("WayfarerRecall_MinimapCompass", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            _minimapPlayerButton.transform.SetParent(smallRoot.parent, false);
            RectTransform rect = _minimapPlayerButton.GetComponent<RectTransform>();
            float rootWidth = Mathf.Abs(smallRoot.rect.width);
            float rootHeight = Mathf.Abs(smallRoot.rect.height);
            // Before layout has run, rect.width can still be near zero, so sizeDelta is used as
            // the minimap size in that case.
            if (rootWidth < 8f) { rootWidth = Mathf.Abs(smallRoot.sizeDelta.x); }
            if (rootHeight < 8f) { rootHeight = Mathf.Abs(smallRoot.sizeDelta.y); }
            // Copying the minimap's anchors, pivot and scale puts the button in the same
            // coordinate space, so the offsets below can be derived from the minimap's
            // anchoredPosition.
            rect.anchorMin = smallRoot.anchorMin;
            rect.anchorMax = smallRoot.anchorMax;
            rect.pivot = smallRoot.pivot;
            rect.sizeDelta = new Vector2(42f, 42f);
            rect.localScale = smallRoot.localScale;
            rect.localRotation = Quaternion.identity;
            // Example with pivot (1,1), anchoredPosition (-20,-20) and a 200x200 minimap: the
            // right edge is -20 + 200*0 = -20, and the second value, -20 - 200*1 = -220, is the
            // minimap's lower edge.
            float minimapRightEdge = smallRoot.anchoredPosition.x + rootWidth * (1f - smallRoot.pivot.x);
            float minimapTopEdge = smallRoot.anchoredPosition.y - rootHeight * smallRoot.pivot.y;
            const float spacing = 8f;
            // Continuing the example: x = -20 - 42*0 = -20, so the button's right side lines up
            // with the minimap's, and y = -220 - 8 - 0 = -228, so the button's top sits 8 units
            // below the minimap.
            float x = minimapRightEdge - 42f * (1f - rect.pivot.x);
            float y = minimapTopEdge - spacing - 42f * (1f - rect.pivot.y);
            rect.anchoredPosition = new Vector2(x, y);

            Image image = _minimapPlayerButton.GetComponent<Image>();
            Sprite compassSprite = CreateCompassSprite();
            image.sprite = compassSprite;
            image.overrideSprite = compassSprite;
            image.color = Color.white;
            image.raycastTarget = true;
            image.preserveAspect = true;

            Button button = _minimapPlayerButton.GetComponent<Button>();
            button.transition = nativeButton.transition;
            button.colors = nativeButton.colors;
            button.navigation = nativeButton.navigation;
            button.targetGraphic = image;
            // A fresh click event, so no listener from any template is carried over.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => { OpenPlayerMenu(); });
            AddNativeTooltip(_minimapPlayerButton, _nativeButtonSource.gameObject, "Port to Player");
            // Last sibling draws the button above the minimap that shares its parent.
            _minimapPlayerButton.transform.SetAsLastSibling();
            _minimapPlayerButton.SetActive(true);
        }

        /// <summary>
        /// Builds the 96x96 compass-rose sprite once and caches it. DestroyPlayerTravelUi destroys
        /// and nulls it, so the next attach paints it again.
        /// </summary>
        private Sprite CreateCompassSprite()
        {
            if (_compassSprite != null) { return _compassSprite; }

            const int size = 96;
            _compassTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "WayfarerRecall_GoldCompassTexture",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            // A circular compass rose.
            var transparent = new Color32(0, 0, 0, 0);
            var ebony = new Color32(55, 35, 17, 255);
            var bronze = new Color32(181, 122, 36, 255);
            var gold = new Color32(222, 173, 65, 255);
            var brightGold = new Color32(255, 226, 139, 255);
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) { pixels[i] = transparent; }
            // A centre of 47.5 makes the drawing symmetric across pixel indices 0 to 95.
            var center = new Vector2(47.5f, 47.5f);
            // Painting order sets the layering: the ring first, then the four long and four short
            // points over it, and the centre disc last over the points' bases.
            DrawCompassRing(pixels, size, center, ebony, bronze);
            DrawCompassPoint(pixels, size, center, new Vector2(0f, 43f), 10f, ebony, brightGold);  // North
            DrawCompassPoint(pixels, size, center, new Vector2(43f, 0f), 10f, ebony, gold);        // East
            DrawCompassPoint(pixels, size, center, new Vector2(0f, -43f), 10f, ebony, gold);       // South
            DrawCompassPoint(pixels, size, center, new Vector2(-43f, 0f), 10f, ebony, gold);       // West
            DrawCompassPoint(pixels, size, center, new Vector2(27f, 27f), 7f, ebony, bronze);      // NE
            DrawCompassPoint(pixels, size, center, new Vector2(27f, -27f), 7f, ebony, bronze);     // SE
            DrawCompassPoint(pixels, size, center, new Vector2(-27f, -27f), 7f, ebony, bronze);    // SW
            DrawCompassPoint(pixels, size, center, new Vector2(-27f, 27f), 7f, ebony, bronze);     // NW
            DrawCompassCenter(pixels, size, center, ebony, brightGold);
            _compassTexture.SetPixels32(pixels);
            _compassTexture.Apply(false, false);
            // Pixels per unit equal to the texture size gives a sprite one unit wide, with the
            // pivot at its centre.
            _compassSprite = Sprite.Create(_compassTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _compassSprite.name = "WayfarerRecall_GoldCompassRose";
            return _compassSprite;
        }

        /// <summary>
        /// Builds and caches the house-shaped spawn icon. Each fill overwrites earlier pixels, so
        /// the walls, then the three nested roof triangles, then the door are painted in that
        /// order.
        /// </summary>
        private Sprite CreateSpawnIconSprite()
        {
            if (_spawnIconSprite != null) { return _spawnIconSprite; }

            const int size = 96;
            _spawnIconTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "WayfarerRecall_SpawnIconTexture",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            var transparent = new Color32(0, 0, 0, 0);
            var ebony = new Color32(55, 35, 17, 255);
            var bronze = new Color32(145, 88, 24, 255);
            var gold = new Color32(222, 173, 65, 255);
            var highlight = new Color32(255, 226, 139, 255);
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) { pixels[i] = transparent; }

            // Simple home silhouette: roof, door, footprint and a plain foundation.
            for (int y = 19; y <= 57; y++)
            {
                for (int x = 23; x <= 72; x++) { pixels[y * size + x] = ebony; }
            }
            for (int x = 23; x <= 55; x++)
            {
                for (int y = 27; y <= 68; y++) { pixels[x * size + y] = gold; }
            }
            // Ebony, bronze and highlight roof triangles are nested inside each other to give an
            // outlined, shaded roof.
            FillTriangle(pixels, size, new Vector2(13f, 54f), new Vector2(47f, 84f), new Vector2(81f, 54f), ebony);
            FillTriangle(pixels, size, new Vector2(21f, 56f), new Vector2(47f, 78f), new Vector2(73f, 56f), bronze);
            FillTriangle(pixels, size, new Vector2(30f, 59f), new Vector2(47f, 73f), new Vector2(47f, 59f), highlight);
            for (int x = 19; x <= 43; x++)
            {
                for (int y = 41; y <= 55; y++) { pixels[x * size + y] = ebony; }
            }
            for (int x = 23; x <= 41; x++)
            {
                for (int y = 45; y <= 52; y++) { pixels[x * size + y] = bronze; }
            }

            _spawnIconTexture.SetPixels32(pixels);
            _spawnIconTexture.Apply(false, false);
            _spawnIconSprite = Sprite.Create(_spawnIconTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _spawnIconSprite.name = "WayfarerRecall_SpawnHouse";
            return _spawnIconSprite;
        }

        /// <summary>
        /// Builds and caches the crosshair icon for the Last Location button from distance bands
        /// around the centre, plus four bars.
        /// </summary>
        private Sprite CreateLocationIconSprite()
        {
            if (_locationIconSprite != null) { return _locationIconSprite; }

            const int size = 96;
            _locationIconTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "WayfarerRecall_LocationIconTexture",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            var transparent = new Color32(0, 0, 0, 0);
            var ebony = new Color32(55, 35, 17, 255);
            var bronze = new Color32(145, 88, 24, 255);
            var gold = new Color32(222, 173, 65, 255);
            var highlight = new Color32(255, 226, 139, 255);
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) { pixels[i] = transparent; }

            // A crosshair locator made from rings and thick gold bars.
            var center = new Vector2(47.5f, 47.5f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    // Bands by distance from centre: 30–35 ebony, 24–30 gold, 18–24 left
                    // transparent, 14–18 ebony, 8–14 bronze, under 8 highlight. For example, a
                    // pixel 20 units out stays transparent.
                    if (distance >= 30f && distance <= 35f) { pixels[y * size + x] = ebony; }
                    else if (distance >= 24f && distance < 30f) { pixels[y * size + x] = gold; }
                    else if (distance >= 14f && distance <= 18f) { pixels[y * size + x] = ebony; }
                    else if (distance < 14f) { pixels[y * size + x] = distance >= 8f ? bronze : highlight; }
                }
            }

            // Top, bottom, left and right markers.
            for (int y = 73; y <= 90; y++)
            {
                for (int x = 45; x <= 50; x++) { pixels[y * size + x] = ebony; }
            }
            for (int y = 76; y <= 88; y++)
            {
                for (int x = 47; x <= 48; x++) { pixels[y * size + x] = gold; }
            }
            for (int y = 5; y <= 22; y++)
            {
                for (int x = 45; x <= 50; x++) { pixels[y * size + x] = ebony; }
            }
            for (int y = 7; y <= 19; y++)
            {
                for (int x = 47; x <= 48; x++) { pixels[y * size + x] = gold; }
            }
            for (int y = 45; y <= 50; y++)
            {
                for (int x = 5; x <= 22; x++) { pixels[y * size + x] = ebony; }
            }
            for (int y = 47; y <= 48; y++)
            {
                for (int x = 7; x <= 19; x++) { pixels[y * size + x] = gold; }
            }
            for (int y = 45; y <= 50; y++)
            {
                for (int x = 73; x <= 90; x++) { pixels[y * size + x] = ebony; }
            }
            for (int y = 47; y <= 48; y++)
            {
                for (int x = 76; x <= 88; x++) { pixels[y * size + x] = gold; }
            }

            _locationIconTexture.SetPixels32(pixels);
            _locationIconTexture.Apply(false, false);
            _locationIconSprite = Sprite.Create(_locationIconTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _locationIconSprite.name = "WayfarerRecall_LastLocationCrosshair";
            return _locationIconSprite;
        }

        /// <summary>
        /// Builds and caches the Last Boat icon: a hull from two ebony triangles with gold and
        /// bronze insets, then a mast band and a triangular sail, each painted over the previous
        /// layers.
        /// </summary>
        private Sprite CreateBoatIconSprite()
        {
            if (_boatIconSprite != null) { return _boatIconSprite; }

            const int size = 96;
            _boatIconTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "WayfarerRecall_BoatIconTexture",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            var transparent = new Color32(0, 0, 0, 0);
            var ebony = new Color32(55, 35, 17, 255);
            var bronze = new Color32(145, 88, 24, 255);
            var gold = new Color32(222, 173, 65, 255);
            var highlight = new Color32(255, 226, 139, 255);
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) { pixels[i] = transparent; }

            // Flat hull, mast and sail.
            FillTriangle(pixels, size, new Vector2(15f, 34f), new Vector2(81f, 34f), new Vector2(66f, 17f), ebony);
            FillTriangle(pixels, size, new Vector2(15f, 34f), new Vector2(66f, 17f), new Vector2(29f, 17f), ebony);
            FillTriangle(pixels, size, new Vector2(22f, 32f), new Vector2(74f, 32f), new Vector2(63f, 21f), gold);
            FillTriangle(pixels, size, new Vector2(22f, 32f), new Vector2(63f, 21f), new Vector2(32f, 21f), bronze);
            for (int x = 33; x <= 76; x++)
            {
                for (int y = 46; y <= 50; y++) { pixels[x * size + y] = ebony; }
            }
            for (int x = 35; x <= 74; x++)
            {
                for (int y = 47; y <= 49; y++) { pixels[x * size + y] = highlight; }
            }
            FillTriangle(pixels, size, new Vector2(50f, 72f), new Vector2(50f, 40f), new Vector2(76f, 46f), ebony);
            FillTriangle(pixels, size, new Vector2(53f, 67f), new Vector2(53f, 44f), new Vector2(70f, 48f), gold);
            FillTriangle(pixels, size, new Vector2(54f, 63f), new Vector2(54f, 48f), new Vector2(62f, 50f), highlight);

            _boatIconTexture.SetPixels32(pixels);
            _boatIconTexture.Apply(false, false);
            _boatIconSprite = Sprite.Create(_boatIconTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _boatIconSprite.name = "WayfarerRecall_LastBoat";
            return _boatIconSprite;
        }

        /// <summary>
        /// Builds and caches the Last Death icon. Eight ebony triangles form the four flared arms,
        /// eight coloured triangles repaint each arm's inset in gold and bronze halves, and two
        /// diamonds finish the centre.
        /// </summary>
        private Sprite CreateDeathIconSprite()
        {
            if (_deathIconSprite != null) { return _deathIconSprite; }

            const int size = 96;
            _deathIconTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "WayfarerRecall_DeathIconTexture",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            var transparent = new Color32(0, 0, 0, 0);
            var ebony = new Color32(55, 35, 17, 255);
            var bronze = new Color32(145, 88, 24, 255);
            var gold = new Color32(222, 173, 65, 255);
            var highlight = new Color32(255, 226, 139, 255);
            var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) { pixels[i] = transparent; }

            // Maltese cross: four flared arms around a central diamond.
            FillTriangle(pixels, size, new Vector2(42f, 48f), new Vector2(54f, 48f), new Vector2(67f, 82f), ebony);
            FillTriangle(pixels, size, new Vector2(42f, 48f), new Vector2(67f, 82f), new Vector2(29f, 82f), ebony);
            FillTriangle(pixels, size, new Vector2(42f, 48f), new Vector2(29f, 14f), new Vector2(67f, 14f), ebony);
            FillTriangle(pixels, size, new Vector2(42f, 48f), new Vector2(67f, 14f), new Vector2(54f, 48f), ebony);
            FillTriangle(pixels, size, new Vector2(48f, 42f), new Vector2(48f, 54f), new Vector2(14f, 67f), ebony);
            FillTriangle(pixels, size, new Vector2(48f, 42f), new Vector2(14f, 67f), new Vector2(14f, 29f), ebony);
            FillTriangle(pixels, size, new Vector2(48f, 42f), new Vector2(82f, 29f), new Vector2(82f, 67f), ebony);
            FillTriangle(pixels, size, new Vector2(48f, 42f), new Vector2(82f, 67f), new Vector2(48f, 54f), ebony);
            FillTriangle(pixels, size, new Vector2(44f, 49f), new Vector2(52f, 49f), new Vector2(61f, 76f), gold);
            FillTriangle(pixels, size, new Vector2(44f, 49f), new Vector2(61f, 76f), new Vector2(35f, 76f), bronze);
            FillTriangle(pixels, size, new Vector2(44f, 47f), new Vector2(35f, 20f), new Vector2(61f, 20f), bronze);
            FillTriangle(pixels, size, new Vector2(44f, 47f), new Vector2(61f, 20f), new Vector2(52f, 47f), gold);
            FillTriangle(pixels, size, new Vector2(47f, 44f), new Vector2(47f, 52f), new Vector2(20f, 61f), gold);
            FillTriangle(pixels, size, new Vector2(47f, 44f), new Vector2(20f, 61f), new Vector2(20f, 35f), bronze);
            FillTriangle(pixels, size, new Vector2(49f, 44f), new Vector2(76f, 35f), new Vector2(76f, 61f), bronze);
            FillTriangle(pixels, size, new Vector2(49f, 44f), new Vector2(76f, 61f), new Vector2(49f, 52f), gold);
            FillTriangle(pixels, size, new Vector2(48f, 34f), new Vector2(62f, 48f), new Vector2(48f, 62f), ebony);
            FillTriangle(pixels, size, new Vector2(48f, 34f), new Vector2(48f, 62f), new Vector2(34f, 48f), ebony);
            FillTriangle(pixels, size, new Vector2(48f, 39f), new Vector2(57f, 48f), new Vector2(48f, 57f), highlight);
            FillTriangle(pixels, size, new Vector2(48f, 39f), new Vector2(48f, 57f), new Vector2(39f, 48f), gold);

            _deathIconTexture.SetPixels32(pixels);
            _deathIconTexture.Apply(false, false);
            _deathIconSprite = Sprite.Create(_deathIconTexture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _deathIconSprite.name = "WayfarerRecall_LastDeathMalteseCross";
            return _deathIconSprite;
        }

        /// <summary>
        /// Paints a ring 31–35 units from the centre. The 32.5–33.5 band is gold, and the parts
        /// inside and outside it use the outline colour, giving a gold line with dark edges.
        /// </summary>
        private static void DrawCompassRing(Color32[] pixels, int size, Vector2 center, Color32 outline, Color32 gold)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    if (distance >= 31f && distance <= 35f)
                    {
                        pixels[y * size + x] = distance < 32.5f || distance > 33.5f ? outline : gold;
                    }
                }
            }
        }

        /// <summary>
        /// Draws one compass point as an outline triangle with a smaller fill triangle inside.
        /// North example: direction (0,43) gives tip (47.5,90.5), base centre (47.5,42.5), and base
        /// corners (37.5,42.5) and (57.5,42.5).
        /// </summary>
        private static void DrawCompassPoint(Color32[] pixels, int size, Vector2 center, Vector2 direction, float halfWidth, Color32 outline, Color32 fill)
        {
            var tip = center + direction;
            // The base sits 5 units behind the centre, so neighbouring points overlap there and
            // the centre disc can cover the joins.
            var baseCenter = center - direction.normalized * 5f;
            // Rotating the direction by 90 degrees and scaling it to halfWidth gives the offset
            // from the base centre to each base corner.
            var side = new Vector2(-direction.y, direction.x).normalized * halfWidth;
            var left = baseCenter + side;
            var right = baseCenter - side;
            FillTriangle(pixels, size, tip, left, right, outline);
            // The inner triangle pulls the tip to 88 percent and the base corners to 72 percent of
            // their distance from the centre, leaving a visible outline border. For north, the
            // inner tip is at y = 47.5 + 0.88*43 ≈ 85.3.
            var innerTip = Vector2.Lerp(center, tip, 0.88f);
            var innerLeft = Vector2.Lerp(center, left, 0.72f);
            var innerRight = Vector2.Lerp(center, right, 0.72f);
            FillTriangle(pixels, size, innerTip, innerLeft, innerRight, fill);
        }

        /// <summary>
        /// Fills a disc of radius 9 around the centre: fill colour inside 6.5 and the outline
        /// colour from 6.5 to 9.
        /// </summary>
        private static void DrawCompassCenter(Color32[] pixels, int size, Vector2 center, Color32 outline, Color32 fill)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x, y), center);
                    if (distance <= 9f) { pixels[y * size + x] = distance >= 6.5f ? outline : fill; }
                }
            }
        }

        /// <summary>
        /// Rasterises a triangle into the pixel array by testing each pixel centre in the clamped
        /// bounding box. A pixel is filled unless it lies on both sides of the edges, so points on
        /// an edge count as inside and either vertex winding works.
        /// </summary>
        private static void FillTriangle(Color32[] pixels, int size, Vector2 a, Vector2 b, Vector2 c, Color32 color)
        {
            // Clamping the box to 0..size-1 lets vertices lie outside the texture without indexing
            // past the array.
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x))), 0, size - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x))), 0, size - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y))), 0, size - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y))), 0, size - 1);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Sampling at +0.5 tests the pixel's centre rather than its corner.
                    var point = new Vector2(x + 0.5f, y + 0.5f);
                    float area1 = TriangleSign(point, a, b);
                    float area2 = TriangleSign(point, b, c);
                    float area3 = TriangleSign(point, c, a);
                    bool hasNegative = area1 < 0f || area2 < 0f || area3 < 0f;
                    bool hasPositive = area1 > 0f || area2 > 0f || area3 > 0f;
                    if (!(hasNegative && hasPositive)) { pixels[y * size + x] = color; }
                }
            }
        }

        /// <summary>
        /// Two-dimensional cross product: its sign tells which side of the line through a and b the
        /// point lies on, and zero means it is on the line.
        /// </summary>
        private static float TriangleSign(Vector2 point, Vector2 a, Vector2 b)
        {
            return (point.x - b.x) * (a.y - b.y) - (a.x - b.x) * (point.y - b.y);
        }

        /// <summary>
        /// Gives a built object the game's tooltip behaviour by copying the tooltip prefab from the
        /// template. If the template has none, the PvP toggle's tooltip is used. When neither has
        /// one, no tooltip is added.
        /// </summary>
        private static void AddNativeTooltip(GameObject target, GameObject source, string text)
        {
            if (target == null || source == null) { return; }
            UITooltip sourceTooltip = source.GetComponentInChildren<UITooltip>(true);
            if (sourceTooltip == null && InventoryGui.instance != null && InventoryGui.instance.m_pvp != null)
            {
                sourceTooltip = InventoryGui.instance.m_pvp.gameObject.GetComponent<UITooltip>();
            }
            if (sourceTooltip == null) { return; }
            UITooltip tooltip = target.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = sourceTooltip.m_tooltipPrefab;
            tooltip.m_text = text;
            tooltip.m_topic = string.Empty;
        }
        /// <summary>
        /// Builds the hidden menu under the HUD root: a full-screen blocker, then a centred panel
        /// holding the title, four recall icon buttons, the player dropdown, the options container,
        /// the status text and three action buttons. Positions are finalised by UpdatePlayerMenuUi.
        /// </summary>
        private void CreatePlayerMenu(InventoryGui inventory)
        {
            Hud hud = Hud.instance;
            if (hud == null) { throw new InvalidOperationException("The Valheim HUD was not available."); }

            Transform hudRoot = hud.transform;
            Component nativeSocialPanel = inventory.m_pvp;
            Transform nativeSocialParent = nativeSocialPanel != null ? nativeSocialPanel.transform.parent : null;
            Transform nativeSocialBackground = nativeSocialParent != null ? nativeSocialParent.Find("Bkg") : null;

            // The panel background is copied from the social panel's "Bkg" image. Failing that, it
            // comes from an image on or above the crafting panel, or from the template button's
            // target graphic.
            Component backgroundSource = null;
            if (nativeSocialBackground != null)
            {
                backgroundSource = FindImageComponent(nativeSocialBackground.gameObject);
            }
            if (backgroundSource == null)
            {
                backgroundSource = FindImageComponent(inventory.m_crafting != null ? inventory.m_crafting.gameObject : _nativeButtonSource.gameObject)
                    ?? FindButtonComponent(_nativeButtonSource != null ? _nativeButtonSource.gameObject : null)?.targetGraphic;
            }
            if (backgroundSource == null) { throw new InvalidOperationException("A Valheim panel image could not be found."); }

            // A modal catcher covers the HUD and takes the mouse while the player menu owns input.
            _playerMenuBlocker = CreateImageObject("WayfarerRecall_PlayerMenuBlocker", hudRoot, backgroundSource);
            // Stretching to anchors 0..1 with zero offsets makes the blocker cover the whole HUD,
            // so clicks behind the panel hit it instead of game UI.
            RectTransform blockerRect = _playerMenuBlocker.GetComponent<RectTransform>();
            blockerRect.anchorMin = Vector2.zero;
            blockerRect.anchorMax = Vector2.one;
            blockerRect.offsetMin = Vector2.zero;
            blockerRect.offsetMax = Vector2.zero;
            blockerRect.localScale = Vector3.one;
            Component blockerImage = FindImageComponent(_playerMenuBlocker);
            // Clearing the sprite turns the copied Image into a flat rectangle tinted by the
            // colour set below.
            if (blockerImage is Image image) { image.sprite = null; }
            if (blockerImage is Graphic blockerGraphic)
            {
                // Black at 62 percent opacity dims the scene behind the menu, and raycastTarget
                // makes the blocker take the mouse.
                blockerGraphic.color = new Color(0f, 0f, 0f, 0.62f);
                blockerGraphic.raycastTarget = true;
            }

            // Keep the panel small and visibly separate from Valheim's full-screen menus.
            _playerMenuPanel = CreateImageObject("WayfarerRecall_PlayerMenu", hudRoot, backgroundSource);
            RectTransform rootRect = _playerMenuPanel.GetComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;
            // Starting size only. UpdatePlayerMenuUi recalculates the height every time the list
            // or dropdown changes.
            rootRect.sizeDelta = new Vector2(460f, 230f);
            rootRect.localScale = Vector3.one;
            Graphic menuGraphic = FindImageComponent(_playerMenuPanel) as Graphic;
            if (menuGraphic != null) { menuGraphic.raycastTarget = true; }

            // One-line title at the top.
            GameObject title = CreateNativeLabel(_playerMenuPanel.transform, "WayfarerRecall_Title", "Port to Player");
            SetTopRect(title, 18f, 220f, 32f);
            TMP_Text titleText = title.GetComponentInChildren<TMP_Text>(true);
            if (titleText != null) { titleText.fontSize = 24f; }

            // Picks the icon by label, with any label not listed falling back to the boat icon.
            // The object name drops spaces, so "Last Location" gives
            // "WayfarerRecall_LastLocationButton". The buttons are 34x34, 14 units from the top.
            void AddHeaderButton(string label, float x, string tooltip, Action action)
            {
                SetTopRect(CreateHeaderIconButton(_playerMenuPanel.transform, "WayfarerRecall_" + label.Replace(" ", string.Empty) + "Button", label == "Spawn" ? CreateSpawnIconSprite() : label == "Last Location" ? CreateLocationIconSprite() : label == "Last Death" ? CreateDeathIconSprite() : CreateBoatIconSprite(), tooltip, action),
                    14f, 34f, 34f, x);
            }
            // Offsets of ±125 and ±185 from centre place two icons on each side of the 220-wide
            // title.
            AddHeaderButton("Spawn", -185f, "Return to Spawn", () => { RecallFromPlayerMenu(RecallSpawn); });
            AddHeaderButton("Last Location", -125f, "Last Location", () => { RecallFromPlayerMenu(RecallLastLocation); });
            AddHeaderButton("Last Boat", 125f, "Last Boat", () => { RecallFromPlayerMenu(RecallBoat); });
            AddHeaderButton("Last Death", 185f, "Last Death", () => { RecallFromPlayerMenu(RecallDeath); });

            // The dropdown shows the selected player's name; clicking it expands/collapses the player list.
            _playerDropdownButton = CreateStyledButton(_playerMenuPanel.transform, "WayfarerRecall_PlayerDropdown", "No players connected", () => { TogglePlayerDropdown(); });
            SetTopRect(_playerDropdownButton, 58f, 410f, 38f);

            // Container with no graphic. UpdatePlayerMenuUi places it under the dropdown and sizes
            // it to the visible option buttons.
            _playerOptionsRoot = new GameObject("WayfarerRecall_PlayerOptions", typeof(RectTransform));
            _playerOptionsRoot.transform.SetParent(_playerMenuPanel.transform, false);

            _playerStatusLabel = CreateNativeLabel(_playerMenuPanel.transform, "WayfarerRecall_Status", "No other players are currently connected.");
            TMP_Text statusText = _playerStatusLabel.GetComponentInChildren<TMP_Text>(true);
            if (statusText != null) { statusText.fontSize = _playerStatusFontSize.Value; }

            _playerPortButton = CreateStyledButton(_playerMenuPanel.transform, "WayfarerRecall_Port", "Port", PortToSelectedPlayer);
            _playerRefreshButton = CreateStyledButton(_playerMenuPanel.transform, "WayfarerRecall_Refresh", "Refresh", RefreshPlayerList);
            _playerCloseButton = CreateStyledButton(_playerMenuPanel.transform, "WayfarerRecall_Close", "Close", () => { ClosePlayerMenu(); });

            // Blocker first, then panel, both as last siblings, so the panel draws above the
            // blocker and both draw above the rest of the HUD.
            _playerMenuBlocker.transform.SetAsLastSibling();
            _playerMenuPanel.transform.SetAsLastSibling();
            // The menu starts hidden, and OpenPlayerMenu activates it.
            _playerMenuBlocker.SetActive(false);
            _playerMenuPanel.SetActive(false);
            UpdatePlayerMenuUi();
        }

        /// <summary>
        /// Adds a component of the same runtime type as the source (Image or RawImage), then copies
        /// its material and colour, and for an Image its sprite and slicing settings, so the new
        /// object looks like the native panel.
        /// </summary>
        private GameObject CreateImageObject(string name, Transform parent, Component imageSource)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            gameObject.transform.SetParent(parent, false);
            Component copy = gameObject.AddComponent(imageSource.GetType());
            if (imageSource is Graphic sourceGraphic && copy is Graphic copyGraphic)
            {
                copyGraphic.material = sourceGraphic.material;
                copyGraphic.color = sourceGraphic.color;
            }
            if (imageSource is Image sourceImage && copy is Image copyImage)
            {
                copyImage.sprite = sourceImage.sprite;
                copyImage.overrideSprite = sourceImage.overrideSprite;
                copyImage.type = sourceImage.type;
                copyImage.fillCenter = sourceImage.fillCenter;
                copyImage.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
            }
            return gameObject;
        }

        /// <summary>
        /// Creates a label with the same runtime text type as _nativeTextSource and copies its
        /// font, size, colour and alignment. The object stays inactive while it is set up and is
        /// activated at the end.
        /// </summary>
        private GameObject CreateNativeLabel(Transform parent, string name, string text)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            gameObject.SetActive(false);
            gameObject.transform.SetParent(parent, false);
            Component copy = gameObject.AddComponent(_nativeTextSource.GetType());
            if (_nativeTextSource is TMP_Text source && copy is TMP_Text label)
            {
                label.font = source.font;
                label.fontSharedMaterial = source.fontSharedMaterial;
                label.fontSize = source.fontSize;
                label.fontStyle = source.fontStyle;
                label.color = source.color;
                label.alignment = source.alignment;
                label.overflowMode = source.overflowMode;
            }
            if (copy is TMP_Text copiedLabel)
            {
                // Wrapping is enabled so long status messages break into lines, and raycasts are
                // off so the label never blocks clicks meant for buttons.
                copiedLabel.textWrappingMode = TextWrappingModes.Normal;
                copiedLabel.raycastTarget = false;
                copiedLabel.text = text;
            }
            gameObject.SetActive(true);
            return gameObject;
        }

        /// <summary>
        /// Builds an icon-only button that takes its colour transitions and navigation from the
        /// native template, but draws the given sprite instead of cloning the template's visuals.
        /// </summary>
        private GameObject CreateHeaderIconButton(Transform parent, string name, Sprite iconSprite, string tooltipText, Action callback)
        {
            Button buttonStyle = FindButtonComponent(_nativeButtonSource != null ? _nativeButtonSource.gameObject : null);
            if (buttonStyle == null) { throw new InvalidOperationException("A Valheim button style was not available."); }

            var iconButton = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            iconButton.transform.SetParent(parent, false);
            Image image = iconButton.GetComponent<Image>();
            image.sprite = iconSprite;
            image.overrideSprite = iconSprite;
            image.color = Color.white;
            image.raycastTarget = true;
            image.preserveAspect = true;

            Button button = iconButton.GetComponent<Button>();
            button.transition = buttonStyle.transition;
            button.colors = buttonStyle.colors;
            button.navigation = buttonStyle.navigation;
            button.targetGraphic = image;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => { callback(); });
            AddNativeTooltip(iconButton, _nativeButtonSource.gameObject, tooltipText);
            return iconButton;
        }

        /// <summary>
        /// Clones the whole native tab button, children included, then overwrites every label under
        /// it and replaces its click handler. It is kept inactive during the changes and activated
        /// at the end.
        /// </summary>
        private GameObject CreateStyledButton(Transform parent, string name, string text, Action callback)
        {
            GameObject gameObject = UnityEngine.Object.Instantiate(_nativeButtonSource.gameObject, parent, false);
            gameObject.name = name;
            gameObject.SetActive(false);
            SetAllUiText(gameObject, text);
            BindNativeButton(gameObject, callback);
            gameObject.SetActive(true);
            return gameObject;
        }

        /// <summary>
        /// Anchors and pivots the rect at its parent's top centre, so top is the distance down from
        /// the parent's top edge and x is the horizontal offset from the centre. Missing objects
        /// are ignored.
        /// </summary>
        private static void SetTopRect(GameObject gameObject, float top, float width, float height, float x = 0f)
        {
            RectTransform rect = gameObject != null ? gameObject.GetComponent<RectTransform>() : null;
            if (rect == null) { return; }
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -top);
            rect.localScale = Vector3.one;
            rect.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// The dropdown can only open when there is at least one destination: with an empty list,
        /// every click leaves it closed.
        /// </summary>
        private void TogglePlayerDropdown()
        {
            _playerDropdownOpen = _playerDestinations.Count > 0 && !_playerDropdownOpen;
            UpdatePlayerMenuUi();
        }
        /// <summary>
        /// Indexes outside the current list are ignored. A valid pick also collapses the dropdown.
        /// </summary>
        private void SelectPlayer(int index)
        {
            if (index < 0 || index >= _playerDestinations.Count) { return; }
            _selectedPlayerIndex = index;
            _playerDropdownOpen = false;
            UpdatePlayerMenuUi();
        }

        /// <summary>
        /// Builds the UI on demand if needed and refreshes the list before showing the menu, so it
        /// never opens with stale players. The dropdown always starts collapsed.
        /// </summary>
        private void OpenPlayerMenu()
        {
            EnsurePlayerTravelUi();
            // When attaching has failed, the menu reports an error instead of opening, and no
            // cursor flag is set.
            if (_playerMenuPanel == null || _playerMenuBlocker == null)
            {
                ShowError("The player menu could not be attached to the HUD; see the BepInEx log.");
                return;
            }
            RefreshPlayerList();
            _playerMenuOpen = true;
            _playerMenuCursorActive = true;
            _playerDropdownOpen = false;
            _playerMenuBlocker.SetActive(true);
            _playerMenuPanel.SetActive(true);
            // Re-raising both objects keeps the menu above any HUD elements added since it was
            // created.
            _playerMenuBlocker.transform.SetAsLastSibling();
            _playerMenuPanel.transform.SetAsLastSibling();
            UpdatePlayerMenuUi();
        }

        /// <summary>
        /// Safe to call when the UI was never built, since each object is null-checked. Clearing
        /// the cursor flag lets the camera and combat input resume.
        /// </summary>
        private void ClosePlayerMenu()
        {
            _playerMenuOpen = false;
            _playerMenuCursorActive = false;
            _playerDropdownOpen = false;
            if (_playerMenuBlocker != null) { _playerMenuBlocker.SetActive(false); }
            if (_playerMenuPanel != null) { _playerMenuPanel.SetActive(false); }
        }

        /// <summary>
        /// Closes the menu before running the recall, so the cursor flag is cleared and the menu is
        /// gone before any teleport starts.
        /// </summary>
        private void RecallFromPlayerMenu(Action<Player> recallAction)
        {
            Player player = Player.m_localPlayer;
            if (player == null || recallAction == null) { return; }
            ClosePlayerMenu();
            recallAction(player);
        }

        /// <summary>
        /// Rebuilds the list of other connected players, sorted by name. The selection follows the
        /// same character even when the sorted order changes.
        /// </summary>
        private void RefreshPlayerList()
        {
            ZDOID selectedId = ZDOID.None;
            if (_playerDestinations.Count > 0 && _selectedPlayerIndex >= 0 && _selectedPlayerIndex < _playerDestinations.Count)
            {
                // The selection is remembered by character id rather than index, because joins and
                // leaves shift indexes.
                selectedId = _playerDestinations[_selectedPlayerIndex].CharacterId;
            }
            _playerDestinations.Clear();

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || ZNet.instance == null)
            {
                _selectedPlayerIndex = 0;
                FinishPlayerListRefresh();
                return;
            }
            ZDOID localCharacter = localPlayer.GetZDOID();
            List<ZNet.PlayerInfo> playerList = ZNet.instance.GetPlayerList();
            if (playerList != null)
            {
                foreach (ZNet.PlayerInfo playerInfo in playerList)
                {
                    // Entries without a character id, and the local player's own entry, are
                    // skipped.
                    if (playerInfo.m_characterID.IsNone() || playerInfo.m_characterID == localCharacter) { continue; }
                    string name = GetPlayerDisplayName(playerInfo);
                    _playerDestinations.Add(new PlayerDestination(name, playerInfo.m_characterID, playerInfo.m_publicPosition, playerInfo.m_position));
                }
            }
            // Case-insensitive ordinal sort, so "alice" and "Bob" sort as alice, Bob.
            _playerDestinations.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));

            // Falls back to the first entry when the previous choice has left or nothing was
            // selected.
            _selectedPlayerIndex = 0;
            if (!selectedId.IsNone())
            {
                for (int i = 0; i < _playerDestinations.Count; i++)
                {
                    if (_playerDestinations[i].CharacterId == selectedId) { _selectedPlayerIndex = i; break; }
                }
            }
            // The refresh timer is only advanced on this path. On the early return, Update tries
            // again on the next frame.
            _nextPlayerListRefreshTime = Time.unscaledTime + PlayerListRefreshSeconds;
            FinishPlayerListRefresh();
        }
        /// <summary>
        /// Builds a signature such as "&lt;id&gt;:Alice:True|" per player and rebuilds the option
        /// buttons only when it differs, so the once-per-second refresh does not recreate buttons
        /// needlessly.
        /// </summary>
        private void FinishPlayerListRefresh()
        {
            string listSignature = string.Empty;
            foreach (PlayerDestination destination in _playerDestinations)
            {
                listSignature += destination.CharacterId + ":" + destination.Name + ":" + destination.HasPublicPosition + "|";
            }
            if (!string.Equals(listSignature, _playerListSignature, StringComparison.Ordinal))
            {
                _playerListSignature = listSignature;
                RebuildPlayerOptionButtons();
            }
            UpdatePlayerMenuUi();
        }

        /// <summary>
        /// Replaces the dropdown option buttons, one per destination up to nine. Later players are
        /// left without a button.
        /// </summary>
        private void RebuildPlayerOptionButtons()
        {
            foreach (GameObject optionButton in _playerOptionButtons)
            {
                if (optionButton != null) { UnityEngine.Object.Destroy(optionButton); }
            }
            _playerOptionButtons.Clear();
            if (_playerOptionsRoot == null || _nativeButtonSource == null) { return; }

            const int maxVisibleOptions = 9;
            int optionCount = Mathf.Min(_playerDestinations.Count, maxVisibleOptions);
            for (int index = 0; index < optionCount; index++)
            {
                // Copying the loop variable gives each click handler its own index.
                int optionIndex = index;
                PlayerDestination destination = _playerDestinations[index];
                // Players hiding their map position are still listed, with a suffix, so they can
                // be selected and shown as unavailable.
                string label = destination.Name + (destination.HasPublicPosition ? string.Empty : " — location hidden");
                GameObject option = CreateStyledButton(_playerOptionsRoot.transform, "WayfarerRecall_PlayerOption_" + index, label, () => { SelectPlayer(optionIndex); });
                _playerOptionButtons.Add(option);
            }
        }

        /// <summary>
        /// Refreshes the labels and the Port button's enabled state from the selection, then lays
        /// out the controls from the top down and resizes the panel to fit.
        /// </summary>
        private void UpdatePlayerMenuUi()
        {
            if (_playerMenuPanel == null) { return; }
            // With no destinations, the selection is reset, the dropdown is forced shut and Port
            // is disabled.
            if (_playerDestinations.Count == 0)
            {
                _selectedPlayerIndex = 0;
                _playerDropdownOpen = false;
                SetAllUiText(_playerDropdownButton, "No players connected");
                SetAllUiText(_playerStatusLabel, "No other players are currently connected.");
                SetNativeButtonInteractable(_playerPortButton, false);
            }
            else
            {
                // Clamping covers a list that shrank since the last selection. The Port button is
                // only enabled for a player sharing their position.
                _selectedPlayerIndex = Mathf.Clamp(_selectedPlayerIndex, 0, _playerDestinations.Count - 1);
                PlayerDestination selectedPlayer = _playerDestinations[_selectedPlayerIndex];
                SetAllUiText(_playerDropdownButton, selectedPlayer.Name + (selectedPlayer.HasPublicPosition ? string.Empty : " — location hidden"));
                SetAllUiText(_playerStatusLabel, selectedPlayer.HasPublicPosition ? "Travel arrives just beside this player's shared map position." : "This player is hiding their map position, so travel to them is unavailable.");
                SetNativeButtonInteractable(_playerPortButton, selectedPlayer.HasPublicPosition);
            }

            // Options take space only while the dropdown is open, up to nine rows.
            int optionCount = _playerDropdownOpen ? Mathf.Min(_playerOptionButtons.Count, 9) : 0;
            if (_playerOptionsRoot != null)
            {
                _playerOptionsRoot.SetActive(_playerDropdownOpen && optionCount > 0);
                // The container starts 102 units from the top and is 36 units tall per visible
                // row. Each 34-unit option sits at index*36 inside it, leaving a 2-unit gap.
                SetTopRect(_playerOptionsRoot, 102f, 410f, optionCount * 36f);
            }
            for (int index = 0; index < _playerOptionButtons.Count; index++)
            {
                GameObject optionButton = _playerOptionButtons[index];
                optionButton.SetActive(_playerDropdownOpen && index < optionCount);
                SetTopRect(optionButton, index * 36f, 410f, 34f);
            }

            // Layout example: closed dropdown gives status at 110, buttons at 174 and panel height
            // 232. With three rows open, status is at 218, buttons at 282 and height 340.
            float statusTop = 110f + optionCount * 36f;
            float buttonY = statusTop + 64f;
            SetTopRect(_playerStatusLabel, statusTop, 410f, 54f);
            SetTopRect(_playerPortButton, buttonY, 126f, 38f, -142f);
            SetTopRect(_playerRefreshButton, buttonY, 126f, 38f, 0f);
            SetTopRect(_playerCloseButton, buttonY, 126f, 38f, 142f);
            float panelHeight = buttonY + 58f;
            RectTransform panelRect = _playerMenuPanel.GetComponent<RectTransform>();
            if (panelRect != null) { panelRect.sizeDelta = new Vector2(460f, panelHeight); }
        }

        /// <summary>
        /// Looks for an Image or RawImage on the object, its parent or its grandparent, stopping
        /// after three levels. Matching is by full type name, so subclasses of those types are not
        /// matched.
        /// </summary>
        private static Component FindImageComponent(GameObject gameObject)
        {
            if (gameObject == null) { return null; }
            Transform current = gameObject.transform;
            for (int depth = 0; current != null && depth < 3; depth++, current = current.parent)
            {
                foreach (Component component in current.gameObject.GetComponents<Component>())
                {
                    // Destroyed or missing component entries can come back null and are skipped.
                    if (component == null) { continue; }
                    string typeName = component.GetType().FullName;
                    if (typeName == "UnityEngine.UI.Image" || typeName == "UnityEngine.UI.RawImage") { return component; }
                }
            }
            return null;
        }

        private static Button FindButtonComponent(GameObject gameObject)
        {
            if (gameObject == null) { return null; }
            return gameObject.GetComponent<Button>();
        }

        /// <summary>
        /// Sets every TMP_Text below the object, inactive ones included, so cloned buttons with
        /// several text children show the same text.
        /// </summary>
        private static void SetAllUiText(GameObject gameObject, string text)
        {
            if (gameObject == null) { return; }
            foreach (TMP_Text label in gameObject.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label != null) { label.text = text; }
            }
        }

        private static void SetNativeButtonInteractable(GameObject gameObject, bool interactable)
        {
            Button button = FindButtonComponent(gameObject);
            if (button != null) { button.interactable = interactable; }
        }

        /// <summary>
        /// Throws when the clone lacks a Button, which sends EnsurePlayerTravelUi into its cleanup
        /// and retry path. A fresh event replaces any handlers the template carried.
        /// </summary>
        private static void BindNativeButton(GameObject gameObject, Action callback)
        {
            Button button = FindButtonComponent(gameObject);
            if (button == null) { throw new InvalidOperationException("A cloned Valheim button did not contain a Button component."); }
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => { callback(); });
        }

        /// <summary>
        /// Destroys the HUD roots and every generated texture and sprite, then clears all
        /// references. Option buttons are children of the panel and go with it, so their list is
        /// only cleared.
        /// </summary>
        private void DestroyPlayerTravelUi()
        {
            if (_minimapPlayerButton != null) { UnityEngine.Object.Destroy(_minimapPlayerButton); }
            if (_playerMenuBlocker != null) { UnityEngine.Object.Destroy(_playerMenuBlocker); }
            if (_playerMenuPanel != null) { UnityEngine.Object.Destroy(_playerMenuPanel); }
            if (_compassSprite != null) { UnityEngine.Object.Destroy(_compassSprite); }
            if (_compassTexture != null) { UnityEngine.Object.Destroy(_compassTexture); }
            if (_spawnIconSprite != null) { UnityEngine.Object.Destroy(_spawnIconSprite); }
            if (_spawnIconTexture != null) { UnityEngine.Object.Destroy(_spawnIconTexture); }
            if (_locationIconSprite != null) { UnityEngine.Object.Destroy(_locationIconSprite); }
            if (_locationIconTexture != null) { UnityEngine.Object.Destroy(_locationIconTexture); }
            if (_boatIconSprite != null) { UnityEngine.Object.Destroy(_boatIconSprite); }
            if (_boatIconTexture != null) { UnityEngine.Object.Destroy(_boatIconTexture); }
            if (_deathIconSprite != null) { UnityEngine.Object.Destroy(_deathIconSprite); }
            if (_deathIconTexture != null) { UnityEngine.Object.Destroy(_deathIconTexture); }
            _minimapPlayerButton = null;
            _playerMenuBlocker = null;
            _playerMenuPanel = null;
            _playerDropdownButton = null;
            _playerOptionsRoot = null;
            _playerStatusLabel = null;
            _playerPortButton = null;
            _playerRefreshButton = null;
            _playerCloseButton = null;
            _nativeButtonSource = null;
            _nativeTextSource = null;
            _compassSprite = null;
            _compassTexture = null;
            _spawnIconSprite = null;
            _spawnIconTexture = null;
            _locationIconSprite = null;
            _locationIconTexture = null;
            _boatIconSprite = null;
            _boatIconTexture = null;
            _deathIconSprite = null;
            _deathIconTexture = null;
            _attachedInventoryGui = null;
            _playerOptionButtons.Clear();
            // Resetting the signature makes the next refresh rebuild the option buttons under the
            // new panel.
            _playerListSignature = string.Empty;
            _playerMenuOpen = false;
            _playerMenuCursorActive = false;
            _playerDropdownOpen = false;
        }

        /// <summary>
        /// Uses the character name, then the account display name, then a fixed placeholder.
        /// </summary>
        private static string GetPlayerDisplayName(ZNet.PlayerInfo playerInfo)
        {
            if (!string.IsNullOrEmpty(playerInfo.m_name)) { return playerInfo.m_name; }
            if (!string.IsNullOrEmpty(playerInfo.m_userInfo.m_displayName)) { return playerInfo.m_userInfo.m_displayName; }
            return "Unnamed player";
        }

        /// <summary>
        /// Teleports beside the selected player. The list is refreshed first so the target's latest
        /// position and visibility are used, and the target is found again by id because refreshing
        /// re-sorts the list.
        /// </summary>
        private void PortToSelectedPlayer()
        {
            if (_selectedPlayerIndex < 0 || _selectedPlayerIndex >= _playerDestinations.Count) { ShowError("Select a connected player first."); return; }
            PlayerDestination selected = _playerDestinations[_selectedPlayerIndex];
            RefreshPlayerList();

            PlayerDestination current = null;
            foreach (PlayerDestination destination in _playerDestinations)
            {
                if (destination.CharacterId == selected.CharacterId) { current = destination; break; }
            }
            // A target that left between selection and click is reported instead of ported to.
            if (current == null) { ShowError(selected.Name + " is no longer connected."); return; }
            if (!current.HasPublicPosition) { ShowError(current.Name + " is hiding their map position."); return; }

            Player player = Player.m_localPlayer;
            if (player == null) { ShowError("No local player is available."); return; }

            // Leaving from a boat saves that boat instead of an ordinary return location.
            Ship localShip = Ship.GetLocalShip();
            bool hasLocalShip = localShip != null;
            // Leaving from a boat force-saves that boat and skips saving a departure location.
            if (hasLocalShip) { SaveBoat(localShip, true); }

            // The departure is captured before teleporting, because the transform changes once the
            // teleport starts.
            var departure = new RecallPoint(player.transform.position, player.transform.rotation.eulerAngles.y);
            // Offsets the arrival 1.5 units along the local player's right and 1.25 up from the
            // target's position, so the two characters do not occupy the same spot.
            Vector3 destinationPosition = current.Position + player.transform.right * 1.5f + Vector3.up * 1.25f;
            if (!TryTeleport(player, destinationPosition, player.transform.rotation)) { return; }
            // The departure is saved only after TryTeleport succeeds, so a refused teleport leaves
            // the saved locations unchanged.
            if (!hasLocalShip)
            {
                RecallState state = GetCurrentState();
                if (state != null) { state.PushLocation(departure); _stateFile.Save(); }
            }
            ClosePlayerMenu();
            ShowSuccess(hasLocalShip
                ? "Ported to " + current.Name + ". Your ordinary return locations were left unchanged."
                : "Ported to " + current.Name + " and saved your departure location.");
        }

        /// <summary>
        /// Hotkeys work only when the player is alive, not teleporting or in a cutscene, no
        /// console, text input, menu, inventory, large map or store is open, and chat does not have
        /// focus.
        /// </summary>
        private static bool CanUseHotkeys(Player player)
        {
            if (player.IsDead() || player.IsTeleporting() || player.InCutscene()) { return false; }
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) { return false; }
            return Chat.instance == null || !Chat.instance.HasFocus();
        }

        /// <summary>
        /// Same departure handling as porting to a player: aboard a boat, the boat is saved instead
        /// of a departure location.
        /// </summary>
        private void RecallSpawn(Player player)
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null) { ShowError("No character profile is available."); return; }
            Ship localShip = Ship.GetLocalShip();
            bool hasLocalShip = localShip != null;
            if (hasLocalShip) { SaveBoat(localShip, true); }
            // A custom spawn point takes priority, and the profile's home point is used otherwise.
            Vector3 destination = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
            var departure = new RecallPoint(player.transform.position, player.transform.rotation.eulerAngles.y);
            if (!TryTeleport(player, destination, player.transform.rotation)) { return; }
            if (!hasLocalShip)
            {
                RecallState state = GetCurrentState();
                if (state != null) { state.PushLocation(departure); _stateFile.Save(); }
            }
            ShowSuccess(hasLocalShip ? "Recalled to spawn. Your ordinary return locations were left unchanged." : "Recalled to spawn and saved your departure location.");
        }

        /// <summary>
        /// Takes the next saved location and the number stored from the state. The state is
        /// advanced only after a successful teleport, so a refused teleport does not use up the
        /// location.
        /// </summary>
        private void RecallLastLocation(Player player)
        {
            RecallState state = GetCurrentState();
            if (state == null || !state.TryGetNextLocation(out RecallPoint location, out int locationCount))
            {
                ShowError("No saved departure location is available yet.");
                return;
            }
            if (TryTeleport(player, location.Position, location.Rotation))
            {
                state.AdvanceLocation(locationCount);
                _stateFile.Save();
                // With more than one location saved, the notice says that using Last Location
                // again reaches the other one.
                ShowSuccess(locationCount > 1 ? "Recalled to a saved location. Use Last Location again for the other location." : "Recalled to the saved location.");
            }
        }

        /// <summary>
        /// Uses the profile's death point for this world. Unlike spawn recall, no departure
        /// location is saved.
        /// </summary>
        private void RecallDeath(Player player)
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null || !profile.HaveDeathPoint()) { ShowError("No death location is available in this world."); return; }
            if (TryTeleport(player, profile.GetDeathPoint(), player.transform.rotation)) { ShowSuccess("Recalled to your last death location."); }
        }

        /// <summary>
        /// Finds the last boat by its saved token. If the stored ZDO id still resolves to a ZDO
        /// with a matching token, the player is recalled at once. Otherwise an incremental search
        /// over ZDOs of the saved prefab starts.
        /// </summary>
        private void RecallBoat(Player player)
        {
            RecallState state = GetCurrentState();
            if (state == null) { ShowError("No last-used boat is saved for this character and world."); return; }
            string boatToken = state.BoatToken1.Value;
            string boatPrefab = state.BoatPrefab1.Value;
            // Both the token and the prefab name are required: the token proves identity and the
            // prefab name limits the search.
            if (string.IsNullOrEmpty(boatToken) || string.IsNullOrEmpty(boatPrefab)) { ShowError("No token-verified last-used boat is saved yet. Board a boat once to register it."); return; }
            if (ZDOMan.instance == null) { ShowError("The last-used boat is not currently available."); return; }

            // If the boat is already in memory, verify the token and return to a safe deck point.
            if (long.TryParse(state.BoatUserId.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long boatUserId) &&
                uint.TryParse(state.BoatObjectId.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint boatObjectId))
            {
                var boatId = new ZDOID(boatUserId, boatObjectId);
                if (boatId != ZDOID.None)
                {
                    ZDO immediateBoat = ZDOMan.instance.GetZDO(boatId);
                    // The token check guards against the stored id now belonging to a different
                    // object.
                    if (BoatTokenMatches(immediateBoat, boatToken))
                    {
                        RecallToVerifiedBoat(player, immediateBoat, state);
                        return;
                    }
                }
            }

            // Silent, bounded token search without snapshotting every ZDO in the world.
            StartBoatTokenSearch(boatToken, boatPrefab);
            // Only an empty token or prefab name leaves the search inactive here.
            if (!_boatTokenSearchActive) { ShowError("The last-used boat could not be searched for safely."); return; }
            ProcessBoatTokenSearch(player);
        }

        /// <summary>
        /// Shared teleport step. It refuses while a teleport is in progress, detaches the player
        /// from any controlled object or attachment first, and reports the game refusing the
        /// teleport as a cooldown.
        /// </summary>
        private bool TryTeleport(Player player, Vector3 destination, Quaternion rotation)
        {
            if (player.IsTeleporting()) { ShowError("A teleport is already in progress."); return false; }
            if (player.GetDoodadController() != null) { player.StopDoodadControl(); }
            if (player.IsAttached()) { player.AttachStop(); }
            // More than 50 units counts as a far teleport for Player.TeleportTo.
            bool isFarTeleport = Vector3.Distance(player.transform.position, destination) > 50f;
            if (!player.TeleportTo(destination, rotation, isFarTeleport)) { ShowError("Teleport is cooling down; try again in a moment."); return false; }
            return true;
        }

        /// <summary>
        /// Keeps the saved boat current while the player is aboard. A save happens on boarding a
        /// different boat (written to disk at once), when the boat has moved at least 1 unit, or
        /// every 3 seconds. Other saves stay in memory until the file is written on disembarking.
        /// </summary>
        private void TrackCurrentBoat()
        {
            Ship currentBoat = Ship.GetLocalShip();
            if (currentBoat == null)
            {
                // Writes the file once, on the first frame after leaving a boat, so in-memory boat
                // updates are not lost.
                if (_wasAboardBoat) { _stateFile?.Save(); }
                _wasAboardBoat = false;
                return;
            }
            _wasAboardBoat = true;
            // Example: a boat 0.6 units from its last saved position does not count as moved, but
            // is still saved once the 3-second interval has passed.
            bool moved = Vector3.Distance(_lastTrackedBoatPosition, currentBoat.transform.position) >= BoatMoveSaveDistance;
            ZNetView boatNet = currentBoat.GetComponent<ZNetView>();
            string boatId = string.Empty;
            // Boat identity is compared as the ZDO id string. When the boat has no valid network
            // view, the id is empty.
            if (boatNet != null && boatNet.IsValid() && boatNet.GetZDO() != null) { boatId = boatNet.GetZDO().m_uid.ToString(); }
            bool boardingDifferentBoat = !string.Equals(boatId, _lastTrackedBoatId, StringComparison.Ordinal);
            if (boardingDifferentBoat || moved || Time.unscaledTime >= _nextBoatSaveTime) { SaveBoat(currentBoat, boardingDifferentBoat); }
        }

        /// <summary>
        /// Stores the boat's token, prefab name, ZDO id parts and current position and yaw into the
        /// current state. The file is written only when force is set. Boats without a valid network
        /// view or with no current state are ignored.
        /// </summary>
        private void SaveBoat(Ship boat, bool force)
        {
            if (boat == null) { return; }
            ZNetView boatNet = boat.GetComponent<ZNetView>();
            if (boatNet == null || !boatNet.IsValid() || boatNet.GetZDO() == null) { return; }
            RecallState state = GetCurrentState();
            if (state == null) { return; }
            ZDOID boatId = boatNet.GetZDO().m_uid;
            string boatToken = GetOrCreateBoatToken(boatNet.GetZDO());
            state.BoatToken1.Value = boatToken;
            state.BoatPrefab1.Value = GetBoatPrefabName(boat);
            // The id is stored as two invariant-culture numbers, matching how RecallBoat parses it
            // back.
            state.BoatUserId.Value = boatId.UserID.ToString(CultureInfo.InvariantCulture);
            state.BoatObjectId.Value = boatId.ID.ToString(CultureInfo.InvariantCulture);
            state.BoatFallback.Value = new RecallPoint(boat.transform.position, boat.transform.rotation.eulerAngles.y).Serialize();
            _lastTrackedBoatId = boatId.ToString();
            _lastTrackedBoatPosition = boat.transform.position;
            // Pushes back the next timed save, so TrackCurrentBoat's interval counts from this
            // save.
            _nextBoatSaveTime = Time.unscaledTime + BoatSaveIntervalSeconds;
            if (force) { _stateFile.Save(); }
        }

        /// <summary>
        /// Reuses the token already stored on the boat, or writes a new 32-character GUID into it,
        /// so the same boat keeps one token no matter who boards it.
        /// </summary>
        private string GetOrCreateBoatToken(ZDO boatZdo)
        {
            if (boatZdo == null) { return string.Empty; }
            string token = boatZdo.GetString(BoatTokenZdoKey, string.Empty);
            if (!string.IsNullOrEmpty(token)) { return token; }
            token = Guid.NewGuid().ToString("N");
            boatZdo.Set(BoatTokenZdoKey, token);
            return token;
        }

        /// <summary>
        /// Resolves the boat's prefab hash to a prefab name through ZNetScene, returning empty when
        /// any lookup fails. The name limits the later token search.
        /// </summary>
        private string GetBoatPrefabName(Ship boat)
        {
            if (boat == null || ZNetScene.instance == null) { return string.Empty; }
            ZNetView boatNet = boat.GetComponent<ZNetView>();
            if (boatNet == null || !boatNet.IsValid() || boatNet.GetZDO() == null) { return string.Empty; }
            int prefabHash = boatNet.GetZDO().GetPrefab();
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            return prefab != null ? prefab.name : string.Empty;
        }

        /// <summary>
        /// Resets the search cursor and results. With an empty token or prefab name, the search
        /// stays inactive so RecallBoat can report it.
        /// </summary>
        private void StartBoatTokenSearch(string token, string prefabName)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(prefabName)) { _boatTokenSearchActive = false; return; }
            _boatTokenSearchToken = token;
            _boatTokenSearchPrefab = prefabName;
            _boatTokenSearchResults.Clear();
            _boatTokenSearchIndex = 0;
            _boatTokenSearchActive = true;
        }

        /// <summary>
        /// A null ZDO or an empty token never matches, so a boat without a stored token is never
        /// taken for the saved one.
        /// </summary>
        private bool BoatTokenMatches(ZDO boatZdo, string token)
        {
            if (boatZdo == null || string.IsNullOrEmpty(token)) { return false; }
            return string.Equals(boatZdo.GetString(BoatTokenZdoKey, string.Empty), token, StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs one step of the search. GetAllZDOsWithPrefabIterative adds more ZDOs of the prefab
        /// to the results list and advances the index, and the returned flag says whether the scan
        /// has finished. The search stops on a match or on completion.
        /// </summary>
        private ZDO FindBoatByTokenStep()
        {
            if (!_boatTokenSearchActive || ZDOMan.instance == null || string.IsNullOrEmpty(_boatTokenSearchToken) || string.IsNullOrEmpty(_boatTokenSearchPrefab)) { return null; }
            bool complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(_boatTokenSearchPrefab, _boatTokenSearchResults, ref _boatTokenSearchIndex);
            // The whole accumulated list is checked on every step, since the list is not cleared
            // between steps.
            foreach (ZDO boatZdo in _boatTokenSearchResults)
            {
                if (BoatTokenMatches(boatZdo, _boatTokenSearchToken)) { _boatTokenSearchActive = false; return boatZdo; }
            }
            if (complete) { _boatTokenSearchActive = false; }
            return null;
        }

        /// <summary>
        /// Teleports to a boat whose token has been verified. If the boat is loaded, the player
        /// lands on its deck; if not, the player lands 3 units above the stored ZDO position so
        /// they arrive while it loads. After a successful teleport, the ZDO id that matched is
        /// stored for the fast path next time.
        /// </summary>
        private bool RecallToVerifiedBoat(Player player, ZDO boatZdo, RecallState state)
        {
            if (player == null || boatZdo == null || state == null) { return false; }

            ZDOID resolvedBoatId = boatZdo.m_uid;
            // FindInstance returns the loaded scene object for the ZDO, if there is one. Only a
            // loaded boat has colliders to measure for the deck point.
            GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(resolvedBoatId) : null;
            Ship boat = instance != null ? instance.GetComponent<Ship>() : null;
            Vector3 destination;
            Quaternion rotation;
            if (boat != null)
            {
                destination = GetSafeDeckPoint(boat);
                rotation = boat.transform.rotation;
            }
            else
            {
                destination = boatZdo.GetPosition() + Vector3.up * 3f;
                rotation = boatZdo.GetRotation();
            }
            if (!TryTeleport(player, destination, rotation)) { return false; }

            state.BoatUserId.Value = resolvedBoatId.UserID.ToString(CultureInfo.InvariantCulture);
            state.BoatObjectId.Value = resolvedBoatId.ID.ToString(CultureInfo.InvariantCulture);
            _stateFile?.Save();
            ShowSuccess(boat != null ? "Recalled safely to the deck of your last-used boat." : "Recalled above your last-used boat while it loads.");
            return true;
        }

        /// <summary>
        /// Advances the boat search by one step and recalls the player on a match. When the search
        /// ends without a match, it reports failure and leaves the saved boat data in place.
        /// </summary>
        private void ProcessBoatTokenSearch(Player player)
        {
            if (!_boatTokenSearchActive) { return; }
            ZDO boatZdo = FindBoatByTokenStep();
            if (boatZdo != null)
            {
                RecallState state = GetCurrentState();
                RecallToVerifiedBoat(player, boatZdo, state);
                return;
            }
            if (!_boatTokenSearchActive) { ShowError("The last-used boat could not be found. Its saved identity was preserved."); }
        }

        /// <summary>
        /// Returns the RecallState for the current character and world, creating and caching it on
        /// first use. Example key: "Character_12345_World_678". It returns null outside a loaded
        /// game or without a profile.
        /// </summary>
        private RecallState GetCurrentState()
        {
            if (_stateFile == null || Game.instance == null || ZNet.instance == null) { return null; }
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null) { return null; }
            string sectionPrefix = string.Format(CultureInfo.InvariantCulture, "Character_{0}_World_{1}", profile.GetPlayerID(), ZNet.instance.GetWorldUID());
            if (!_states.TryGetValue(sectionPrefix, out RecallState state))
            {
                state = new RecallState(_stateFile, sectionPrefix);
                _states.Add(sectionPrefix, state);
            }
            return state;
        }

        /// <summary>
        /// Treats the enabled, non-trigger collider with the largest horizontal footprint as the
        /// deck, and returns a point 0.8 units above its top centre, shifted along the boat's right
        /// axis. With no such collider, it uses 3 units above the boat's origin.
        /// </summary>
        private static Vector3 GetSafeDeckPoint(Ship boat)
        {
            Collider[] colliders = boat.GetComponentsInChildren<Collider>(true);
            Collider deck = null;
            float largestFootprint = 0f;
            foreach (Collider collider in colliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger) { continue; }
                Bounds bounds = collider.bounds;
                float footprint = bounds.size.x * bounds.size.z;
                if (footprint > largestFootprint)
                {
                    largestFootprint = footprint;
                    deck = collider;
                }
            }
            if (deck == null) { return boat.transform.position + Vector3.up * 3f; }

            Bounds deckBounds = deck.bounds;
            // The shift is 12 percent of the footprint's square root, capped at 0.65. A
            // 9-square-unit footprint gives 0.36, and a 4x10 footprint (sqrt 40 ≈ 6.32, giving
            // 0.76) is capped at 0.65.
            float sternOffset = Mathf.Min(0.65f, Mathf.Sqrt(largestFootprint) * 0.12f);
            return new Vector3(deckBounds.center.x, deckBounds.max.y + 0.8f, deckBounds.center.z) + boat.transform.right * sternOffset;
        }

        /// <summary>
        /// Errors are shown in the ErrorsOnly and All modes and hidden only when notifications are
        /// Off.
        /// </summary>
        private void ShowError(string message)
        {
            if (_notificationMode == null || _notificationMode.Value == NotificationMode.Off) { return; }
            SetNotice(message, true);
        }

        /// <summary>
        /// Success notices are shown only in All mode.
        /// </summary>
        private void ShowSuccess(string message)
        {
            if (_notificationMode == null || _notificationMode.Value != NotificationMode.All) { return; }
            SetNotice(message, false);
        }

        /// <summary>
        /// Replaces any current notice. The duration falls back to 4 seconds if the setting has not
        /// been bound.
        /// </summary>
        private void SetNotice(string message, bool isError)
        {
            _noticeText = "Wayfarer Recall: " + message;
            _noticeIsError = isError;
            _noticeUntil = Time.unscaledTime + (_notificationDuration?.Value ?? 4f);
        }

        /// <summary>
        /// Created on the first draw, because GUI.skin is only usable from inside OnGUI. The
        /// outline style copies the notice style and switches the text to black.
        /// </summary>
        private void EnsureNoticeStyles()
        {
            if (_noticeStyle != null && _outlineStyle != null) { return; }
            _noticeStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            _outlineStyle = new GUIStyle(_noticeStyle);
            _outlineStyle.normal.textColor = Color.black;
        }

        private static bool IsCursorKeyHeld()
        {
            return _cursorKey != null && Input.GetKey(_cursorKey.Value);
        }

        /// <summary>
        /// While the cursor key is held or the menu is open, the attack, block, secondary attack,
        /// build menu and remove buttons read as not pressed, so clicking UI does not also swing or
        /// build.
        /// </summary>
        private static bool ShouldSuppressCursorMouseAction(string action)
        {
            if (!IsCursorKeyHeld() && !_playerMenuCursorActive) { return false; }
            return action == "Attack" || action == "Block" || action == "SecondaryAttack" || action == "BuildMenu" || action == "Remove";
        }

        /// <summary>
        /// Prefix for ZInput.GetKeyDown(KeyCode, bool). __0 is the first argument by position.
        /// Escape reads as not pressed while the menu is open and during the frame the menu closed,
        /// and returning false skips the original method.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), new Type[] { typeof(KeyCode), typeof(bool) })]
        private static class SuppressVanillaEscapePatch
        {
            private static bool Prefix(KeyCode __0, ref bool __result)
            {
                if (__0 == KeyCode.Escape && (_playerMenuCursorActive || Time.frameCount == _suppressVanillaEscapeFrame))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// While the cursor is freed, skips the game's mouse capture and keeps the cursor unlocked
        /// and visible.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
        private static class GameCameraUpdateMouseCapturePatch
        {
            private static bool Prefix()
            {
                if (!IsCursorKeyHeld() && !_playerMenuCursorActive) { return true; }
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        /// <summary>
        /// Returning false skips the camera update entirely, so mouse movement does not turn the
        /// view while the cursor is in use.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
        private static class GameCameraUpdateCameraPatch
        {
            private static bool Prefix()
            {
                return !IsCursorKeyHeld() && !_playerMenuCursorActive;
            }
        }
        /// <summary>
        /// Postfixes on all three ZInput button queries only change a true result to false, for the
        /// actions in ShouldSuppressCursorMouseAction.
        /// </summary>
        [HarmonyPatch(typeof(ZInput))]
        private static class CursorZInputPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch(nameof(ZInput.GetButton))]
            private static void GetButtonPostfix(string name, ref bool __result)
            {
                if (__result && ShouldSuppressCursorMouseAction(name)) { __result = false; }
            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(ZInput.GetButtonDown))]
            private static void GetButtonDownPostfix(string name, ref bool __result)
            {
                if (__result && ShouldSuppressCursorMouseAction(name)) { __result = false; }
            }

            [HarmonyPostfix]
            [HarmonyPatch(nameof(ZInput.GetButtonUp))]
            private static void GetButtonUpPostfix(string name, ref bool __result)
            {
                if (__result && ShouldSuppressCursorMouseAction(name)) { __result = false; }
            }
        }

        /// <summary>
        /// Values of the Notifications Mode setting, as checked by ShowError and ShowSuccess.
        /// </summary>
        private enum NotificationMode
        {
            ErrorsOnly,
            All,
            Off
        }

        /// <summary>
        /// Snapshot of one other player taken during RefreshPlayerList. Position is the last
        /// position from the player list, and HasPublicPosition decides whether porting to them is
        /// allowed.
        /// </summary>
        private sealed class PlayerDestination
        {
            public string Name { get; }
            public ZDOID CharacterId { get; }
            public bool HasPublicPosition { get; }
            public Vector3 Position { get; }

            public PlayerDestination(string name, ZDOID characterId, bool hasPublicPosition, Vector3 position)
            {
                Name = name;
                CharacterId = characterId;
                HasPublicPosition = hasPublicPosition;
                Position = position;
            }
        }
    }
}
