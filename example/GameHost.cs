// The example host: does BepInEx's part (loads the plugin) and the game's part (builds the world on
// the stand-ins in stubs/ and plays it from typed commands). The README lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WayfarerRecall.Example
{
    /// <summary>
    /// Builds the world in its constructor and then changes it only through Execute. Engine frames
    /// run only for frames, wait, press and screen, so other commands show at the next frame one of
    /// those runs. A boat's number is its place in _boats plus one, and entries are never removed,
    /// so sinking one boat leaves the other numbers as they were.
    /// </summary>
    public sealed class GameHost
    {
        private const long PlayerId = 1234567890L;
        private const long WorldUid = 987654321L;
        /// <summary>
        /// Action names that PrintScreen passes to ZInput.GetButton to build its held line.
        /// </summary>
        private static readonly string[] HeldActions = { "Attack", "Block", "SecondaryAttack", "BuildMenu", "Remove" };
        private readonly List<Boat> _boats = new List<Boat>();
        private PlayerProfile _profile;
        private ZNet _net;
        /// <summary>
        /// NewId pairs _session with _nextId. _session starts at 1 and goes up on each Reload, and
        /// _nextId is never reset, so no two IDs from one host are equal. The local player gets (1,
        /// 1); a boat reloaded after one Reload gets (2, n), with n above every earlier number.
        /// </summary>
        private long _session = 1L;
        private uint _nextId;

        public GameHost(string configDir)
        {
            // Engine keeps its objects in static lists, so whatever an earlier host left is
            // destroyed first.
            Engine.Reset();
            // Must be set before the plugin component exists, because the plugin base class builds
            // its .cfg path from it when it is constructed.
            Paths.ConfigPath = Path.GetFullPath(configDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            // As BepInEx does: the plugin type is found by its attribute and added to a new object.
            Type pluginType = Assembly.Load("WayfarerRecall").GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            // AddComponent runs the plugin's Awake at once, so it runs before BuildWorld has made
            // any game object. First throws if no type in the assembly carries the attribute.
            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
            BuildWorld();
        }

        public BaseUnityPlugin Plugin { get; }
        public Player LocalPlayer { get; private set; }

        /// <summary>The game closes: every object, the plugin among them, is destroyed.</summary>
        public void Quit() => Engine.Reset();

        /// <summary>Runs one command line; false once the game should close.</summary>
        public bool Execute(string line)
        {
            // Splits on whitespace and keeps a double-quoted run as one word without its quotes:
            // config General "Some key" 5 gives config, General, Some key and 5. Blank lines and
            // words starting with # do nothing.
            string[] a = Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(match => match.Value.Trim('"')).ToArray();
            if (a.Length == 0 || a[0].StartsWith("#")) { return true; }
            try
            {
                switch (a[0])
                {
                    case "quit": return false;
                    case "frames": RunFrames(int.Parse(a[1], CultureInfo.InvariantCulture)); break;
                    // Converts seconds to frames at 60 per second, rounding up: wait 0.5 runs 30
                    // frames, and wait 0.01 still runs one.
                    case "wait": RunFrames((int)Math.Ceiling(Number(a[1]) * 60f)); break;
                    // The key is down for exactly one frame. Its release shows only in the next
                    // frame that runs.
                    case "press": Engine.SetKey(Key(a[1]), true); Engine.RunFrame(); Engine.SetKey(Key(a[1]), false); break;
                    case "hold": Engine.SetKey(Key(a[1]), true); break;
                    case "release": Engine.SetKey(Key(a[1]), false); break;
                    case "click": Click(a[1]); break;
                    // The words after the key are joined with single spaces, so a run of spaces in
                    // an unquoted value becomes one space. An unknown section or key throws
                    // KeyNotFoundException. Text that does not parse is reported by
                    // SetSerializedValue and leaves the value unchanged.
                    case "config": Plugin.Config[a[1], a[2]].SetSerializedValue(string.Join(" ", a.Skip(3))); break;
                    case "open": SetPanel(a[1], true); break;
                    case "close": SetPanel(a[1], false); break;
                    case "me": LocalPlayer.transform.position = Point(a, 1); if (a.Length > 4) { LocalPlayer.transform.rotation = Quaternion.Euler(0f, Number(a[4]), 0f); } break;
                    case "home": _profile.SetHomePoint(Point(a, 1)); break;
                    case "spawn": _profile.SetCustomSpawnPoint(Point(a, 1)); break;
                    case "death": _profile.SetDeathPoint(Point(a, 1)); break;
                    // Only the exact word hidden, as the sixth word, makes the joined player's
                    // position not public.
                    case "join": _net.m_players.Add(new ZNet.PlayerInfo { m_name = a[1], m_characterID = NewId(), m_position = Point(a, 2), m_publicPosition = !(a.Length > 5 && a[5] == "hidden") }); break;
                    // The local player's entry is never removed, even under a matching name.
                    case "part": _net.m_players.RemoveAll(info => info.m_name == a[1] && info.m_characterID != LocalPlayer.m_characterID); break;
                    case "boat": AddBoat(a[1], Point(a, 2), a.Length > 5 ? Number(a[5]) : 0f); break;
                    case "board": Board(BoatAt(a[1])); break;
                    // Puts the player 5 m along the ship's right axis, which at yaw 0 is toward
                    // +x.
                    case "disembark": LocalPlayer.transform.position = LocalShip().transform.position + LocalShip().transform.right * 5f; break;
                    case "sail": Sail(Point(a, 1), a.Length > 4 ? Number(a[4]) : LocalShip().transform.rotation.eulerAngles.y); break;
                    case "unload": Unload(BoatAt(a[1])); break;
                    case "sink": Sink(BoatAt(a[1])); break;
                    case "reload": Reload(); break;
                    case "screen": PrintScreen(); break;
                    case "icon": PrintIcon(a[1]); break;
                    default: Out("unknown command: " + a[0]); break;
                }
            }
            catch (Exception exception) when (exception is IndexOutOfRangeException || exception is FormatException || exception is ArgumentException || exception is KeyNotFoundException || exception is InvalidOperationException)
            {
                // Only these exception types are reported on one line: a missing word, a bad
                // number, an unknown key name, an unknown config entry, or not being aboard. Any
                // other exception leaves Execute.
                Out(a[0] + ": " + exception.Message);
            }
            return true;
        }

        private void BuildWorld()
        {
            var main = new GameObject("_GameMain");
            _profile = new PlayerProfile(PlayerId);
            // Game, ZNet and the components added in the loop all sit on this one root object, so
            // destroying it removes them together.
            main.AddComponent<Game>().m_playerProfile = _profile;
            _net = main.AddComponent<ZNet>();
            _net.m_worldUID = WorldUid;
            new ZDOMan();
            foreach (Type type in new[] { typeof(ZNetScene), typeof(GameCamera), typeof(Menu), typeof(Console), typeof(TextInput), typeof(StoreGui), typeof(Chat) }) { main.AddComponent(type); }
            LocalPlayer = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = LocalPlayer;
            LocalPlayer.m_characterID = NewId();
            // The local player is also listed among the players, with a public position. Its
            // m_position is left unset.
            _net.m_players.Add(new ZNet.PlayerInfo { m_name = "Wayfarer", m_characterID = LocalPlayer.m_characterID, m_publicPosition = true });

            GameObject gui = Ui("IngameGui", null);
            Ui("HUD", gui).AddComponent<Hud>();
            GameObject minimapObject = Ui("Minimap", gui);
            Minimap minimap = minimapObject.AddComponent<Minimap>();
            // The small map is anchored and pivoted at its parent's top-right corner. It is 200 ×
            // 200 and sits 10 units in from that corner on both axes.
            minimap.m_smallRoot = Ui("small", minimapObject);
            var small = minimap.m_smallRoot.GetComponent<RectTransform>();
            small.anchorMin = small.anchorMax = small.pivot = Vector2.one;
            small.sizeDelta = new Vector2(200f, 200f);
            small.anchoredPosition = new Vector2(-10f, -10f);

            InventoryGui inventory = Ui("Inventory_screen", gui).AddComponent<InventoryGui>();
            GameObject root = Ui("root", inventory.gameObject);
            inventory.m_inventoryRoot = root.GetComponent<RectTransform>();
            GameObject crafting = Ui("Crafting", root, typeof(Image));
            inventory.m_crafting = crafting.GetComponent<RectTransform>();
            inventory.m_tabCraft = Tab(crafting, "TabCraft", "Craft");
            inventory.m_tabUpgrade = Tab(crafting, "TabUpgrade", "Upgrade");
            inventory.m_craftingStationName = Label(crafting, "StationName", "Workbench");
            GameObject pvpPanel = Ui("PvP", root);
            Ui("Bkg", pvpPanel, typeof(Image));
            GameObject pvp = Ui("PvPToggle", pvpPanel, typeof(Toggle), typeof(UITooltip));
            inventory.m_pvp = pvp.GetComponent<Toggle>();
            // The tooltip object is its own root, outside IngameGui, and is left inactive.
            pvp.GetComponent<UITooltip>().m_tooltipPrefab = Ui("InventoryTooltip", null);
            pvp.GetComponent<UITooltip>().m_tooltipPrefab.SetActive(false);
        }

        private static GameObject Ui(string name, GameObject parent, params Type[] components)
        {
            // RectTransform always comes first in the list, so the new object's transform is a
            // RectTransform. A null parent leaves the object a root.
            var gameObject = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            gameObject.transform.SetParent(parent?.transform, false);
            return gameObject;
        }

        private static Button Tab(GameObject parent, string name, string text)
        {
            Button tab = Ui(name, parent, typeof(Image), typeof(Button)).GetComponent<Button>();
            // The label child is named Text. PrintUi shows the button by the first active TMP_Text
            // under it.
            tab.targetGraphic = tab.GetComponent<Image>();
            Label(tab.gameObject, "Text", text);
            return tab;
        }

        private static TMP_Text Label(GameObject parent, string name, string text)
        {
            TMP_Text label = Ui(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.text = text;
            label.fontSize = 20f;
            return label;
        }

        private void SetPanel(string panel, bool open)
        {
            // Sets a field on each panel's instance directly. An unknown name throws, and Execute
            // reports it.
            switch (panel)
            {
                case "inventory": InventoryGui.instance.m_visible = open; break;
                case "map": Minimap.instance.m_largeMapOpen = open; break;
                case "menu": Menu.instance.m_visible = open; break;
                case "console": Console.instance.m_visible = open; break;
                case "chat": Chat.instance.m_focused = open; break;
                case "store": StoreGui.instance.m_visible = open; break;
                case "text": TextInput.instance.m_visible = open; break;
                default: throw new ArgumentException("no panel " + panel);
            }
        }

        private void AddBoat(string prefab, Vector3 position, float yaw)
        {
            // The first boat of a prefab name registers an inactive object of that name, so later
            // lookups by the name's hash find a prefab. Because it is inactive, it gets no frame
            // calls.
            if (ZNetScene.instance.GetPrefab(prefab.GetStableHashCode()) == null)
            {
                var template = new GameObject(prefab);
                template.SetActive(false);
                ZNetScene.instance.AddPrefab(template);
            }
            // The printed number is the count after adding, which is the number that BoatAt takes.
            var boat = new Boat { Prefab = prefab, Zdo = new ZDO(NewId(), prefab.GetStableHashCode(), position, Quaternion.Euler(0f, yaw, 0f)) };
            ZDOMan.instance.AddZDO(boat.Zdo);
            _boats.Add(boat);
            Load(boat);
            Out($"boat {_boats.Count}: {prefab} {boat.Zdo.m_uid}");
        }

        private static void Load(Boat boat)
        {
            // Placed from the ZDO's stored position and rotation, so a Sail that updated the ZDO
            // decides where the ship appears after a Reload.
            var gameObject = new GameObject(boat.Prefab);
            gameObject.transform.position = boat.Zdo.GetPosition();
            gameObject.transform.rotation = boat.Zdo.GetRotation();
            boat.Ship = gameObject.AddComponent<Ship>();
            gameObject.AddComponent<ZNetView>().SetZDO(boat.Zdo);
            // A solid deck of 2.5 × 10 m, the trigger around the space over it, and a mast.
            AddBox(gameObject, new Vector3(0f, 0.25f, 0f), new Vector3(2.5f, 0.5f, 10f), false);
            // In the ship's local space, the deck spans y 0 to 0.5 and the trigger spans x −2 to
            // 2, y −0.5 to 3.5 and z −6 to 6. The mast rises from 0.5 to 6.5 at z 1.
            AddBox(gameObject, new Vector3(0f, 1.5f, 0f), new Vector3(4f, 4f, 12f), true);
            AddBox(gameObject, new Vector3(0f, 3.5f, 1f), new Vector3(0.3f, 6f, 0.3f), false);
        }

        private static void AddBox(GameObject gameObject, Vector3 center, Vector3 size, bool isTrigger)
        {
            BoxCollider box = gameObject.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = isTrigger;
        }

        private Boat BoatAt(string number)
        {
            // Numbers start at 1, so boat 0 gives index −1 and fails. A sunk boat fails as well,
            // and a word that is not a number throws FormatException.
            int index = int.Parse(number, CultureInfo.InvariantCulture) - 1;
            if (index < 0 || index >= _boats.Count || _boats[index].Zdo == null) { throw new ArgumentException("no boat " + number); }
            return _boats[index];
        }

        private void Board(Boat boat)
        {
            if (boat.Ship == null) { throw new InvalidOperationException("that boat is not loaded"); }
            // Half a metre above the ship's origin is the top of the deck, inside the trigger box.
            LocalPlayer.transform.position = boat.Ship.transform.position + Vector3.up * 0.5f;
        }

        private static Ship LocalShip() => Ship.GetLocalShip() ?? throw new InvalidOperationException("not aboard a boat");

        /// <summary>Moves the boat that the player is aboard, and the player with it.</summary>
        private void Sail(Vector3 position, float yaw)
        {
            Ship ship = LocalShip();
            // turn is the change in yaw. The player's offset from the ship is rotated by turn and
            // added to the new position, so the player keeps its place on deck. This step reads
            // the old ship transform, so it must come before the ship moves. Example: ship at 0 0
            // 0 with yaw 0, player at 0 0.5 2, then sail 10 0 0 90. The offset becomes 2 0.5 0,
            // and the player ends at 12 0.5 0.
            Quaternion turn = Quaternion.Euler(0f, yaw - ship.transform.rotation.eulerAngles.y, 0f);
            LocalPlayer.transform.position = position + turn * (LocalPlayer.transform.position - ship.transform.position);
            ship.transform.position = position;
            ship.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // The ZDO gets the new position and rotation too, so the next Reload loads the ship
            // where it was sailed.
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            zdo.SetPosition(position);
            zdo.SetRotation(ship.transform.rotation);
        }

        private static void Unload(Boat boat)
        {
            // The ZDO stays, so Reload loads the boat again. Until then, Board refuses it because
            // Ship is null.
            if (boat.Ship != null) { UnityEngine.Object.Destroy(boat.Ship.gameObject); }
            boat.Ship = null;
        }

        private static void Sink(Boat boat)
        {
            Unload(boat);
            ZDOMan.instance.DestroyZDO(boat.Zdo);
            // The entry stays in _boats with Zdo null, so BoatAt rejects it and Reload skips it.
            boat.Zdo = null;
        }

        /// <summary>The world loads again: every object keeps its data under a new network ID, and the boats load.</summary>
        private void Reload()
        {
            // Every boat whose ZDO still exists is rebuilt, including unloaded ones. The new IDs
            // come from the next session, so they differ from all earlier IDs. The local player
            // keeps its character ID.
            _session++;
            foreach (Boat boat in _boats.Where(boat => boat.Zdo != null))
            {
                Unload(boat);
                boat.Zdo.m_uid = NewId();
                Load(boat);
            }
        }

        private void Click(string name)
        {
            // Takes the first object of that name that is active in the hierarchy, so an inactive
            // object of the same name earlier in the order is passed over.
            GameObject target = UiObjects().FirstOrDefault(gameObject => gameObject.name == name && gameObject.activeInHierarchy);
            Button button = target == null ? null : target.GetComponent<Button>();
            if (target == null) { Out($"click: {name} is not shown"); }
            else if (button == null) { Out($"click: {name} is not a button"); }
            else if (!button.interactable) { Out($"click: {name} is not interactable"); }
            else { button.onClick.Invoke(); }
        }

        /// <summary>
        /// Covers only the HUD tree and then the tree of the small map's parent, with inactive
        /// objects included. Other panels, such as the inventory, are never searched. ToList walks
        /// both trees when the method is called.
        /// </summary>
        private static IEnumerable<GameObject> UiObjects() =>
            Descendants(Hud.instance.transform).Concat(Descendants(Minimap.instance.m_smallRoot.transform.parent)).ToList();

        private static IEnumerable<GameObject> Descendants(Transform transform) =>
            transform.children.SelectMany(child => new[] { child.gameObject }.Concat(Descendants(child)));

        private void PrintScreen()
        {
            // Runs one frame first, so the notices, the camera line and the held keys all describe
            // a frame that has just run. Labels are cleared at the start of each frame, and
            // Distinct drops a text that was drawn twice.
            Engine.RunFrame();
            foreach (Transform child in Hud.instance.transform.children) { PrintUi(child, 0); }
            Transform small = Minimap.instance.m_smallRoot.transform;
            // Lists the small map's siblings but not the small map itself.
            foreach (Transform child in small.parent.children.Where(child => child != small)) { PrintUi(child, 0); }
            foreach (string text in Engine.DrawnLabels.Distinct()) { Out("notice: " + text); }
            Out($"cursor: {(ZCursor.LockState == CursorLockMode.None ? "free" : "locked")}, {(ZCursor.Visible ? "visible" : "hidden")}");
            Out("menu: " + (Menu.IsVisible() ? "open" : "closed"));
            // Shows turned only if the camera's last turn was in the frame run above.
            Out("camera: " + (GameCamera.instance.m_lastTurnFrame == Time.frameCount ? "turned" : "still"));
            string[] held = HeldActions.Where(ZInput.GetButton).ToArray();
            Out("held: " + (held.Length > 0 ? string.Join(", ", held) : "none"));
            // A ship that is not one of the host's boats shows as boat 0, because FindIndex gives
            // −1.
            Ship ship = Ship.GetLocalShip();
            Vector3 p = LocalPlayer.transform.position;
            Out(FormattableString.Invariant($"player: {p.x:0.##} {p.y:0.##} {p.z:0.##} yaw {LocalPlayer.transform.rotation.eulerAngles.y:0.#}") +
                (LocalPlayer.IsTeleporting() ? ", teleporting" : string.Empty) +
                (ship == null ? ", on foot" : ", aboard boat " + (_boats.FindIndex(boat => boat.Ship == ship) + 1)));
        }

        private void PrintUi(Transform transform, int depth)
        {
            GameObject gameObject = transform.gameObject;
            // An object that is inactive itself is skipped together with all its children.
            if (!gameObject.activeSelf) { return; }
            Button button = gameObject.GetComponent<Button>();
            // A button shows the text of its first active TMP_Text, its own or a child's, and its
            // children are not listed. Any other object shows only its own text. A button B
            // labelled Go at depth 1 prints as ui:   B "Go" [button].
            TMP_Text label = button != null ? gameObject.GetComponentInChildren<TMP_Text>(false) : gameObject.GetComponent<TMP_Text>();
            Out("ui: " + new string(' ', depth * 2) + gameObject.name +
                (label != null ? $" \"{label.text}\"" : string.Empty) +
                (button == null ? string.Empty : button.interactable ? " [button]" : " [button, not interactable]"));
            if (button != null) { return; }
            foreach (Transform child in transform.children) { PrintUi(child, depth + 1); }
        }

        /// <summary>
        /// Prints the sprite of the object's Image, top row first, a character per block of 2 × 4
        /// pixels: blank where the block is mostly clear, else # + o * from dark to bright.
        /// </summary>
        private void PrintIcon(string name)
        {
            // Takes the first object of that name, active or not. If that object has no Image, the
            // result is "no picture" even when a later object of the same name has one.
            Image image = UiObjects().Where(gameObject => gameObject.name == name).Select(gameObject => gameObject.GetComponent<Image>()).FirstOrDefault();
            Sprite sprite = image == null ? null : image.overrideSprite != null ? image.overrideSprite : image.sprite;
            if (sprite == null) { Out($"icon: {name} has no picture"); return; }
            Texture2D texture = sprite.texture;
            Color32[] pixels = texture.GetPixels32();
            // Goes from the top row down, because row 0 of the pixel array is the bottom row.
            // Pixels left over when the width is odd, or the height is not a multiple of 4, are
            // dropped: a 5 × 10 texture prints 2 rows of 2 characters.
            for (int row = texture.height / 4 - 1; row >= 0; row--)
            {
                var line = new StringBuilder();
                for (int column = 0; column < texture.width / 2; column++)
                {
                    int opaque = 0;
                    float brightness = 0f;
                    for (int y = row * 4; y < row * 4 + 4; y++)
                    {
                        for (int x = column * 2; x < column * 2 + 2; x++)
                        {
                            Color32 pixel = pixels[y * texture.width + x];
                            if (pixel.a < 128) { continue; }
                            opaque++;
                            // Weighted luma scaled to 0..1, so a pure red pixel gives 0.299.
                            brightness += (0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b) / 255f;
                        }
                    }
                    // Averages over opaque pixels only. Max avoids dividing by zero when all eight
                    // pixels are clear. Four opaque pure red pixels average 0.299, and since 4 ≥ 3
                    // the block prints #.
                    brightness /= Math.Max(opaque, 1);
                    line.Append(opaque < 3 ? ' ' : brightness < 0.3f ? '#' : brightness < 0.55f ? '+' : brightness < 0.8f ? 'o' : '*');
                }
                Out("icon: " + line.ToString().TrimEnd());
            }
        }

        private static void RunFrames(int count)
        {
            for (int frame = 0; frame < count; frame++) { Engine.RunFrame(); }
        }

        private ZDOID NewId() => new ZDOID(_session, ++_nextId);

        /// <summary>
        /// Case-insensitive. A numeric word parses as the enum value with that number, and an
        /// unknown name throws ArgumentException.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// <summary>
        /// Always uses the invariant culture, so 1.5 reads the same under any system locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static Vector3 Point(string[] a, int first) => new Vector3(Number(a[first]), Number(a[first + 1]), Number(a[first + 2]));

        /// <summary>
        /// Qualified because an unqualified Console in this namespace is the type used in SetPanel.
        /// </summary>
        private static void Out(string text) => System.Console.WriteLine(text);

        /// <summary>
        /// Zdo is null once the boat is sunk, and Ship is null while the boat is not loaded.
        /// </summary>
        private sealed class Boat
        {
            public string Prefab;
            public ZDO Zdo;
            public Ship Ship;
        }
    }
}
