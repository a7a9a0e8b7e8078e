// The example host: it plays the host game's part for the plug-in, as BepInEx and the game would,
// on the stand-ins in stubs/. It reads one command a line from standard input; see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using CursedCargo;
using CursedCargo.Core;
using CursedCargo.Data;
using CursedCargo.UI;
using ExitGames.Client.Photon;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

/// <summary>
/// All state here is static and shared by every command: the current level's objects, the spawned
/// valuables by id and the local avatar, which a level change replaces together.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Every number in a command is parsed with this culture, so "1.5" reads the same on every
    /// machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly List<GameObject> LevelObjects = new List<GameObject>();
    /// <summary>
    /// Keyed by the view id printed at spawn, which is the id the other commands take. Entries stay
    /// after their object is destroyed, and Find and PrintStatus then treat them as gone through
    /// the engine-style null check.
    /// </summary>
    private static readonly Dictionary<int, ValuableObject> Valuables = new Dictionary<int, ValuableObject>();
    /// <summary>
    /// Only ever counts up, even across level changes, so ids are never reused: the first spawn
    /// gets 1001, the next 1002.
    /// </summary>
    private static int _nextViewId = 1001;
    private static GameObject _plugin;
    private static GameObject _localPlayer;
    private static ExtractionPoint _extractionPoint;

    private static int Main(string[] args)
    {
        // Must be set before the plug-in is added, because BaseUnityPlugin's constructor builds
        // the config file path from it; the optional first argument names the config folder.
        Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        // The whole process runs in the invariant culture, so formatted output such as {x:N0}
        // prints the same on every machine.
        CultureInfo.CurrentCulture = Inv;
        Screen.SetResolution(1280, 720, false);

        // BepInEx loads the plug-in onto a manager object; Awake runs as it is added.
        _plugin = new GameObject("BepInEx_Manager");
        // Added before the game's own managers exist, so its Awake runs while RunManager.instance,
        // RoundDirector.instance and the others are still unset.
        _plugin.AddComponent<Plugin>();

        // What the host game has before any level.
        new GameObject("RunManager").AddComponent<RunManager>();
        new GameObject("RoundDirector").AddComponent<RoundDirector>();
        new GameObject("EnemyDirector").AddComponent<EnemyDirector>();
        _extractionPoint = new GameObject("ExtractionPoint").AddComponent<ExtractionPoint>();
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        SpawnLocalPlayer();
        // One frame runs the Start of every behaviour added so far before the first command is
        // read.
        FrameDriver.Step();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Only spaces separate words, and empty entries are dropped, so a run of spaces counts
            // as one.
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            try
            {
                // The trimmed whole line goes along too, because recv splits it again to keep
                // quoted text with spaces together.
                Run(words[0], words.Skip(1).ToArray(), line.Trim());
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is KeyNotFoundException || ex is ArgumentException || ex is OverflowException)
            {
                // Only these parse and lookup errors are reported and reading goes on; any other
                // exception ends the program.
                Console.WriteLine($"error: {line.Trim()}: {ex.Message}");
            }
        }

        // The game quits: behaviours hear OnApplicationQuit, then every object is destroyed.
        FrameDriver.Quit();
        // Destroying the manager object then sends OnDestroy to the plug-in.
        UnityEngine.Object.Destroy(_plugin);
        return 0;
    }

    private static void Run(string command, string[] a, string line)
    {
        switch (command)
        {
            case "level":
                // The count is set before the level change, so anything running during ChangeLevel
                // already sees it; "level 3" means three levels completed.
                RunManager.instance.levelsCompleted = int.Parse(a[0], Inv);
                ChangeLevel(RunManager.LevelType.Level);
                // The new level's generator starts in its first frame.
                LevelObjects.Add(new GameObject("LevelGenerator"));
                LevelObjects[^1].AddComponent<LevelGenerator>();
                FrameDriver.Step();
                break;
            case "round":
                RoundDirector.instance.StartRoundLogic();
                break;
            case "shop":
                ChangeLevel(RunManager.LevelType.Shop);
                break;
            case "menu":
                ChangeLevel(RunManager.LevelType.MainMenu);
                break;
            case "reset":
                RunManager.instance.ResetProgress();
                break;
            case "spawn":
                // A position is read only when all three coordinates follow the value; "spawn 500"
                // and "spawn 500 1 2" both place the object at the origin.
                Spawn(Float(a[0]), a.Length >= 4 ? Vec(a, 1) : Vector3.zero);
                break;
            case "player":
                _localPlayer.transform.position = Vec(a, 0);
                break;
            case "move":
                Find(a[0]).transform.position = Vec(a, 1);
                break;
            case "grab":
                PhysGrabObject target = Find(a[0]).physGrabObject;
                // An object whose grab overrides hold "grabDisable" is refused; the
                // ArgumentException becomes an error line instead of a grab.
                if (target.overrides.TryGet("grabDisable", out _)) throw new ArgumentException("it slips out of reach");
                PhysGrabber.instance.Grab(target);
                break;
            case "drop":
                PhysGrabber.instance.Release();
                break;
            case "look":
                // "look 0" clears the target; spawned ids start at 1001, so 0 never names an
                // object.
                PhysGrabber.instance.currentlyLookingAtPhysGrabObject = a[0] == "0" ? null : Find(a[0]).physGrabObject;
                break;
            case "cart":
                PhysGrabObjectImpactDetector detector = Find(a[0]).impactDetector;
                // Each call flips the flag, so the same command both puts an object in and takes
                // it out.
                detector.inCart = !detector.inCart;
                Console.WriteLine($"cart> {a[0]} {(detector.inCart ? "in the cart" : "out of the cart")}");
                break;
            case "break":
                ValuableObject broken = Find(a[0]);
                // The second word is read as a float and the third as an int, and the object's own
                // position is passed with them.
                broken.impactDetector.Break(Float(a[1]), broken.transform.position, int.Parse(a[2], Inv));
                break;
            case "discover":
                Find(a[0]).Discover();
                break;
            case "extract":
                // All listed objects join the haul list before the state becomes Extracting, then
                // are destroyed and the list emptied before Complete; with no ids only the state
                // changes happen.
                foreach (string id in a) RoundDirector.instance.dollarHaulList.Add(Find(id).gameObject);
                _extractionPoint.StateSet(ExtractionPoint.State.Extracting);
                _extractionPoint.DestroyAllPhysObjectsInHaulList();
                _extractionPoint.StateSet(ExtractionPoint.State.Complete);
                break;
            case "enemy":
                GameObject enemy = LevelObject("Enemy", Vec(a, 0));
                // Order matters: Awake runs inside AddComponent, Enemy's Awake looks up the
                // EnemyNavMeshAgent and EnemyParent's Awake looks up the Enemy.
                enemy.AddComponent<EnemyNavMeshAgent>();
                enemy.AddComponent<Enemy>();
                EnemyDirector.instance.enemiesSpawned.Add(enemy.AddComponent<EnemyParent>());
                break;
            case "ally":
                GameObject ally = LevelObject("Ally", Vec(a, 0));
                // Same order as the local player's components, with PlayerAvatar last.
                ally.AddComponent<PlayerHealth>();
                ally.AddComponent<PlayerTumble>();
                ally.AddComponent<PlayerAvatar>();
                break;
            case "point":
                LevelObject("LevelPoint", Vec(a, 0)).AddComponent<LevelPoint>();
                break;
            case "frames":
                // With no words this steps one frame of 0.02 s; "frames 50 0.1" steps five
                // simulated seconds.
                int count = a.Length > 0 ? int.Parse(a[0], Inv) : 1;
                for (int i = 0; i < count; i++) FrameDriver.Step(a.Length > 1 ? Float(a[1]) : 0.02f);
                break;
            case "key":
                // Key names ignore case, so "f1" works; the press lasts only for the frame stepped
                // right after.
                Input.PressKey(Enum.Parse<KeyCode>(a[0], true));
                FrameDriver.Step();
                break;
            case "click":
                // The click is seen during that step's OnGUI and cleared when the step ends.
                GUI.Click(Float(a[0]), Float(a[1]));
                FrameDriver.Step();
                break;
            case "scroll":
                GUI.Scroll(Float(a[0]), Float(a[1]), Float(a[2]));
                FrameDriver.Step();
                break;
            case "crouch":
                // One flag drives both the controller and the avatar; any word but "on" turns
                // crouching off.
                PlayerController.instance.Crouching = _localPlayer.GetComponent<PlayerAvatar>().isCrouching = a[0] == "on";
                break;
            case "value":
                Find(a[0]).DollarValueSetRPC(Float(a[1]));
                break;
            case "chat":
                Chat(a);
                break;
            case "peer":
                // Role names ignore case; the role also decides how Spawn sets a valuable's value.
                SemiFunc.Peer = Enum.Parse<PeerRole>(a[0], true);
                break;
            case "recv":
                Receive(a[0], line);
                break;
            case "gui":
                // Lists what the most recently stepped frame drew; no new frame is stepped.
                foreach (GUI.Drawn drawn in GUI.LastFrame) Console.WriteLine($"gui> {drawn}");
                break;
            case "status":
                PrintStatus();
                break;
            default:
                throw new ArgumentException("unknown command");
        }
    }

    /// <summary>
    /// The run moves on: the old level's objects unload and a new local avatar spawns in the next
    /// scene, as the game does.
    /// </summary>
    private static void ChangeLevel(RunManager.LevelType next)
    {
        // The run's level changes first, while the old level's objects still exist.
        RunManager.instance.ChangeLevel(next);
        foreach (GameObject go in LevelObjects) UnityEngine.Object.Destroy(go);
        LevelObjects.Clear();
        Valuables.Clear();
        // The lists are emptied so nothing refers to destroyed objects; ids from the old level now
        // give a "no object" error, while the id counter carries on.
        EnemyDirector.instance.enemiesSpawned.Clear();
        RoundDirector.instance.dollarHaulList.Clear();
        // A new avatar with fresh components replaces the old one, so nothing kept on the old
        // components carries over into the next level.
        UnityEngine.Object.Destroy(_localPlayer);
        SpawnLocalPlayer();
    }

    private static void SpawnLocalPlayer()
    {
        Vector3 at = _localPlayer != null ? _localPlayer.transform.position : Vector3.zero;
        _localPlayer = new GameObject("Local Player");
        _localPlayer.transform.position = at;
        // Health and tumble go on ahead of the avatar, controller and grabber after it; only the
        // local player gets the last two.
        _localPlayer.AddComponent<PlayerHealth>();
        _localPlayer.AddComponent<PlayerTumble>();
        // isLocal is set after AddComponent has already run the avatar's Awake, so only its Start
        // and later calls see it true.
        _localPlayer.AddComponent<PlayerAvatar>().isLocal = true;
        _localPlayer.AddComponent<PlayerController>();
        _localPlayer.AddComponent<PhysGrabber>();
    }

    /// <summary>
    /// Registering here is what makes the next level change destroy the object.
    /// </summary>
    private static GameObject LevelObject(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        LevelObjects.Add(go);
        return go;
    }

    /// <summary>
    /// A valuable appears and gets its value the way the game sets it: the host rolls it, and a
    /// client receives it from the host.
    /// </summary>
    private static void Spawn(float value, Vector3 position)
    {
        // One number serves as the view id, the Valuables key and the name suffix.
        int id = _nextViewId++;
        GameObject go = LevelObject("Valuable " + id, position);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhotonView>().ViewID = id;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        // ValuableObject goes on last, so when its Awake runs the rigidbody, view, renderer, grab
        // object and impact detector are already there.
        ValuableObject valuable = go.AddComponent<ValuableObject>();
        // Set after Awake has run and before either value call below.
        valuable.dollarValueBase = value;
        Valuables[id] = valuable;
        Console.WriteLine($"spawn> {id}");

        // Which branch runs follows the role set with the peer command; the client branch applies
        // the base value as if the host had sent it.
        if (SemiFunc.IsMasterClientOrSingleplayer()) valuable.DollarValueSetLogic();
        else valuable.DollarValueSetRPC(value);
    }

    private static void Chat(string[] a)
    {
        // Leading slashes are dropped, so "chat /name" and "chat name" find the same command.
        string name = a[0].TrimStart('/');
        string[] args = a.Skip(1).ToArray();
        DebugCommandHandler.ChatCommand command = REPOLib.Modules.Commands.All.FirstOrDefault(c => c.Name == name) ?? throw new ArgumentException("unknown chat command");
        if (command.Suggest != null)
        {
            // The last argument is the word being completed, or empty when there are none;
            // suggestions print even for a command that then proves unavailable.
            List<string> suggestions = command.Suggest(false, args.LastOrDefault() ?? string.Empty, args);
            Console.WriteLine($"chat> suggestions: {string.Join(", ", suggestions)}");
        }

        if (!command.IsEnabled())
        {
            Console.WriteLine($"chat> /{name} is not available here");
            return;
        }

        command.Execute(false, args);
    }

    /// <summary>
    /// Hands a payload to the event's handler as if a peer had sent it. Words become ints, floats
    /// (with a point), bools, vectors (x,y,z) or strings ("quoted" for spaces).
    /// </summary>
    private static void Receive(string eventName, string line)
    {
        // Short names get the prefix, so "recv X" and "recv CursedCargo.X" reach the same event.
        if (!eventName.StartsWith("CursedCargo.")) eventName = "CursedCargo." + eventName;
        NetworkedEvent evt = NetworkedEvent.Registered[eventName];

        var payload = new List<object>();
        // Quoted runs stay whole, and the first two matches, the command and the event name, are
        // skipped. Checks run in order: quoted, bool, comma, int, float, else text; so "1,0,0" is
        // a vector, "5" an int and "5.0" a float, and a word with fewer than three comma parts
        // fails with an index error. Example: 3 2.5 true "a b" (1,0,0) gives [3, 2.5f, true, "a
        // b", (1, 0, 0)].
        foreach (string word in System.Text.RegularExpressions.Regex.Matches(line, "\"[^\"]*\"|\\S+").Skip(2).Select(m => m.Value))
        {
            if (word.StartsWith("\"")) payload.Add(word.Trim('"'));
            else if (bool.TryParse(word, out bool flag)) payload.Add(flag);
            else if (word.Contains(',')) payload.Add(Vec(word.Trim('(', ')').Split(','), 0));
            else if (int.TryParse(word, NumberStyles.Integer, Inv, out int number)) payload.Add(number);
            else if (float.TryParse(word, NumberStyles.Float, Inv, out float real)) payload.Add(real);
            else payload.Add(word);
        }

        // A single value is handed over bare rather than in an array; no words give an empty
        // array.
        evt.EventAction(new EventData { CustomData = payload.Count == 1 ? payload[0] : payload.ToArray() });
    }

    private static void PrintStatus()
    {
        SyndicateContract contract = RunSessionManager.ActiveContract;
        Console.WriteLine($"status> run: {RunManager.instance.levelCurrent} after {RunManager.instance.levelsCompleted} levels, peer {SemiFunc.Peer}, run currency ${SemiFunc.StatGetRunCurrency():N0}");
        Console.WriteLine($"status> incident: {IncidentCatalog.Get(RunSessionManager.ActiveIncident).Name}");
        Console.WriteLine(contract != null
            ? $"status> contract: {contract.Title} ({contract.ObjectiveType}) {contract.StatusText}, reward ${contract.RewardCurrency:N0}"
            : "status> contract: none");

        foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
        {
            // Energy and controller overrides appear only on the local avatar's line, and only
            // while a PlayerController exists.
            string controller = p.isLocal && PlayerController.instance != null
                ? $" energy {PlayerController.instance.EnergyCurrent:0.#}/{PlayerController.instance.EnergyStart:0} {PlayerController.instance.overrides}"
                : string.Empty;
            Console.WriteLine($"status> player {(p.isLocal ? "local" : p.name)} at {p.transform.position} health {p.playerHealth.health}/{p.playerHealth.maxHealth}{(p.deadSet ? " dead" : string.Empty)}"
                + $" flickers {p.flashlightFlickers} glitches {p.glitches}{(p.tumble.isTumbling ? $" tumbling, thrown {p.lastImpulse}" : string.Empty)}{controller}".TrimEnd());
        }

        foreach (EnemyParent e in EnemyDirector.instance.enemiesSpawned)
        {
            // The frozen time shows only while the timer is above zero, and the point only once
            // one has been set.
            Console.WriteLine($"status> enemy at {e.transform.position}{(e.Enemy.freezeTimer > 0f ? $" frozen {e.Enemy.freezeTimer:0.0}s" : string.Empty)}"
                + $" {e.Enemy.NavMeshAgent.overrides}{(e.Enemy.investigatePoint is Vector3 at ? $" investigating {at}" : string.Empty)}".TrimEnd());
        }

        // Valuables destroyed by extraction stay in the dictionary until the next level change;
        // the engine-style null check skips them.
        foreach (var pair in Valuables.Where(v => v.Value != null))
        {
            ValuableObject v = pair.Value;
            AnomalousCargo cargo = v.GetComponent<AnomalousCargo>();
            // An object without AnomalousCargo shows as "plain"; the meter and the note appear
            // only when their text is set.
            string anomaly = cargo == null ? "plain" : $"{cargo.Definition.Code} {cargo.AnomalyType}{(cargo.IsOvercharged ? " OVERCHARGED" : string.Empty)}"
                + $"{(cargo.HasTakenDamage ? " damaged" : string.Empty)}{(string.IsNullOrEmpty(cargo.MeterLabel) ? string.Empty : $" {cargo.MeterLabel} {cargo.MeterPrimary:0.00}")}"
                + $"{(string.IsNullOrEmpty(cargo.LiveStatusNote) ? string.Empty : $" \"{cargo.LiveStatusNote}\"")}";
            Console.WriteLine($"status> object {pair.Key} at {v.transform.position} ${v.dollarValueCurrent:N0}/${v.dollarValueOriginal:N0} {anomaly}"
                + $"{(v.physGrabObject.grabbed ? " held" : string.Empty)}{(v.impactDetector.inCart ? " in cart" : string.Empty)}{(v.discovered ? " discovered" : string.Empty)} {v.physGrabObject.overrides}".TrimEnd());
        }

        CodexProfileData profile = CodexSaveStore.Profile;
        // Stored perk numbers are cast to ContainmentPerkType so they print as names.
        Console.WriteLine($"status> codex: rank {CodexSaveStore.ClearanceRank}, XP {profile.containmentXp}, discovered {CodexSaveStore.DiscoveredCount}/24, extracted {profile.totalAnomaliesExtracted}, earnings ${profile.totalCursedEarnings:N0}, perks [{string.Join(", ", profile.equippedPerks.Select(p => (ContainmentPerkType)p))}]");
        // Input shows as locked only when it was disabled during the frame counted last.
        Console.WriteLine($"status> terminal {(CodexTerminalUI.IsOpen ? "open" : "closed")}, cursor {(Cursor.visible ? "free" : "locked")}, input {(SemiFunc.InputDisabledFrame == Time.frameCount ? "locked" : "free")}");
    }

    /// <summary>
    /// An unknown id throws KeyNotFoundException from the dictionary, an id whose object is
    /// destroyed throws the same with "no object", and a non-number throws FormatException; the
    /// main loop reports all three.
    /// </summary>
    private static ValuableObject Find(string id) => Valuables[int.Parse(id, Inv)] is ValuableObject v && v != null ? v : throw new KeyNotFoundException($"no object {id}");

    /// <summary>
    /// NumberStyles.Float allows a sign, a point and an exponent but no thousands separator, so
    /// "1,5" fails.
    /// </summary>
    private static float Float(string text) => float.Parse(text, NumberStyles.Float, Inv);

    /// <summary>
    /// Reads three words from start on; fewer than three left throws IndexOutOfRangeException.
    /// </summary>
    private static Vector3 Vec(string[] a, int start) => new Vector3(Float(a[start]), Float(a[start + 1]), Float(a[start + 2]));
}
