// One test per job of PLAN.md, each driven through the plug-in as the host game runs it.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using CursedCargo.Config;
using CursedCargo.Core;
using CursedCargo.Data;
using CursedCargo.Network;
using CursedCargo.UI;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using static CursedCargo.Data.AnomalyType;
using static CursedCargo.Tests.HostWorld;

namespace CursedCargo.Tests
{
    /// <summary>
    /// Both test classes share one HostWorld fixture through this xUnit collection, and xUnit runs
    /// tests in a collection one at a time. That matters here because every test reads and changes
    /// static session, config and profile state.
    /// </summary>
    [Collection("host")]
    public sealed class JobTests
    {
        /// <summary>
        /// The shared host world that xUnit passes to the constructor. Its helpers set up levels,
        /// cargo, input and profiles for each test.
        /// </summary>
        private readonly HostWorld W;

        public JobTests(HostWorld world) => W = world;

        /// <summary>
        /// These shortcuts read the static run session directly, so they always show the current
        /// level's state rather than a copy taken earlier.
        /// </summary>
        private static SyndicateContract Contract => RunSessionManager.ActiveContract;
        private static ContrabandIncidentType Incident => RunSessionManager.ActiveIncident;

        /// <summary>
        /// Checks what a single plug-in load leaves behind: the log line, the config file text, the
        /// codex file, the registered network events and commands, the Harmony patches and the
        /// hidden runtime host object.
        /// </summary>
        [Fact]
        public void Job01_Load_BindsConfig_LoadsCodex_RegistersEventsAndCommands_Patches_SpawnsHost()
        {
            Assert.Contains("[Info   :CursedCargo] CursedCargo v1.0.0 initialized", W.LoadLog);
            // The config written at load must contain exactly five section headers, counted as
            // whole lines in the form "[...]".
            Assert.Equal(5, Regex.Matches(W.CfgAtLoad, @"^\[.+\]$", RegexOptions.Multiline).Count);
            // Every anomaly in the catalog gets its own Enable_ key, and each defaults to true.
            // The count of such lines must equal the catalog size, and the next assertion checks
            // that each type name appears.
            Assert.Equal(AnomalyCatalog.All.Count, Regex.Matches(W.CfgAtLoad, @"^Enable_\w+ = true$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Count);
            Assert.All(AnomalyCatalog.All, d => Assert.Contains($"Enable_{d.Type} = ", W.CfgAtLoad));

            using JsonDocument codex = JsonDocument.Parse(W.CodexAtLoad);
            // A freshly written codex starts with perks 1 and 2 equipped, in that order.
            Assert.Equal(new[] { 1, 2 }, codex.RootElement.GetProperty("equippedPerks").EnumerateArray().Select(e => e.GetInt32()));

            // Only events whose keys start with the plug-in's prefix are counted, so events
            // registered by anything else do not affect the total of six.
            Assert.Equal(6, NetworkedEvent.Registered.Keys.Count(k => k.StartsWith("CursedCargo.")));
            Assert.Equal(new[] { "codex", "cargo", "mutate", "cursedhelp" }, REPOLib.Modules.Commands.All.Select(c => c.Name));

            // Each patched method is patched once, by the plug-in.
            var patches = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).ToList();
            // Twelve patched methods must have the plug-in's GUID among their owners.
            Assert.Equal(12, patches.Count(p => p.Owners.Contains(Plugin.PluginGuid)));
            // Across all patched methods, each one carries exactly one prefix or postfix in total.
            // A second patch on the same method would break this.
            Assert.All(patches, p => Assert.Equal(1, p.Prefixes.Count + p.Postfixes.Count));

            // The runtime host must survive scene loads and stay out of the hierarchy.
            // HideAndDontSave is the flag that does both.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(),
                b => b.GetType().Name == "CursedCargoRuntimeHost" && b.gameObject.hideFlags == HideFlags.HideAndDontSave);
        }

        /// <summary>
        /// Runs with an edited config and checks that the edited values are the ones in effect:
        /// switches, a per-anomaly toggle and the codex hotkey.
        /// </summary>
        [Fact]
        public void Job02_Config_EditedValuesAreReadBackAndTakeEffect()
        {
            // Only the listed keys are written here. Everything else keeps its default, which is
            // why HeliumInfused stays enabled.
            W.WithConfig("[3. Systems]\nEnableContrabandIncidents = false\nEnableSyndicateContracts = false\n\n"
                + "[4. Interface & Audio]\nCodexHotkey = F9\n\n[5. Individual Anomalies]\nEnable_Magnetic = false\n", () =>
            {
                Assert.False(ModConfig.IsAnomalyEnabled(Magnetic));
                Assert.True(ModConfig.IsAnomalyEnabled(HeliumInfused));

                // Incident chance is forced to 1, so an incident would certainly roll. Getting
                // None proves the system switch overrides the chance, and the contract switch does
                // the same for contracts.
                using (Set(ModConfig.IncidentChance, 1f)) W.EnterLevel(3);
                Assert.Equal(ContrabandIncidentType.None, Incident);
                Assert.Null(Contract);

                // With the hotkey moved to F9, the old F8 key must no longer open the terminal.
                W.Press(KeyCode.F8);
                Assert.False(CodexTerminalUI.IsOpen);
                W.Press(KeyCode.F9);
                Assert.True(CodexTerminalUI.IsOpen);
                // The second F9 press toggles the terminal closed again, so the shared world is
                // not left with an open terminal.
                W.Press(KeyCode.F9);
            });
        }

