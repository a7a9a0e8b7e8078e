/*
 * Holds a fixed table of cargo anomaly definitions and picks one at random by weight. The static
 * constructor registers each definition into two collections: a dictionary keyed by type for
 * lookup, and a list that keeps registration order for enumeration, the fallback lookup and the
 * roll. RollRandom gives every enabled definition a weight. That weight is its BaseWeight times a
 * tier multiplier, which shifts with levels completed and the current incident, times an incident
 * bias from IncidentCatalog. It then walks the cumulative sum with one draw from the caller's
 * generator, so a seeded generator with the same inputs gives the same result.
 */
using System;
using System.Collections.Generic;
using CursedCargo.Config;
using UnityEngine;

namespace CursedCargo.Data
{
    public static class AnomalyCatalog
    {
        /// <summary>
        /// Lookup by type. Register writes with the indexer, so a second definition for the same
        /// type replaces the first here but still gets appended to the list below.
        /// </summary>
        private static readonly Dictionary<AnomalyType, AnomalyDefinition> Definitions = new();
        /// <summary>
        /// Registration order is meaningful. All exposes it, GetRequired falls back to its index 0,
        /// and RollRandom walks it to build cumulative ranges, so reordering entries changes which
        /// type a given roll value lands on.
        /// </summary>
        private static readonly List<AnomalyDefinition> OrderedList = new();

