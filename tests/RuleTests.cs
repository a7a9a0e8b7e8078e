// The rules the jobs rest on: rolls, combos, contracts, ranks, persistence, network payloads,
// config ranges and the synthesized clips.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using CursedCargo.Audio;
using CursedCargo.Config;
using CursedCargo.Core;
using CursedCargo.Data;
using CursedCargo.Network;
using UnityEngine;
using Xunit;
using static CursedCargo.Data.AnomalyType;
using static CursedCargo.Data.ContrabandIncidentType;
using static CursedCargo.Tests.HostWorld;

namespace CursedCargo.Tests
{
    /// <summary>
    /// Shares the host fixture and static state with JobTests, so these tests run one at a time
    /// too.
    /// </summary>
    [Collection("host")]
    public sealed class RuleTests
    {
        private readonly HostWorld W;

        public RuleTests(HostWorld world) => W = world;

        /// <summary>
        /// With chance 0, every roll gives None. With chance 1, no roll gives None, and 2000 rolls
        /// reach every other incident.
        /// </summary>
        [Fact]
        public void IncidentRoll_ChanceZeroGivesNone_ChanceOneNeverNone_AndReachesEveryIncident()
        {
            // A fixed seed makes the rolls repeatable from run to run.
            var rng = new System.Random(7);
            Assert.All(Enumerable.Range(0, 500), _ => Assert.Equal(None, IncidentCatalog.RollIncident(rng, 0f)));
            var rolled = Enumerable.Range(0, 2000).Select(_ => IncidentCatalog.RollIncident(rng, 1f)).ToHashSet();
            // The rolled set must equal exactly the non-None values, so None never appears.
            Assert.Equal(Enum.GetValues<ContrabandIncidentType>().Where(t => t != None).OrderBy(t => t), rolled.OrderBy(t => t));
        }

        /// <summary>
        /// Each case names an incident and the types it boosts. An empty list means the incident
        /// leaves every type at a neutral bias of 1.
        /// </summary>
        [Theory]
        [InlineData(MagneticStorm, "Magnetic KineticDynamo SingularityLead")]
        [InlineData(PristineAudit, "PristineCrystal VolatileNitro HarmonicResonant")]
        [InlineData(QuarantineLockdown, "VampiricLeech ParasiticClingy VolatileNitro RadioactiveIsotope")]
        [InlineData(HighRollerAuction, "QuantumSchrodinger GamblersLoaded HarmonicResonant")]
        [InlineData(ZeroGravityLeak, "HeliumInfused GreasedSlippery PhantomBlinking")]
        [InlineData(WhisperingHalls, "SirenScreamer PheromoneBait PhantomBlinking EldritchWhisper")]
        [InlineData(GildedRush, "MidasSovereign PristineCrystal SolarBeacon KineticDynamo")]
        [InlineData(None, "")]
        [InlineData(BlackMarketSurge, "")]
        [InlineData(ContainmentBreach, "")]
        public void AnomalyBias_BoostsTheIncidentsListedTypes_AndCutsTheRest(ContrabandIncidentType incident, string boosted)
        {
            // Splitting with RemoveEmptyEntries turns the empty string into an empty set.
            var listed = boosted.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Enum.Parse<AnomalyType>).ToHashSet();
            foreach (AnomalyDefinition def in AnomalyCatalog.All)
            {
                float bias = IncidentCatalog.GetAnomalyBias(incident, def.Type, def.Tier);
                // For incidents with a list, listed types must get a bias above 1 and every other
                // type must get one below 1.
                if (listed.Count == 0) Assert.Equal(1f, bias);
                else Assert.True(listed.Contains(def.Type) ? bias > 1f : bias < 1f, $"{incident} gives {def.Type} {bias}");
            }
        }

        /// <summary>
        /// CleanSweep sets the bias to 0 for tiers below Rare and to 1.5 from Rare up, whatever the
        /// type. Rolls under it therefore never land below Rare.
        /// </summary>
        [Fact]
        public void CleanSweep_DropsTiersBelowRare_SoEveryRollIsRareOrHigher()
        {
            foreach (AnomalyTier tier in Enum.GetValues<AnomalyTier>())
                Assert.Equal(tier < AnomalyTier.Rare ? 0f : 1.5f, IncidentCatalog.GetAnomalyBias(CleanSweep, Magnetic, tier));

            var rng = new System.Random(5);
            Assert.All(Enumerable.Range(0, 3000), _ => Assert.True(AnomalyCatalog.Get(AnomalyCatalog.RollRandom(rng, 0, CleanSweep)).Tier >= AnomalyTier.Rare));
        }