        /// <summary>
        /// Follows one incident and contract through a level: they roll on entry, show their intro
        /// toasts once, and are cleared by a level change and by a run reset.
        /// </summary>
        [Fact]
        public void Job03_Level_HostRollsIncidentAndContract_IntroOnce_ResetOnLevelChangeAndRunReset()
        {
            // A chance of 1 guarantees an incident for level 4. A contract is rolled alongside it.
            using (Set(ModConfig.IncidentChance, 1f)) W.EnterLevel(4);
            ContrabandIncidentType incident = Incident;
            SyndicateContract contract = Contract;
            Assert.NotEqual(ContrabandIncidentType.None, incident);
            Assert.NotNull(contract);

            // The round start raises the intro toasts. The titles are upper-cased from the
            // incident's catalog name and the contract's title.
            RoundDirector.instance.StartRoundLogic();
            Assert.True(HasToast("INCIDENT: " + IncidentCatalog.Get(incident).Name.ToUpperInvariant()));
            Assert.True(HasToast("SYNDICATE CONTRACT: " + contract.Title.ToUpperInvariant()));
            int toasts = RunSessionManager.ActiveToasts.Count;
            // A second round start must add no toasts and must keep the same contract instance, so
            // the intro fires only once per level.
            RoundDirector.instance.StartRoundLogic();
            Assert.Equal(toasts, RunSessionManager.ActiveToasts.Count);
            Assert.Same(contract, Contract);

            // Moving to the shop clears both the incident and the contract.
            W.ChangeLevel(RunManager.LevelType.Shop);
            Assert.Equal(ContrabandIncidentType.None, Incident);
            Assert.Null(Contract);

            W.EnterLevel(2);
            Assert.NotNull(Contract);
            // Entering level 2 rolls a contract again. ResetProgress then has to clear it even
            // without a level change.
            RunManager.instance.ResetProgress();
            Assert.Null(Contract);
        }

        /// <summary>
        /// Spawns three 2000-dollar valuables with mutation forced on and a cap of two. It then
        /// checks the payout uplift, light, particles, discovery colour and per-type physics
        /// overrides of the mutated ones.
        /// </summary>
        [Fact]
        public void Job04_Spawning_MutatesUpToTheCap_WithUpliftAuraDiscoveryColoursAndTraits()
        {
            // Starts from a 0 XP profile and no incident, so no perk or incident bias changes the
            // values below.
            W.Profile(0);
            W.EnterLevel(3);
            W.Pin(ContrabandIncidentType.None);
            ValuableObject[] spawned;
            // Chance 1 mutates every spawn until the cap of 2 is reached. A multiplier of 1 keeps
            // the global scaling out of the payout formula.
            using (Set(ModConfig.BaseAnomalyChance, 1f))
            using (Set(ModConfig.MaxAnomalyChance, 1f))
            using (Set(ModConfig.MaxAnomaliesPerLevel, 2))
            using (Set(ModConfig.GlobalValueMultiplier, 1f))
                spawned = Enumerable.Range(0, 3).Select(i => W.Spawn(2000f, new Vector3(i, 0, 2))).ToArray();

            // The third spawn comes after the cap is reached, so it must stay plain.
            Assert.Null(spawned[2].GetComponent<AnomalousCargo>());
            foreach (AnomalousCargo cargo in spawned.Take(2).Select(v => v.GetComponent<AnomalousCargo>()))
            {
                AnomalyDefinition def = cargo.Definition;
                // (1 + (m - 1)) is just the definition's multiplier m, multiplied by 1.45 when the
                // cargo is overcharged. For example, m = 1.8 overcharged gives 2.61.
                float payout = (1f + (def.ValueMultiplier - 1f)) * (cargo.IsOvercharged ? 1.45f : 1f);
                // The value is rounded to the nearest 100 and is never below 2100. Worked through:
                // 2000 × 2.61 = 5220, which rounds to 5200. A multiplier of 1.0 gives 2000, which
                // is raised to 2100.
                float expected = Mathf.Max(2100f, Mathf.Round(2000f * payout / 100f) * 100f);
                Assert.Equal(expected, cargo.Valuable.dollarValueCurrent);
                // The original value is raised too, not just the current one.
                Assert.Equal(expected, cargo.Valuable.dollarValueOriginal);
                // Each cursed item gets exactly one light, including inactive ones, and it is
                // tinted with the anomaly's primary colour.
                Assert.Equal(def.PrimaryColor, cargo.GetComponentsInChildren<Light>(true).Single().color);
                Assert.Single(cargo.GetComponentsInChildren<ParticleSystem>(true));
                Assert.Equal(def.PrimaryColor, cargo.GetComponent<ValuableDiscoverCustom>().colorCorner);
            }

            // Spawns SingularityLead cargo directly. Its grab object must carry a fragility
            // override of 0.2.
            AnomalousCargo lead = W.Cursed(SingularityLead);
            Assert.True(lead.GrabObject.overrides.TryGet("fragility", out float fragility));
            Assert.Equal(0.2f, fragility);
        }

