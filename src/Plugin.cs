/*
 * Sets up the mod when BepInEx loads it. Awake first publishes the static Instance and Log, then
 * runs the config, codex save, network and chat-command setup, and applies every Harmony patch in
 * this assembly. Last, it spawns a hidden, persistent host object whose component pumps per-frame
 * ticks and GUI drawing and saves the codex when the application quits. OnDestroy saves only if
 * there are changes and removes the patches.
 */
using BepInEx;
using CursedCargo.Audio;
using CursedCargo.Commands;
using CursedCargo.Config;
using CursedCargo.Core;
using CursedCargo.Network;
using CursedCargo.UI;
using HarmonyLib;
using UnityEngine;

namespace CursedCargo;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.cursedcargo.repo";
    public const string PluginName = "CursedCargo";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Both are null-forgiven placeholders until Awake assigns them; reading them before then
    /// yields null.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log { get; private set; } = null!;
    internal static Plugin Instance { get; private set; } = null!;

    private Harmony? _harmony;

    private void Awake()
    {
        // Assigned before any setup call below, so code those calls reach can already use Instance
        // and Log.
        Instance = this;
        Log = Logger;

        ModConfig.Initialize(Config);
        CodexSaveStore.Load();
        NetworkSync.Initialize();
        CargoChatCommands.RegisterAll();

        _harmony = new Harmony(PluginGuid);
        // Patches every Harmony-attributed class in this assembly, tagged with the GUID so
        // UnpatchSelf removes only these patches.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        SpawnRuntimeHost();
        Log.LogInfo($"{PluginName} v{PluginVersion} initialized — 24 Anomalies, 10 Incidents, 10 Synergy Combos, 12 Containment Perks loaded.");
    }

    private void OnDestroy()
    {
        CodexSaveStore.SaveIfDirty();
        _harmony?.UnpatchSelf();
    }

    private static void SpawnRuntimeHost()
    {
        // HideAndDontSave keeps the host out of the hierarchy view and out of scene saves.
        var host = new GameObject("CursedCargo_RuntimeHost")
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // Survives scene loads, so the Update and OnGUI loop below runs for the whole session.
        DontDestroyOnLoad(host);
        host.AddComponent<CursedCargoRuntimeHost>();
    }
}

internal sealed class CursedCargoRuntimeHost : MonoBehaviour
{
    private void Start()
    {
        ProceduralSfx.EnsureInitialized();
    }

    private void Update()
    {
        RunSessionManager.Tick(Time.deltaTime);
        CodexTerminalUI.TickInput();
    }

    private void OnGUI()
    {
        ScannerHud.Draw();
        CodexTerminalUI.Draw();
    }

    private void OnApplicationQuit()
    {
        CodexSaveStore.Save();
    }
}