        [Fact]
        public void AnomalyRoll_NeverPicksADisabledType_EvenWhenTheIncidentBoostsIt()
        {
            // Magnetic and VolatileNitro are disabled in the config. MagneticStorm and
            // QuarantineLockdown boost exactly those types, yet neither may ever be picked.
            W.WithConfig("[5. Individual Anomalies]\nEnable_Magnetic = false\nEnable_VolatileNitro = false\n", () =>
            {
                var rng = new System.Random(3);
                foreach (ContrabandIncidentType incident in new[] { None, MagneticStorm, QuarantineLockdown, CleanSweep })
                {
                    for (int i = 0; i < 2000; i++)
                        Assert.DoesNotContain(AnomalyCatalog.RollRandom(rng, 5, incident), new[] { Magnetic, VolatileNitro });
                }
            });
        }

        [Fact]
        public void AnomalyRoll_TierOddsShiftWithLevelsCompleted_AndContainmentBreach()
        {
            // Share of each tier across 20000 seeded rolls, for a given number of completed levels
            // and an incident.
            static Dictionary<AnomalyTier, double> Shares(int levels, ContrabandIncidentType incident)
            {
                var rng = new System.Random(11);
                var picks = Enumerable.Range(0, 20000).Select(_ => AnomalyCatalog.Get(AnomalyCatalog.RollRandom(rng, levels, incident)).Tier).ToList();
                return Enum.GetValues<AnomalyTier>().ToDictionary(t => t, t => picks.Count(p => p == t) / 20000.0);
            }

            // All tier weight multipliers are set to 1, so only levels completed and the incident
            // change the odds.
            using (Set(ModConfig.UncommonWeightMultiplier, 1f))
            using (Set(ModConfig.RareWeightMultiplier, 1f))
            using (Set(ModConfig.VolatileWeightMultiplier, 1f))
            using (Set(ModConfig.EldritchWeightMultiplier, 1f))
            {
                var early = Shares(0, None);
                var late = Shares(12, None);
                var breach = Shares(0, ContainmentBreach);
                // After 12 levels, Eldritch is more than three times as common, Volatile more than
                // 1.5 times, and Uncommon under half as common as at level 0.
                Assert.True(late[AnomalyTier.Eldritch] > 3 * early[AnomalyTier.Eldritch]);
                Assert.True(late[AnomalyTier.Volatile] > 1.5 * early[AnomalyTier.Volatile]);
                Assert.True(late[AnomalyTier.Uncommon] < 0.5 * early[AnomalyTier.Uncommon]);
                // ContainmentBreach at level 0 more than doubles the combined Volatile and
                // Eldritch share and halves Uncommon.
                Assert.True(breach[AnomalyTier.Volatile] + breach[AnomalyTier.Eldritch] > 2 * (early[AnomalyTier.Volatile] + early[AnomalyTier.Eldritch]));
                Assert.True(breach[AnomalyTier.Uncommon] < 0.5 * early[AnomalyTier.Uncommon]);
            }
        }

        /// <summary>
        /// Each batch is a list of types; a trailing + marks an undamaged one.
        /// </summary>
        [Theory]
        [InlineData("thermal_shock", "CryoFrost Magnetic", "CryoFrost VolatileNitro", "CryoFrost SolarBeacon")]
        [InlineData("chain_reaction", "RadioactiveIsotope Magnetic", "RadioactiveIsotope KineticDynamo", "RadioactiveIsotope AdrenalineOverclock")]
        [InlineData("zero_g_paradox", "HeliumInfused Magnetic", "HeliumInfused SingularityLead")]
        [InlineData("house_edge", "GamblersLoaded MidasSovereign", "QuantumSchrodinger GamblersLoaded", "QuantumSchrodinger MidasSovereign")]
        [InlineData("midnight_choir", "EldritchWhisper PheromoneBait", "SirenScreamer EldritchWhisper", "SirenScreamer PheromoneBait")]
        [InlineData("blood_and_gold", "MidasSovereign SymbioticConduit", "VampiricLeech MidasSovereign", "VampiricLeech SymbioticConduit")]
        [InlineData("harmonic_chord", "HarmonicResonant Magnetic", "HarmonicResonant Magnetic Magnetic")]
        [InlineData("pristine_museum", "Magnetic+ HeliumInfused", "Magnetic+ HeliumInfused+")]
        [InlineData("forbidden_vault", "VolatileNitro SirenScreamer", "VolatileNitro ChronoWarped")]
        [InlineData("chaos_cart", "Magnetic HeliumInfused CryoFrost CryoFrost", "Magnetic HeliumInfused CryoFrost SolarBeacon")]
        public void Combo_FiresExactlyWhenItsRuleIsMet(string combo, string miss, params string[] hits)
        {
            // Builds one 1000-value record per word, each with its catalog tier and an undamaged
            // flag set by a trailing +. It returns the ids of the combos that fire.
            static List<string> Matched(string batch) => ComboCatalog.Evaluate(batch.Split(' ').Select(word =>
            {
                AnomalyType type = Enum.Parse<AnomalyType>(word.TrimEnd('+'));
                return new ExtractedAnomalyRecord(type, AnomalyCatalog.Get(type).Tier, 1000, word.EndsWith("+"));
            }).ToList()).Select(c => c.Id).ToList();

            // The miss batch sits just outside the rule, for example a single Magnetic for
            // harmonic_chord or a damaged item for pristine_museum. Each hit batch must fire the
            // combo.
            Assert.DoesNotContain(combo, Matched(miss));
            Assert.All(hits, hit => Assert.Contains(combo, Matched(hit)));
        }