        /// <summary>
        /// Holds cursed cargo near an enemy and a floating item for simulated time. It checks the
        /// carrier slow, the enemy aura slow and freeze, the stamina drain, the lift and the
        /// ambient audio.
        /// </summary>
        [Fact]
        public void Job05_Behaviour_CarrierSlow_EnemySlowAndFreeze_StaminaDrain_Lift_AmbientAudio()
        {
            // Level 0 with no incident keeps the measured numbers free of level and incident
            // scaling.
            W.Profile(0);
            W.EnterLevel(0);
            W.Pin(ContrabandIncidentType.None);
            AnomalousCargo cryo = W.Cursed(CryoFrost, new Vector3(1, 0, 0));
            AnomalousCargo chrono = W.Cursed(ChronoWarped, new Vector3(-1, 0, 0));
            AnomalousCargo helium = W.Cursed(HeliumInfused, new Vector3(0, 0, 4));
            Enemy enemy = W.AddEnemy(new Vector3(4, 0, 0));

            PhysGrabber.instance.Grab(cryo.GrabObject);
            // Fifty frames of 0.1 s simulate five seconds. The captured log gives the audio cues
            // played during that time.
            string audio = Capture(() => W.Frames(50, 0.1f));
            Assert.True(PlayerController.instance.overrides.TryGet("speed", out float speed));
            // Carrying CryoFrost sets the player's speed override to 0.84.
            Assert.Equal(0.84f, speed);
            Assert.Equal("FROST AURA SLOWING ENEMIES", cryo.LiveStatusNote);
            Assert.True(enemy.NavMeshAgent.overrides.TryGet("speed", out float enemySpeed));
            // The enemy 4 m away is slowed to 2.6, compared to three decimal places.
            Assert.Equal(2.6f, enemySpeed, 3);
            // The HeliumInfused cargo is not held, yet it rises above y = 1 over those frames.
            Assert.True(helium.transform.position.y > 1f);
            Assert.Contains("sfx> CryoShimmer", audio);

            // Grabbing ChronoWarped swaps the held object. Half a second is then enough to pull
            // stamina under 40 and put the enemy's freeze timer above zero.
            PhysGrabber.instance.Grab(chrono.GrabObject);
            W.Frames(5, 0.1f);
            Assert.True(PlayerController.instance.EnergyCurrent < 40f);
            Assert.True(enemy.freezeTimer > 0f);
            Assert.Equal("STASIS PULSE", chrono.MeterLabel);
        }

