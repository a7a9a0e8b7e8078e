/*
 * Holds the fixed game data for anomalies, containment perks, contraband incidents, extraction
 * combos and contracts, along with the static catalogs that serve that data. Each catalog fills
 * itself once in its static constructor. PerkCatalog and IncidentCatalog keep a dictionary keyed
 * by type for lookups and a list in registration order for enumeration. When a perk or incident
 * lookup misses, it returns a default entry instead of failing. IncidentCatalog also rolls an
 * incident from a caller-supplied random source and gives per-anomaly weight factors, while
 * ComboCatalog tests one extracted haul against every combo's predicate. SyndicateContract is the
 * only type here with settable properties, and outside code updates its progress and outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CursedCargo.Data
{
    /// <summary>
    /// Holds the display, tuning, colour and audio data for one anomaly type. The constructor sets
    /// every property once, and none has a setter, so an instance never changes after it is built.
    /// </summary>
    public sealed class AnomalyDefinition
    {
        public AnomalyType Type { get; }
        public string Code { get; }
        public string DisplayName { get; }
        public string Tagline { get; }
        public AnomalyTier Tier { get; }
        /// <summary>
        /// Payout factor where 1.0 means no bonus. BonusPercent turns it into the whole-number
        /// percentage shown to the player.
        /// </summary>
        public float ValueMultiplier { get; }
        public float BaseWeight { get; }
        public Color PrimaryColor { get; }
        public Color SecondaryColor { get; }
        public AnomalyAudioProfile AudioProfile { get; }
        public string EffectSummary { get; }
        public string CounterplayTip { get; }
        public string CodexLore { get; }

        public AnomalyDefinition(
            AnomalyType type,
            string code,
            string displayName,
            string tagline,
            AnomalyTier tier,
            float valueMultiplier,
            float baseWeight,
            Color primaryColor,
            Color secondaryColor,
            AnomalyAudioProfile audioProfile,
            string effectSummary,
            string counterplayTip,
            string codexLore)
        {
            Type = type;
            Code = code;
            DisplayName = displayName;
            Tagline = tagline;
            Tier = tier;
            ValueMultiplier = valueMultiplier;
            BaseWeight = baseWeight;
            PrimaryColor = primaryColor;
            SecondaryColor = secondaryColor;
            AudioProfile = audioProfile;
            EffectSummary = effectSummary;
            CounterplayTip = counterplayTip;
            CodexLore = codexLore;
        }

        /// <summary>
        /// Upper-case tier name for UI badges. Only the four named tiers get their own label, and
        /// any other tier value falls through to STANDARD.
        /// </summary>
        public string TierLabel
        {
            get
            {
                switch (Tier)
                {
                    case AnomalyTier.Uncommon: return "UNCOMMON";
                    case AnomalyTier.Rare: return "RARE";
                    case AnomalyTier.Volatile: return "VOLATILE";
                    case AnomalyTier.Eldritch: return "ELDRITCH";
                    default: return "STANDARD";
                }
            }
        }

        /// <summary>
        /// Static, so callers can colour a tier without holding a definition. Every colour is fully
        /// opaque, and any tier outside the four named cases gets white.
        /// </summary>
        public static Color GetTierColor(AnomalyTier tier)
        {
            switch (tier)
            {
                case AnomalyTier.Uncommon: return new Color(0.28f, 0.88f, 0.56f, 1.0f);
                case AnomalyTier.Rare: return new Color(0.30f, 0.72f, 1.0f, 1.0f);
                case AnomalyTier.Volatile: return new Color(1.0f, 0.44f, 0.16f, 1.0f);
                case AnomalyTier.Eldritch: return new Color(0.84f, 0.36f, 1.0f, 1.0f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Converts the multiplier into a signed percentage. For example, 1.35 gives round(0.35 ×
        /// 100) = 35, 0.8 gives −20, and exactly 1.0 gives 0.
        /// </summary>
        public int BonusPercent => Mathf.RoundToInt((ValueMultiplier - 1.0f) * 100f);
    }

    /// <summary>
    /// Describes one containment perk: its unlock rank, short and long text, and accent colour. All
    /// values are fixed by the constructor.
    /// </summary>
    public sealed class ContainmentPerkDefinition
    {
        public ContainmentPerkType Type { get; }
        public string Name { get; }
        public int RequiredRank { get; }
        public string ShortEffect { get; }
        public string DetailedDescription { get; }
        public Color AccentColor { get; }

        public ContainmentPerkDefinition(
            ContainmentPerkType type,
            string name,
            int requiredRank,
            string shortEffect,
            string detailedDescription,
            Color accentColor)
        {
            Type = type;
            Name = name;
            RequiredRank = requiredRank;
            ShortEffect = shortEffect;
            DetailedDescription = detailedDescription;
            AccentColor = accentColor;
        }
    }

    /// <summary>
    /// The static constructor runs once, before the first access to any member, so All and Get
    /// always see the fully registered set.
    /// </summary>
    public static class PerkCatalog
    {
        /// <summary>
        /// Map serves lookups by type, and List keeps registration order for All and for the
        /// fallback in Get. Register keeps the two collections in step.
        /// </summary>
        private static readonly Dictionary<ContainmentPerkType, ContainmentPerkDefinition> Map = new Dictionary<ContainmentPerkType, ContainmentPerkDefinition>();
        private static readonly List<ContainmentPerkDefinition> List = new List<ContainmentPerkDefinition>();

        static PerkCatalog()
        {
            // Perks are registered in non-decreasing RequiredRank order (1, 1, 2, 2, 3, 3, 4
            // through 9), so All lists them by unlock rank. The first entry, Black Market
            // Appraiser, is the one Get returns for an unknown type.
            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.BlackMarketAppraiser,
                "Black Market Appraiser",
                1,
                "+15% anomaly payouts & combo rewards",
                "Your Syndicate fence pays an extra 15% on anomalous cargo appraisals and extraction combo payouts.",
                new Color(1.0f, 0.82f, 0.25f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.HazardSense,
                "Hazard Sense",
                1,
                "Highlights nearby anomalous cargo through walls (18m)",
                "Projects subtle Syndicate diamond telemetry beacons on unextracted anomalous valuables within 18 meters.",
                new Color(0.32f, 0.90f, 1.0f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.LeadGloves,
                "Lead-Lined Gloves",
                2,
                "-50% Radioactive & Vampiric health drain",
                "Insulated gauntlets halve damage taken from Radioactive isotopes and Vampiric siphons (without reducing Vampiric value gain).",
                new Color(0.60f, 0.98f, 0.26f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.ShockAbsorbers,
                "Shock Absorbers",
                2,
                "-35% fragility on Volatile & Pristine Crystal cargo",
                "Kinetic-damping beam stabilizers reduce impact damage and cut Volatile instability gain by 35%.",
                new Color(0.95f, 0.56f, 0.24f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.GravityHarness,
                "Gravity Harness",
                3,
                "Stabilizes Helium, Slippery & Singularity handling",
                "Reduces Singularity & Midas mass penalty by 30%, suppresses Slippery drop impulses, and weakens Helium upward drift when released.",
                new Color(0.45f, 0.92f, 0.88f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.DampeningFoam,
                "Acoustic Dampening Foam",
                3,
                "-50% Siren, Pheromone & Solar monster alert range",
                "Muffles anomaly alert broadcasts so enemies investigate at half the normal detection radius.",
                new Color(0.96f, 0.36f, 0.54f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.RelaySprinter,
                "Relay Sprinter",
                4,
                "+16% move speed & stamina regen while carrying anomalies",
                "Boosts carrier locomotion whenever holding any anomalous valuable and cuts Cryo/Chrono exhaustion penalties in half.",
                new Color(0.42f, 1.0f, 0.45f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.ContainmentSurge,
                "Containment Surge",
                5,
                "Restores +15 HP on every anomaly extracted",
                "Whenever an anomalous valuable is extracted cleanly, nearby crewmates receive a +15 HP restorative surge.",
                new Color(0.28f, 0.96f, 0.66f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.QuantumLock,
                "Quantum Stabilizer",
                6,
                "Biases Quantum & Gambler's rolls upward (+25% floor)",
                "Filters catastrophic low rolls on Quantum and Gambler's anomalies, raising their minimum and average appraisal values.",
                new Color(0.78f, 0.42f, 1.0f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.ResonanceAmplifier,
                "Resonance Amplifier",
                7,
                "Doubles Harmonic & Kinetic charge scaling",
                "Harmonic synergy bonuses and Kinetic Dynamo charge gains scale 2x faster with higher caps.",
                new Color(0.32f, 0.96f, 0.82f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.StabilizerField,
                "Emergency Stabilizer",
                8,
                "Absorbs 1 Volatile blast per level automatically",
                "Once per level, vents a Volatile detonation safely at 100% instability instead of exploding, resetting it to 35%.",
                new Color(1.0f, 0.44f, 0.20f)));

            Register(new ContainmentPerkDefinition(
                ContainmentPerkType.SyndicateKickback,
                "Syndicate Kickback",
                9,
                "+$1,200 instant bonus for every Syndicate Contract & Combo",
                "High-clearance contractors collect a flat $1,200 bonus dividend whenever a Synergy Combo or Field Bounty completes.",
                new Color(1.0f, 0.72f, 0.20f)));
        }

        /// <summary>
        /// The indexer lets a repeated type replace the earlier map entry, but Add appends a second
        /// list entry. A duplicate type would therefore show twice in All while Get returns only
        /// the later one.
        /// </summary>
        private static void Register(ContainmentPerkDefinition def)
        {
            Map[def.Type] = def;
            List.Add(def);
        }

        /// <summary>
        /// Exposes the internal list through a read-only interface, in registration order.
        /// </summary>
        public static IReadOnlyList<ContainmentPerkDefinition> All => List;

        /// <summary>
        /// A type with no registration gets the first registered perk rather than null or an
        /// exception, so callers always receive a usable definition.
        /// </summary>
        public static ContainmentPerkDefinition Get(ContainmentPerkType type)
        {
            return Map.TryGetValue(type, out var def) ? def : List[0];
        }

        /// <summary>
        /// Maps clearance rank to equip slots: ranks below 5, including zero and negatives, get 3;
        /// ranks 5 to 8 get 4; rank 9 and above get 5. For example, rank 7 fails the first test,
        /// passes the second, and gets 4.
        /// </summary>
        public static int GetMaxEquipSlots(int clearanceRank)
        {
            if (clearanceRank >= 9) return 5;
            if (clearanceRank >= 5) return 4;
            return 3;
        }
    }

    /// <summary>
    /// Describes one level-wide contraband incident. SpawnChanceMultiplier scales how often
    /// anomalies appear and PayoutMultiplier scales their value; the None entry uses 1.0 for both.
    /// </summary>
    public sealed class ContrabandIncidentDefinition
    {
        public ContrabandIncidentType Type { get; }
        public string Name { get; }
        public string ShortTag { get; }
        public string Description { get; }
        public Color AccentColor { get; }
        public float SpawnChanceMultiplier { get; }
        public float PayoutMultiplier { get; }

        public ContrabandIncidentDefinition(
            ContrabandIncidentType type,
            string name,
            string shortTag,
            string description,
            Color accentColor,
            float spawnChanceMultiplier,
            float payoutMultiplier)
        {
            Type = type;
            Name = name;
            ShortTag = shortTag;
            Description = description;
            AccentColor = accentColor;
            SpawnChanceMultiplier = spawnChanceMultiplier;
            PayoutMultiplier = payoutMultiplier;
        }
    }

    /// <summary>
    /// Static catalog of incidents, filled once by its static constructor with the same
    /// map-plus-list layout as PerkCatalog.
    /// </summary>
    public static class IncidentCatalog
    {
        private static readonly Dictionary<ContrabandIncidentType, ContrabandIncidentDefinition> Map = new Dictionary<ContrabandIncidentType, ContrabandIncidentDefinition>();
        private static readonly List<ContrabandIncidentDefinition> List = new List<ContrabandIncidentDefinition>();

        static IncidentCatalog()
        {
            // None must be registered first. RollIncident skips list index 0 so it never picks
            // None as a rolled incident, and Get falls back to the None map entry.
            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.None,
                "Standard Manifest",
                "STANDARD",
                "Normal anomaly density across the sector. Expect mixed contraband signatures.",
                new Color(0.65f, 0.72f, 0.80f),
                1.0f, 1.0f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.BlackMarketSurge,
                "Black Market Surge",
                "2X ANOMALIES",
                "Contraband smugglers flooded this sector: double anomaly spawn rate and +15% anomaly value.",
                new Color(0.28f, 0.90f, 0.62f),
                2.0f, 1.15f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.ContainmentBreach,
                "Containment Breach",
                "HIGH TIER",
                "Volatile and Eldritch signatures dominate the manifest. Extreme risk, massive +25% Syndicate multiplier.",
                new Color(1.0f, 0.34f, 0.16f),
                1.35f, 1.25f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.MagneticStorm,
                "Magnetic Storm",
                "FERROUS FLUX",
                "Magnetic, Singularity, and Kinetic anomalies surge across the map. Loose valuables periodically tug together.",
                new Color(0.25f, 0.82f, 1.0f),
                1.4f, 1.12f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.PristineAudit,
                "Pristine Audit",
                "ZERO DAMAGE",
                "Taxman inspectors are watching: extracting undamaged anomalous cargo pays +40% bonus, while damaged cargo loses combo credit.",
                new Color(0.85f, 0.96f, 1.0f),
                1.25f, 1.05f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.QuarantineLockdown,
                "Quarantine Lockdown",
                "BIO-HAZARD",
                "Radioactive, Vampiric, Parasitic, and Volatile cargo flood the hallways. Pack a relay squad.",
                new Color(0.64f, 1.0f, 0.20f),
                1.5f, 1.2f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.HighRollerAuction,
                "High Roller Auction",
                "JACKPOT",
                "Quantum, Gambler's, and Harmonic relics saturate the level. Wild appraisal swings and lucrative combos!",
                new Color(1.0f, 0.78f, 0.22f),
                1.5f, 1.18f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.ZeroGravityLeak,
                "Zero-G Coolant Leak",
                "LOW GRAVITY",
                "Helium, Slippery, and Phantom cargo spike in frequency. Loose anomalous cargo floats briefly after every impact.",
                new Color(0.55f, 0.96f, 0.92f),
                1.45f, 1.12f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.WhisperingHalls,
                "Whispering Halls",
                "HAUNTED",
                "Eldritch Whisper, Siren, Phantom, and Pheromone anomalies awaken in force. Keep quiet and watch the shadows.",
                new Color(0.84f, 0.34f, 1.0f),
                1.45f, 1.22f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.GildedRush,
                "Gilded Rush",
                "GOLD RUSH",
                "Midas, Pristine Crystal, Solar Beacon, and Kinetic anomalies dominate. Huge payouts if you keep them intact.",
                new Color(1.0f, 0.86f, 0.30f),
                1.4f, 1.20f));

            Register(new ContrabandIncidentDefinition(
                ContrabandIncidentType.CleanSweep,
                "Clean Sweep Waiver",
                "STABILIZED",
                "Syndicate dampeners temporarily quiet minor curses: fewer anomalies spawn, but every anomaly found is Rare or higher!",
                new Color(0.45f, 0.80f, 1.0f),
                0.55f, 1.25f));
        }

        /// <summary>
        /// Same update rule as the perk catalog: a repeated type overwrites the map entry but adds
        /// a second list entry, which would also change RollIncident's odds.
        /// </summary>
        private static void Register(ContrabandIncidentDefinition def)
        {
            Map[def.Type] = def;
            List.Add(def);
        }

        public static IReadOnlyList<ContrabandIncidentDefinition> All => List;

        /// <summary>
        /// An unknown type resolves to the None entry. This relies on None having been registered;
        /// without it the indexer would throw KeyNotFoundException.
        /// </summary>
        public static ContrabandIncidentDefinition Get(ContrabandIncidentType type)
        {
            return Map.TryGetValue(type, out var def) ? def : Map[ContrabandIncidentType.None];
        }

        /// <summary>
        /// First decides whether any incident happens, then which one. For example, with
        /// incidentChance 0.3, a draw of 0.42 gives None, while a draw of 0.2 goes on to pick an
        /// incident. A chance of 1 or more always rolls. A chance of 0 returns None unless
        /// NextDouble returns exactly 0.0. The random source advances once when the result is None
        /// and twice otherwise, which matters when replaying a seeded sequence.
        /// </summary>
        public static ContrabandIncidentType RollIncident(System.Random rng, float incidentChance)
        {
            if (rng.NextDouble() > incidentChance) return ContrabandIncidentType.None;
            // The upper bound of Next is exclusive, so the roll covers indices 1 to Count−1. With
            // the 11 registered entries, each of the 10 non-None incidents has a 1-in-10 chance.
            int roll = rng.Next(1, List.Count);
            return List[roll].Type;
        }

        /// <summary>
        /// Returns a multiplicative weight factor for one anomaly under the active incident.
        /// Favoured types get 2.8 to 3.8 and all others 0.65 to 0.9. For example, under
        /// MagneticStorm a Magnetic anomaly (3.5) is weighted five times a non-listed one (0.7).
        /// The tier argument matters only for CleanSweep. Incidents without a case here, such as
        /// None, BlackMarketSurge and ContainmentBreach, leave every weight unchanged at 1.0.
        /// </summary>
        public static float GetAnomalyBias(ContrabandIncidentType incident, AnomalyType anomaly, AnomalyTier tier)
        {
            switch (incident)
            {
                case ContrabandIncidentType.MagneticStorm:
                    return (anomaly == AnomalyType.Magnetic || anomaly == AnomalyType.KineticDynamo || anomaly == AnomalyType.SingularityLead) ? 3.5f : 0.7f;
                case ContrabandIncidentType.PristineAudit:
                    return (anomaly == AnomalyType.PristineCrystal || anomaly == AnomalyType.VolatileNitro || anomaly == AnomalyType.HarmonicResonant) ? 2.8f : 0.9f;
                case ContrabandIncidentType.QuarantineLockdown:
                    return (anomaly == AnomalyType.VampiricLeech || anomaly == AnomalyType.ParasiticClingy || anomaly == AnomalyType.VolatileNitro || anomaly == AnomalyType.RadioactiveIsotope) ? 3.4f : 0.65f;
                case ContrabandIncidentType.HighRollerAuction:
                    return (anomaly == AnomalyType.QuantumSchrodinger || anomaly == AnomalyType.GamblersLoaded || anomaly == AnomalyType.HarmonicResonant) ? 3.8f : 0.65f;
                case ContrabandIncidentType.ZeroGravityLeak:
                    return (anomaly == AnomalyType.HeliumInfused || anomaly == AnomalyType.GreasedSlippery || anomaly == AnomalyType.PhantomBlinking) ? 3.5f : 0.7f;
                case ContrabandIncidentType.WhisperingHalls:
                    return (anomaly == AnomalyType.SirenScreamer || anomaly == AnomalyType.PheromoneBait || anomaly == AnomalyType.PhantomBlinking || anomaly == AnomalyType.EldritchWhisper) ? 3.4f : 0.65f;
                case ContrabandIncidentType.GildedRush:
                    return (anomaly == AnomalyType.MidasSovereign || anomaly == AnomalyType.PristineCrystal || anomaly == AnomalyType.SolarBeacon || anomaly == AnomalyType.KineticDynamo) ? 3.2f : 0.7f;
                case ContrabandIncidentType.CleanSweep:
                    // A weight factor of 0 removes every tier below Rare from the pool, and Rare
                    // and higher tiers get 1.5x. Example: a Rare with base weight 4 becomes 6.
                    return tier < AnomalyTier.Rare ? 0f : 1.5f;
                default:
                    return 1.0f;
            }
        }
    }

    /// <summary>
    /// A named payout bonus whose Evaluator decides, from the whole extracted haul, whether the
    /// combo is earned. Id is the stable string key, and Name and RequirementText are for display.
    /// </summary>
    public sealed class ExtractionComboDefinition
    {
        public string Id { get; }
        public string Name { get; }
        public string RequirementText { get; }
        public int BaseBonusCurrency { get; }
        public Color AccentColor { get; }
        public Func<IReadOnlyList<ExtractedAnomalyRecord>, bool> Evaluator { get; }

        public ExtractionComboDefinition(
            string id,
            string name,
            string requirementText,
            int baseBonusCurrency,
            Color accentColor,
            Func<IReadOnlyList<ExtractedAnomalyRecord>, bool> evaluator)
        {
            Id = id;
            Name = name;
            RequirementText = requirementText;
            BaseBonusCurrency = baseBonusCurrency;
            AccentColor = accentColor;
            Evaluator = evaluator;
        }
    }

    /// <summary>
    /// Immutable snapshot of one extracted anomaly. Combo evaluators read Type, Tier and
    /// WasPristine from these records.
    /// </summary>
    public readonly struct ExtractedAnomalyRecord
    {
        public AnomalyType Type { get; }
        public AnomalyTier Tier { get; }
        public int FinalValue { get; }
        public bool WasPristine { get; }

        public ExtractedAnomalyRecord(AnomalyType type, AnomalyTier tier, int finalValue, bool wasPristine)
        {
            Type = type;
            Tier = tier;
            FinalValue = finalValue;
            WasPristine = wasPristine;
        }
    }

    /// <summary>
    /// Combos live only in an ordered list with no map, so they are evaluated and reported in
    /// registration order.
    /// </summary>
    public static class ComboCatalog
    {
        private static readonly List<ExtractionComboDefinition> Combos = new List<ExtractionComboDefinition>();

        static ComboCatalog()
        {
            // Each evaluator is a lambda over the batch. Entries phrased "A + B (or C)" need A
            // together with at least one of B or C.
            Combos.Add(new ExtractionComboDefinition(
                "thermal_shock",
                "Thermal Shock",
                "Extract Cryo-Frost + Volatile (or Solar Beacon) in the same haul",
                2200,
                new Color(0.36f, 0.88f, 1.0f),
                batch => Has(batch, AnomalyType.CryoFrost) && (Has(batch, AnomalyType.VolatileNitro) || Has(batch, AnomalyType.SolarBeacon))));

            Combos.Add(new ExtractionComboDefinition(
                "chain_reaction",
                "Chain Reaction",
                "Extract Radioactive + Kinetic Dynamo (or Overclocked) together",
                2600,
                new Color(0.62f, 1.0f, 0.18f),
                batch => Has(batch, AnomalyType.RadioactiveIsotope) && (Has(batch, AnomalyType.KineticDynamo) || Has(batch, AnomalyType.AdrenalineOverclock))));

            Combos.Add(new ExtractionComboDefinition(
                "zero_g_paradox",
                "Gravity Paradox",
                "Extract Helium-Infused + Singularity together",
                2800,
                new Color(0.54f, 0.82f, 1.0f),
                batch => Has(batch, AnomalyType.HeliumInfused) && Has(batch, AnomalyType.SingularityLead)));

            Combos.Add(new ExtractionComboDefinition(
                "house_edge",
                "House Edge",
                "Extract Quantum + Gambler's (or Sovereign Midas) together",
                3400,
                new Color(1.0f, 0.82f, 0.22f),
                batch => Has(batch, AnomalyType.QuantumSchrodinger) && (Has(batch, AnomalyType.GamblersLoaded) || Has(batch, AnomalyType.MidasSovereign))));

            Combos.Add(new ExtractionComboDefinition(
                "midnight_choir",
                "Midnight Choir",
                "Extract Siren + Eldritch Whisper (or Pheromone) together",
                3200,
                new Color(0.92f, 0.26f, 0.68f),
                batch => Has(batch, AnomalyType.SirenScreamer) && (Has(batch, AnomalyType.EldritchWhisper) || Has(batch, AnomalyType.PheromoneBait))));

            Combos.Add(new ExtractionComboDefinition(
                "blood_and_gold",
                "Blood & Gold",
                "Extract Vampiric + Sovereign Midas (or Symbiotic Conduit) together",
                3100,
                new Color(0.92f, 0.18f, 0.34f),
                batch => Has(batch, AnomalyType.VampiricLeech) && (Has(batch, AnomalyType.MidasSovereign) || Has(batch, AnomalyType.SymbioticConduit))));

            // The count is of records, not distinct types. Harmonic plus two Cryo-Frost records
            // qualifies, and so do three Harmonic records.
            Combos.Add(new ExtractionComboDefinition(
                "harmonic_chord",
                "Harmonic Chord",
                "Extract Harmonic alongside 2+ other anomalies in one haul",
                2400,
                new Color(0.42f, 0.98f, 0.72f),
                batch => Has(batch, AnomalyType.HarmonicResonant) && batch.Count >= 3));

            // Counts records flagged WasPristine, whatever their type or tier, so any two
            // undamaged items satisfy it.
            Combos.Add(new ExtractionComboDefinition(
                "pristine_museum",
                "White-Glove Delivery",
                "Extract 2+ undamaged anomalous items in the same haul",
                2000,
                new Color(0.84f, 0.96f, 1.0f),
                batch => batch.Count(r => r.WasPristine) >= 2));

            // Uses the enum's ordering, so Volatile and any tier declared after it count. Two
            // records from the same anomaly type also qualify.
            Combos.Add(new ExtractionComboDefinition(
                "forbidden_vault",
                "Forbidden Vault",
                "Extract 2+ Volatile or Eldritch anomalies in a single haul",
                3800,
                new Color(0.88f, 0.36f, 1.0f),
                batch => batch.Count(r => r.Tier >= AnomalyTier.Volatile) >= 2));

            // Counts distinct types, so four records of only two types do not qualify.
            Combos.Add(new ExtractionComboDefinition(
                "chaos_cart",
                "Full Chaos Cart",
                "Extract 4+ distinct anomaly types in a single extraction",
                4800,
                new Color(1.0f, 0.56f, 0.16f),
                batch => batch.Select(r => r.Type).Distinct().Count() >= 4));
        }

        /// <summary>
        /// Linear scan that stops at the first record of the wanted type. It returns false for an
        /// empty batch.
        /// </summary>
        private static bool Has(IReadOnlyList<ExtractedAnomalyRecord> batch, AnomalyType type)
        {
            for (int i = 0; i < batch.Count; i++)
            {
                if (batch[i].Type == type) return true;
            }
            return false;
        }

        public static IReadOnlyList<ExtractionComboDefinition> All => Combos;

        /// <summary>
        /// Builds a new list on every call holding every combo whose evaluator passes, in catalog
        /// order, so one haul can earn several. For example, Cryo-Frost, Volatile Nitro,
        /// Helium-Infused and Singularity records match Thermal Shock, Gravity Paradox and Full
        /// Chaos Cart.
        /// </summary>
        public static List<ExtractionComboDefinition> Evaluate(IReadOnlyList<ExtractedAnomalyRecord> batch)
        {
            var matched = new List<ExtractionComboDefinition>();
            // An empty haul returns the empty list at once, without running any evaluator.
            if (batch.Count == 0) return matched;

            for (int i = 0; i < Combos.Count; i++)
            {
                if (Combos[i].Evaluator(batch))
                {
                    matched.Add(Combos[i]);
                }
            }
            return matched;
        }
    }

    /// <summary>
    /// One contract objective. Id, title, objective type, target and reward are fixed at
    /// construction, while CurrentProgress, Completed and Failed are set by outside code as play
    /// proceeds.
    /// </summary>
    public sealed class SyndicateContract
    {
        public string Id { get; }
        public string Title { get; }
        public string Description { get; }
        public ContractObjectiveType ObjectiveType { get; }
        public int TargetAmount { get; }
        public int RewardCurrency { get; }

        public int CurrentProgress { get; set; }
        public bool Completed { get; set; }
        /// <summary>
        /// Completed and Failed are independent flags, and nothing here keeps them from both being
        /// true.
        /// </summary>
        public bool Failed { get; set; }

        public SyndicateContract(string id, string title, string description, ContractObjectiveType objectiveType, int targetAmount, int rewardCurrency)
        {
            Id = id;
            Title = title;
            Description = description;
            ObjectiveType = objectiveType;
            TargetAmount = targetAmount;
            RewardCurrency = rewardCurrency;
        }

        /// <summary>
        /// Fraction of the target reached, clamped to 0–1 for progress bars. For example, 750 of
        /// 1000 gives 0.75 and 1500 of 1000 gives 1. A target of zero or less reads as 1.0, so it
        /// shows as full.
        /// </summary>
        public float Progress01 => TargetAmount > 0 ? Mathf.Clamp01((float)CurrentProgress / TargetAmount) : 1.0f;

        /// <summary>
        /// Completed is checked before Failed, so a contract with both flags set shows COMPLETE.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (Completed) return "COMPLETE";
                if (Failed) return "FAILED";
                
                // Value objectives are formatted as money with group separators. For example,
                // 12500 of 20000 gives "$12,500 / $20,000", with the separator following the
                // current culture. All other objective types show plain counts such as "2 / 3".
                if (ObjectiveType == ContractObjectiveType.ExtractAnomalyValue)
                {
                    return $"${CurrentProgress:N0} / ${TargetAmount:N0}";
                }
                return $"{CurrentProgress} / {TargetAmount}";
            }
        }
    }
}