        [Fact]
        public void Combo_EmptyBatchMatchesNothing()
        {
            Assert.Empty(ComboCatalog.Evaluate(new List<ExtractedAnomalyRecord>()));
        }

        /// <summary>
        /// Under PristineAudit, the damaged cryo must not form Thermal Shock with the nitro. The
        /// extraction pays only the audit bonus of 40% of the intact nitro's value.
        /// </summary>
        [Fact]
        public void PristineAudit_CombosCountOnlyIntactDeliveries_AndPayTheAuditBonusInstead()
        {
            W.Profile(0);
            W.EnterLevel(0);
            W.Pin(PristineAudit);
            AnomalousCargo cryo = W.Cursed(CryoFrost, new Vector3(2, 0, 0));
            AnomalousCargo nitro = W.Cursed(VolatileNitro, new Vector3(4, 0, 0));
            // A 200-force break marks the cryo as damaged before extraction.
            cryo.ImpactDetector.Break(200f, cryo.transform.position, 1);
            int expected = SemiFunc.StatGetRunCurrency() + Mathf.RoundToInt(nitro.Valuable.dollarValueCurrent * 0.40f);

            // Without the audit the damaged cryo would still make Thermal Shock with the nitro.
            using (Set(ModConfig.EnableSynergyCombos, true)) W.Extract(cryo, nitro);
            Assert.Equal(expected, SemiFunc.StatGetRunCurrency());
            Assert.False(HasToast("SYNERGY COMBO"));
            Assert.True(HasToast("PRISTINE AUDIT BONUS"));
        }

        [Fact]
        public void ContractRoll_TargetAndRewardStepUpEveryThreeLevels_CappedAtTierThree()
        {
            // For 200 seeds, the same seed must give the same contract at any level. Only the
            // target and the reward scale.
            var ids = new HashSet<string>();
            for (int seed = 0; seed < 200; seed++)
            {
                SyndicateContract Roll(int levels) => ContractCatalog.RollContract(new System.Random(seed), levels);
                SyndicateContract first = Roll(0);
                // The step is the target growth between 0 and 3 levels completed.
                int step = Roll(3).TargetAmount - first.TargetAmount;
                ids.Add(first.Id);
                Assert.True(step >= 0);
                foreach (int levels in new[] { 1, 2, 4, 6, 8, 9, 12, 40 })
                {
                    SyndicateContract c = Roll(levels);
                    // The tier is levels / 3, capped at 3. So 8 levels gives tier 2 and 40 gives
                    // tier 3, making the target first + 2·step or first + 3·step and the reward
                    // 1500 or 2250 higher.
                    int tier = Math.Min(levels / 3, 3);
                    Assert.Equal(first.Id, c.Id);
                    Assert.Equal(first.TargetAmount + step * tier, c.TargetAmount);
                    Assert.Equal(first.RewardCurrency + 750 * tier, c.RewardCurrency);
                    // The description includes the target with group separators.
                    Assert.Contains(c.TargetAmount.ToString("N0"), c.Description);
                }
            }
            // The 200 seeds reach eight distinct contract ids.
            Assert.Equal(8, ids.Count);
        }