        /// <summary>
        /// Drives VolatileNitro through three breaks: the first only flags damage, the second is
        /// absorbed by the stabilizer perk, and the third detonates. It then checks the reroll,
        /// jinx and zero-g reactions of other cargo.
        /// </summary>
        [Fact]
        public void Job06_Impacts_DamageFlag_StabilizerVentsOnce_Detonation_Reroll_Jinx_ZeroG()
        {
            W.Profile(6200, ContainmentPerkType.StabilizerField);
            W.EnterLevel(0);
            // Pins no incident and a bomb_disposal contract with target 2 and reward 2700. The
            // detonation later fails this contract.
            W.Pin(ContrabandIncidentType.None, "bomb_disposal", 2, 2700);
            AnomalousCargo nitro = W.Cursed(VolatileNitro, new Vector3(1, 0, 0));
            Vector3 at = nitro.transform.position;

            // The first 100-force break only sets the damage flag.
            nitro.ImpactDetector.Break(100f, at, 3);
            Assert.True(nitro.HasTakenDamage);
            // The second break triggers the stabilizer. The player is not hurt and the contract
            // survives, so the perk absorbs this break.
            nitro.ImpactDetector.Break(100f, at, 3);
            Assert.True(HasToast("EMERGENCY STABILIZER!"));
            Assert.Equal(100, W.Player.playerHealth.health);
            Assert.False(Contract.Failed);

            // The value before the third break, minus 100.
            float before = nitro.Valuable.dollarValueCurrent - 100f;
            // The third break detonates: explosion audio, player damage, tumbling, and a failed
            // contract.
            string log = Capture(() => nitro.ImpactDetector.Break(100f, at, 3));
            Assert.Contains("sfx> Explosion", log);
            Assert.True(W.Player.playerHealth.health < 100);
            Assert.True(W.Player.tumble.isTumbling);
            // The expected value is 70% of before, rounded to the nearest 100 and never below 100.
            // For example, before = 4000 gives 2800.
            Assert.Equal(Mathf.Max(100f, Mathf.Round(before * 0.7f / 100f) * 100f), nitro.Valuable.dollarValueCurrent);
            Assert.True(Contract.Failed);
            Assert.True(HasToast("VOLATILE DETONATION!"));

            AnomalousCargo gambler = W.Cursed(GamblersLoaded, new Vector3(0, 0, 3));
            // Even a zero-force break fires GamblersLoaded's reroll, shown by its meter label.
            gambler.ImpactDetector.Break(0f, at, 1);
            Assert.Equal("LUCK ROLL", gambler.MeterLabel);
            AnomalousCargo mirror = W.Cursed(MirrorJinxed, new Vector3(0, 0, 5));
            mirror.ImpactDetector.Break(0f, at, 2);
            Assert.Equal("MOMENTUM INVERTED!", mirror.LiveStatusNote);
            // Once ZeroGravityLeak is pinned, a further break on the same mirror cargo also adds a
            // zeroGravity override.
            W.Pin(ContrabandIncidentType.ZeroGravityLeak);
            mirror.ImpactDetector.Break(0f, at, 1);
            Assert.True(mirror.GrabObject.overrides.TryGet("zeroGravity", out _));
        }

        /// <summary>
        /// Aims at two cursed items of the same type. The first marks the codex entry as discovered
        /// and grants XP once, while each item separately advances the field_survey contract.
        /// </summary>
        [Fact]
        public void Job07_Discovery_LogsTheTypeOnce_WithXpToastAndPing_AndAdvancesFieldSurvey()
        {
            W.Profile(0);
            W.EnterLevel(0);
            W.Pin(ContrabandIncidentType.None, "field_survey", 3, 1800);
            // Clears the entry's discovered flag so the aim below counts as a first discovery,
            // whatever earlier tests left behind.
            CodexSaveStore.GetEntry(SirenScreamer).discovered = false;
            AnomalousCargo a = W.Cursed(SirenScreamer, new Vector3(0, 0, 3));
            AnomalousCargo b = W.Cursed(SirenScreamer, new Vector3(2, 0, 3));
            int xp = CodexSaveStore.Profile.containmentXp;

            // Aiming at the item for two frames is enough to discover it and play the scan ping.
            PhysGrabber.instance.currentlyLookingAtPhysGrabObject = a.GrabObject;
            string log = Capture(() => W.Frames(2));
            Assert.Contains("sfx> ScanPing", log);
            Assert.True(CodexSaveStore.GetEntry(SirenScreamer).discovered);
            // A first discovery is worth 120 XP.
            Assert.Equal(xp + 120, CodexSaveStore.Profile.containmentXp);
            Assert.True(HasToast("CODEX ENTRY UNLOCKED: " + a.Definition.DisplayName.ToUpperInvariant()));
            Assert.Equal(1, Contract.CurrentProgress);

            // Discovering the second item of the same type adds no XP, but it still moves the
            // contract from 1 to 2.
            b.Valuable.Discover();
            Assert.Equal(xp + 120, CodexSaveStore.Profile.containmentXp);
            Assert.Equal(2, Contract.CurrentProgress);
        }

