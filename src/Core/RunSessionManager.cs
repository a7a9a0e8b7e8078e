/*
 * Keeps the per-level state for anomalous cargo on each peer: the rolled incident and contract,
 * the registered cargo components, extraction records, discovery sets and a short toast queue. The
 * host rolls the incident, the contract and each anomaly mutation from one seeded random source
 * and sends the results through NetworkSync. Clients take them in through the ApplySynced methods,
 * and any spawn whose PhotonView is not found yet waits in a pending table that Tick retries.
 * ResetForNewLevel clears the level and then either rolls host state or asks the host for it.
 * Extractions are recorded one at a time and then scored together by FinalizeExtractionBatch,
 * which advances the contract and saves the codex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using CursedCargo.Audio;
using CursedCargo.Config;
using CursedCargo.Data;
using CursedCargo.Network;

namespace CursedCargo.Core
{
    public static class RunSessionManager
    {
        /// <summary>
        /// On a client this changes only in ResetForNewLevel and ApplySyncedLevelState, so it reads
        /// None until the host's level state arrives.
        /// </summary>
        public static ContrabandIncidentType ActiveIncident { get; private set; } = ContrabandIncidentType.None;
        /// <summary>
        /// Null when contracts are disabled or none was rolled. The host changes its progress and
        /// flags in place and then rebroadcasts the whole level state.
        /// </summary>
        public static SyndicateContract? ActiveContract { get; private set; }

        /// <summary>
        /// Filled through RegisterActiveAnomaly, which skips duplicates. Tick drops entries whose
        /// component or valuable has been destroyed, but extracted cargo stays listed until then.
        /// </summary>
        private static readonly List<AnomalousCargo> _activeAnomalies = new();
        public static IReadOnlyList<AnomalousCargo> ActiveAnomalies => _activeAnomalies;

        /// <summary>
        /// A spawn message whose PhotonView could not be found yet. Tick later replays the same
        /// arguments into AttachComponent.
        /// </summary>
        private readonly struct PendingAnomalyData
        {
            public readonly AnomalyType Type;
            public readonly float BaseOrigValue;
            public readonly float CurrentValue;
            public readonly int Seed;
            public readonly bool Overcharged;

            public PendingAnomalyData(AnomalyType type, float baseOrig, float curVal, int seed, bool overcharged)
            {
                Type = type;
                BaseOrigValue = baseOrig;
                CurrentValue = curVal;
                Seed = seed;
                Overcharged = overcharged;
            }
        }

        /// <summary>
        /// Keyed by view id, so a later spawn message for the same id replaces the earlier one.
        /// Entries that never resolve stay until ResetForNewLevel.
        /// </summary>
        private static readonly Dictionary<int, PendingAnomalyData> _pendingByViewId = new();
        /// <summary>
        /// Holds only the records since the last FinalizeExtractionBatch, which is used for combo
        /// scoring. The list after it keeps every record of the level for contract progress.
        /// </summary>
        private static readonly List<ExtractedAnomalyRecord> _currentExtractionBatch = new();
        private static readonly List<ExtractedAnomalyRecord> _levelExtractedAll = new();
        public static IReadOnlyList<ExtractedAnomalyRecord> LevelExtractedHistory => _levelExtractedAll;

        public static IReadOnlyList<ToastNotification> ActiveToasts => _toasts;
        private static readonly HashSet<AnomalyType> _levelDiscoveredTypes = new();
        /// <summary>
        /// The result of Add on this set gates the one-time discovery effects per cargo instance.
        /// Its count is the progress for DiscoverAnomalies contracts.
        /// </summary>
        private static readonly HashSet<int> _levelDiscoveredInstanceIds = new();
        /// <summary>
        /// Capped at four entries by PushToast, which drops the oldest first.
        /// </summary>
        private static readonly List<ToastNotification> _toasts = new();

        /// <summary>
        /// Raised only in ForceMutateValuable and compared against MaxAnomaliesPerLevel in
        /// TryMutateValuableOnHost.
        /// </summary>
        private static int _anomaliesSpawnedThisLevel;
        /// <summary>
        /// Replaced with a newly seeded instance in InitializeHostLevelState. Incident, contract,
        /// spawn chance, type, jackpot and seed all draw from it in sequence, so reordering the
        /// draws changes the outcomes.
        /// </summary>
        private static System.Random _hostRng = new System.Random();

        // Tracking volatile detonations for the zero-detonation contract
        private static int _volatileDetonationsThisLevel;
        public static int AnomaliesSpawnedThisLevel => _anomaliesSpawnedThisLevel;
        public static int VolatileDetonationsThisLevel => _volatileDetonationsThisLevel;

        /// <summary>
        /// Lets the Stabilizer Field perk fire once per level. ResetForNewLevel clears it.
        /// </summary>
        private static bool _stabilizerUsedThisLevel;
        /// <summary>
        /// Holds the host's equipped-perk bits. HasPerk consults them only on clients, and only
        /// once this flag is set.
        /// </summary>
        private static bool _syncedHostPerkMaskLoaded;
        private static int _syncedHostPerkMask;

        /// <summary>
        /// Set when the host rolls level state or when a client receives it. While it is false,
        /// EnsureLevelInitialized keeps trying.
        /// </summary>
        private static bool _levelInitialized;
        private static bool _roundIntroShown;
        /// <summary>
        /// Builds up frame time between pending-spawn retries, which run every 0.4 seconds.
        /// </summary>
        private static float _pendingRetryTimer;
        /// <summary>
        /// Counts down only while a magnetic storm is active with at least two anomalies. The first
        /// pulse comes after 9 such seconds and later pulses come every 11.
        /// </summary>
        private static float _magneticStormTimer;



        /// <summary>
        /// Clears every per-level collection and counter, but not the toast queue. The codex is
        /// saved if dirty before anything is rolled. If no fresh roll is wanted or the run is not
        /// in a level, the incident and contract are cleared and the level stays uninitialized.
        /// Otherwise the host rolls new state, while a client clears only the incident and asks the
        /// host. The client's old contract therefore remains until ApplySyncedLevelState replaces
        /// it.
        /// </summary>
        public static void ResetForNewLevel(bool rollFreshHostState)
        {
            _activeAnomalies.Clear();
            _pendingByViewId.Clear();
            _currentExtractionBatch.Clear();
            _levelExtractedAll.Clear();
            _levelDiscoveredTypes.Clear();
            _levelDiscoveredInstanceIds.Clear();

            _anomaliesSpawnedThisLevel = 0;
            _volatileDetonationsThisLevel = 0;
            _stabilizerUsedThisLevel = false;
            _levelInitialized = false;
            _roundIntroShown = false;
            _magneticStormTimer = 9f;

            CodexSaveStore.SaveIfDirty();

            if (!rollFreshHostState || !SemiFunc.RunIsLevel())
            {
                ActiveIncident = ContrabandIncidentType.None;
                ActiveContract = null;
                return;
            }

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                InitializeHostLevelState();
            }
            else
            {
                ActiveIncident = ContrabandIncidentType.None;
                NetworkSync.RequestFullStateFromHost();
            }
        }

        /// <summary>
        /// Shows the incident and contract toasts once per level, since ResetForNewLevel clears the
        /// flag. On a client whose level state has not arrived yet, nothing shows here.
        /// ApplySyncedLevelState then pushes the incident toast itself when the incident changes. A
        /// multiplayer host also resends the full state so that clients that joined late catch up.
        /// </summary>
        public static void OnRoundStartedPresentation()
        {
            if (!SemiFunc.RunIsLevel()) return;

            EnsureLevelInitialized();

            if (_roundIntroShown) return;
            _roundIntroShown = true;

            if (ActiveIncident != ContrabandIncidentType.None)
            {
                var incident = IncidentCatalog.Get(ActiveIncident);
                PushToast("INCIDENT: " + incident.Name.ToUpperInvariant(), incident.Description, incident.AccentColor, 6.8f);
            }

            if (ActiveContract != null)
            {
                PushToast("SYNDICATE CONTRACT: " + ActiveContract.Title.ToUpperInvariant(),
                    string.Format("{0} (Reward: ${1:N0})", ActiveContract.Description, ActiveContract.RewardCurrency),
                    new Color(1f, 0.84f, 0.25f), 6.2f);
            }

            if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.IsMultiplayer())
            {
                BroadcastFullStateToClients();
            }
        }

        /// <summary>
        /// On a client this never sets _levelInitialized itself. Each call sends a new request
        /// until ApplySyncedLevelState marks the level as initialized.
        /// </summary>
        public static void EnsureLevelInitialized()
        {
            if (_levelInitialized) return;
            if (!SemiFunc.RunIsLevel()) return;

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                InitializeHostLevelState();
            }
            else
            {
                NetworkSync.RequestFullStateFromHost();
            }
        }

        /// <summary>
        /// The flag is set first, so nested calls through EnsureLevelInitialized do not roll twice.
        /// The seed XORs the tick count with levelsCompleted times 7919; for example, three
        /// completed levels XOR in 23757. The incident is rolled before the contract from the same
        /// source. The host records the incident in the codex here, while clients record it in
        /// ApplySyncedLevelState.
        /// </summary>
        private static void InitializeHostLevelState()
        {
            _levelInitialized = true;
            _hostRng = new System.Random(Environment.TickCount ^ (RunManager.instance != null ? RunManager.instance.levelsCompleted * 7919 : 0));
            int levelIndex = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;

            ActiveIncident = ModConfig.EnableContrabandIncidents.Value
                ? IncidentCatalog.RollIncident(_hostRng, ModConfig.IncidentChance.Value)
                : ContrabandIncidentType.None;

            ActiveContract = ModConfig.EnableSyndicateContracts.Value
                ? ContractCatalog.RollContract(_hostRng, levelIndex)
                : null;

            // Cache host's equipped perks
            _syncedHostPerkMask = CodexSaveStore.GetEquippedPerkMask();
            _syncedHostPerkMaskLoaded = true;

            if (ActiveIncident != ContrabandIncidentType.None)
            {
                CodexSaveStore.RecordIncident(ActiveIncident);
            }

            NetworkSync.BroadcastLevelState(ActiveIncident, ActiveContract, _syncedHostPerkMask);
        }

        /// <summary>
        /// Advances the toast timers, prunes dead cargo, runs the host's magnetic storm pulses and
        /// retries pending spawns. Every timer uses the given delta.
        /// </summary>
        public static void Tick(float dt)
        {
            // Tick toasts
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                // The loop runs backward so that RemoveAt does not skip the entry that shifts into
                // the freed index.
                _toasts[i].RemainingSeconds -= dt;
                if (_toasts[i].RemainingSeconds <= 0f)
                {
                    _toasts.RemoveAt(i);
                }
            }

            // Clean dead references in list
            for (int i = _activeAnomalies.Count - 1; i >= 0; i--)
            {
                // Unity's overloaded null check also treats destroyed components and valuables as
                // null.
                if (_activeAnomalies[i] == null || _activeAnomalies[i].Valuable == null)
                {
                    _activeAnomalies.RemoveAt(i);
                }
            }

            // Magnetic storm pulses
            if (ActiveIncident == ContrabandIncidentType.MagneticStorm && SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The timer pauses below two registered anomalies. Extracted ones still count
                // until they are pruned, even though the pulse skips them.
                if (_activeAnomalies.Count >= 2)
                {
                    _magneticStormTimer -= dt;
                    if (_magneticStormTimer <= 0f)
                    {
                        _magneticStormTimer = 11.0f;
                        TriggerMagneticStormPulse();
                    }
                }
            }

            // Drain pending syncs
            if (_pendingByViewId.Count > 0)
            {
                _pendingRetryTimer += dt;
                if (_pendingRetryTimer >= 0.4f)
                {
                    _pendingRetryTimer = 0f;
                    // Resolved ids are collected and removed after the loop, because removing from
                    // a Dictionary while enumerating it throws.
                    List<int>? resolved = null;
                    foreach (var kvp in _pendingByViewId)
                    {
                        var pv = PhotonView.Find(kvp.Key);
                        var valuable = pv != null ? pv.GetComponent<ValuableObject>() : null;
                        if (valuable != null)
                        {
                            AttachComponent(valuable, kvp.Value.Type, kvp.Value.BaseOrigValue, kvp.Value.CurrentValue, kvp.Value.Seed, kvp.Value.Overcharged);
                            (resolved ??= new List<int>()).Add(kvp.Key);
                        }
                    }
                    if (resolved != null)
                    {
                        foreach (var id in resolved) _pendingByViewId.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the host in a level for each candidate valuable, and skips one that is already
        /// anomalous. A cap of 0 or less means no limit. For example, a base chance of 0.1 plus 3
        /// levels at 0.02 gives 0.16, and an incident multiplier of 1.5 turns that into 0.24 before
        /// the clamp. After that, one random draw decides the spawn.
        /// </summary>
        public static void TryMutateValuableOnHost(ValuableObject valuable)
        {
            if (valuable == null || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            if (valuable.GetComponent<AnomalousCargo>() != null) return;

            EnsureLevelInitialized();

            int maxAllowed = ModConfig.MaxAnomaliesPerLevel.Value;
            if (maxAllowed > 0 && _anomaliesSpawnedThisLevel >= maxAllowed) return;

            int levelIndex = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            var incident = IncidentCatalog.Get(ActiveIncident);

            float spawnChance = ModConfig.BaseAnomalyChance.Value + levelIndex * ModConfig.ChancePerLevelCompleted.Value;
            spawnChance *= incident.SpawnChanceMultiplier;
            spawnChance = Mathf.Clamp(spawnChance, 0f, ModConfig.MaxAnomalyChance.Value);

            // NextDouble lies in [0, 1), so a clamped chance of 1 or more always passes.
            if (_hostRng.NextDouble() > spawnChance) return;

            var selectedType = AnomalyCatalog.RollRandom(_hostRng, levelIndex, ActiveIncident);
            ForceMutateValuable(valuable, selectedType);
        }

        /// <summary>
        /// If the valuable already carries the component, that component is returned with no count,
        /// roll or broadcast. Otherwise the payout is computed and the cargo attached. Example: a
        /// vanilla value of 1234, a type multiplier of 1.5 and global and incident factors of 1
        /// give 1851, which rounds to 1900. The floor of vanilla plus 100 keeps the value above
        /// vanilla even when the incident multipliers are below 1.
        /// </summary>
        public static AnomalousCargo? ForceMutateValuable(ValuableObject valuable, AnomalyType type)
        {
            if (valuable == null || valuable.GetComponent<AnomalousCargo>() != null)
            {
                return valuable?.GetComponent<AnomalousCargo>();
            }

            var def = AnomalyCatalog.GetRequired(type);
            var incident = IncidentCatalog.Get(ActiveIncident);

            // Because of the short-circuit, the jackpot draw only consumes a random number from
            // two completed levels on, which shifts every later draw.
            bool isJackpot = (RunManager.instance != null ? RunManager.instance.levelsCompleted : 0) >= 2 && _hostRng.NextDouble() < 0.14;
            // Uses the original dollar value when it is positive and the current one otherwise,
            // and never less than 100.
            float vanillaValue = Mathf.Max(100f, valuable.dollarValueOriginal > 0 ? valuable.dollarValueOriginal : valuable.dollarValueCurrent);

            float bonus = (def.ValueMultiplier - 1.0f) * ModConfig.GlobalValueMultiplier.Value;
            float appraiserMult = (HasPerk(ContainmentPerkType.BlackMarketAppraiser)) ? 1.15f : 1.0f;
            float jackpotMult = isJackpot ? 1.45f : 1.0f;

            float totalPayoutMult = (1.0f + bonus) * incident.PayoutMultiplier * appraiserMult * jackpotMult;
            float targetValue = Mathf.Max(vanillaValue + 100f, Mathf.Round((vanillaValue * totalPayoutMult) / 100f) * 100f);

            int seed = _hostRng.Next();

            // Base and current value both start at the target, and the jackpot flag travels as the
            // overcharged argument.
            var cargo = AttachComponent(valuable, type, targetValue, targetValue, seed, isJackpot);
            _anomaliesSpawnedThisLevel++;

            // The spawn count rises even for objects without a view. Those are never broadcast and
            // exist only on the host.
            int viewId = valuable.photonView != null ? valuable.photonView.ViewID : 0;
            if (viewId > 0)
            {
                NetworkSync.BroadcastAnomalySpawn(viewId, type, targetValue, targetValue, seed, isJackpot);
            }
            return cargo;
        }

        /// <summary>
        /// Client side of a spawn broadcast. If the view is not instantiated yet, the data waits in
        /// the pending table for Tick.
        /// </summary>
        public static void ApplySyncedAnomaly(int viewId, AnomalyType type, float baseOrig, float curVal, int seed, bool overcharged = false)
        {
            var pv = PhotonView.Find(viewId);
            var valuable = pv != null ? pv.GetComponent<ValuableObject>() : null;
            if (valuable != null)
            {
                AttachComponent(valuable, type, baseOrig, curVal, seed, overcharged);
            }
            else
            {
                _pendingByViewId[viewId] = new PendingAnomalyData(type, baseOrig, curVal, seed, overcharged);
            }
        }

        /// <summary>
        /// An update for a view id that has no registered cargo is dropped, since state updates are
        /// never queued.
        /// </summary>
        public static void ApplySyncedAnomalyState(int viewId, float curVal, float origVal, float meterA, float meterB, string note)
        {
            var cargo = FindByViewId(viewId);
            cargo?.ApplyNetworkState(curVal, origVal, meterA, meterB, note);
        }

        /// <summary>
        /// Marks the level initialized, which stops EnsureLevelInitialized from sending more
        /// requests. An empty contract id clears the contract. The codex record and the toast fire
        /// only when the incident actually changes. Repeated broadcasts after each contract update
        /// therefore add no duplicates.
        /// </summary>
        public static void ApplySyncedLevelState(ContrabandIncidentType incident, string contractId, int target, int reward, int progress, bool completed, bool failed, int hostPerkMask)
        {
            bool incidentChanged = (ActiveIncident != incident);
            ActiveIncident = incident;

            _syncedHostPerkMask = hostPerkMask;
            _syncedHostPerkMaskLoaded = true;
            _levelInitialized = true;

            if (!string.IsNullOrEmpty(contractId))
            {
                ActiveContract = ContractCatalog.FromNetwork(contractId, target, reward, progress, completed, failed);
            }
            else
            {
                ActiveContract = null;
            }

            if (incidentChanged && ActiveIncident != ContrabandIncidentType.None)
            {
                CodexSaveStore.RecordIncident(ActiveIncident);
                var incDef = IncidentCatalog.Get(ActiveIncident);
                PushToast("INCIDENT: " + incDef.Name.ToUpperInvariant(), incDef.Description, incDef.AccentColor, 6.2f);
            }
        }

        /// <summary>
        /// Sends the live equipped-perk mask from the save store rather than the cached one. Only
        /// unextracted cargo with a valid view is resent, with its live current dollar value.
        /// </summary>
        public static void BroadcastFullStateToClients()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.IsMultiplayer()) return;

            NetworkSync.BroadcastLevelState(ActiveIncident, ActiveContract, CodexSaveStore.GetEquippedPerkMask());

            for (int i = 0; i < _activeAnomalies.Count; i++)
            {
                var a = _activeAnomalies[i];
                if (a == null || a.Valuable == null || a.IsExtracted || a.ViewId <= 0) continue;

                // The rolled seed is resent, so a client that missed the spawn sets the cargo up as
                // the host did. A client that already holds the component keeps its own, because
                // AttachComponent returns an existing component untouched.
                NetworkSync.BroadcastAnomalySpawn(a.ViewId, a.AnomalyType, a.AuthoritativeBaseValue, a.Valuable.dollarValueCurrent, a.Seed, a.IsOvercharged);
            }
        }

        /// <summary>
        /// The IsExtracted flag makes this run once per cargo. The final value rounds the current
        /// dollar value and becomes 0 if the valuable is gone. The record goes into both lists and
        /// the codex on whichever peer calls this, while the heal and the bonus payouts happen only
        /// on the host.
        /// </summary>
        public static void RecordExtractedCargo(AnomalousCargo cargo)
        {
            if (cargo == null || cargo.IsExtracted) return;
            cargo.IsExtracted = true;

            int finalValue = cargo.Valuable != null ? Mathf.RoundToInt(cargo.Valuable.dollarValueCurrent) : 0;
            bool pristine = !cargo.HasTakenDamage;

            var record = new ExtractedAnomalyRecord(cargo.AnomalyType, cargo.Definition.Tier, finalValue, pristine);
            _currentExtractionBatch.Add(record);
            _levelExtractedAll.Add(record);

            CodexSaveStore.RecordExtraction(cargo.AnomalyType, cargo.Definition.Tier, finalValue, pristine);

            // Containment Surge passive heal
            if (SemiFunc.IsMasterClientOrSingleplayer() && HasPerk(ContainmentPerkType.ContainmentSurge))
            {
                var players = SemiFunc.PlayerGetAll();
                if (players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        var player = players[i];
                        // Containment Surge heals 15 only for living players below maximum health.
                        if (player != null && !player.deadSet && player.playerHealth != null && player.playerHealth.health < player.playerHealth.maxHealth)
                        {
                            player.playerHealth.HealOther(15, true);
                        }
                    }
                }
            }

            // Dynamic Hazard / Pristine Bonus Feedbacks
            if (SemiFunc.IsMasterClientOrSingleplayer() && pristine)
            {
                int bonus = 0;
                string title = string.Empty;
                // Pristine Audit takes precedence, so a pristine Volatile Nitro under that
                // incident earns 40 percent, not 25.
                if (ActiveIncident == ContrabandIncidentType.PristineAudit)
                {
                    bonus = Mathf.RoundToInt(finalValue * 0.40f);
                    title = "PRISTINE AUDIT BONUS";
                }
                else if (cargo.AnomalyType == AnomalyType.VolatileNitro)
                {
                    bonus = Mathf.RoundToInt(finalValue * 0.25f);
                    title = "VOLATILE HAZARD PAY";
                }

                // Small bonuses are dropped. A value of 300 at 25 percent gives 75 and pays
                // nothing, while 400 gives exactly 100 and pays it.
                if (bonus >= 100)
                {
                    AwardRunCurrency(bonus);
                    BroadcastNotification(title, string.Format("{0} delivered intact: +${1:N0}", cargo.Definition.DisplayName, bonus), cargo.Definition.PrimaryColor, 3);
                }
            }
        }

        /// <summary>
        /// Clients only clear their batch and save if dirty, leaving scoring to the host. On the
        /// host, each combo's bonus gets 1.15 times with Black Market Appraiser and 1200 more with
        /// Syndicate Kickback. For example, a base of 2000 becomes 2300 and then 3500. Each combo
        /// also moves a TriggerSynergyCombo contract forward by one, and the contract can complete
        /// partway through the loop. After that, progress is recomputed from the level history and
        /// the codex is saved.
        /// </summary>
        public static void FinalizeExtractionBatch()
        {
            if (_currentExtractionBatch.Count == 0) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                _currentExtractionBatch.Clear();
                CodexSaveStore.SaveIfDirty();
                return;
            }

            int totalBonusCurrency = 0;
            bool hasAppraiser = HasPerk(ContainmentPerkType.BlackMarketAppraiser);
            bool hasKickback = HasPerk(ContainmentPerkType.SyndicateKickback);

            if (ModConfig.EnableSynergyCombos.Value)
            {
                var combos = ComboCatalog.Evaluate(
                    ActiveIncident == ContrabandIncidentType.PristineAudit ? _currentExtractionBatch.Where(r => r.WasPristine).ToList() : _currentExtractionBatch
                );

                for (int i = 0; i < combos.Count; i++)
                {
                    var combo = combos[i];
                    int bonus = Mathf.RoundToInt(combo.BaseBonusCurrency * (hasAppraiser ? 1.15f : 1.0f));
                    if (hasKickback) bonus += 1200;
                    totalBonusCurrency += bonus;

                    CodexSaveStore.RecordCombo(combo.Id);
                    BroadcastNotification("SYNERGY COMBO: " + combo.Name.ToUpperInvariant() + "!", string.Format("{0}  (+${1:N0})", combo.RequirementText, bonus), combo.AccentColor, 1);

                    AdvanceContractOnCombo();
                }
            }

            if (totalBonusCurrency > 0)
            {
                AwardRunCurrency(totalBonusCurrency);
            }

            UpdateContractAfterExtraction();
            _currentExtractionBatch.Clear();
            CodexSaveStore.Save();
        }

        /// <summary>
        /// Effects fire once per cargo instance per level. Progress for a DiscoverAnomalies
        /// contract counts distinct instances, not distinct types. The host rebroadcasts the level
        /// state after each new discovery.
        /// </summary>
        public static void NotifyAnomalyDiscovered(AnomalousCargo cargo, bool newlyLoggedInCodex)
        {
            if (cargo == null) return;
            int instId = cargo.GetInstanceID();

            if (_levelDiscoveredInstanceIds.Add(instId))
            {
                _levelDiscoveredTypes.Add(cargo.AnomalyType);
                ProceduralSfx.PlayScanPing();

                if (newlyLoggedInCodex)
                {
                    PushToast("CODEX ENTRY UNLOCKED: " + cargo.Definition.DisplayName.ToUpperInvariant(),
                        "[" + cargo.Definition.Code + " | " + cargo.Definition.TierLabel + "] " + cargo.Definition.Tagline,
                        cargo.Definition.PrimaryColor, 5.5f);
                }

                if (SemiFunc.IsMasterClientOrSingleplayer() && ActiveContract != null && !ActiveContract.Completed && !ActiveContract.Failed && ActiveContract.ObjectiveType == ContractObjectiveType.DiscoverAnomalies)
                {
                    ActiveContract.CurrentProgress = _levelDiscoveredInstanceIds.Count;
                    CheckContractCompletion();
                    NetworkSync.BroadcastLevelState(ActiveIncident, ActiveContract, CodexSaveStore.GetEquippedPerkMask());
                }
            }
        }

        /// <summary>
        /// The counter also stops ZeroVolatileDetonations progress from updating in
        /// UpdateContractAfterExtraction.
        /// </summary>
        public static void RecordVolatileDetonation()
        {
            _volatileDetonationsThisLevel++;
            // Counts on every peer. Only the host fails the contract, once, and an already
            // completed contract stays completed.
            if (SemiFunc.IsMasterClientOrSingleplayer() && ActiveContract != null && !ActiveContract.Completed && !ActiveContract.Failed && ActiveContract.ObjectiveType == ContractObjectiveType.ZeroVolatileDetonations)
            {
                ActiveContract.Failed = true;
                BroadcastNotification("SYNDICATE CONTRACT FAILED", "Volatile detonation voided Zero-Incident Haul.", new Color(1f, 0.25f, 0.25f), 0);
                NetworkSync.BroadcastLevelState(ActiveIncident, ActiveContract, CodexSaveStore.GetEquippedPerkMask());
            }
        }

        /// <summary>
        /// Returns true only on the first call in a level while the perk is held. Later calls
        /// return false until ResetForNewLevel.
        /// </summary>
        public static bool TryConsumeStabilizerField()
        {
            if (_stabilizerUsedThisLevel || !HasPerk(ContainmentPerkType.StabilizerField)) return false;
            _stabilizerUsedThisLevel = true;
            return true;
        }

        /// <summary>
        /// True if the perk is equipped locally or, on a client, set in the host mask; the config
        /// switch overrides both. The bit index is the enum value, so perk 3 maps to mask 8.
        /// </summary>
        public static bool HasPerk(ContainmentPerkType perk)
        {
            if (!ModConfig.EnableContainmentPerks.Value) return false;
            if (CodexSaveStore.IsPerkEquipped(perk)) return true;

            int mask = 1 << (int)perk;
            return !SemiFunc.IsMasterClientOrSingleplayer() && _syncedHostPerkMaskLoaded && ((_syncedHostPerkMask & mask) != 0);
        }

        /// <summary>
        /// Each free anomaly that is unextracted, not grabbed and not in a cart pulls nearby
        /// valuables toward itself. The range is 6.5 units, and the impulse is 2.8 along the pull
        /// plus 0.6 upward. A target near several anomalies is pulled by each of them.
        /// </summary>
        private static void TriggerMagneticStormPulse()
        {
            for (int i = 0; i < _activeAnomalies.Count; i++)
            {
                var a = _activeAnomalies[i];
                if (a == null || a.IsExtracted || a.Valuable == null || a.Valuable.rb == null) continue;
                if (a.GrabObject != null && a.GrabObject.grabbed) continue;
                if (a.ImpactDetector != null && a.ImpactDetector.inCart) continue;

                var nearbyValuables = SemiFunc.PhysGrabObjectAllValuablesWithinRange(6.5f, a.transform.position, false, SemiFunc.LayerMaskGetPhysGrabObject());
                if (nearbyValuables != null)
                {
                    for (int j = 0; j < nearbyValuables.Count; j++)
                    {
                        var target = nearbyValuables[j];
                        if (target == null || target == a.GrabObject || target.rb == null || target.grabbed || target.isCart) continue;

                        Vector3 pull = a.transform.position - target.transform.position;
                        // Because 0.36 is 0.6 squared, targets within 0.6 units of the anomaly get
                        // no impulse.
                        if (pull.sqrMagnitude > 0.36f)
                        {
                            target.rb.AddForce(pull.normalized * 2.8f + Vector3.up * 0.6f, ForceMode.Impulse);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Contains check is a linear scan, and it makes repeated registration harmless.
        /// </summary>
        public static void RegisterActiveAnomaly(AnomalousCargo cargo)
        {
            if (!_activeAnomalies.Contains(cargo)) _activeAnomalies.Add(cargo);
        }

        public static void UnregisterActiveAnomaly(AnomalousCargo cargo)
        {
            _activeAnomalies.Remove(cargo);
        }

        /// <summary>
        /// Linear scan over registered cargo. A view id of zero or less never matches.
        /// </summary>
        public static AnomalousCargo? FindByViewId(int viewId)
        {
            if (viewId <= 0) return null;
            for (int i = 0; i < _activeAnomalies.Count; i++)
            {
                if (_activeAnomalies[i] != null && _activeAnomalies[i].ViewId == viewId) return _activeAnomalies[i];
            }
            return null;
        }

        /// <summary>
        /// Adds the toast only on this peer. When there are more than four, the oldest ones are
        /// dropped.
        /// </summary>
        public static void PushToast(string title, string subtitle, Color accentColor, float duration = 5.2f)
        {
            _toasts.Add(new ToastNotification(title, subtitle, accentColor, duration));
            while (_toasts.Count > 4) _toasts.RemoveAt(0);
        }

        /// <summary>
        /// Sound kind 1 plays the combo fanfare, 2 the contract chime and 3 the scan ping; any
        /// other value plays none. The toast is also sent to other peers through NetworkSync.
        /// </summary>
        public static void BroadcastNotification(string title, string subtitle, Color accentColor, int soundKind)
        {
            PushToast(title, subtitle, accentColor, 5.2f);

            if (soundKind == 1) ProceduralSfx.PlayComboFanfare();
            else if (soundKind == 2) ProceduralSfx.PlayContractComplete();
            else if (soundKind == 3) ProceduralSfx.PlayScanPing();

            NetworkSync.BroadcastToastBonus(title, subtitle, accentColor, soundKind);
        }

        /// <summary>
        /// Called once per evaluated combo, and it can complete the contract on that call.
        /// </summary>
        private static void AdvanceContractOnCombo()
        {
            if (ActiveContract == null || ActiveContract.Completed || ActiveContract.Failed) return;
            if (ActiveContract.ObjectiveType == ContractObjectiveType.TriggerSynergyCombo)
            {
                ActiveContract.CurrentProgress++;
                CheckContractCompletion();
            }
        }

        /// <summary>
        /// Recomputes progress from the whole-level history rather than adding to it, so repeated
        /// calls give the same totals. For example, ExtractAnomalyValue with records of 1900 and
        /// 2300 sets progress to 4200. ZeroVolatileDetonations progress updates only while no
        /// detonation has happened. The level state is broadcast even when nothing changed.
        /// </summary>
        private static void UpdateContractAfterExtraction()
        {
            if (ActiveContract == null || ActiveContract.Completed || ActiveContract.Failed) return;

            switch (ActiveContract.ObjectiveType)
            {
                case ContractObjectiveType.ExtractAnyAnomalies:
                    ActiveContract.CurrentProgress = _levelExtractedAll.Count;
                    break;
                case ContractObjectiveType.ExtractPristineAnomalies:
                    ActiveContract.CurrentProgress = _levelExtractedAll.Count(r => r.WasPristine);
                    break;
                case ContractObjectiveType.ExtractHighTierAnomalies:
                    ActiveContract.CurrentProgress = _levelExtractedAll.Count(r => r.Tier >= AnomalyTier.Rare);
                    break;
                case ContractObjectiveType.ExtractAnomalyValue:
                    ActiveContract.CurrentProgress = _levelExtractedAll.Sum(r => r.FinalValue);
                    break;
                case ContractObjectiveType.ExtractDistinctTypes:
                    ActiveContract.CurrentProgress = _levelExtractedAll.Select(r => r.Type).Distinct().Count();
                    break;
                case ContractObjectiveType.ZeroVolatileDetonations:
                    if (_volatileDetonationsThisLevel == 0)
                    {
                        ActiveContract.CurrentProgress = _levelExtractedAll.Count;
                    }
                    break;
            }

            CheckContractCompletion();
            NetworkSync.BroadcastLevelState(ActiveIncident, ActiveContract, CodexSaveStore.GetEquippedPerkMask());
        }

        /// <summary>
        /// The Completed and Failed guards make the reward pay out once. Syndicate Kickback adds
        /// 1200 to the contract reward.
        /// </summary>
        private static void CheckContractCompletion()
        {
            if (ActiveContract == null || ActiveContract.Completed || ActiveContract.Failed) return;
            if (ActiveContract.CurrentProgress >= ActiveContract.TargetAmount)
            {
                ActiveContract.Completed = true;
                int reward = ActiveContract.RewardCurrency;
                if (HasPerk(ContainmentPerkType.SyndicateKickback)) reward += 1200;

                AwardRunCurrency(reward);
                CodexSaveStore.RecordContractCompleted();

                BroadcastNotification("CONTRACT COMPLETE: " + ActiveContract.Title.ToUpperInvariant(), string.Format("Syndicate dividend wired: +${0:N0}", reward), new Color(0.28f, 0.96f, 0.62f), 2);
            }
        }

        /// <summary>
        /// Amounts of zero or less are ignored. An exception while setting currency is logged and
        /// swallowed, so the caller continues.
        /// </summary>
        private static void AwardRunCurrency(int amount)
        {
            if (amount <= 0) return;
            try
            {
                SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + amount);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed awarding currency: " + ex.Message);
            }
        }

        /// <summary>
        /// An existing component is returned untouched, and its arguments are ignored. Only a new
        /// component is initialized with them.
        /// </summary>
        private static AnomalousCargo AttachComponent(ValuableObject valuable, AnomalyType type, float baseOrig, float curVal, int seed, bool overcharged)
        {
            var existing = valuable.GetComponent<AnomalousCargo>();
            if (existing != null) return existing;

            var cargo = valuable.gameObject.AddComponent<AnomalousCargo>();
            cargo.Initialize(valuable, type, baseOrig, curVal, seed, overcharged);
            return cargo;
        }
    }
}
