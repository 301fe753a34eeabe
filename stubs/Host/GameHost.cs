// The stand-in game program: does BepInEx's part (paths, plugin DLLs, the plugin added to a
// GameObject) and the game's (a small world started as the game starts one, frames, players
// joining and leaving), and takes the typed lines of README's table. Nothing of the plugin's own
// work is done here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using Blot;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public class GameHost
    {
        public string Root = "game", WorldName = "Midgard", PlayerName = "Host", PlatformId = "76561190000000001";
        public bool Headless;
        public Incinerator Obliterator { get; private set; }

        private GameObject m_plugin;
        private bool m_running;
        private readonly Dictionary<string, GameObject> m_items = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, (ZNetPeer Peer, Player Character)> m_remote = new Dictionary<string, (ZNetPeer, Player)>(StringComparer.OrdinalIgnoreCase);

        public GameHost(params string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--root": Root = args[++i]; break;
                    case "--world": WorldName = args[++i]; break;
                    case "--name": PlayerName = args[++i]; break;
                    case "--id": PlatformId = args[++i]; break;
                    case "-nographics": Headless = true; break;
                    default: throw new ArgumentException($"Unknown argument `{args[i]}`.");
                }
            }
        }

        private static long IdOf(string text) => (uint)text.GetStableHashCode();
        private static void Print(string line) => StandIn.Print(line);

        // ------------------------------------------------------------ start

        public void Start()
        {
            Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
            ZNet.AdminListPath = Path.Combine(Root, "adminlist.txt");
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            // As BepInEx does: a plugin's assembly, once loaded, answers to its name.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
            // Only DLLs directly in the plugins folder are loaded, each loaded whole; BepInEx also
            // searches the subfolders and loads just the assemblies that hold plugins.
            if (Directory.Exists(plugins))
                foreach (var dll in Directory.GetFiles(plugins, "*.dll")) Assembly.LoadFrom(Path.GetFullPath(dll));

            SystemInfo.graphicsDeviceType = Headless ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID = new Splatform.PlatformUserID("Steam", PlatformId);
            // BepInEx keeps its manager object alive with DontDestroyOnLoad; here it survives the
            // end of a world only because Quit passes it to DestroyAll as kept.
            m_plugin = new GameObject("BepInEx_Manager");
            // The plugin class is added directly, whatever the loaded DLLs hold; BepInEx adds
            // every plugin class it finds, ordered by their declared dependencies.
            m_plugin.AddComponent<BlotPlugin>();

            ZNet.World = new World { m_name = WorldName, m_uid = IdOf(WorldName) };
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            var zs = main.AddComponent<ZoneSystem>();
            main.AddComponent<Game>().m_playerProfile = new PlayerProfile(PlayerName);
            if (!Headless) BuildGui(main);
            BuildWorld(zs);
            m_running = true;
            zs.GenerateLocationsIfNeeded();
            if (!Headless)
            {
                Player.m_localPlayer = Spawn(PlayerName, ZDOMan.GetSessionID(), Vector3.zero, IdOf(PlatformId));
                Player.m_localPlayer.gameObject.AddComponent<PlayerController>();
            }
        }

        private void BuildGui(GameObject main)
        {
            main.AddComponent<Chat>();
            main.AddComponent<global::Console>();
            main.AddComponent<Menu>();
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));

            // The inventory screen whose wood, fonts and Take All button the plugin's panels copy.
            var inv = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
            RectTransform Part(string name, Transform parent, float w, float h)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                ((RectTransform)go.transform).sizeDelta = new Vector2(w, h);
                return (RectTransform)go.transform;
            }
            TMP_Text Label(string name, Transform parent, string font, float size)
            {
                var t = Part(name, parent, 200f, 30f).gameObject.AddComponent<TextMeshProUGUI>();
                t.font = new TMP_FontAsset { name = font };
                t.fontSize = size;
                return t;
            }
            inv.m_container = Part("Container", inv.transform, 600f, 400f);
            inv.m_player = Part("Player", inv.transform, 700f, 500f);
            foreach (var (rt, sprite) in new[] { (inv.m_container, "woodpanel_container"), (inv.m_player, "woodpanel_playerinventory") })
            {
                var img = Part("bkg", rt, rt.sizeDelta.x, rt.sizeDelta.y).gameObject.AddComponent<Image>();
                img.sprite = new Sprite { name = sprite };
                img.type = Image.Type.Sliced;
            }
            inv.m_containerName = Label("container_name", inv.m_container, "AveriaSerifLibre-Bold", 24f);
            inv.m_recipeDecription = Label("recipe_description", inv.m_player, "AveriaSerifLibre-Regular", 18f);
            inv.m_weight = Label("weight", inv.m_player, "AveriaSerifLibre-Regular", 16f);
            var takeAll = Part("TakeAll", inv.m_container, 180f, 30f).gameObject;
            inv.m_takeAllButton = takeAll.AddComponent<Button>();
            takeAll.AddComponent<UIGamePad>();
            Label("Text", takeAll.transform, "AveriaSerifLibre-Bold", 18f).text = "Take all";
            inv.m_takeAllButton.onClick.AddListener(() => Print("[host] The inventory's Take All ran."));
            takeAll.SetActive(false);
        }

        // ------------------------------------------------------------ the world

        private GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (var c in components) go.AddComponent(c);
            go.AddComponent<ZNetView>();
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        private static ZDO Zdo(string prefab, float x, float z) => ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), prefab.GetStableHashCode());

        private ZoneSystem.ZoneLocation Location(ZoneSystem zs, string name, float radius, params (string Prefab, float X, float Z)[] parts)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            foreach (var (part, x, z) in parts)
            {
                var child = new GameObject(part);
                child.AddComponent<ZNetView>();
                child.transform.position = new Vector3(x, 0f, z);
                child.transform.SetParent(prefab.transform, false);
            }
            var loc = new ZoneSystem.ZoneLocation { m_prefab = new SoftReference<GameObject>(name, prefab), m_prefabName = name, m_exteriorRadius = radius };
            zs.m_locations.Add(loc);
            return loc;
        }

        /// A location as world generation leaves it; a looted one keeps only its proxy.
        private static void Place(ZoneSystem zs, ZoneSystem.ZoneLocation loc, float x, float z, bool looted = false)
        {
            var at = new Vector3(x, 0f, z);
            uint first = ZDOMan.instance.m_nextUid;
            zs.SpawnLocation(loc, (int)IdOf($"{x},{z}"), at, Quaternion.identity, ZoneSystem.SpawnMode.Full, null, false);
            if (looted)
                for (uint id = first + 1; id < ZDOMan.instance.m_nextUid; id++)
                    ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(new ZDOID(ZDOMan.GetSessionID(), id)));
            zs.m_locationInstances[ZoneSystem.GetZone(at)] = new ZoneSystem.LocationInstance { m_location = loc, m_position = at, m_placed = true };
        }

        private void BuildWorld(ZoneSystem zs)
        {
            zs.m_locationProxyPrefab = Prefab("LocationProxy");
            Prefab("incinerator", typeof(Container), typeof(Incinerator));
            Prefab("Player", typeof(Player));
            foreach (var creature in new[] { "Boar", "Deer", "Greydwarf", "Skeleton", "Wolf" }) Prefab(creature, typeof(Character));
            Prefab("TreasureChest_meadows", typeof(Container));
            foreach (var thing in new[] { "Player_tombstone", "piece_workbench", "Beech1", "Rock_4" }) Prefab(thing);

            // Generated zones around the spawn, each with a tree and a rock.
            for (int x = -12; x <= 12; x++)
                for (int y = -12; y <= 12; y++)
                {
                    var zone = new Vector2s(x, y);
                    zs.m_generatedZones.Add(zone);
                    var p = ZoneSystem.GetZonePos(zone);
                    Zdo("Beech1", p.x + 10f, p.z + 10f);
                    Zdo("Rock_4", p.x - 10f, p.z - 15f);
                }
            foreach (var (creature, x, z) in new[] { ("Boar", 300f, -100f), ("Deer", -350f, 50f), ("Greydwarf", 420f, 380f), ("Greydwarf", 712f, 6f) })
                Zdo(creature, x, z);
            long builder = IdOf(PlatformId);
            Zdo("piece_workbench", 250f, -250f).Set(ZDOVars.s_creator, builder);
            Zdo("Player_tombstone", -200f, -200f);

            // The spawn, and ruins holding a chest and a creature: one looted, one with a player's
            // build inside, one near the spawn with a tamed wolf.
            Place(zs, Location(zs, "StartTemple", 20f), 0f, -10f);
            var ruins = Location(zs, "Ruins", 10f, ("TreasureChest_meadows", 9.5f, 0f), ("Skeleton", 0f, 3f));
            Place(zs, ruins, 700f, 0f, looted: true);
            Place(zs, ruins, 0f, 700f);
            Zdo("piece_workbench", 4f, 704f).Set(ZDOVars.s_creator, builder);
            Place(zs, ruins, 150f, 150f);
            Zdo("Wolf", 152f, 148f).Set(ZDOVars.s_tamed, true);

            // The Obliterator, built by the host next to the spawn; its lever is a child.
            var zdo = Zdo("incinerator", 2f, 0f);
            zdo.Set(ZDOVars.s_creator, builder);
            var go = new GameObject("incinerator");
            go.transform.position = zdo.GetPosition();
            go.AddComponent<Container>();
            ZNetScene.instance.AddInstance(go, zdo);
            new GameObject("lever").AddComponent<Switch>().transform.SetParent(go.transform, false);
            Obliterator = go.AddComponent<Incinerator>();
            Obliterator.Setup();
        }

        private Player Spawn(string name, long owner, Vector3 at, long playerID)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
            zdo.SetOwner(owner);
            zdo.Set(ZDOVars.s_playerID, playerID);
            var go = new GameObject(name);
            go.transform.position = at;
            ZNetScene.instance.AddInstance(go, zdo);
            var player = go.AddComponent<Player>();
            player.m_playerID = playerID;
            return player;
        }

        // ------------------------------------------------------------ typed lines

        public void RunSeconds(float seconds)
        {
            for (int i = 0; i < Math.Round(seconds / StandIn.FrameSeconds); i++) StandIn.RunFrame();
        }

        /// One typed line, then a second of game time. False once the world has ended.
        public bool Type(string line)
        {
            var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return m_running;
            string rest = string.Join(" ", w.Skip(1));
            var local = Player.m_localPlayer;
            bool needsPlayer = new[] { "burn", "hover", "alt", "screen", "click", "esc", "goto" }.Contains(w[0]);
            if (needsPlayer && local == null) { Print("[host] There is no local player on a dedicated server."); return true; }
            switch (w[0])
            {
                case "quit": Quit(); return false;
                case "blot": CommandManager.Instance.TryRun(line); break;
                case "/blot": CommandManager.Instance.TryRun(line.Substring(1)); break;
                case "burn": Burn(local, w.Skip(1)); break;
                case "hover": Print("[hover] " + Regex.Replace(Obliterator.m_incinerateSwitch.GetHoverText(), "<[^>]*>", "")); break;
                case "alt": Obliterator.m_incinerateSwitch.Interact(local, false, true); break;
                case "screen": Screen(); break;
                case "click": Click(rest); break;
                case "esc":
                    ZInput.Press(KeyCode.Escape);
                    StandIn.RunFrame();
                    ZInput.Release();
                    RunSeconds(1f - StandIn.FrameSeconds);
                    return true;
                case "wait": RunSeconds(float.Parse(rest, CultureInfo.InvariantCulture)); return true;
                case "setkey": ZoneSystem.instance.RPC_SetGlobalKey(ZNet.SessionID, rest); break;
                case "removekey": ZoneSystem.instance.RPC_RemoveGlobalKey(ZNet.SessionID, rest); break;
                case "keys": Print("[keys] " + string.Join(", ", ZoneSystem.instance.m_globalKeys.OrderBy(k => k))); break;
                case "goto": Move(local, float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture)); break;
                case "join": Join(w[1], w[2]); break;
                case "leave": Leave(w[1]); break;
                case "as": As(w[1], string.Join(" ", w.Skip(2))); break;
                case "objects": Objects(); break;
                default: Print($"[host] Unknown line `{line}`."); break;
            }
            RunSeconds(1f);
            return true;
        }

        /// Puts the items into the Obliterator and pulls its lever.
        private void Burn(Player user, IEnumerable<string> items)
        {
            foreach (var word in items)
            {
                var parts = word.Split(':');
                if (!m_items.TryGetValue(parts[0], out var drop)) m_items[parts[0]] = drop = new GameObject(parts[0]);
                Obliterator.m_container.GetInventory().AddItem(new ItemDrop.ItemData
                {
                    m_dropPrefab = drop, m_stack = parts.Length > 1 ? int.Parse(parts[1]) : 1,
                });
            }
            Obliterator.m_incinerateSwitch.Interact(user, false, false);
        }

        private static void Move(Player player, float x, float z)
        {
            player.transform.position = new Vector3(x, 0f, z);
            player.GetComponent<ZNetView>().GetZDO().SetPosition(player.transform.position);
        }

        private void Join(string name, string id)
        {
            var peer = new ZNetPeer { m_uid = 1000L + IdOf(name) % 100000L, m_playerName = name, m_socket = new ZSocket(id), m_playerID = IdOf(id) };
            ZNet.instance.Connect(peer);
            var character = Spawn(name, peer.m_uid, Obliterator.transform.position + new Vector3(1f, 0f, 1f), peer.m_playerID);
            peer.m_refPos = character.transform.position;
            m_remote[name] = (peer, character);
            ZNet.instance.RPC_CharacterID(peer.m_rpc, character.GetZDOID());
            HandOver();
        }

        private void Leave(string name)
        {
            if (!m_remote.Remove(name, out var r)) { Print($"[host] Nobody called {name} is here."); return; }
            ZNet.instance.Disconnect(r.Peer);
            ZNetScene.instance.Destroy(r.Character.gameObject);
            HandOver();
        }

        /// As the game does on a dedicated server: the Obliterator, held by the server or by a
        /// player who left, goes to the client of a player in whose area it lies, else back to
        /// the server.
        private void HandOver()
        {
            var zdo = Obliterator.m_nview.GetZDO();
            if (!Headless || ZNet.instance.GetPeer(zdo.GetOwner()) != null) return;
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            var near = ZNet.instance.GetPeers().FirstOrDefault(p => ZoneSystem.instance.InActiveArea(zone, p.m_refPos));
            zdo.SetOwner(near?.m_uid ?? ZNet.SessionID);
        }

        /// What a remote player's client sends: a typed `blot ...` goes to the server as a
        /// command, and `burn ...` pulls the lever.
        private void As(string name, string line)
        {
            if (!m_remote.TryGetValue(name, out var r)) { Print($"[host] Nobody called {name} is here."); return; }
            var w = line.TrimStart('/').Split(' ', 2);
            if (w[0] == "burn") { Burn(r.Character, w.Length > 1 ? w[1].Split(' ', StringSplitOptions.RemoveEmptyEntries) : new string[0]); return; }
            var pkg = new ZPackage();
            pkg.Write(line.TrimStart('/'));
            ZRoutedRpc.instance.HandleRoutedRPC(r.Peer.m_uid, "Blot_Command", pkg);
        }

        private static void Objects()
        {
            var counts = ZDOMan.instance.m_objectsByID.Values
                .GroupBy(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? z.GetPrefab().ToString())
                .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => $"{g.Key} {g.Count()}");
            Print($"[objects] {string.Join(", ", counts)}; generated zones {ZoneSystem.instance.m_generatedZones.Count}");
        }

        // ------------------------------------------------------------ the plugin's panels

        private static IEnumerable<GameObject> Panels() =>
            GUIManager.CustomGUIFront == null ? Enumerable.Empty<GameObject>()
                : Enumerable.Range(0, GUIManager.CustomGUIFront.transform.childCount)
                    .Select(i => GUIManager.CustomGUIFront.transform.GetChild(i).gameObject).Where(g => g.activeInHierarchy);

        private static string LabelOf(Button b) =>
            b.GetComponentInChildren<TMP_Text>(true)?.text ?? b.GetComponentInChildren<Text>(true)?.text ?? "";

        /// What a player sees: each text without its markup, each button as [label].
        private static string Render(GameObject go)
        {
            if (!go.activeSelf) return "";
            if (go.GetComponent<Button>() is Button b) return $"[{LabelOf(b)}{(b.interactable ? "" : " (disabled)")}]";
            if (go.GetComponent<TMP_Text>() is TMP_Text t) return Regex.Replace(t.text, "<[^>]*>", "");
            var parts = Enumerable.Range(0, go.transform.childCount).Select(i => Render(go.transform.GetChild(i).gameObject));
            return string.Join("  ", parts.Where(p => p.Length > 0));
        }

        private static void Screen()
        {
            foreach (var panel in Panels())
            {
                Print("[screen] ---");
                for (int i = 0; i < panel.transform.childCount; i++)
                    foreach (var line in Render(panel.transform.GetChild(i).gameObject).Split('\n'))
                        if (line.Trim().Length > 0) Print("[screen] " + line);
            }
            Print($"[screen] player takes input: {(Player.m_localPlayer.TakeInput() ? "yes" : "no")}");
        }

        private static void Click(string label)
        {
            var button = Panels().SelectMany(p => p.GetComponentsInChildren<Button>()).FirstOrDefault(b => LabelOf(b) == label);
            if (button == null) Print($"[host] No button `{label}` is on the screen.");
            else if (!button.interactable) Print($"[host] `{label}` is disabled.");
            else button.onClick.Invoke();
        }

        // ------------------------------------------------------------ the end

        /// The world ends (ZNet.Shutdown), the game is back at its menu for a frame, then the
        /// plugin is unloaded.
        public void Quit()
        {
            if (!m_running) return;
            m_running = false;
            ZNet.instance.Shutdown();
            StandIn.DestroyAll(m_plugin);
            Object.Destroy(GUIManager.CustomGUIFront);
            StandIn.RunFrame();
            Object.Destroy(m_plugin);
        }
    }
}