        /// <summary>
        /// Extracts three cursed items with a perk and combos enabled. It checks the currency from
        /// combos, hazard pay and the contract, then the heal, the profile totals and the saved
        /// file.
        /// </summary>
        [Fact]
        public void Job08_Extraction_RecordsCargo_HealsPaysCombosHazardAndContract_AndSaves()
        {
            // 2250 XP is rank 5, which allows ContainmentSurge to be equipped.
            W.Profile(2250, ContainmentPerkType.ContainmentSurge);
            W.EnterLevel(0);
            W.Pin(ContrabandIncidentType.None, "heavy_containment", 2, 2500);
            AnomalousCargo[] haul = { W.Cursed(CryoFrost, new Vector3(2, 0, 0)), W.Cursed(VolatileNitro, new Vector3(4, 0, 0)), W.Cursed(SirenScreamer, new Vector3(6, 0, 0)) };
            // Health starts at 50, so the heal during extraction can be measured. It is expected
            // to end at 95.
            W.Player.playerHealth.health = 50;
            int cash = SemiFunc.StatGetRunCurrency();
            CodexProfileData profile = CodexSaveStore.Profile;
            int extracted = profile.totalAnomaliesExtracted;
            // Expected earnings are taken from the items' values before extraction, in case
            // extraction changes them.
            int earnings = profile.totalCursedEarnings + haul.Sum(c => (int)c.Valuable.dollarValueCurrent);
            // Hazard pay is a quarter of the intact nitro's value, rounded to a whole number.
            int hazardPay = Mathf.RoundToInt(haul[1].Valuable.dollarValueCurrent * 0.25f);

            using (Set(ModConfig.EnableSynergyCombos, true)) W.Extract(haul);

            // Thermal Shock 2200 + White-Glove 2000 + the intact nitro's hazard pay + the contract
            // (one Rare and one Volatile make Heavy Containment's two).
            Assert.Equal(cash + 2200 + 2000 + hazardPay + 2500, SemiFunc.StatGetRunCurrency());
            Assert.True(Contract.Completed);
            Assert.Equal(95, W.Player.playerHealth.health);
            Assert.Equal(extracted + 3, profile.totalAnomaliesExtracted);
            Assert.Equal(earnings, profile.totalCursedEarnings);
            Assert.Contains("thermal_shock", profile.triggeredCombos);
            using JsonDocument saved = JsonDocument.Parse(File.ReadAllText(W.CodexPath));
            // The profile must already be on disk after the extraction, not just in memory.
            Assert.Equal(profile.totalAnomaliesExtracted, saved.RootElement.GetProperty("totalAnomaliesExtracted").GetInt32());
        }

        [Fact]
        public void Job09_Progression_RankUpToast_AndTerminalEquipsOnlyUnlockedPerks()
        {
            // Relay Sprinter is in the perk copy taken as the level starts, so the terminal unequip
            // below must end it within this level.
            W.Profile(0, ContainmentPerkType.RelaySprinter);
            W.EnterLevel(0);
            W.Pin(ContrabandIncidentType.None);
            // 290 XP is 10 short of rank 2's threshold of 300, so the single Magnetic extraction
            // pushes it over and shows the rank-up toast.
            W.Profile(290);
            W.Extract(W.Cursed(Magnetic));
            Assert.Equal(2, CodexSaveStore.ClearanceRank);
            Assert.True(HasToast("CLEARANCE RANK 2 UNLOCKED!"));

            // At 1400 XP (rank 4), Containment Surge is still locked. Its row shows "RANK 5" three
            // labels after its name, and the loadout shows 3 slots.
            W.Profile(1400);
            AnomalousCargo magnet = W.Cursed(Magnetic, new Vector3(0, 0, 2));
            W.Press(KeyCode.F8);
            W.Click("CONTAINMENT PERKS (12)");
            Assert.Contains("ACTIVE LOADOUT: 0 / 3 SLOTS", Labels.First(t => t.StartsWith("ACTIVE LOADOUT")));
            Assert.Equal("RANK 5", Labels.SkipWhile(t => t != "Containment Surge").Skip(3).First());

            // Clicks EQUIP in the Relay Sprinter row. Holding the magnet for one frame then gives
            // a speed override of 1.16.
            W.Click("EQUIP", "Relay Sprinter");
            Assert.True(CodexSaveStore.IsPerkEquipped(ContainmentPerkType.RelaySprinter));
            PhysGrabber.instance.Grab(magnet.GrabObject);
            W.Frames(1);
            Assert.True(PlayerController.instance.overrides.TryGet("speed", out float speed));
            Assert.Equal(1.16f, speed);

            // The same button now reads EQUIPPED, and clicking it unequips the perk. The session's
            // perk copy drops it at once.
            W.Click("EQUIPPED", "Relay Sprinter");
            Assert.False(RunSessionManager.HasPerk(ContainmentPerkType.RelaySprinter));
            // Escape closes the terminal so the next test starts without it open.
            W.Press(KeyCode.Escape);
        }