        /// <summary>
        /// Runs once, before the first use of any member. The field initializers above run first,
        /// so both collections already exist when Register is called. There are 24 entries grouped
        /// by tier: seven Uncommon, seven Rare, five Volatile and five Eldritch, with codes running
        /// in sequence.
        /// </summary>
        static AnomalyCatalog()
        {
            // Magnetic is registered first, so it becomes OrderedList[0], the value GetRequired
            // returns for an unknown type. RollRandom's empty-pool fallback also names Magnetic
            // directly, so moving this entry would make the two fallbacks disagree.
            Register(new AnomalyDefinition(
                AnomalyType.Magnetic,
                "CC-01",
                "Magnetic",
                "Ferrous Pull Field",
                AnomalyTier.Uncommon,
                1.45f,
                14f,
                new Color(0.25f, 0.82f, 0.96f),
                new Color(0.10f, 0.35f, 0.78f),
                AnomalyAudioProfile.MagneticHum,
                "While held, pulls nearby loose valuables and small props inward. Great for gathering loose loot, lethal near fragile glassware.",
                "Hold steady away from delicate items, or use it like a loot vacuum over an open extraction cart.",
                "Reclaimed from an experimental Taxman rail depot. Its coil still hungers for loose change, candlesticks, and kneecaps."));

            Register(new AnomalyDefinition(
                AnomalyType.HeliumInfused,
                "CC-02",
                "Helium-Infused",
                "Negative Gravity Buoyancy",
                AnomalyTier.Uncommon,
                1.40f,
                14f,
                new Color(0.55f, 0.95f, 0.88f),
                new Color(0.85f, 1.00f, 0.98f),
                AnomalyAudioProfile.CryoShimmer,
                "Floats upward toward the ceiling whenever released. Pitch-shifts the carrier's voice sky-high while held.",
                "Keep a firm grip indoors or tuck it beneath heavier cargo inside a cart before letting go.",
                "Pressurized with unlicensed lift-gas. Field reports cite extreme giggling followed by $4,000 drifting into a vaulted chandelier."));

            // The percentages and distances inside the description strings are display text only.
            // Nothing in this class reads or enforces them.
            Register(new AnomalyDefinition(
                AnomalyType.CryoFrost,
                "CC-03",
                "Cryo-Frost",
                "Sub-Zero Containment Field",
                AnomalyTier.Uncommon,
                1.50f,
                13f,
                new Color(0.36f, 0.85f, 1.00f),
                new Color(0.76f, 0.96f, 1.00f),
                AnomalyAudioProfile.CryoShimmer,
                "Chills the carrier (-16% move speed) while radiating a 9m frost aura that slows pursuing monsters.",
                "Use Cryo cargo as a defensive escort piece when retreating through hostile corridors.",
                "Condensation freezes instantly along its seams. Monsters hate the cold almost as much as your stiffened joints do."));

            Register(new AnomalyDefinition(
                AnomalyType.AdrenalineOverclock,
                "CC-04",
                "Overclocked",
                "Neural Surge Capacitor",
                AnomalyTier.Uncommon,
                1.55f,
                13f,
                new Color(0.45f, 1.00f, 0.38f),
                new Color(0.95f, 1.00f, 0.30f),
                AnomalyAudioProfile.DynamoPulse,
                "Supercharges carrier speed (+24%) and stamina regeneration, but jolts unpredictably in your grip.",
                "Give yourself wide hallway clearance; sharp corners will slam a jittering Overclocked relic into doorframes.",
                "Wired directly into illegal stimulant telemetry. The Taxman insists the tremors build character."));

            Register(new AnomalyDefinition(
                AnomalyType.HarmonicResonant,
                "CC-05",
                "Harmonic",
                "Sympathetic Value Amplifier",
                AnomalyTier.Uncommon,
                1.45f,
                12f,
                new Color(0.48f, 0.96f, 0.65f),
                new Color(0.22f, 0.78f, 0.92f),
                AnomalyAudioProfile.Crystal,
                "Gains +22% dynamic bonus value for every other anomalous item within 6.5m (up to 4 stacks).",
                "Pack Harmonic pieces into the same cart alongside other anomalies before activating the extraction tube.",
                "Hums in clean fifths whenever other contraband draws near. Appraisers pay steep premiums for a full chord."));

            Register(new AnomalyDefinition(
                AnomalyType.GreasedSlippery,
                "CC-06",
                "Slippery",
                "Zero-Friction Coating",
                AnomalyTier.Uncommon,
                1.45f,
                13f,
                new Color(0.68f, 0.95f, 0.32f),
                new Color(0.96f, 0.90f, 0.38f),
                AnomalyAudioProfile.ParasiticThud,
                "Coated in frictionless industrial slime. Periodically tries to squirt out of your grip and slides like ice.",
                "Carry low to the ground, use two hands when possible, or equip the Gravity Harness perk.",
                "Recovered from a ruptured lubricant tanker. Three haulers broke their own noses trying to catch one vase."));

            Register(new AnomalyDefinition(
                AnomalyType.SolarBeacon,
                "CC-07",
                "Solar Beacon",
                "High-Luminance Flare Core",
                AnomalyTier.Uncommon,
                1.50f,
                12f,
                new Color(1.00f, 0.90f, 0.42f),
                new Color(1.00f, 0.66f, 0.18f),
                AnomalyAudioProfile.MidasChime,
                "Blazes like a portable floodlight illuminating dark rooms, but periodically draws curious monsters from afar.",
                "Hand it to the scout leading the cart—just drop it in a closet if something heavy starts stomping nearby.",
                "Contains a captive miniature arc-lamp. Nothing hides in the dark while it shines, including you."));

            // Rare entries start here. Their tier multiplier grows by 0.06 per completed level, so
            // at 5 levels it is 1.3 times the configured Rare multiplier.
            Register(new AnomalyDefinition(
                AnomalyType.SirenScreamer,
                "CC-08",
                "Siren",
                "Acoustic Alarm Broadcast",
                AnomalyTier.Rare,
                1.75f,
                10f,
                new Color(1.00f, 0.25f, 0.42f),
                new Color(1.00f, 0.72f, 0.24f),
                AnomalyAudioProfile.Siren,
                "Shrieks rhythmic distress alarms while carried upright, alerting nearby enemies to investigate your position.",
                "Crouch-carry to muffle the alarm completely, or move in bursts between hiding spots.",
                "Fitted with an anti-theft klaxon that cannot be wired shut. It desperately wants the neighbors to know you're here."));

            Register(new AnomalyDefinition(
                AnomalyType.VampiricLeech,
                "CC-09",
                "Vampiric",
                "Sanguine Value Transmuter",
                AnomalyTier.Rare,
                1.80f,
                9f,
                new Color(0.88f, 0.12f, 0.28f),
                new Color(0.42f, 0.04f, 0.16f),
                AnomalyAudioProfile.EldritchWhisper,
                "Siphons 4 HP every few seconds while held, permanently converting your stolen vitality into extra dollar value (+$350/tick).",
                "Trade excess HP near the end of a level to inflate payouts, or pass it to healthy teammates in relays.",
                "Its ledger balances blood against gold at a remarkably generous exchange rate. Never lets a carrier drop below 10 HP."));

            Register(new AnomalyDefinition(
                AnomalyType.PhantomBlinking,
                "CC-10",
                "Phantom",
                "Unobserved Phase Shifter",
                AnomalyTier.Rare,
                1.80f,
                9f,
                new Color(0.46f, 0.62f, 1.00f),
                new Color(0.82f, 0.90f, 1.00f),
                AnomalyAudioProfile.QuantumGlitch,
                "If left unattended and unseen on the ground for 14s, phase-blinks to another nearby room point with a chime.",
                "Keep it in a cart, keep someone watching it, or haul it straight to the active extraction point.",
                "Hates being ignored. Left alone in a hallway, it routinely relocates itself two doors down just to be petty."));

            Register(new AnomalyDefinition(
                AnomalyType.PheromoneBait,
                "CC-11",
                "Pheromone",
                "Predator Lure Diffuser",
                AnomalyTier.Rare,
                1.75f,
                9f,
                new Color(0.95f, 0.28f, 0.62f),
                new Color(0.58f, 0.10f, 0.36f),
                AnomalyAudioProfile.EldritchWhisper,
                "Vents crimson spore clouds every 7s while carried, painting a scent trail that summons patrolling monsters.",
                "Assign a decoy runner or toss it onto the extraction pad last when the tube is almost ready.",
                "Smells faintly of copper, ozone, and terrified intern. Local fauna rate it five stars."));

            Register(new AnomalyDefinition(
                AnomalyType.ParasiticClingy,
                "CC-12",
                "Parasitic",
                "Attachment Impulse Husk",
                AnomalyTier.Rare,
                1.70f,
                9f,
                new Color(0.62f, 0.86f, 0.24f),
                new Color(0.28f, 0.45f, 0.12f),
                AnomalyAudioProfile.ParasiticThud,
                "When dropped unextracted, periodically hops and drags itself toward the nearest living player with loud thuds.",
                "Be careful where you set it down—its hopping can smack walls or follow you right into a hiding spot!",
                "Imprints on the first semibot to touch it. Adorable until it follows you under a dining table while a Huntsman walks past."));

            Register(new AnomalyDefinition(
                AnomalyType.GamblersLoaded,
                "CC-13",
                "Gambler's",
                "Kinetic Fortune Die",
                AnomalyTier.Rare,
                1.65f,
                9f,
                new Color(1.00f, 0.78f, 0.20f),
                new Color(0.95f, 0.25f, 0.45f),
                AnomalyAudioProfile.MidasChime,
                "Every time it survives a light or medium impact without breaking, rerolls its appraisal between 65% and 220%!",
                "Give it a controlled tap if it rolled low, then lock it into the cart the second it hits a jackpot.",
                "Stamped by an underground syndicate casino. Fortune favors the reckless, until the vase explodes on roll four."));

            Register(new AnomalyDefinition(
                AnomalyType.KineticDynamo,
                "CC-14",
                "Kinetic Dynamo",
                "Velocity Charge Coil",
                AnomalyTier.Rare,
                1.60f,
                9f,
                new Color(0.20f, 0.94f, 0.76f),
                new Color(0.98f, 0.95f, 0.35f),
                AnomalyAudioProfile.DynamoPulse,
                "Carrying it at high speed builds Kinetic Charge, boosting its final dollar value by up to +65%!",
                "Sprint straight corridors with it to max out the charge meter before dropping it on the extraction pad.",
                "An induction flywheel wrapped in stolen antiques. Standing still pays minimum wage; sprinting prints money."));

            // Volatile entries start here. Their multiplier starts at 0.75 and rises 0.12 per
            // level, and a ContainmentBreach incident multiplies it by a further 2.2.
            Register(new AnomalyDefinition(
                AnomalyType.VolatileNitro,
                "CC-15",
                "Volatile",
                "Unstable Concussive Charge",
                AnomalyTier.Volatile,
                2.05f,
                6.5f,
                new Color(1.00f, 0.34f, 0.10f),
                new Color(1.00f, 0.80f, 0.18f),
                AnomalyAudioProfile.VolatileTick,
                "Every impact builds Instability (max 100%). At 100%, detonates in a shockwave that tumbles players, deals blast damage, and alerts every nearby monster!",
                "Extract cleanly before 3 hard hits. Pristine extraction awards an extra +25% Hazard Pay bonus.",
                "Sweats nitroglycerin droplets under fluorescent lighting. Handle like a newborn made of landmines."));

            Register(new AnomalyDefinition(
                AnomalyType.SingularityLead,
                "CC-16",
                "Singularity",
                "Dense Gravitic Core",
                AnomalyTier.Volatile,
                2.15f,
                6.0f,
                new Color(0.45f, 0.38f, 1.00f),
                new Color(0.14f, 0.10f, 0.38f),
                AnomalyAudioProfile.MagneticHum,
                "Massively heavy (2.4x mass) and subtly tugs nearby loose objects inward, yet almost indestructible (80% impact resistance).",
                "Team-lift with a partner or Strength upgrades. Practically impossible to break once you heave it into a cart.",
                "A collapsed industrial counterweight. Two haulers dropped it through a stairwell and the stairs lost."));

            Register(new AnomalyDefinition(
                AnomalyType.RadioactiveIsotope,
                "CC-17",
                "Radioactive",
                "Ionizing Isotope Leak",
                AnomalyTier.Volatile,
                2.10f,
                6.0f,
                new Color(0.62f, 1.00f, 0.14f),
                new Color(0.18f, 0.65f, 0.08f),
                AnomalyAudioProfile.Geiger,
                "Crackles with Geiger ticks, flickers nearby flashlights, and builds radiation exposure on anyone within 4.5m—dealing chip damage on prolonged contact.",
                "Relay-carry with teammates so nobody saturates exposure, or equip Lead Gloves to cut radiation damage.",
                "Marked with three flaking trefoils and a sticky note reading 'FINE FOR SHORT TRIPS'."));

            Register(new AnomalyDefinition(
                AnomalyType.MirrorJinxed,
                "CC-18",
                "Mirror-Jinxed",
                "Spatial Inversion Relic",
                AnomalyTier.Volatile,
                2.00f,
                6.0f,
                new Color(0.88f, 0.52f, 1.00f),
                new Color(0.32f, 0.92f, 0.96f),
                AnomalyAudioProfile.QuantumGlitch,
                "Heavy jolts or extended carrying can glitch carrier vision and randomly swap positions with a nearby teammate or whip its velocity sideways!",
                "Stay calm when the world blinks. Keep teammates clear of pits while hauling a Jinxed piece.",
                "Refuses to agree with Euclidean geometry. Twice now it swapped a hauler with the cart driver mid-doorway."));

            Register(new AnomalyDefinition(
                AnomalyType.PristineCrystal,
                "CC-19",
                "Pristine Crystal",
                "Ultra-Fragile Masterwork",
                AnomalyTier.Volatile,
                2.35f,
                6.0f,
                new Color(0.75f, 0.95f, 1.00f),
                new Color(1.00f, 0.98f, 0.78f),
                AnomalyAudioProfile.Crystal,
                "Worth an absurd fortune (+135% base value), but suffers 2.1x fragility—one sloppy wall scrape shatters huge chunks of payout.",
                "Clear doorways first, move slowly, and pad with Shock Absorbers if unlocked.",
                "Spun from lattice quartz thin enough to sing when you breathe. Worth every penny if it arrives in one piece."));

            // Eldritch entries start here. Their multiplier is 0.45 plus 0.15 per level. With
            // equal config multipliers it passes Rare's at 7 levels (1.50 against 1.42) but is
            // still just below at 6 (1.35 against 1.36).
            Register(new AnomalyDefinition(
                AnomalyType.MidasSovereign,
                "CC-20",
                "Sovereign Midas",
                "Gilded Transmutation Crown",
                AnomalyTier.Eldritch,
                2.50f,
                3.8f,
                new Color(1.00f, 0.84f, 0.22f),
                new Color(1.00f, 0.56f, 0.12f),
                AnomalyAudioProfile.MidasChime,
                "Pulses golden waves every 6s that repair and gild nearby valuables (+4% value), BUT steadily doubles its own mass while continuously held!",
                "Set it down for 4 seconds whenever it gets too heavy so its weight resets, and park it beside damaged loot.",
                "Everything near it turns richer and heavier. Greed weighs roughly ninety kilograms per minute."));

            Register(new AnomalyDefinition(
                AnomalyType.ChronoWarped,
                "CC-21",
                "Chrono-Warped",
                "Temporal Stasis Anchor",
                AnomalyTier.Eldritch,
                2.60f,
                3.5f,
                new Color(0.32f, 0.92f, 1.00f),
                new Color(0.68f, 0.36f, 1.00f),
                AnomalyAudioProfile.QuantumGlitch,
                "While held, periodically releases a temporal shockwave that freezes nearby monsters for 2.2s and repairs minor cracks in nearby cart loot—at steep stamina cost.",
                "Use it like an emergency stasis shield when cornered, watching your sprint bar before you run dry.",
                "Ticks backward on odd Tuesdays. Monsters caught in its wake forget which century they were chasing you in."));

            Register(new AnomalyDefinition(
                AnomalyType.QuantumSchrodinger,
                "CC-22",
                "Quantum",
                "Superposition Appraisal",
                AnomalyTier.Eldritch,
                2.20f,
                3.8f,
                new Color(0.74f, 0.34f, 1.00f),
                new Color(0.24f, 1.00f, 0.86f),
                AnomalyAudioProfile.QuantumGlitch,
                "Its live dollar appraisal oscillates wildly between 70% and 310% every 3.5 seconds while held! Extraction locks in whatever wave peak you hit.",
                "Watch the live Scanner HUD readout and slam the extraction button right as it spikes into the gold zone!",
                "Exists in twelve tax brackets simultaneously until the Extraction Tube collapses the waveform."));

            Register(new AnomalyDefinition(
                AnomalyType.EldritchWhisper,
                "CC-23",
                "Eldritch Whisper",
                "Abyssal Resonance Idol",
                AnomalyTier.Eldritch,
                2.75f,
                3.2f,
                new Color(0.82f, 0.18f, 1.00f),
                new Color(0.18f, 0.04f, 0.32f),
                AnomalyAudioProfile.EldritchWhisper,
                "Deepens carrier voice into a demonic rumble, flickers lights, triggers phantom nudges and screen glitches, and pays the highest base bounty in the catalog.",
                "Ignore the phantom knocks behind you—most of them aren't real. Probably.",
                "The Taxman refuses to open the crate himself. He pays triple if you deliver it before it learns your first name."));

            Register(new AnomalyDefinition(
                AnomalyType.SymbioticConduit,
                "CC-24",
                "Symbiotic Conduit",
                "Vitality Link Matrix",
                AnomalyTier.Eldritch,
                2.45f,
                3.5f,
                new Color(0.24f, 1.00f, 0.68f),
                new Color(0.95f, 0.40f, 0.92f),
                AnomalyAudioProfile.DynamoPulse,
                "Radiates a warm 8m conduit aura that restores stamina and slowly heals all living teammates huddled nearby—while faintly pinging curious enemies.",
                "Carry it in tight squad formations to top off injured crewmates between extractions.",
                "A living bio-capacitor that binds the crew together. Just don't let everyone stand in the same blast radius."));
        }