        [Fact]
        public void ContractFromNetwork_RebuildsAKnownId_AndGivesNoContractForAnUnknownOne()
        {
            // Rebuilds black_ledger with target 9000, reward 4000 and progress 1500, and the last
            // flag sets Failed.
            SyndicateContract ledger = ContractCatalog.FromNetwork("black_ledger", 9000, 4000, 1500, false, true);
            Assert.Equal(ContractObjectiveType.ExtractAnomalyValue, ledger.ObjectiveType);
            Assert.Equal((9000, 4000, 1500, true), (ledger.TargetAmount, ledger.RewardCurrency, ledger.CurrentProgress, ledger.Failed));
            Assert.Contains("$9,000", ledger.Description);

            Assert.Null(ContractCatalog.FromNetwork("no_such_contract", 3, 1000, 0, false, false));
            // Pinning an unknown id leaves no active contract at all.
            W.Pin(None, "no_such_contract", 3, 1000);
            Assert.Null(RunSessionManager.ActiveContract);
        }

        [Fact]
        public void Ranks_FollowTheXpThresholds_SlotsGrowAtFiveAndNine_LockedPerksRefused()
        {
            // Each pair lies on or next to a rank threshold. For example, 299 is still rank 1 and
            // 300 is rank 2, and 10499 is rank 9 while 10500 is rank 10, the highest.
            var table = new (int xp, int rank)[]
            {
                (0, 1), (299, 1), (300, 2), (749, 2), (750, 3), (1400, 4), (2250, 5), (3300, 6),
                (4600, 7), (6200, 8), (8200, 9), (10499, 9), (10500, 10), (99999, 10)
            };
            foreach ((int xp, int rank) in table)
            {
                W.Profile(xp);
                Assert.Equal(rank, CodexSaveStore.ClearanceRank);
            }

            W.Profile(0);
            // At rank 1, trying to equip LeadGloves or SyndicateKickback is refused.
            Assert.False(CodexSaveStore.TogglePerk(ContainmentPerkType.LeadGloves));
            Assert.False(CodexSaveStore.TogglePerk(ContainmentPerkType.SyndicateKickback));

            // Rank 4 has 3 slots, rank 5 has 4 and rank 9 has 5. The unlocked perks fill every
            // slot, the next one is refused, and toggling an equipped perk unequips it.
            foreach ((int xp, int slots) in new[] { (1400, 3), (2250, 4), (8200, 5) })
            {
                W.Profile(xp);
                var unlocked = PerkCatalog.All.Select(p => p.Type).Where(CodexSaveStore.IsPerkUnlocked).ToList();
                Assert.All(unlocked.Take(slots), p => Assert.True(CodexSaveStore.TogglePerk(p)));
                Assert.False(CodexSaveStore.TogglePerk(unlocked[slots]));
                Assert.True(CodexSaveStore.TogglePerk(unlocked[0]));
                Assert.False(CodexSaveStore.IsPerkEquipped(unlocked[0]));
            }
        }

        /// <summary>
        /// A corrupt codex file loads as a fresh profile. A new readable file is written, and the
        /// bad text is kept beside it as .bak.
        /// </summary>
        [Fact]
        public void Profile_AnUnreadableFileLoadsAsAFreshProfile()
        {
            W.Profile(5000, ContainmentPerkType.StabilizerField);
            File.WriteAllText(W.CodexPath, "{ this is not json");
            CodexSaveStore.Load();

            CodexProfileData profile = CodexSaveStore.Profile;
            Assert.Equal(0, profile.containmentXp);
            // A fresh profile has perks 1 and 2 equipped and one entry per anomaly type.
            Assert.Equal(new[] { 1, 2 }, profile.equippedPerks);
            Assert.Equal(AnomalyCatalog.All.Count, profile.entries.Count);
            using JsonDocument rewritten = JsonDocument.Parse(File.ReadAllText(W.CodexPath));
            Assert.Equal("{ this is not json", File.ReadAllText(W.CodexPath + ".bak"));
        }

