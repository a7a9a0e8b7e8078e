/*
 * Binds every Cursed Cargo setting to the BepInEx config file and exposes the resulting entries as
 * static properties, which other code reads through their Value. Initialize must run once with the
 * plugin's ConfigFile before any property is read, because each property holds null until then.
 * The per-anomaly switches are created by walking AnomalyCatalog.All, so the catalog must be
 * populated by that point. IsAnomalyEnabled is the only way other code reads those switches.
 */
using BepInEx.Configuration;
using CursedCargo.Data;
using System.Collections.Generic;
using UnityEngine;

namespace CursedCargo.Config
{
    /// <summary>
    /// Declarative BepInEx ConfigFile binding facade.
    /// </summary>
    public static class ModConfig
    {
        // Core Spawning & Balance
        public static ConfigEntry<float> BaseAnomalyChance { get; private set; } = null!;
        /// <summary>
        /// Each entry starts as null! only to satisfy nullable analysis. Reading Value before
        /// Initialize throws a NullReferenceException rather than returning the default.
        /// </summary>
        public static ConfigEntry<float> ChancePerLevelCompleted { get; private set; } = null!;
        public static ConfigEntry<float> MaxAnomalyChance { get; private set; } = null!;
        public static ConfigEntry<int> MaxAnomaliesPerLevel { get; private set; } = null!;
        public static ConfigEntry<float> GlobalValueMultiplier { get; private set; } = null!;

        // Tier Weight Multipliers
        public static ConfigEntry<float> UncommonWeightMultiplier { get; private set; } = null!;
        public static ConfigEntry<float> RareWeightMultiplier { get; private set; } = null!;
        public static ConfigEntry<float> VolatileWeightMultiplier { get; private set; } = null!;
        public static ConfigEntry<float> EldritchWeightMultiplier { get; private set; } = null!;

        // Systems
        public static ConfigEntry<bool> EnableContrabandIncidents { get; private set; } = null!;
        public static ConfigEntry<float> IncidentChance { get; private set; } = null!;
        public static ConfigEntry<bool> EnableSyndicateContracts { get; private set; } = null!;
        public static ConfigEntry<bool> EnableSynergyCombos { get; private set; } = null!;
        public static ConfigEntry<bool> EnableContainmentPerks { get; private set; } = null!;

        // Gameplay Hooks
        public static ConfigEntry<bool> EnableVoicePitchEffects { get; private set; } = null!;
        public static ConfigEntry<bool> EnableVolatileExplosions { get; private set; } = null!;

        // Interface & Audio
        public static ConfigEntry<bool> EnableScannerHud { get; private set; } = null!;
        public static ConfigEntry<bool> EnableTelemetryStrip { get; private set; } = null!;
        public static ConfigEntry<bool> EnableHazardBeacons { get; private set; } = null!;
        public static ConfigEntry<bool> EnableVisualAuras { get; private set; } = null!;
        public static ConfigEntry<bool> EnableProceduralAudio { get; private set; } = null!;
        public static ConfigEntry<float> AudioVolume { get; private set; } = null!;
        public static ConfigEntry<KeyCode> CodexHotkey { get; private set; } = null!;

        /// <summary>
        /// Keyed by anomaly type and filled only inside Initialize. IsAnomalyEnabled treats a type
        /// with no entry here as enabled.
        /// </summary>
        private static readonly Dictionary<AnomalyType, ConfigEntry<bool>> AnomalyToggles = new Dictionary<AnomalyType, ConfigEntry<bool>>();