        /// <summary>
        /// Makes unsaved changes and checks that each of three triggers writes them to disk: a
        /// level change, closing the terminal, and quitting. It then reads them back.
        /// </summary>
        [Fact]
        public void Job10_Persistence_SavesOnLevelChangeTerminalCloseAndQuit_AndLoadsBack()
        {
            // Reads earnings straight from the file on disk, skipping the in-memory profile.
            int Saved() => JsonDocument.Parse(File.ReadAllText(W.CodexPath)).RootElement.GetProperty("totalCursedEarnings").GetInt32();
            void ChangeUnsaved(int marker)
            {
                // A newly seen incident marks the profile dirty without saving it.
                CodexSaveStore.Profile.totalCursedEarnings = marker;
                // The incident is removed from the experienced set and re-pinned after None, so it
                // counts as newly seen and marks the profile dirty.
                CodexSaveStore.Profile.experiencedIncidents.Remove((int)ContrabandIncidentType.WhisperingHalls);
                W.Pin(ContrabandIncidentType.None);
                W.Pin(ContrabandIncidentType.WhisperingHalls);
                // The marker must not be on disk yet. Otherwise a save here would hide whether the
                // later trigger does the saving.
                Assert.NotEqual(marker, Saved());
            }

            W.EnterLevel(0);
            ChangeUnsaved(111_111);
            // A level change saves the dirty profile.
            W.ChangeLevel(RunManager.LevelType.Shop);
            Assert.Equal(111_111, Saved());

            ChangeUnsaved(222_222);
            // Opening and then closing the terminal saves on the close.
            W.Press(KeyCode.F8);
            W.Press(KeyCode.F8);
            Assert.Equal(222_222, Saved());

            CodexSaveStore.Profile.totalCursedEarnings = 333_333;
            // Quit saves even without a dirty mark set through an incident.
            FrameDriver.Quit();
            Assert.Equal(333_333, Saved());

            // Zeroing the in-memory value first means only a real read of the file can bring
            // 333,333 back.
            CodexSaveStore.Profile.totalCursedEarnings = 0;
            CodexSaveStore.Load();
            Assert.Equal(333_333, CodexSaveStore.Profile.totalCursedEarnings);
        }

        /// <summary>
        /// Checks that mutate is enabled only for a host in a level. It then resolves mutate
        /// targets from three name forms and runs the status, help and codex commands.
        /// </summary>
        [Fact]
        public void Job11_Chat_StatusHelpCodex_AndMutateByTypeDisplayNameOrCode_HostInLevelOnly()
        {
            // Single throws if the name is missing or registered twice.
            DebugCommandHandler.ChatCommand Cmd(string name) => REPOLib.Modules.Commands.All.Single(c => c.Name == name);
            W.ChangeLevel(RunManager.LevelType.Shop);
            // In the shop, mutate is off even for solo play.
            Assert.False(Cmd("mutate").IsEnabled());
            W.EnterLevel(0);
            W.Pin(ContrabandIncidentType.None);
            Assert.True(Cmd("mutate").IsEnabled());
            try
            {
                // As a client, mutate is off even inside a level. The finally block puts the peer
                // role back so later tests run solo.
                SemiFunc.Peer = PeerRole.Client;
                Assert.False(Cmd("mutate").IsEnabled());
            }
            finally
            {
                SemiFunc.Peer = PeerRole.Solo;
            }

            // A "cry" prefix suggests only CryoFrost.
            Assert.Equal(new[] { "CryoFrost" }, Cmd("mutate").Suggest(false, "cry", new[] { "cry" }));
            // An empty argument suggests every anomaly type.
            Assert.Equal(AnomalyCatalog.All.Count, Cmd("mutate").Suggest(false, string.Empty, new string[0]).Count);
            // A lower-case type name, a "sovereignmidas" form for MidasSovereign, and the code
            // "cc-03" must each resolve to their type.
            foreach ((string arg, AnomalyType type) in new[] { ("sirenscreamer", SirenScreamer), ("sovereignmidas", MidasSovereign), ("cc-03", CryoFrost) })
            {
                // A fresh plain valuable is spawned for each argument, so each mutation starts
                // from uncursed cargo.
                ValuableObject target = W.Plain(1500f, new Vector3(0, 0, 2));
                PhysGrabber.instance.currentlyLookingAtPhysGrabObject = target.physGrabObject;
                Cmd("mutate").Execute(false, new[] { arg });
                Assert.Equal(type, target.GetComponent<AnomalousCargo>().AnomalyType);
            }

            // With no incident pinned, the status toast reports the standard manifest.
            Cmd("cargo").Execute(false, new string[0]);
            Assert.True(HasToast("SECTOR STATUS: STANDARD MANIFEST"));
            Cmd("cursedhelp").Execute(false, new string[0]);
            Assert.True(HasToast("CURSED CARGO COMMANDS"));
            // Running codex twice toggles the terminal open and then closed.
            Cmd("codex").Execute(false, new string[0]);
            Assert.True(CodexTerminalUI.IsOpen);
            Cmd("codex").Execute(false, new string[0]);
            Assert.False(CodexTerminalUI.IsOpen);
        }