        /// <summary>
        /// Adds one definition to both collections. It is only called from the static constructor,
        /// so the table is complete before any outside code can read it.
        /// </summary>
        private static void Register(AnomalyDefinition def)
        {
            Definitions[def.Type] = def;
            OrderedList.Add(def);
        }

        /// <summary>
        /// Returns the list itself through a read-only interface rather than a copy, in
        /// registration order.
        /// </summary>
        public static IReadOnlyList<AnomalyDefinition> All => OrderedList;

        /// <summary>
        /// Returns null for a type that was never registered, so callers must handle null.
        /// </summary>
        public static AnomalyDefinition Get(AnomalyType type)
        {
            return Definitions.TryGetValue(type, out var def) ? def : null;
        }

        /// <summary>
        /// Never returns null once the constructor has run, because the list is non-empty. An
        /// unknown type silently yields the first registered definition (Magnetic).
        /// </summary>
        public static AnomalyDefinition GetRequired(AnomalyType type)
        {
            return Definitions.TryGetValue(type, out var def) ? def : OrderedList[0];
        }

        /// <summary>
        /// rng must not be null whenever at least one entry survives filtering. For example, with
        /// surviving weights 2, 1 and 1 the total is 4, and a draw of 0.625 gives a roll of 2.5.
        /// The running sum reaches 2 (not enough) and then 3, so the second type is returned.
        /// </summary>
        public static AnomalyType RollRandom(System.Random rng, int levelsCompleted, ContrabandIncidentType incident)
        {
            float totalWeight = 0f;
            // Capacity is the full catalog size, since at most every definition can survive
            // filtering.
            var weighted = new List<(AnomalyType type, float weight)>(OrderedList.Count);

            foreach (var def in OrderedList)
            {
                // Types disabled in ModConfig never enter the pool, whatever their weight.
                if (!ModConfig.IsAnomalyEnabled(def.Type)) continue;
                float tierMult = GetTierWeightMultiplier(def.Tier, levelsCompleted, incident);
                float incidentBias = IncidentCatalog.GetAnomalyBias(incident, def.Type, def.Tier);
                // All three factors multiply together, so a zero incident bias or a zero
                // BaseWeight removes the type even though the tier multiplier is floored at 0.05.
                float w = def.BaseWeight * tierMult * incidentBias;
                // Weights at or below 0.001 are dropped rather than kept as near-impossible
                // entries, so they add nothing to the total either.
                if (w <= 0.001f) continue;
                weighted.Add((def.Type, w));
                totalWeight += w;
            }

            // When nothing survives, Magnetic is returned without consulting ModConfig, so it can
            // come back even when disabled.
            if (weighted.Count == 0 || totalWeight <= 0f)
                return AnomalyType.Magnetic;

            // NextDouble is in [0, 1), so the roll lies in [0, totalWeight).
            double roll = rng.NextDouble() * totalWeight;
            float cumulative = 0f;
            // The running sum adds the same floats in the same order as totalWeight. The first
            // entry whose cumulative bound reaches the roll wins, so each type's chance is its
            // weight divided by the total.
            for (int i = 0; i < weighted.Count; i++)
            {
                cumulative += weighted[i].weight;
                if (roll <= cumulative)
                    return weighted[i].type;
            }

            // Covers a roll left just above the final float sum by rounding; it then returns the
            // last entry instead of falling through.
            return weighted[^1].type;
        }

