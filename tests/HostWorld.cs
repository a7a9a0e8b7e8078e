// The host world: plays the host game's part for the plug-in on the stand-ins, as example/ does.
// The plug-in keeps static state and patches the game on load, so it is loaded once for the run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using CursedCargo.Config;
using CursedCargo.Core;
using CursedCargo.Data;
using CursedCargo.UI;
using ExitGames.Client.Photon;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CursedCargo.Tests
{
    /// <summary>
    /// Builds one host-side world per test run and shares it with every test in the "host"
    /// collection. The constructor fixes the culture, points the BepInEx config path at a fresh
    /// temp folder, and loads the plug-in while capturing its console output. It then snapshots the
    /// written .cfg and codex files and creates the managers, camera and local player that the
    /// helpers reach through their instance properties. Tests then drive it with helpers that
    /// change levels, spawn valuables and enemies, step frames, click drawn GUI controls and press
    /// keys. They can also swap config values with an undo handle. Console.Out, config entries and
    /// singletons are process-wide, which is why parallel tests are disabled for the assembly.
    /// </summary>
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostWorld>
    {
    }

    public sealed class HostWorld : IDisposable
    {
        /// <summary>
        /// Everything created for the current level, so ChangeLevel can destroy it all at once.
        /// </summary>
        private readonly List<GameObject> _level = new List<GameObject>();
        private GameObject _player;
        /// <summary>
        /// Each Spawn takes this id and then increments it, so view ids are unique for the whole
        /// run; NextViewId shows the id the next valuable will get.
        /// </summary>
        private int _nextViewId = 5001;

        public HostWorld()
        {
            // Sets both the current thread's culture and the default for new threads, so formatted
            // numbers in logs and config text do not depend on the machine's locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            ConfigDir = Path.Combine(Path.GetTempPath(), "cursedcargo-tests-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = ConfigDir;
            Screen.SetResolution(1280, 720, false);

            // BepInEx loads the plug-in onto a manager object; Awake runs as it is added.
            LoadLog = Capture(() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>());
            // Both files must exist once loading is done; if either is missing, File.ReadAllText
            // throws and the fixture fails to build.
            CfgAtLoad = File.ReadAllText(Path.Combine(ConfigDir, Plugin.PluginGuid + ".cfg"));
            CodexAtLoad = File.ReadAllText(CodexPath);

            new GameObject("RunManager").AddComponent<RunManager>();
            new GameObject("RoundDirector").AddComponent<RoundDirector>();
            new GameObject("EnemyDirector").AddComponent<EnemyDirector>();
            Extraction = new GameObject("ExtractionPoint").AddComponent<ExtractionPoint>();
            Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
            SpawnLocalPlayer();
            FrameDriver.Step();
        }

        public string ConfigDir { get; }
        public Plugin Plugin { get; private set; }
        public string LoadLog { get; }
        public string CfgAtLoad { get; }
        public string CodexAtLoad { get; }
        public ExtractionPoint Extraction { get; }
        public string CodexPath => Path.Combine(ConfigDir, "CursedCargo_Codex.json");
        public int NextViewId => _nextViewId;
        public PlayerAvatar Player => _player.GetComponent<PlayerAvatar>();

        /// <summary>
        /// Only IOException is swallowed, so a locked leftover file does not fail the run; other
        /// errors still propagate.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Directory.Delete(ConfigDir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Console.Out is restored in finally even if the action throws, but the captured text is
        /// then lost because the return is never reached.
        /// </summary>
        public static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return sw.ToString();
        }

        /// <summary>
        /// For example, Frames(50) steps 50 frames of 0.02 each, which totals one second of dt.
        /// </summary>
        public void Frames(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++) FrameDriver.Step(dt);
        }

        /// <summary>
        /// The example's `level N`; a long first frame also lets every earlier toast run out.
        /// </summary>
        public void EnterLevel(int levelsCompleted)
        {
            // The order matters: levelsCompleted is set before ChangeLevel, and the LevelGenerator
            // is added only after the long frame. That object is tracked in _level, so the next
            // level change removes it.
            CodexTerminalUI.Close();
            RunManager.instance.levelsCompleted = levelsCompleted;
            ChangeLevel(RunManager.LevelType.Level);
            Frames(1, 10f);
            LevelObject("LevelGenerator", Vector3.zero).AddComponent<LevelGenerator>();
            Frames(1);
        }

        /// <summary>
        /// Besides destroying tracked objects, this clears the enemy and haul lists so stale
        /// entries from the old level never reach the next one. It also replaces the local player,
        /// after which Player returns the new one.
        /// </summary>
        public void ChangeLevel(RunManager.LevelType next)
        {
            RunManager.instance.ChangeLevel(next);
            foreach (GameObject go in _level) UnityEngine.Object.Destroy(go);
            _level.Clear();
            EnemyDirector.instance.enemiesSpawned.Clear();
            RoundDirector.instance.dollarHaulList.Clear();
            UnityEngine.Object.Destroy(_player);
            SpawnLocalPlayer();
        }

        private void SpawnLocalPlayer()
        {
            _player = new GameObject("Local Player");
            _player.AddComponent<PlayerHealth>();
            _player.AddComponent<PlayerTumble>();
            _player.AddComponent<PlayerAvatar>().isLocal = true;
            _player.AddComponent<PlayerController>();
            _player.AddComponent<PhysGrabber>();
        }

        private GameObject LevelObject(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            _level.Add(go);
            return go;
        }

        /// <summary>
        /// A valuable appears and its value is set as the game sets it (host rolls, client receives).
        /// </summary>
        public ValuableObject Spawn(float value, Vector3 at = default)
        {
            // The base value is assigned before either path runs. On the host or in single player,
            // DollarValueSetLogic rolls the value; otherwise the value arrives as if through the
            // RPC.
            int id = _nextViewId++;
            GameObject go = LevelObject("Valuable " + id, at);
            go.AddComponent<Rigidbody>();
            go.AddComponent<Photon.Pun.PhotonView>().ViewID = id;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<PhysGrabObject>();
            go.AddComponent<PhysGrabObjectImpactDetector>();
            ValuableObject valuable = go.AddComponent<ValuableObject>();
            valuable.dollarValueBase = value;
            if (SemiFunc.IsMasterClientOrSingleplayer()) valuable.DollarValueSetLogic();
            else valuable.DollarValueSetRPC(value);
            return valuable;
        }

        public ValuableObject Plain(float value, Vector3 at = default)
        {
            // Both chances are zero only while Spawn runs; the using blocks restore them in
            // reverse order on return or throw.
            using (Set(ModConfig.BaseAnomalyChance, 0f))
            using (Set(ModConfig.ChancePerLevelCompleted, 0f))
                return Spawn(value, at);
        }

        /// <summary>
        /// A plain valuable that the host then mutates, as /mutate does.
        /// </summary>
        public AnomalousCargo Cursed(AnomalyType type, Vector3 at = default, float value = 2000f) =>
            RunSessionManager.ForceMutateValuable(Plain(value, at), type);

        public Enemy AddEnemy(Vector3 at)
        {
            GameObject go = LevelObject("Enemy", at);
            go.AddComponent<EnemyNavMeshAgent>();
            Enemy enemy = go.AddComponent<Enemy>();
            // Registered with the director so ChangeLevel clears it along with the level's
            // objects.
            EnemyDirector.instance.enemiesSpawned.Add(go.AddComponent<EnemyParent>());
            return enemy;
        }

        /// <summary>
        /// The example's `extract`: haul, Extracting, destroy, Complete.
        /// </summary>
        public void Extract(params Component[] items)
        {
            // The items go into the haul list before the state changes, so Extracting and the
            // destroy step see them.
            foreach (Component c in items) RoundDirector.instance.dollarHaulList.Add(c.gameObject);
            Extraction.StateSet(ExtractionPoint.State.Extracting);
            Extraction.DestroyAllPhysObjectsInHaulList();
            Extraction.StateSet(ExtractionPoint.State.Complete);
        }

        /// <summary>
        /// Pins the level's incident and contract as a host's level state would.
        /// </summary>
        public void Pin(ContrabandIncidentType incident, string contractId = "", int target = 0, int reward = 0) =>
            RunSessionManager.ApplySyncedLevelState(incident, contractId, target, reward, 0, false, false, CodexSaveStore.GetEquippedPerkMask());

        /// <summary>
        /// This replaces the equipped list outright; passing no perks leaves it empty.
        /// </summary>
        public void Profile(int xp, params ContainmentPerkType[] perks)
        {
            CodexSaveStore.Profile.containmentXp = xp;
            CodexSaveStore.Profile.equippedPerks = perks.Select(p => (int)p).ToList();
        }

        /// <summary>
        /// The name is prefixed with "CursedCargo.", and the payload array becomes the event's
        /// CustomData as it would arrive over the network.
        /// </summary>
        public static void Receive(string eventName, params object[] payload) =>
            NetworkedEvent.Registered["CursedCargo." + eventName].EventAction(new EventData { CustomData = payload });

        public static bool HasToast(string titleStart) => RunSessionManager.ActiveToasts.Any(t => t.Title.StartsWith(titleStart, StringComparison.Ordinal));

        public static IEnumerable<string> Labels => GUI.LastFrame.Select(d => d.Text);

        /// <summary>
        /// Clicks the first control with this text (or the first after a label), then draws a frame
        /// more so that LastFrame shows the result.
        /// </summary>
        public void Click(string text, string afterLabel = null)
        {
            // If afterLabel is not found, FindIndex gives -1 and Skip(-1) skips nothing, so the
            // search starts from the top. First throws if no non-label control has the text.
            int from = afterLabel == null ? 0 : GUI.LastFrame.ToList().FindIndex(d => d.Text == afterLabel);
            GUI.Drawn target = GUI.LastFrame.Skip(from).First(d => d.Kind != "label" && d.Text == text);
            // Clicks the rect's centre; for example, Rect(100, 200, 80, 20) is clicked at (140,
            // 210).
            GUI.Click(target.Rect.x + target.Rect.width / 2f, target.Rect.y + target.Rect.height / 2f);
            Frames(2);
        }

        public void Press(KeyCode key)
        {
            Input.PressKey(key);
            Frames(1);
        }

        /// <summary>
        /// Sets a config value until disposed.
        /// </summary>
        public static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            // The old value is captured first, so nested Set calls undo correctly when disposed in
            // reverse order.
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        /// <summary>
        /// Runs with ModConfig bound to a hand-edited .cfg, then rebinds the plug-in's own file.
        /// </summary>
        public void WithConfig(string cfgText, Action action)
        {
            // A fresh subfolder keeps each edited file apart from the plug-in's own .cfg and from
            // other calls.
            string path = Path.Combine(ConfigDir, "edited-" + Guid.NewGuid().ToString("N"), Plugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, cfgText);
            try
            {
                ModConfig.Initialize(new ConfigFile(path, true));
                action();
            }
            finally
            {
                // This runs even when the action throws, so later tests always see the plug-in's
                // own config again.
                ModConfig.Initialize(Plugin.Config);
            }
        }

        private sealed class Undo : IDisposable
        {
            private readonly Action _undo;
            public Undo(Action undo) => _undo = undo;
            public void Dispose() => _undo();
        }
    }
}