        /// <summary>
        /// Opens the terminal with the hotkey, walks its tabs, filter, preference toggle and host
        /// mutate button, and checks input lock and cursor state before closing it with Escape.
        /// </summary>
        [Fact]
        public void Job12_Terminal_HotkeyAndEsc_Tabs_TierFilter_Preferences_HostMutate_InputLock()
        {
            W.EnterLevel(0);
            W.Pin(ContrabandIncidentType.None);
            ValuableObject target = W.Plain(1500f, new Vector3(0, 0, 2));
            using IDisposable scanner = Set(ModConfig.EnableScannerHud, true);

            W.Press(KeyCode.F8);
            Assert.True(CodexTerminalUI.IsOpen);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            // Opening the terminal disables game input for the current frame.
            Assert.Equal(Time.frameCount, SemiFunc.InputDisabledFrame);

            W.Click("FIELD CODEX (24)");
            W.Click("RARE");
            // Codex rows are the labels containing "•  +". With the RARE filter on, their count
            // must equal the catalog's Rare entries and each row must start with "RARE".
            var tierLines = Labels.Where(t => t.Contains("•  +")).ToList();
            Assert.Equal(AnomalyCatalog.All.Count(d => d.Tier == AnomalyTier.Rare), tierLines.Count);
            Assert.All(tierLines, t => Assert.StartsWith("RARE", t));
            // Resetting to ALL leaves the filter as later tests expect it.
            W.Click("ALL");

            W.Click("SYNDICATE BRIEFING");
            Assert.Contains(Labels, t => t.StartsWith("ACTIVE INCIDENT: STANDARD MANIFEST"));

            W.Click("TELEMETRY & CONTROLS");
            // The checkbox label shows the setting's current state. Clicking it flips the config
            // value, and the label text changes from [x] to [ ].
            W.Click("[x] Enable Live Anomaly Scanner HUD");
            Assert.False(ModConfig.EnableScannerHud.Value);
            W.Click("[ ] Enable Live Anomaly Scanner HUD");
            Assert.True(ModConfig.EnableScannerHud.Value);
            PhysGrabber.instance.currentlyLookingAtPhysGrabObject = target.physGrabObject;
            // The host mutate button mutates the aimed plain valuable.
            W.Click("HOST: MUTATE HELD / AIMED VALUABLE");
            Assert.NotNull(target.GetComponent<AnomalousCargo>());

            W.Press(KeyCode.Escape);
            Assert.False(CodexTerminalUI.IsOpen);
        }

        /// <summary>
        /// Checks, for one frame, the incident toast, the telemetry strip, the scanner line for the
        /// held item and the hazard beacon for a distant item. In the shop, it checks the terminal
        /// prompt.
        /// </summary>
        [Fact]
        public void Job13_Hud_ToastStripScannerAndBeacons_InLevel_TerminalPromptInShop()
        {
            // The HazardSense perk is equipped.
            W.Profile(0, ContainmentPerkType.HazardSense);
            W.EnterLevel(0);
            W.Pin(ContrabandIncidentType.MagneticStorm);
            AnomalousCargo held = W.Cursed(SirenScreamer, new Vector3(0, 0, 3));
            W.Cursed(Magnetic, new Vector3(0, 0, 9));
            PhysGrabber.instance.Grab(held.GrabObject);
            RoundDirector.instance.StartRoundLogic();
            // All three HUD options are on for exactly the one frame rendered.
            using (Set(ModConfig.EnableScannerHud, true))
            using (Set(ModConfig.EnableTelemetryStrip, true))
            using (Set(ModConfig.EnableHazardBeacons, true))
                W.Frames(1);

            Assert.Contains("INCIDENT: MAGNETIC STORM", Labels);
            Assert.Contains("MAGNETIC STORM", Labels);
            // The scanner shows the held item's code and upper-cased name.
            Assert.Contains($"[{held.Definition.Code}] {held.Definition.DisplayName.ToUpperInvariant()}", Labels);
            // The held item has not been damaged, so its integrity reads PRISTINE.
            Assert.Contains("INTEGRITY: PRISTINE", Labels);
            // The beacon names the Magnetic cargo placed 9 m away.
            Assert.Contains("Magnetic (9m)", Labels);

            W.ChangeLevel(RunManager.LevelType.Shop);
            W.Frames(1);
            Assert.Contains("SYNDICATE CONTAINMENT TERMINAL", Labels);
        }