        /// <summary>
        /// Turns a tier into a weight multiplier from the configured per-tier value, the number of
        /// levels completed and the active incident. The result is never below 0.05.
        /// </summary>
        private static float GetTierWeightMultiplier(AnomalyTier tier, int levelsCompleted, ContrabandIncidentType incident)
        {
            // Negative level counts are treated as zero, so every tier uses its level-0
            // multiplier.
            int lc = Mathf.Max(0, levelsCompleted);
            // Uncommon falls 0.04 per level but never below 0.45: at 10 levels it is 0.6, and at
            // 20 it is held at 0.45. Rare, Volatile and Eldritch all grow linearly without a cap.
            // Any tier not listed gets 1.
            float baseMult = tier switch
            {
                AnomalyTier.Uncommon => ModConfig.UncommonWeightMultiplier.Value * Mathf.Max(0.45f, 1f - lc * 0.04f),
                AnomalyTier.Rare => ModConfig.RareWeightMultiplier.Value * (1f + lc * 0.06f),
                AnomalyTier.Volatile => ModConfig.VolatileWeightMultiplier.Value * (0.75f + lc * 0.12f),
                AnomalyTier.Eldritch => ModConfig.EldritchWeightMultiplier.Value * (0.45f + lc * 0.15f),
                _ => 1f
            };

            // The >= compares the enum's underlying values, so it covers Volatile and any tier
            // valued above it. Under a breach those tiers are multiplied by 2.2, Uncommon by 0.35,
            // and Rare is left alone.
            if (incident == ContrabandIncidentType.ContainmentBreach && tier >= AnomalyTier.Volatile)
                baseMult *= 2.2f;
            else if (incident == ContrabandIncidentType.ContainmentBreach && tier == AnomalyTier.Uncommon)
                baseMult *= 0.35f;

            // The 0.05 floor means even a configured tier multiplier of 0 still leaves that tier a
            // small chance, as long as base weight and bias are non-zero.
            return Mathf.Max(0.05f, baseMult);
        }
    }
}