        [Fact]
        public void NetworkHandlers_IgnoreAPayloadOneFieldShortSilently_AndApplyAWellFormedOne()
        {
            W.Profile(0);
            W.EnterLevel(0);
            W.Pin(None);
            AnomalousCargo live = W.Cursed(Magnetic);
            ValuableObject bare = W.Plain(1000f);
            ParticleSystem particles = live.GetComponentsInChildren<ParticleSystem>(true).Single();

            // Sends the payload without its last field and expects no output and no change. It
            // then sends the full payload and expects the probed value to change.
            void Check(string evt, object[] payload, Func<object> probe)
            {
                object before = probe();
                // [..^1] drops the final element. An empty capture means the short payload was
                // dropped without logging anything.
                Assert.Empty(Capture(() => Receive(evt, payload[..^1])));
                Assert.Equal(before, probe());
                Receive(evt, payload);
                Assert.NotEqual(before, probe());
            }

            // The probes are, in order: whether bare cargo became cursed, the cargo's value, the
            // active incident, the latest toast title, and the particles emitted.
            Check("AnomalySpawn", new object[] { bare.photonView.ViewID, (int)CryoFrost, 2500f, 2500f, 9 }, () => bare.GetComponent<AnomalousCargo>() != null);
            Check("AnomalyState", new object[] { live.ViewId, 1234f, 5000f, 0.5f, 0.1f, "NOTE" }, () => live.Valuable.dollarValueCurrent);
            Check("LevelState", new object[] { (int)GildedRush, "", 0, 0, 0, false, false, 0 }, () => RunSessionManager.ActiveIncident);
            Check("ToastBonus", new object[] { "PAYLOAD TOAST", "sub", 1f, 1f, 1f, 0 }, () => RunSessionManager.ActiveToasts.LastOrDefault()?.Title);
            Check("EffectPulse", new object[] { live.ViewId, (int)PulseEffectKind.ParticleBurst, Vector3.zero, 5 }, () => particles.totalEmitted);
        }

        [Fact]
        public void Config_HandEditedValuesOutOfRangeAreClamped()
        {
            // Every value written here is outside its allowed range.
            W.WithConfig(string.Join("\n", "[1. Spawning]", "BaseAnomalyChance = 7", "ChancePerLevelCompleted = -1",
                "MaxAnomalyChance = 0", "MaxAnomaliesPerLevel = 500", "[2. Balance]", "GlobalValueMultiplier = 0.01",
                "EldritchWeightMultiplier = 12", "[3. Systems]", "IncidentChance = -4", "[4. Interface & Audio]", "AudioVolume = 9"), () =>
            {
                // Each value is clamped to its range: 7 to 1, -1 to 0, 0 to 0.05, 500 to 64, 0.01
                // to 0.25, 12 to 5, -4 to 0 and 9 to 1.5.
                Assert.Equal(1f, ModConfig.BaseAnomalyChance.Value);
                Assert.Equal(0f, ModConfig.ChancePerLevelCompleted.Value);
                Assert.Equal(0.05f, ModConfig.MaxAnomalyChance.Value);
                Assert.Equal(64, ModConfig.MaxAnomaliesPerLevel.Value);
                Assert.Equal(0.25f, ModConfig.GlobalValueMultiplier.Value);
                Assert.Equal(5f, ModConfig.EldritchWeightMultiplier.Value);
                Assert.Equal(0f, ModConfig.IncidentChance.Value);
                Assert.Equal(1.5f, ModConfig.AudioVolume.Value);
            });
        }

        [Fact]
        public void SynthesizedClips_EveryProfileIsAudible_AndNoTwoAreAlike()
        {
            using IDisposable audio = Set(ModConfig.EnableProceduralAudio, true);
            // Every audio profile except None must produce sound.
            AnomalyAudioProfile[] profiles = Enum.GetValues<AnomalyAudioProfile>().Where(p => p != AnomalyAudioProfile.None).ToArray();
            Capture(() =>
            {
                // Each clip plays at its own point, x = 500 + i, so its AudioSource can be found
                // again by position.
                for (int i = 0; i < profiles.Length; i++) ProceduralSfx.PlayAtPoint(profiles[i], new Vector3(500 + i, 0, 0), 1f, 1f, 10f);
            });

            var clips = new List<float[]>();
            for (int i = 0; i < profiles.Length; i++)
            {
                AudioClip clip = UnityEngine.Object.FindObjectsOfType<AudioSource>()
                    .Last(s => Vector3.Distance(s.transform.position, new Vector3(500 + i, 0, 0)) < 0.01f).clip;
                // GetData fills samples for every channel, so the buffer holds samples × channels
                // values.
                var samples = new float[clip.samples * clip.channels];
                clip.GetData(samples, 0);
                // A clip counts as audible when its peak magnitude is above 0.05.
                Assert.True(samples.Max(Math.Abs) > 0.05f, $"{profiles[i]} is silent");
                // No two profiles may produce identical sample data.
                Assert.DoesNotContain(clips, other => other.SequenceEqual(samples));
                clips.Add(samples);
            }
        }
    }
}