        /// <summary>
        /// As host, checks the broadcasts for level state and spawns and the answer to a full-state
        /// request. As client, checks the requests sent, a spawn message parked until its object
        /// exists, and the incoming state, level, effect and toast messages applied.
        /// </summary>
        [Fact]
        public void Job14_Sync_HostBroadcastsAndAnswers_ClientAsksParksAndApplies()
        {
            try
            {
                SemiFunc.Peer = PeerRole.Host;
                // As host, entering a level broadcasts the level state to the other players.
                Assert.Contains("net> CursedCargo.LevelState to Others: [", Capture(() => W.EnterLevel(0)));
                W.Pin(ContrabandIncidentType.None);
                AnomalousCargo cargo = null;
                string spawn = Regex.Match(Capture(() => cargo = W.Cursed(Magnetic)), @"net> CursedCargo\.AnomalySpawn to Others: \[.*\]").Value;
                // The spawn broadcast starts with the new cargo's view id.
                Assert.StartsWith("net> CursedCargo.AnomalySpawn to Others: [" + cargo.ViewId + ", 0, ", spawn);
                string answer = Capture(() => Receive("RequestFullState", 1));
                Assert.Contains("net> CursedCargo.LevelState to Others: [0, ", answer);
                // The answer resends the spawn as it was, rolled seed included.
                Assert.Contains(spawn, answer);

                // From here the same world acts as a client joining a level.
                SemiFunc.Peer = PeerRole.Client;
                string joined = Capture(() => W.EnterLevel(0));
                // Once as the level starts, once as the local avatar starts.
                Assert.Equal(2, Regex.Matches(joined, @"net> CursedCargo\.RequestFullState to MasterClient").Count);

                // The spawn message names a view id that no object has yet. The valuable spawned
                // next takes it, so the message arrives before its object exists.
                int id = W.NextViewId;
                Receive("AnomalySpawn", id, (int)KineticDynamo, 3000f, 3000f, 42, false);
                ValuableObject valuable = W.Spawn(1200f);
                // Right after spawning, the parked message has not been applied.
                Assert.Null(valuable.GetComponent<AnomalousCargo>());
                // Within 25 frames the parked spawn is matched and applied, with the payload's
                // value of 3000 replacing the local 1200.
                W.Frames(25);
                AnomalousCargo parked = valuable.GetComponent<AnomalousCargo>();
                Assert.Equal(KineticDynamo, parked.AnomalyType);
                Assert.Equal(3000f, valuable.dollarValueCurrent);

                // A state message sets the current value and the status note.
                Receive("AnomalyState", id, 2500f, 3000f, 0.5f, 0.2f, "KINETIC +32%");
                Assert.Equal(2500f, valuable.dollarValueCurrent);
                Assert.Equal("KINETIC +32%", parked.LiveStatusNote);
                // A level state message replaces the incident and rebuilds the contract, including
                // its progress of 1.
                Receive("LevelState", (int)ContrabandIncidentType.GildedRush, "curio_collector", 3, 3650, 1, false, false, 0);
                Assert.Equal(ContrabandIncidentType.GildedRush, Incident);
                Assert.Equal(1, Contract.CurrentProgress);
                // An explosion pulse counts toward this level's detonations on the client too.
                Receive("EffectPulse", id, (int)PulseEffectKind.VolatileExplosion, Vector3.zero, 0);
                Assert.Equal(1, RunSessionManager.VolatileDetonationsThisLevel);
                Receive("ToastBonus", "SYNERGY COMBO: SYNCED!", "sub", 1f, 0.5f, 0.2f, 0);
                Assert.True(HasToast("SYNERGY COMBO: SYNCED!"));
            }
            finally
            {
                // The solo role is restored even if an assertion above throws.
                SemiFunc.Peer = PeerRole.Solo;
            }
        }

        /// <summary>
        /// Plays three network-driven cues with procedural audio on at volume 0.5, then again with
        /// audio off.
        /// </summary>
        [Fact]
        public void Job15_Audio_CuesPlayIn3DOrAsInterface_ScaledByVolume_OffWhenDisabled()
        {
            static void Cues()
            {
                var at = new Vector3(1, 2, 3);
                // The siren and the explosion play in 3D at (1, 2, 3) with their own ranges of 18
                // and 40. The combo fanfare from the toast plays as 2D interface audio.
                Receive("EffectPulse", 0, (int)PulseEffectKind.AudioProfile, at, (int)AnomalyAudioProfile.Siren);
                Receive("EffectPulse", 0, (int)PulseEffectKind.VolatileExplosion, at, 0);
                Receive("ToastBonus", "T", "S", 1f, 1f, 1f, 1);
            }

            string on, off;
            using (Set(ModConfig.EnableProceduralAudio, true))
            using (Set(ModConfig.AudioVolume, 0.5f))
                on = Capture(Cues);
            Assert.Contains("sfx> Siren vol=0.45 pitch=1.00 at (1.0, 2.0, 3.0) range=18", on);
            Assert.Contains("sfx> Explosion vol=0.50 pitch=1.00 at (1.0, 2.0, 3.0) range=40", on);
            Assert.Contains("sfx> ComboFanfare vol=0.40 (2D)", on);

            using (Set(ModConfig.EnableProceduralAudio, false))
                off = Capture(Cues);
            // With procedural audio disabled, none of the cues logs anything.
            Assert.DoesNotContain("sfx>", off);
        }
    }
}