        /// <summary>
        /// The section and key strings identify each saved setting in the file. Renaming either one
        /// leaves the user's existing value unread, and the setting starts again from its default.
        /// </summary>
        public static void Initialize(ConfigFile config)
        {
            // 1. Spawning & Pacing
            BaseAnomalyChance = config.Bind(
                "1. Spawning", "BaseAnomalyChance", 0.24f,
                new ConfigDescription("Base probability (0.0 - 1.0) for each spawned valuable to mutate into an anomalous cargo item.", new AcceptableValueRange<float>(0f, 1f)));

            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a hand-edited 0.5
            // here reads back as 0.25.
            ChancePerLevelCompleted = config.Bind(
                "1. Spawning", "ChancePerLevelCompleted", 0.03f,
                new ConfigDescription("Additional anomaly chance added per completed level in the run.", new AcceptableValueRange<float>(0f, 0.25f)));

            // The lower bound of 0.05 keeps this ceiling from being set to zero; a 0 in the file
            // reads back as 0.05.
            MaxAnomalyChance = config.Bind(
                "1. Spawning", "MaxAnomalyChance", 0.65f,
                new ConfigDescription("Hard ceiling on per-valuable anomaly mutation chance.", new AcceptableValueRange<float>(0.05f, 1f)));

            // The range runs from 0 to 64, and the description reserves 0 to mean no limit rather
            // than a cap of zero, so any code reading this value must treat 0 as a special case.
            MaxAnomaliesPerLevel = config.Bind(
                "1. Spawning", "MaxAnomaliesPerLevel", 14,
                new ConfigDescription("Maximum number of anomalous valuables allowed to spawn on a single level (0 = unlimited).", new AcceptableValueRange<int>(0, 64)));

            // 2. Balance & Weighting
            GlobalValueMultiplier = config.Bind(
                "2. Balance", "GlobalValueMultiplier", 1.0f,
                new ConfigDescription("Scales the bonus value added by anomaly mutations (1.0 = default balance).", new AcceptableValueRange<float>(0.25f, 3.0f)));

            // Weight multipliers accept 0, and 5 is the largest boost allowed. Only four tiers get
            // a multiplier in this section.
            UncommonWeightMultiplier = config.Bind(
                "2. Balance", "UncommonWeightMultiplier", 1.0f,
                new ConfigDescription("Relative spawn weight multiplier for Uncommon anomalies.", new AcceptableValueRange<float>(0f, 5f)));

            RareWeightMultiplier = config.Bind(
                "2. Balance", "RareWeightMultiplier", 1.0f,
                new ConfigDescription("Relative spawn weight multiplier for Rare anomalies.", new AcceptableValueRange<float>(0f, 5f)));

            VolatileWeightMultiplier = config.Bind(
                "2. Balance", "VolatileWeightMultiplier", 1.0f,
                new ConfigDescription("Relative spawn weight multiplier for Volatile anomalies.", new AcceptableValueRange<float>(0f, 5f)));

            EldritchWeightMultiplier = config.Bind(
                "2. Balance", "EldritchWeightMultiplier", 1.0f,
                new ConfigDescription("Relative spawn weight multiplier for Eldritch anomalies.", new AcceptableValueRange<float>(0f, 5f)));

            // 3. Systems & Subsystems
            EnableContrabandIncidents = config.Bind(
                "3. Systems", "EnableContrabandIncidents", true,
                "Enable level-wide Contraband Incidents that reshape anomaly odds and rules each stage.");

            // Stored separately from the EnableContrabandIncidents switch; nothing here links the
            // two values, so this chance keeps its value even while incidents are switched off.
            IncidentChance = config.Bind(
                "3. Systems", "IncidentChance", 0.60f,
                new ConfigDescription("Probability that a non-shop level rolls a special Contraband Incident.", new AcceptableValueRange<float>(0f, 1f)));

            // Uses the overload that takes a plain string description, so, like the other bool
            // switches, no value range is attached.
            EnableSyndicateContracts = config.Bind(
                "3. Systems", "EnableSyndicateContracts", true,
                "Assign a rotating Syndicate Field Bounty every level for extra currency payouts.");

            EnableSynergyCombos = config.Bind(
                "3. Systems", "EnableSynergyCombos", true,
                "Enable Extraction Synergy Combos when extracting paired/grouped anomalies together.");

            EnableContainmentPerks = config.Bind(
                "3. Systems", "EnableContainmentPerks", true,
                "Enable Containment Perks unlocked via your Syndicate Field Codex Clearance Rank.");

            EnableVoicePitchEffects = config.Bind(
                "3. Systems", "EnableVoicePitchEffects", true,
                "Allow Helium-Infused and Eldritch Whisper cargo to pitch-shift the carrier's proximity voice.");

            EnableVolatileExplosions = config.Bind(
                "3. Systems", "EnableVolatileExplosions", true,
                "Allow Volatile Nitro cargo to detonate in a concussive shockwave at 100% instability.");

            // 4. Interface & Audio
            EnableScannerHud = config.Bind(
                "4. Interface & Audio", "EnableScannerHud", true,
                "Show the live Anomaly Scanner readout when holding or aiming at an anomalous valuable.");

            EnableTelemetryStrip = config.Bind(
                "4. Interface & Audio", "EnableTelemetryStrip", true,
                "Show the compact top-right Syndicate Incident & Contract tracker strip.");

            EnableHazardBeacons = config.Bind(
                "4. Interface & Audio", "EnableHazardBeacons", true,
                "Render world-projected Hazard Sense beacons when the Hazard Sense perk is equipped.");

            EnableVisualAuras = config.Bind(
                "4. Interface & Audio", "EnableVisualAuras", true,
                "Attach glowing tier lights, orbiting particles, and emissive pulses to anomalous valuables.");

            EnableProceduralAudio = config.Bind(
                "4. Interface & Audio", "EnableProceduralAudio", true,
                "Play synthesized audio cues (Geiger clicks, sirens, chimes, volatile alarms, combo fanfares).");

            // The range goes above 1 up to 1.5, so this multiplier can raise volume as well as
            // lower it.
            AudioVolume = config.Bind(
                "4. Interface & Audio", "AudioVolume", 0.75f,
                new ConfigDescription("Master volume multiplier for Cursed Cargo sound effects.", new AcceptableValueRange<float>(0f, 1.5f)));

            // The default F8 matches the hint text in the /cursedhelp toast, but that text is
            // fixed, so changing this default or the user's binding does not update it.
            CodexHotkey = config.Bind(
                "4. Interface & Audio", "CodexHotkey", KeyCode.F8,
                "Key used to open or close the Syndicate Field Codex & Containment Terminal.");

            // 5. Individual Anomaly Toggles
            foreach (AnomalyDefinition def in AnomalyCatalog.All)
            {
                // The key is built from the enum member name as Enable_ followed by the type.
                // Renaming an AnomalyType member therefore orphans the user's saved switch, and
                // the new key starts at true. The description embeds the catalog's code, tier
                // label, display name and tagline.
                var toggle = config.Bind(
                    "5. Individual Anomalies", $"Enable_{def.Type}", true,
                    $"[{def.Code} | {def.TierLabel}] {def.DisplayName}: {def.Tagline}");
                // Uses indexer assignment rather than Add, so a type listed twice in the catalog
                // overwrites its entry instead of throwing. A second Initialize call likewise
                // replaces entries instead of failing.
                AnomalyToggles[def.Type] = toggle;
            }
        }

        public static bool IsAnomalyEnabled(AnomalyType type)
        {
            // The fallback of true means that types missing from the dictionary count as enabled.
            // Before Initialize has run, that is every type.
            return AnomalyToggles.TryGetValue(type, out var entry) ? entry.Value : true;
        }
    }
}
