/*
 * Drives one anomalous valuable: once Initialize binds it to a ValuableObject and that object's
 * grab and impact components, Update runs either carrier effects or proximity effects on each
 * client, then runs the gameplay effects only on the master client or in singleplayer, and
 * FixedUpdate applies per-type physics on that authority alone. Authoritative effects change the
 * valuable's dollar values through ApplyDollarValues and set MeterPrimary, MeterLabel and
 * LiveStatusNote. SyncStateNow pushes these to other clients about once a second, or at once after
 * a notable event, and ApplyNetworkState takes the same values and writes them in. Sounds and
 * particle bursts play locally and are broadcast as effect pulses keyed by ViewId. Each instance
 * registers with RunSessionManager in Initialize and unregisters in OnDestroy, and harmonic
 * resonance reads that shared list to count nearby anomalies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CursedCargo.Audio;
using CursedCargo.Config;
using CursedCargo.Data;
using CursedCargo.Network;
using CursedCargo.Visuals;

namespace CursedCargo.Core
{
    /// <summary>
    /// Does nothing until Initialize has run, because Update, FixedUpdate, OnImpactBreak and
    /// ReapplySyncedBaseValue all return early while _initialized is false.
    /// </summary>
    public sealed class AnomalousCargo : MonoBehaviour
    {
        public ValuableObject Valuable { get; private set; }

        /// <summary>
        /// Taken from the valuable's physGrabObject field, or found with GetComponent when that
        /// field is null; Update and FixedUpdate do nothing while it stays null.
        /// </summary>
        public PhysGrabObject GrabObject { get; private set; }

        /// <summary>
        /// May stay null; every inCart check treats a null detector as not in the cart, and the
        /// fragility overrides skip it.
        /// </summary>
        public PhysGrabObjectImpactDetector ImpactDetector { get; private set; }

        public AnomalyType AnomalyType { get; private set; }

        /// <summary>
        /// Looked up once from AnomalyCatalog by type; supplies the discovery colours, the ambient
        /// audio profile and the ValueMultiplier that RollQuantumWave divides by.
        /// </summary>
        public AnomalyDefinition Definition { get; private set; }

        /// <summary>
        /// Created by AddComponent inside Initialize, so it is null before then, and most callers
        /// reach it with ?. for that reason.
        /// </summary>
        public AnomalyVisuals Visuals { get; private set; }

        /// <summary>
        /// Returns 0 when the valuable or its photonView is missing, and every broadcast in this
        /// class then carries 0 as its id.
        /// </summary>
        public int ViewId
        {
            get
            {
                return Valuable != null && Valuable.photonView != null ? Valuable.photonView.ViewID : 0;
            }
        }

        /// <summary>
        /// Set only in Initialize, with a floor of 100, and never changed afterwards; the harmonic,
        /// gambler, kinetic and quantum rolls all scale from it, so repeated rolls don't compound
        /// on each other.
        /// </summary>
        public float AuthoritativeBaseValue { get; private set; }

        /// <summary>
        /// Copy of the valuable's dollarValueOriginal as last written by ApplyDollarValues or
        /// ApplyNetworkState; ReapplySyncedBaseValue writes it back onto the valuable.
        /// </summary>
        public float AuthoritativeOriginalValue { get; private set; }

        /// <summary>
        /// Only changes the starting instability visual, which is set to 0.55 in Initialize.
        /// </summary>
        public bool IsOvercharged { get; private set; }

        public int Seed { get; private set; }

        /// <summary>
        /// Public setter; once it is true, Update, FixedUpdate and OnImpactBreak return early, and
        /// harmonic resonance stops counting this instance.
        /// </summary>
        public bool IsExtracted { get; set; }

        /// <summary>
        /// Set by OnImpactBreak when more than 1 of value is lost and never cleared here; it stops
        /// ReapplySyncedBaseValue from restoring a low current value.
        /// </summary>
        public bool HasTakenDamage { get; private set; }

        /// <summary>
        /// Latch that makes MarkLocalDiscovered record and notify at most once per instance.
        /// </summary>
        public bool HasBeenDiscoveredByLocal { get; private set; }

        /// <summary>
        /// Interval accumulator shared by the switch in TickAuthoritativeEffects; the CryoFrost,
        /// HarmonicResonant and RadioactiveIsotope branches reset it when they fire, and an
        /// instance has only one type.
        /// </summary>
        private float _logicTimer;
        private float _audioTimer;
        /// <summary>
        /// Counts up to the one-second periodic state sync at the end of TickAuthoritativeEffects.
        /// </summary>
        private float _syncTimer;
        private float _unobservedTimer;
        /// <summary>
        /// Grows by dt while anyone holds the object and shrinks 2.5 times as fast otherwise, for
        /// example 32 s of holding drains to zero in 12.8 s; MidasSovereign mass and meter read it.
        /// </summary>
        private float _continuousHeldSeconds;
        /// <summary>
        /// Kept in 0..1 by Clamp01 on the authority; clients overwrite it from meterA in
        /// ApplyNetworkState when the type is KineticDynamo.
        /// </summary>
        private float _kineticCharge01;
        /// <summary>
        /// Kept in 0..1; impacts raise it, resting in the cart lowers it, and reaching 0.999
        /// triggers a detonation.
        /// </summary>
        private float _volatileInstability01;
        private int _harmonicStacks;
        /// <summary>
        /// Replaced in Initialize by a Random seeded with Seed, so the gambler, quantum, phantom
        /// and grab-drop rolls follow the same sequence for the same seed and call order.
        /// </summary>
        private System.Random _rng = new System.Random();
        private float _radiationLocalExposure;
        /// <summary>
        /// Most timers start at 0, so their effect fires on the first qualifying tick; Initialize
        /// only presets the audio, mirror and quantum timers.
        /// </summary>
        private float _vampireDrainTimer;
        private float _mirrorTimer;
        private float _chronoTimer;
        private float _quantumMultiplier = 1f;
        private float _gamblerMultiplier = 1f;
        private float _midasTimer;
        private float _symbioticTimer;
        private float _sirenTimer;
        private float _pheromoneTimer;
        private float _parasiticTimer;
        private float _solarTimer;
        private float _overclockTwitchTimer;
        private float _slipperyTimer;
        private float _eldritchTimer;
        private float _quantumTimer;
        /// <summary>
        /// Last position seen by the authority, used to turn movement into a per-frame speed for
        /// kinetic charging.
        /// </summary>
        private Vector3 _lastPosition;

        private bool _initialized;

        /// <summary>
        /// Stays in 0..1: each setter in this class clamps it, takes a ratio of bounded values, or
        /// uses InverseLerp.
        /// </summary>
        public float MeterPrimary { get; private set; }

        public string MeterLabel { get; private set; } = string.Empty;

        /// <summary>
        /// Sent as the note in the periodic one-second sync, so a status set by any branch reaches
        /// clients within about a second.
        /// </summary>
        public string LiveStatusNote { get; private set; } = string.Empty;

        /// <summary>
        /// Binds the component to its valuable and sets up values, timers, visuals and physics
        /// traits, then registers it as active. Values are floored at 100, so a baseOriginalValue
        /// of 50 becomes a base and original of 100.
        /// </summary>
        public void Initialize(ValuableObject valuable, AnomalyType type, float baseOriginalValue, float currentValue, int seed, bool overcharged = false)
        {
            // A second call does nothing, so changing the type or seed needs a fresh component.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            Valuable = valuable;
            GrabObject = valuable.physGrabObject != null ? valuable.physGrabObject : valuable.GetComponent<PhysGrabObject>();
            ImpactDetector = valuable.impactDetector != null ? valuable.impactDetector : valuable.GetComponent<PhysGrabObjectImpactDetector>();
            AnomalyType = type;
            Definition = AnomalyCatalog.GetRequired(type);
            IsOvercharged = overcharged;

            Seed = seed;
            // Swaps the unseeded default Random for one seeded with the given seed.
            _rng = new System.Random(seed);
            AuthoritativeBaseValue = Mathf.Max(100f, baseOriginalValue);
            AuthoritativeOriginalValue = AuthoritativeBaseValue;

            // Current value also gets a floor of 100 here, even though ApplyDollarValues itself
            // would allow 0.
            ApplyDollarValues(AuthoritativeBaseValue, Mathf.Max(100f, currentValue));

            // Seeds the kinetic speed sample so the first authoritative tick doesn't measure a
            // jump from the origin.
            _lastPosition = transform.position;
            // Uses UnityEngine.Random rather than the seeded _rng, so the first ambient sound
            // lands 1.5 to 4.5 s in and can differ between clients.
            _audioTimer = UnityEngine.Random.Range(1.5f, 4.5f);
            // Mirror jinx first fires after 14 s of holding, while later cycles reload to 16 s;
            // the quantum wave first rolls after 2.8 s.
            _mirrorTimer = 14f;
            _quantumTimer = 2.8f;

            Visuals = gameObject.AddComponent<AnomalyVisuals>();
            Visuals.Initialize(Definition);

            if (IsOvercharged)
            {
                Visuals.SetInstabilityVisual(0.55f);
            }

            // Discovery colours read Definition, so they must come after the catalog lookup;
            // physics traits read GrabObject and ImpactDetector, resolved above.
            ConfigureCustomDiscoveryColors();
            ApplyStaticPhysicsTraits();

            // From here the instance is in RunSessionManager.ActiveAnomalies, where other
            // anomalies' harmonic resonance can count it.
            RunSessionManager.RegisterActiveAnomaly(this);
        }

        /// <summary>
        /// Puts the synced original value back on the valuable, and restores the current value to
        /// base only when it has fallen below half of base without recorded damage. For example,
        /// base 1000 with current 400 and no damage goes back to 1000, while current 600 is left
        /// alone.
        /// </summary>
        public void ReapplySyncedBaseValue()
        {
            if (!_initialized || Valuable == null)
            {
                return;
            }

            Valuable.dollarValueOriginal = AuthoritativeOriginalValue;
            if (Valuable.dollarValueCurrent < AuthoritativeBaseValue * 0.5f && !HasTakenDamage)
            {
                Valuable.dollarValueCurrent = AuthoritativeBaseValue;
            }
        }

        /// <summary>
        /// Writes values received over the network: current is floored at 0, original at 100, and
        /// meterA is clamped to 0..1. Only the local meter that matches the type is overwritten,
        /// and meterB drives the instability visual.
        /// </summary>
        public void ApplyNetworkState(float currentVal, float origVal, float meterA, float meterB, string statusNote)
        {
            if (Valuable == null)
            {
                return;
            }

            Valuable.dollarValueCurrent = Mathf.Max(0f, currentVal);
            Valuable.dollarValueOriginal = Mathf.Max(100f, origVal);
            AuthoritativeOriginalValue = Valuable.dollarValueOriginal;
            MeterPrimary = Mathf.Clamp01(meterA);
            _volatileInstability01 = AnomalyType == AnomalyType.VolatileNitro ? MeterPrimary : _volatileInstability01;
            _kineticCharge01 = AnomalyType == AnomalyType.KineticDynamo ? MeterPrimary : _kineticCharge01;
            LiveStatusNote = statusNote;

            Visuals?.SetInstabilityVisual(meterB);
        }

        /// <summary>
        /// Runs the first time the local player grabs the object; CodexSaveStore reports whether
        /// this type was new to the codex, and that flag goes to the session notification.
        /// </summary>
        public void MarkLocalDiscovered()
        {
            if (HasBeenDiscoveredByLocal)
            {
                return;
            }

            HasBeenDiscoveredByLocal = true;
            bool firstTime = CodexSaveStore.RecordDiscovery(AnomalyType);
            RunSessionManager.NotifyAnomalyDiscovered(this, firstTime);
        }

        /// <summary>
        /// Handles a break impact. Damage tracking and the zero-gravity incident run on every
        /// client, while the type-specific reactions below run only on the master client or in
        /// singleplayer.
        /// </summary>
        public void OnImpactBreak(float valueLost, int breakLevel)
        {
            if (!_initialized || IsExtracted)
            {
                return;
            }

            // Losses of 1 or less don't count as damage, so small scrapes don't block
            // ReapplySyncedBaseValue.
            if (valueLost > 1f)
            {
                HasTakenDamage = true;
            }

            // Runs before the authority check, so each client applies the 2.2 zero-gravity
            // override on its own copy while the incident is active.
            if (RunSessionManager.ActiveIncident == ContrabandIncidentType.ZeroGravityLeak && GrabObject != null)
            {
                GrabObject.OverrideZeroGravity(2.2f);
            }

            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            if (AnomalyType == AnomalyType.VolatileNitro)
            {
                // Break level 3 or above adds 0.78 instability, level 2 adds 0.50, and any other
                // level, including 0 and 1, adds 0.28.
                float jumpScale = breakLevel switch
                {
                    3 => 0.78f,
                    2 => 0.50f,
                    _ => 0.28f
                };

                if (breakLevel > 3)
                {
                    jumpScale = 0.78f;
                }

                // With ShockAbsorbers, a level 2 break adds 0.50 × 0.65 = 0.325 instead of 0.50.
                if (RunSessionManager.HasPerk(ContainmentPerkType.ShockAbsorbers))
                {
                    jumpScale *= 0.65f;
                }

                // For example, 0.5 plus a level 3 jump of 0.78 clamps to 1, which passes the 0.999
                // test and detonates at once; 0.2 plus 0.28 gives 0.48 and syncs "UNSTABLE (48%)".
                _volatileInstability01 = Mathf.Clamp01(_volatileInstability01 + jumpScale);
                MeterPrimary = _volatileInstability01;
                MeterLabel = "INSTABILITY";
                Visuals?.SetInstabilityVisual(_volatileInstability01);
                PlayAndSyncAudio(AnomalyAudioProfile.VolatileTick);

                // Compared against 0.999 rather than 1 so a sum that lands just under 1 after
                // float arithmetic still detonates.
                if (_volatileInstability01 >= 0.999f)
                {
                    TriggerVolatileDetonation();
                }
                else
                {
                    SyncStateNow($"UNSTABLE ({Mathf.RoundToInt(_volatileInstability01 * 100f)}%)");
                }
            }
            else if (AnomalyType == AnomalyType.GamblersLoaded && breakLevel <= 2)
            {
                RollGamblersFortune();
            }
            else if (AnomalyType == AnomalyType.MirrorJinxed && breakLevel >= 2)
            {
                TriggerMirrorJinx();
            }
        }

        /// <summary>
        /// Sets the discovery highlight colours from the definition's primary and secondary
        /// colours, reusing an existing ValuableDiscoverCustom or adding one, and links it to
        /// GrabObject in both directions.
        /// </summary>
        private void ConfigureCustomDiscoveryColors()
        {
            // Any exception in this block is caught and ignored, so Initialize still goes on to
            // the physics traits and registration.
            try
            {
                if (GrabObject == null)
                {
                    return;
                }

                ValuableDiscoverCustom customDiscover = GrabObject.GetComponent<ValuableDiscoverCustom>();
                if (customDiscover == null)
                {
                    customDiscover = GrabObject.gameObject.AddComponent<ValuableDiscoverCustom>();
                }

                customDiscover.physGrabObject = GrabObject;
                customDiscover.colorCorner = Definition.PrimaryColor;
                customDiscover.colorMiddle = Definition.SecondaryColor;
                customDiscover.waitTime = 2.6f;

                GrabObject.hasValuableDiscoverCustom = true;
                GrabObject.valuableDiscoverCustom = customDiscover;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies fragility once at initialization, so a ShockAbsorbers perk gained later does not
        /// change these values.
        /// </summary>
        private void ApplyStaticPhysicsTraits()
        {
            if (GrabObject == null)
            {
                return;
            }

            switch (AnomalyType)
            {
                case AnomalyType.PristineCrystal:
                    // PristineCrystal gets 2.1 fragility, or 1.45 with ShockAbsorbers, set on both
                    // the grab object and the impact detector.
                    float fragilityScale = RunSessionManager.HasPerk(ContainmentPerkType.ShockAbsorbers) ? 1.45f : 2.1f;
                    GrabObject.OverrideFragility(fragilityScale);
                    if (ImpactDetector != null)
                    {
                        ImpactDetector.fragilityMultiplier = fragilityScale;
                    }

                    break;
                case AnomalyType.SingularityLead:
                    // SingularityLead is made much less fragile (0.20), matching its heavy pull in
                    // FixedUpdate.
                    GrabObject.OverrideFragility(0.20f);
                    if (ImpactDetector != null)
                    {
                        ImpactDetector.fragilityMultiplier = 0.20f;
                    }

                    break;
                case AnomalyType.VolatileNitro:
                    // VolatileNitro keeps its default fragility unless ShockAbsorbers is held, in
                    // which case it is lowered to 0.70.
                    if (RunSessionManager.HasPerk(ContainmentPerkType.ShockAbsorbers))
                    {
                        GrabObject.OverrideFragility(0.70f);
                    }

                    break;
            }
        }

        /// <summary>
        /// Per-frame driver. It checks initialization, required components, extraction and being in
        /// a level, then splits the work into local effects, authoritative effects and ambient
        /// audio.
        /// </summary>
        private void Update()
        {
            if (!_initialized || Valuable == null || GrabObject == null || IsExtracted)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            float dt = Time.deltaTime;
            bool isAuthoritative = SemiFunc.IsMasterClientOrSingleplayer();
            // grabbedLocal means this client is holding the object; grabbedAny means anyone is,
            // using the grabbed flag or a non-empty playerGrabbing list.
            bool grabbedLocal = GrabObject.heldByLocalPlayer || GrabObject.grabbedLocal;
            bool grabbedAny = GrabObject.grabbed || (GrabObject.playerGrabbing != null && GrabObject.playerGrabbing.Count > 0);
            bool inCart = ImpactDetector != null && ImpactDetector.inCart;

            // Carrier and proximity effects are exclusive for a frame: while held locally, the
            // radiation proximity tick pauses for this client.
            if (grabbedLocal)
            {
                MarkLocalDiscovered();
                TickLocalCarrierEffects(dt);
            }
            else
            {
                TickLocalProximityEffects(dt);
            }

            if (isAuthoritative)
            {
                TickAuthoritativeEffects(dt, grabbedAny, inCart);
            }

            // Ambient audio is chosen and played on each client without syncing, using that
            // client's local player distance.
            TickAmbientAudio(dt, grabbedAny);
        }

        /// <summary>
        /// Physics-step effects for the authority only; the overrides are issued again every step
        /// with a 0.25 duration argument while their case applies.
        /// </summary>
        private void FixedUpdate()
        {
            if (!_initialized || Valuable == null || GrabObject == null || Valuable.rb == null || IsExtracted)
            {
                return;
            }

            if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }

            bool grabbedAny = GrabObject.grabbed || (GrabObject.playerGrabbing != null && GrabObject.playerGrabbing.Count > 0);
            bool inCart = ImpactDetector != null && ImpactDetector.inCart;
            bool hasGravityHarness = RunSessionManager.HasPerk(ContainmentPerkType.GravityHarness);

            switch (AnomalyType)
            {
                case AnomalyType.HeliumInfused:
                    // Helium floats only when nobody holds it and it is not in the cart, and it
                    // gets lift only while rising slower than 1.6.
                    if (!grabbedAny && !inCart)
                    {
                        GrabObject.OverrideZeroGravity(0.25f);
                        // GravityHarness cuts lift from 4.2 to 1.8 acceleration.
                        float liftPower = hasGravityHarness ? 1.8f : 4.2f;
                        if (Valuable.rb.velocity.y < 1.6f)
                        {
                            Valuable.rb.AddForce(Vector3.up * liftPower, ForceMode.Acceleration);
                        }
                    }
                    break;

                case AnomalyType.Magnetic:
                    if (grabbedAny)
                    {
                        ApplyMagneticPull(5.5f, 8.5f);
                    }
                    break;

                // Unlike Magnetic, SingularityLead pulls nearby objects whether or not it is held,
                // with radius 4.2 and strength 5.2.
                case AnomalyType.SingularityLead:
                    float massScale = hasGravityHarness ? 1.75f : 2.4f;
                    // Mass is massOriginal times 2.4, or 1.75 with GravityHarness, with a floor of
                    // 0.5; a 2.0 base mass becomes 4.8.
                    float dynamicMass = Mathf.Max(0.5f, GrabObject.massOriginal * massScale);
                    GrabObject.OverrideMass(dynamicMass, 0.25f);
                    ApplyMagneticPull(4.2f, 5.2f);
                    break;

                case AnomalyType.GreasedSlippery:
                    PhysicMaterial slipMat = SemiFunc.PhysicMaterialSlipperyPlus();
                    if (slipMat != null)
                    {
                        GrabObject.OverrideMaterial(slipMat, 0.35f);
                    }

                    GrabObject.OverrideDrag(0.05f, 0.25f);
                    break;

                // Mass grows with continuous hold time, reaching its peak at 32 s. At 16 s without
                // the harness the factor is 1 + 0.5 × 1.8 = 1.9.
                case AnomalyType.MidasSovereign:
                    float growthRate = hasGravityHarness ? 1.15f : 1.8f;
                    float prolongedGrowth = 1f + Mathf.Clamp01(_continuousHeldSeconds / 32f) * growthRate;
                    // Below a 1.05 factor no override is issued, which covers roughly the first
                    // 0.9 s of holding at the 1.8 rate.
                    if (prolongedGrowth > 1.05f)
                    {
                        GrabObject.OverrideMass(Mathf.Max(0.5f, GrabObject.massOriginal * prolongedGrowth), 0.25f);
                    }

                    break;
            }
        }

        /// <summary>
        /// Effects on the local player while this client holds the object. They run on every client
        /// that holds it, not only the authority, and set LiveStatusNote locally.
        /// </summary>
        private void TickLocalCarrierEffects(float dt)
        {
            var playerController = PlayerController.instance;
            if (playerController == null)
            {
                return;
            }

            bool hasRelaySprinter = RunSessionManager.HasPerk(ContainmentPerkType.RelaySprinter);
            if (hasRelaySprinter)
            {
                // RelaySprinter gives any local carrier 1.16 speed and +6 stamina per second,
                // capped at EnergyStart, before the type-specific effects below.
                playerController.OverrideSpeed(1.16f, 0.2f);
                playerController.EnergyCurrent = Mathf.Min(playerController.EnergyStart, playerController.EnergyCurrent + 6f * dt);
            }

            switch (AnomalyType)
            {
                case AnomalyType.HeliumInfused:
                    if (ModConfig.EnableVoicePitchEffects.Value)
                    {
                        playerController.OverrideVoicePitch(1.68f, 0.15f, 0.25f, 0.35f);
                    }

                    LiveStatusNote = "BUOYANT / HIGH VOICE";
                    break;

                case AnomalyType.CryoFrost:
                    // CryoFrost slows the carrier to 0.84 speed, or 0.94 with RelaySprinter; the
                    // enemy slowing itself runs in TickAuthoritativeEffects.
                    playerController.OverrideSpeed(hasRelaySprinter ? 0.94f : 0.84f, 0.22f);
                    LiveStatusNote = "FROST AURA SLOWING ENEMIES";
                    break;

                case AnomalyType.AdrenalineOverclock:
                    playerController.OverrideSpeed(hasRelaySprinter ? 1.32f : 1.24f, 0.22f);
                    // Overclock gives +14 stamina per second on top of any RelaySprinter gain,
                    // with the same EnergyStart cap.
                    playerController.EnergyCurrent = Mathf.Min(playerController.EnergyStart, playerController.EnergyCurrent + 14f * dt);
                    LiveStatusNote = "SURGE +24% SPEED (UNSTABLE GRIP)";
                    break;

                case AnomalyType.SirenScreamer:
                    // Only the status text is set here; siren audio and investigation run on the
                    // authority, which checks every carrier's crouch state.
                    LiveStatusNote = playerController.Crouching ? "MUFFLED (CROUCHING)" : "ALARM ACTIVE! CROUCH TO SILENCE";
                    break;

                case AnomalyType.ChronoWarped:
                    // Drains 11 stamina per second, or 5.5 with RelaySprinter, never below 0.
                    float staminaDrain = hasRelaySprinter ? 5.5f : 11f;
                    playerController.EnergyCurrent = Mathf.Max(0f, playerController.EnergyCurrent - staminaDrain * dt);
                    LiveStatusNote = "TEMPORAL FIELD CHARGING";
                    break;

                case AnomalyType.EldritchWhisper:
                    if (ModConfig.EnableVoicePitchEffects.Value)
                    {
                        playerController.OverrideVoicePitch(0.60f, 0.2f, 0.35f, 0.40f); // Drops voice pitch to deep demonic rumble
                    }

                    // The timer starts at 0, so the first flicker and whisper fire on the first
                    // held frame, then again after 6.5 to 11.5 s.
                    _eldritchTimer -= dt;
                    if (_eldritchTimer <= 0f)
                    {
                        _eldritchTimer = UnityEngine.Random.Range(6.5f, 11.5f);

                        // Subtly flicker lights in visually disorienting patterns
                        var playerAvatar = SemiFunc.PlayerAvatarLocal();
                        if (playerAvatar != null)
                        {
                            playerAvatar.FlashlightFlicker(1.4f);
                            playerAvatar.PlayerGlitchShort();
                        }

                        // The whisper plays two units behind the object's facing rather than at
                        // its position.
                        ProceduralSfx.PlayAtPoint(AnomalyAudioProfile.EldritchWhisper, transform.position - transform.forward * 2f, 0.7f, 1f, 18f);
                    }

                    LiveStatusNote = "WHISPERS IN THE DARK";
                    break;

                // These types have no local carrier effect; their behaviour is in
                // TickAuthoritativeEffects.
                case AnomalyType.HarmonicResonant:
                case AnomalyType.GreasedSlippery:
                case AnomalyType.SolarBeacon:
                    // Handled authoritatively in global update
                    break;
            }
        }

        /// <summary>
        /// Only RadioactiveIsotope has a proximity effect: exposure builds within 4.8 of the local
        /// player, and each 1.6 of exposure gives a flashlight flicker, plus a glitch when within
        /// 3.
        /// </summary>
        private void TickLocalProximityEffects(float dt)
        {
            if (AnomalyType == AnomalyType.RadioactiveIsotope)
            {
                var player = SemiFunc.PlayerAvatarLocal();
                if (player == null || player.deadSet)
                {
                    return;
                }

                float dist = Vector3.Distance(player.transform.position, transform.position);
                if (dist <= 4.8f)
                {
                    // The build rate falls with distance: at 2.75 it is 1.25 − 0.5 = 0.75 per
                    // second, so a flicker comes about every 2.1 s; at 4.8 it is about 0.38.
                    _radiationLocalExposure += dt * (1.25f - dist / 5.5f);
                    if (_radiationLocalExposure >= 1.6f)
                    {
                        _radiationLocalExposure = 0f;
                        player.FlashlightFlicker(1.25f);
                        if (dist <= 3f)
                        {
                            player.PlayerGlitchShort();
                        }
                    }
                }
                else
                {
                    // Out of range, exposure decays at 0.5 per second, floored at 0.
                    _radiationLocalExposure = Mathf.Max(0f, _radiationLocalExposure - dt * 0.5f);
                }
            }
        }

        /// <summary>
        /// Authority-only gameplay per anomaly type, followed by the periodic sync. It must run on
        /// the machine whose values are broadcast, because it writes dollar values and status that
        /// SyncStateNow sends out.
        /// </summary>
        private void TickAuthoritativeEffects(float dt, bool grabbedAny, bool inCart)
        {
            _logicTimer += dt;
            _syncTimer += dt;

            if (grabbedAny)
            {
                _continuousHeldSeconds += dt;
            }
            else
            {
                _continuousHeldSeconds = Mathf.Max(0f, _continuousHeldSeconds - dt * 2.5f);
            }

            // DampeningFoam halves the radius passed to EnemyInvestigate for the solar, siren and
            // pheromone events and the symbiotic pulse; the parasitic hop's 8 is not scaled.
            bool noiseDampened = RunSessionManager.HasPerk(ContainmentPerkType.DampeningFoam);
            float insulationMult = noiseDampened ? 0.5f : 1f;

            switch (AnomalyType)
            {
                case AnomalyType.CryoFrost:
                    if (_logicTimer >= 0.55f)
                    {
                        _logicTimer = 0f;
                        // Every 0.55 s, enemies within 9 get 0.52 speed for 0.85 s, so the slow is
                        // renewed before it runs out while the cargo stays near.
                        SlowNearbyEnemies(9f, 0.52f, 0.85f);
                    }

                    break;

                case AnomalyType.AdrenalineOverclock:
                    if (grabbedAny)
                    {
                        _overclockTwitchTimer -= dt;
                        if (_overclockTwitchTimer <= 0f)
                        {
                            _overclockTwitchTimer = UnityEngine.Random.Range(1.1f, 2.2f);
                            // A random impulse of size 1.9 with its vertical part cut to 40%,
                            // every 1.1 to 2.2 s while held.
                            Vector3 shake = UnityEngine.Random.onUnitSphere * 1.9f;
                            shake.y *= 0.4f;
                            Valuable.rb.AddForce(shake, ForceMode.Impulse);
                        }
                    }

                    break;

                case AnomalyType.HarmonicResonant:
                    if (_logicTimer >= 1.25f)
                    {
                        _logicTimer = 0f;
                        UpdateHarmonicResonance();
                    }

                    break;

                case AnomalyType.GreasedSlippery:
                    if (grabbedAny)
                    {
                        _slipperyTimer -= dt;
                        if (_slipperyTimer <= 0f)
                        {
                            bool isControlled = RunSessionManager.HasPerk(ContainmentPerkType.GravityHarness);
                            // GravityHarness lengthens the interval between jerks (7.5–11 s
                            // instead of 3.8–6.8 s) and weakens them (1.4 instead of 3.2).
                            _slipperyTimer = isControlled ? UnityEngine.Random.Range(7.5f, 11f) : UnityEngine.Random.Range(3.8f, 6.8f);
                            Vector3 jerk = UnityEngine.Random.onUnitSphere * (isControlled ? 1.4f : 3.2f);
                            // The vertical part is made positive and scaled to 35%, so jerks never
                            // push the object downward.
                            jerk.y = Mathf.Abs(jerk.y) * 0.35f;
                            Valuable.rb.AddForce(jerk, ForceMode.Impulse);

                            // Without the harness, each jerk has a 38% chance, from the seeded
                            // _rng, to disable grabbing for 0.45 s.
                            if (!isControlled && (_rng.NextDouble() < 0.38))
                            {
                                GrabObject.OverrideGrabDisable(0.45f);
                                PlayAndSyncAudio(AnomalyAudioProfile.ParasiticThud);
                            }
                        }
                    }

                    break;

                case AnomalyType.SolarBeacon:
                    _solarTimer -= dt;
                    if (_solarTimer <= 0f)
                    {
                        _solarTimer = 6.5f;
                        // Fires every 6.5 s unless the object sits ungrabbed in the cart.
                        if (grabbedAny || !inCart)
                        {
                            SemiFunc.EnemyInvestigate(transform.position, 20f * insulationMult, false);
                        }
                    }

                    LiveStatusNote = "ILLUMINATING / BEACON ACTIVE";
                    break;

                case AnomalyType.SirenScreamer:
                    // The timer only counts down while held and no carrier is crouching or
                    // crawling, so crouching pauses the 3.4 s countdown rather than resetting it.
                    if (grabbedAny && !IsAnyCarrierCrouching())
                    {
                        _sirenTimer -= dt;
                        if (_sirenTimer <= 0f)
                        {
                            _sirenTimer = 3.4f;
                            PlayAndSyncAudio(AnomalyAudioProfile.Siren);
                            SemiFunc.EnemyInvestigate(transform.position, 26f * insulationMult, false);
                            Visuals?.BurstParticles(10);
                        }
                    }

                    break;

                case AnomalyType.VampiricLeech:
                    if (grabbedAny)
                    {
                        _vampireDrainTimer -= dt;
                        if (_vampireDrainTimer <= 0f)
                        {
                            // The timer starts at 0, so the first drain happens on the first held
                            // frame, then every 3.4 s.
                            _vampireDrainTimer = 3.4f;
                            ApplyVampiricDrain();
                        }
                    }

                    break;

                case AnomalyType.PhantomBlinking:
                    // Being held, in the cart or in view of a living player resets the 14 s drift
                    // timer; once it is reached, the object blinks to a nearby level point.
                    bool safeContained = grabbedAny || inCart || IsAnyPlayerLookingAtMe();
                    if (safeContained)
                    {
                        _unobservedTimer = 0f;
                        LiveStatusNote = (grabbedAny || inCart) ? "CONTAINED" : "OBSERVED";
                    }
                    else
                    {
                        _unobservedTimer += dt;
                        MeterLabel = "PHASE DRIFT";
                        // For example, 7 s unobserved shows a meter of 0.5.
                        MeterPrimary = Mathf.Clamp01(_unobservedTimer / 14f);
                        LiveStatusNote = "UNOBSERVED — PHASE SHIFTING";

                        if (_unobservedTimer >= 14f)
                        {
                            _unobservedTimer = 0f;
                            TriggerPhantomBlink();
                        }
                    }

                    break;

                case AnomalyType.PheromoneBait:
                    if (grabbedAny)
                    {
                        _pheromoneTimer -= dt;
                        if (_pheromoneTimer <= 0f)
                        {
                            _pheromoneTimer = 6.8f;
                            SemiFunc.EnemyInvestigate(transform.position, 28f * insulationMult, false);
                            BroadcastBurst(14);
                            LiveStatusNote = "SCENT TRAIL BROADCASTING";
                        }
                    }

                    break;

                case AnomalyType.ParasiticClingy:
                    if (!grabbedAny && !inCart)
                    {
                        _parasiticTimer -= dt;
                        if (_parasiticTimer <= 0f)
                        {
                            _parasiticTimer = 4.2f;
                            ApplyParasiticHop();
                        }
                    }

                    break;

                case AnomalyType.KineticDynamo:
                    // Speed is distance moved since the previous authoritative tick divided by dt,
                    // with dt floored at 0.001 to avoid dividing by zero.
                    Vector3 delta = transform.position - _lastPosition;
                    float speed = delta.magnitude / Mathf.Max(0.001f, dt);
                    // Only held movement between 1.8 and 22 charges it. At 5 speed with a 0.020
                    // yield, one 0.02 s frame adds 0.002 charge.
                    if (grabbedAny && speed > 1.8f && speed < 22f && _kineticCharge01 < 1f)
                    {
                        float chargeYield = RunSessionManager.HasPerk(ContainmentPerkType.ResonanceAmplifier) ? 0.036f : 0.020f;
                        _kineticCharge01 = Mathf.Clamp01(_kineticCharge01 + speed * chargeYield * dt);
                        MeterLabel = "KINETIC CHARGE";
                        MeterPrimary = _kineticCharge01;
                        UpdateKineticValue();
                    }

                    break;

                case AnomalyType.VolatileNitro:
                    MeterLabel = "INSTABILITY";
                    MeterPrimary = _volatileInstability01;
                    // Resting ungrabbed in the cart bleeds instability at 0.015 per second down to
                    // about 0.05; going from 0.5 to 0.05 takes 30 s.
                    if (_volatileInstability01 > 0.05f && !grabbedAny && inCart)
                    {
                        _volatileInstability01 = Mathf.Max(0f, _volatileInstability01 - 0.015f * dt);
                        MeterPrimary = _volatileInstability01;
                        Visuals?.SetInstabilityVisual(_volatileInstability01);
                    }

                    break;

                case AnomalyType.RadioactiveIsotope:
                    if (_logicTimer >= 3.8f)
                    {
                        _logicTimer = 0f;
                        ApplyRadiationPulse();
                    }

                    break;

                case AnomalyType.MirrorJinxed:
                    if (grabbedAny)
                    {
                        _mirrorTimer -= dt;
                        MeterLabel = "JINX CHARGE";
                        // The meter fills as the timer runs down; at the first 14 s preset it
                        // starts at 1 − 14/16 = 0.125.
                        MeterPrimary = 1f - Mathf.Clamp01(_mirrorTimer / 16f);
                        if (_mirrorTimer <= 0f)
                        {
                            _mirrorTimer = 16f;
                            TriggerMirrorJinx();
                        }
                    }

                    break;

                case AnomalyType.MidasSovereign:
                    MeterLabel = "GOLD MASS";
                    MeterPrimary = Mathf.Clamp01(_continuousHeldSeconds / 32f);
                    // The warning appears after 20 s of continuous holding, well before the 32 s
                    // mass peak.
                    LiveStatusNote = _continuousHeldSeconds > 20f ? "SET DOWN TO COOL MASS!" : "GILDING NEARBY LOOT";

                    _midasTimer -= dt;
                    if (_midasTimer <= 0f)
                    {
                        _midasTimer = 6.2f;
                        ApplyMidasPulse();
                    }

                    break;

                case AnomalyType.ChronoWarped:
                    if (grabbedAny)
                    {
                        _chronoTimer -= dt;
                        MeterLabel = "STASIS PULSE";
                        MeterPrimary = 1f - Mathf.Clamp01(_chronoTimer / 7.2f);
                        if (_chronoTimer <= 0f)
                        {
                            _chronoTimer = 7.2f;
                            ApplyChronoPulse();
                        }
                    }

                    break;

                case AnomalyType.QuantumSchrodinger:
                    // _logicTimer is not reset in this branch, so after its first 0.1 s the wave
                    // timer counts down whether or not the object is held; only the reload
                    // differs, 3.4 s held and 7.5 s otherwise.
                    if (grabbedAny || _logicTimer >= 0.1f)
                    {
                        _quantumTimer -= dt;
                        if (_quantumTimer <= 0f)
                        {
                            _quantumTimer = grabbedAny ? 3.4f : 7.5f;
                            RollQuantumWave();
                        }
                    }

                    break;

                case AnomalyType.SymbioticConduit:
                    if (grabbedAny)
                    {
                        _symbioticTimer -= dt;
                        if (_symbioticTimer <= 0f)
                        {
                            _symbioticTimer = 4.2f;
                            ApplySymbioticPulse(insulationMult);
                        }
                    }

                    break;
            }

            // Updated after the switch so the kinetic branch always measures one frame's movement.
            _lastPosition = transform.position;

            // Periodic sync carries whatever LiveStatusNote was set this second, alongside the
            // current meters and values.
            if (_syncTimer >= 1.0f)
            {
                _syncTimer = 0f;
                SyncStateNow(LiveStatusNote);
            }
        }

        /// <summary>
        /// Local ambient sounds, each of which resets _audioTimer to pick the next interval.
        /// Nothing plays when procedural audio is disabled or the local player is over 16 away.
        /// </summary>
        private void TickAmbientAudio(float dt, bool grabbedAny)
        {
            if (!ModConfig.EnableProceduralAudio.Value)
            {
                return;
            }

            _audioTimer -= dt;
            if (_audioTimer > 0f)
            {
                return;
            }

            PlayerAvatar localPlayer = SemiFunc.PlayerAvatarLocal();
            if (localPlayer == null
                || Vector3.Distance(localPlayer.transform.position, transform.position) > 16f)
            {
                // When out of range, it checks again in 2 s instead of every frame.
                _audioTimer = 2f;
                return;
            }

            switch (AnomalyType)
            {
                case AnomalyType.RadioactiveIsotope:
                    float dist = Vector3.Distance(localPlayer.transform.position, transform.position);
                    // Geiger clicks speed up as the player nears: at distance 5 the interval is
                    // 1.2 s, and at 1 it clamps to 0.35 s.
                    _audioTimer = Mathf.Clamp(dist * 0.24f, 0.35f, 2.2f);
                    ProceduralSfx.PlayAtPoint(AnomalyAudioProfile.Geiger, transform.position, 0.65f, UnityEngine.Random.Range(0.92f, 1.15f), 14f);
                    break;

                case AnomalyType.VolatileNitro:
                    if (_volatileInstability01 > 0.25f)
                    {
                        // Above 0.25 instability, ticks get faster, louder and higher; at 0.5 the
                        // interval is Lerp(1.6, 0.28, 0.5) = 0.94 s.
                        _audioTimer = Mathf.Lerp(1.6f, 0.28f, _volatileInstability01);
                        ProceduralSfx.PlayAtPoint(AnomalyAudioProfile.VolatileTick, transform.position, 0.55f + 0.4f * _volatileInstability01, 0.9f + _volatileInstability01 * 0.5f, 16f);
                    }
                    else
                    {
                        _audioTimer = 2.4f;
                    }

                    break;

                case AnomalyType.Magnetic:
                case AnomalyType.SingularityLead:
                    _audioTimer = grabbedAny ? 2.4f : 5.5f;
                    ProceduralSfx.PlayAtPoint(AnomalyAudioProfile.MagneticHum, transform.position, grabbedAny ? 0.55f : 0.28f, 1f, 13f);
                    break;

                case AnomalyType.EldritchWhisper:
                    _audioTimer = grabbedAny ? 5f : 8.5f;
                    ProceduralSfx.PlayAtPoint(AnomalyAudioProfile.EldritchWhisper, transform.position, 0.55f, UnityEngine.Random.Range(0.85f, 1.05f), 15f);
                    break;

                default:
                    _audioTimer = grabbedAny ? 6.5f : 11.5f;
                    // Siren and None profiles are excluded from the generic ambient sound, because
                    // the siren plays only through the authoritative alarm.
                    if (Definition.AudioProfile != AnomalyAudioProfile.Siren && Definition.AudioProfile != AnomalyAudioProfile.None)
                    {
                        ProceduralSfx.PlayAtPoint(Definition.AudioProfile, transform.position, 0.32f, 1f, 12f);
                    }

                    break;
            }
        }

        /// <summary>
        /// Pulls nearby valuables and non-valuables toward this object with acceleration that falls
        /// linearly to zero at radius. Carts, players, enemies, the object itself and anything
        /// closer than 0.55 are skipped.
        /// </summary>
        private void ApplyMagneticPull(float radius, float pullStrength)
        {
            var nearby = SemiFunc.PhysGrabObjectGetAllWithinRange(radius, transform.position, false, SemiFunc.LayerMaskGetPhysGrabObject(), GrabObject);
            if (nearby == null)
            {
                return;
            }

            for (int i = 0; i < nearby.Count; i++)
            {
                var otherObj = nearby[i];
                if (otherObj == null || otherObj == GrabObject || otherObj.rb == null || otherObj.isCart || otherObj.isPlayer || otherObj.isEnemy)
                {
                    continue;
                }

                if (!otherObj.isValuable && !otherObj.isNonValuable)
                {
                    continue;
                }

                Vector3 offset = transform.position - otherObj.transform.position;
                float dist = offset.magnitude;
                if (dist < 0.55f || dist > radius)
                {
                    continue;
                }

                // With radius 5.5 and strength 8.5, an object 2.75 away gets a falloff of 0.5 and
                // 4.25 acceleration.
                float falloff = 1f - (dist / radius);
                otherObj.rb.AddForce(offset.normalized * (pullStrength * falloff), ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Overrides the agent speed and acceleration of every spawned enemy with a NavMeshAgent
        /// within radius, for the given duration.
        /// </summary>
        private void SlowNearbyEnemies(float radius, float speedMult, float duration)
        {
            var director = EnemyDirector.instance;
            if (director == null || director.enemiesSpawned == null)
            {
                return;
            }

            for (int i = 0; i < director.enemiesSpawned.Count; i++)
            {
                var parent = director.enemiesSpawned[i];
                if (parent == null || !parent.Spawned || parent.Enemy == null)
                {
                    continue;
                }

                var enemy = parent.Enemy;
                if (!enemy.HasNavMeshAgent || enemy.NavMeshAgent == null)
                {
                    continue;
                }

                if (Vector3.Distance(enemy.transform.position, transform.position) > radius)
                {
                    continue;
                }

                // Both values have a floor of 0.4; a default speed of 3 with a 0.52 multiplier
                // gives 1.56, and acceleration is scaled by 0.7.
                float targetSpeed = Mathf.Max(0.4f, enemy.NavMeshAgent.DefaultSpeed * speedMult);
                float targetAccel = Mathf.Max(0.4f, enemy.NavMeshAgent.DefaultAcceleration * 0.7f);
                enemy.NavMeshAgent.OverrideAgent(targetSpeed, targetAccel, duration);
            }
        }

        /// <summary>
        /// Counts other non-extracted anomalies within 6.5, caps the count, and rescales value from
        /// base by a per-stack bonus while keeping the current-to-original health ratio.
        /// </summary>
        private void UpdateHarmonicResonance()
        {
            int nearby = 0;
            var active = RunSessionManager.ActiveAnomalies;
            for (int i = 0; i < active.Count; i++)
            {
                var cargo = active[i];
                if (cargo == null || cargo == this || cargo.IsExtracted)
                {
                    continue;
                }

                if (Vector3.Distance(cargo.transform.position, transform.position) <= 6.5f)
                {
                    nearby++;
                }
            }

            int harmonicLimit = RunSessionManager.HasPerk(ContainmentPerkType.ResonanceAmplifier) ? 6 : 4;
            // The cap is 4 stacks, or 6 with ResonanceAmplifier, which also raises each step from
            // 22% to 34%.
            int newStacks = Mathf.Min(nearby, harmonicLimit);
            float resonanceStepScale = RunSessionManager.HasPerk(ContainmentPerkType.ResonanceAmplifier) ? 0.34f : 0.22f;

            if (newStacks != _harmonicStacks)
            {
                // The crystal chime plays only when stacks rise, not when they fall.
                if (newStacks > _harmonicStacks)
                {
                    PlayAndSyncAudio(AnomalyAudioProfile.Crystal);
                }

                _harmonicStacks = newStacks;
            }

            MeterLabel = $"RESONANCE ({_harmonicStacks}/{harmonicLimit})";
            MeterPrimary = (float)_harmonicStacks / harmonicLimit;
            LiveStatusNote = _harmonicStacks > 0 ? $"+{Mathf.RoundToInt(_harmonicStacks * resonanceStepScale * 100f)}% CHORD BONUS" : "PACK WITH OTHER ANOMALIES";

            // Health is the current-to-original ratio, clamped to 0..1, so damage carries over
            // when the original value is rescaled.
            float healthCurrent = AuthoritativeOriginalValue > 0f ? Mathf.Clamp01(Valuable.dollarValueCurrent / Mathf.Max(1f, Valuable.dollarValueOriginal)) : 1f;
            // Three stacks at 0.22 on a 1000 base give 1660, rounded to 1700; at 0.6 health the
            // current becomes 1020, rounded to 1000.
            float targetOriginal = RoundToHundred(AuthoritativeBaseValue * (1f + _harmonicStacks * resonanceStepScale));
            ApplyDollarValues(targetOriginal, RoundToHundred(targetOriginal * healthCurrent));
        }

        /// <summary>
        /// True if any grabber's avatar is crouching or crawling, so a single crouching carrier
        /// silences the siren.
        /// </summary>
        private bool IsAnyCarrierCrouching()
        {
            if (GrabObject.playerGrabbing == null)
            {
                return false;
            }

            for (int i = 0; i < GrabObject.playerGrabbing.Count; i++)
            {
                PhysGrabber grabber = GrabObject.playerGrabbing[i];
                if (grabber != null && grabber.playerAvatar != null)
                {
                    if (grabber.playerAvatar.isCrouching || grabber.playerAvatar.isCrawling)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each living carrier loses 4 health, or 2 with LeadGloves, and each drained carrier adds
        /// 350 × GlobalValueMultiplier to both the original and current values.
        /// </summary>
        private void ApplyVampiricDrain()
        {
            if (GrabObject.playerGrabbing == null || GrabObject.playerGrabbing.Count == 0)
            {
                return;
            }

            int drainSize = RunSessionManager.HasPerk(ContainmentPerkType.LeadGloves) ? 2 : 4;
            for (int i = 0; i < GrabObject.playerGrabbing.Count; i++)
            {
                var holder = GrabObject.playerGrabbing[i]?.playerAvatar;
                if (holder == null || holder.deadSet || holder.playerHealth == null)
                {
                    continue;
                }

                // A carrier is skipped unless their health exceeds 10 plus the drain, for example
                // above 14 when the drain is 4.
                if (holder.playerHealth.health <= (10 + drainSize))
                {
                    LiveStatusNote = "CARRIER TOO WEAK TO SIPHON";
                    continue;
                }

                holder.playerHealth.HurtOther(drainSize, transform.position, true, -1);
                float valueGain = 350f * ModConfig.GlobalValueMultiplier.Value;
                // Applied once per carrier, so two carriers drained in one pulse add the gain
                // twice and sync twice.
                ApplyDollarValues(Valuable.dollarValueOriginal + valueGain, Valuable.dollarValueCurrent + valueGain);
                LiveStatusNote = $"SIPHONED +${Mathf.RoundToInt(valueGain)} VALUE";
                BroadcastBurst(8);
                SyncStateNow(LiveStatusNote);
            }
        }

        /// <summary>
        /// True if any living player passes the vision check toward this object with range 14.
        /// </summary>
        private bool IsAnyPlayerLookingAtMe()
        {
            var allPlayers = SemiFunc.PlayerGetAll();
            if (allPlayers == null)
            {
                return false;
            }

            for (int i = 0; i < allPlayers.Count; i++)
            {
                var player = allPlayers[i];
                if (player != null && !player.deadSet && SemiFunc.PlayerVisionCheck(transform.position, 14f, player, false))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the object to a randomly chosen level point returned for distances 4.5 and 16,
        /// lifted 0.65 up. If no point is returned, nothing happens, and the drift timer has
        /// already been reset by the caller.
        /// </summary>
        private void TriggerPhantomBlink()
        {
            var nearbyPoints = SemiFunc.LevelPointGetWithinDistance(transform.position, 4.5f, 16f);
            if (nearbyPoints == null || nearbyPoints.Count == 0)
            {
                return;
            }

            // Chosen with the seeded _rng.
            var targetPoint = nearbyPoints[_rng.Next(nearbyPoints.Count)];
            if (targetPoint == null)
            {
                return;
            }

            Vector3 destination = targetPoint.transform.position + Vector3.up * 0.65f;
            PlayAndSyncAudio(AnomalyAudioProfile.QuantumGlitch);
            GrabObject.Teleport(destination, transform.rotation);
            BroadcastBurst(18);
            LiveStatusNote = "RELOCATED!";
        }

        /// <summary>
        /// Launches the object toward the nearest living player within 18, unless it is already
        /// within 1.8 of them.
        /// </summary>
        private void ApplyParasiticHop()
        {
            var target = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(18f, transform.position, false, default);
            if (target == null || target.deadSet)
            {
                return;
            }

            Vector3 hopVector = target.transform.position - transform.position;
            if (hopVector.magnitude < 1.8f)
            {
                return;
            }

            // Velocity change of 3.8 toward the player plus 2.8 up, applied regardless of mass.
            Vector3 leapForce = hopVector.normalized * 3.8f + Vector3.up * 2.8f;
            Valuable.rb.AddForce(leapForce, ForceMode.VelocityChange);
            PlayAndSyncAudio(AnomalyAudioProfile.ParasiticThud);
            SemiFunc.EnemyInvestigate(transform.position, 8f, false);
            LiveStatusNote = "HOPPING TOWARD CREW";
        }

        /// <summary>
        /// Rerolls value as base times a random factor in 0.65..2.20, or 0.95..2.45 with
        /// QuantumLock.
        /// </summary>
        private void RollGamblersFortune()
        {
            bool luckyCharm = RunSessionManager.HasPerk(ContainmentPerkType.QuantumLock);
            float minScale = luckyCharm ? 0.95f : 0.65f;
            float maxScale = luckyCharm ? 2.45f : 2.20f;

            _gamblerMultiplier = Mathf.Lerp(minScale, maxScale, (float)_rng.NextDouble());
            float rawValue = RoundToHundred(AuthoritativeBaseValue * _gamblerMultiplier);
            // The original value never drops below base; a 0.8 factor on a 1000 base gives an
            // original of 1000 and a current of 800.
            ApplyDollarValues(Mathf.Max(AuthoritativeBaseValue, rawValue), rawValue);

            MeterLabel = "LUCK ROLL";
            MeterPrimary = Mathf.InverseLerp(minScale, maxScale, _gamblerMultiplier);
            // A factor of 1.55 or more reads as jackpot, below 0.95 as bad, and anything between
            // as a plain reroll.
            LiveStatusNote = _gamblerMultiplier >= 1.55f ? "JACKPOT ROLL!" : (_gamblerMultiplier < 0.95f ? "BAD ROLL..." : "REROLLED");
            PlayAndSyncAudio(AnomalyAudioProfile.MidasChime);
            BroadcastBurst(16);
            SyncStateNow(LiveStatusNote);
        }

        /// <summary>
        /// Kinetic value is base × (1 + charge × ratio), where the ratio is 0.65, or 0.95 with
        /// ResonanceAmplifier. A 0.5 charge on a 1000 base gives 1325, rounded to 1300.
        /// </summary>
        private void UpdateKineticValue()
        {
            float resonanceRatio = RunSessionManager.HasPerk(ContainmentPerkType.ResonanceAmplifier) ? 0.95f : 0.65f;
            float multiplier = 1f + (_kineticCharge01 * resonanceRatio);
            float rawValue = RoundToHundred(AuthoritativeBaseValue * multiplier);

            // Value only rises: a result at or below the current value, for example after damage
            // or a reroll, leaves it unchanged.
            if (rawValue > Valuable.dollarValueCurrent)
            {
                ApplyDollarValues(Mathf.Max(Valuable.dollarValueOriginal, rawValue), rawValue);
                LiveStatusNote = $"KINETIC +{Mathf.RoundToInt(_kineticCharge01 * resonanceRatio * 100f)}%";
            }
        }

        /// <summary>
        /// Either spends a stabilizer field to vent down to 0.35 instability, or resets to 0.22,
        /// records the detonation and, when explosions are enabled, damages and throws nearby
        /// players and cuts value by 30%.
        /// </summary>
        private void TriggerVolatileDetonation()
        {
            if (RunSessionManager.TryConsumeStabilizerField())
            {
                _volatileInstability01 = 0.35f;
                MeterPrimary = _volatileInstability01;
                Visuals?.SetInstabilityVisual(_volatileInstability01);
                LiveStatusNote = "STABILIZER VENTED BLAST!";
                ProceduralSfx.PlayAtPoint(AnomalyAudioProfile.CryoShimmer, transform.position, 1f, 1f, 18f);
                NetworkSync.BroadcastEffectPulse(ViewId, PulseEffectKind.StabilizerVent, transform.position);
                RunSessionManager.BroadcastNotification("EMERGENCY STABILIZER!", "Volatile detonation vented safely.", new Color(0.32f, 0.92f, 1f), 3);
                SyncStateNow(LiveStatusNote);
                return;
            }

            // The reset and the recorded detonation happen even when the explosion config is off,
            // so the meter still drops after reaching full.
            _volatileInstability01 = 0.22f;
            MeterPrimary = _volatileInstability01;
            Visuals?.SetInstabilityVisual(_volatileInstability01);
            RunSessionManager.RecordVolatileDetonation();

            if (!ModConfig.EnableVolatileExplosions.Value)
            {
                return;
            }

            Vector3 blastOrigin = transform.position;
            ProceduralSfx.PlayExplosion(blastOrigin);
            SemiFunc.CameraShakeDistance(blastOrigin, 5.5f, 0.85f, 4f, 22f);
            Visuals?.BurstParticles(32);
            NetworkSync.BroadcastEffectPulse(ViewId, PulseEffectKind.VolatileExplosion, blastOrigin);

            SemiFunc.EnemyInvestigate(blastOrigin, 36f, false);

            var allPlayers = SemiFunc.PlayerGetAll();
            if (allPlayers != null)
            {
                for (int i = 0; i < allPlayers.Count; i++)
                {
                    var player = allPlayers[i];
                    if (player == null || player.deadSet)
                    {
                        continue;
                    }

                    // Players beyond 5.8 are untouched. Damage is round(26 × (1 − dist/6.2)): at
                    // 3.1 it is 13, and at 5.8 about 2.
                    float dist = Vector3.Distance(player.transform.position, blastOrigin);
                    if (dist > 5.8f)
                    {
                        continue;
                    }

                    float falloff = 1f - (dist / 6.2f);
                    int dmg = Mathf.RoundToInt(26f * falloff);
                    if (dmg > 0 && player.playerHealth != null)
                    {
                        player.playerHealth.HurtOther(dmg, blastOrigin, true, -1);
                    }

                    // Pushes the player away from the blast origin with a horizontal part of 11 ×
                    // falloff plus a fixed 4.5 up, then requests a tumble with 80% of that force.
                    Vector3 throwback = (player.transform.position - blastOrigin).normalized * (11f * falloff) + Vector3.up * 4.5f;
                    player.ForceImpulse(throwback);
                    if (player.tumble != null)
                    {
                        player.tumble.TumbleRequest(true, false);
                        player.tumble.TumbleForce(throwback * 0.8f);
                    }
                }
            }

            // The current value drops to 70%, rounded to hundreds with a floor of 100; the
            // original value is kept.
            ApplyDollarValues(Valuable.dollarValueOriginal, Mathf.Max(100f, RoundToHundred(Valuable.dollarValueCurrent * 0.7f)));
            LiveStatusNote = "DETONATED!";
            RunSessionManager.BroadcastNotification("VOLATILE DETONATION!", "Unstable cargo ruptured in a shockwave!", new Color(1f, 0.34f, 0.12f), 0);
            SyncStateNow(LiveStatusNote);
        }

        /// <summary>
        /// Burns every living player within 4.2 for 4 health, or 2 with LeadGloves, but only while
        /// their health is above 12 plus the burn, so this pulse never takes anyone to 12 or lower.
        /// </summary>
        private void ApplyRadiationPulse()
        {
            var allPlayers = SemiFunc.PlayerGetAll();
            if (allPlayers == null)
            {
                return;
            }

            int burnDamage = RunSessionManager.HasPerk(ContainmentPerkType.LeadGloves) ? 2 : 4;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                var player = allPlayers[i];
                if (player == null || player.deadSet || player.playerHealth == null)
                {
                    continue;
                }

                if (Vector3.Distance(player.transform.position, transform.position) > 4.2f)
                {
                    continue;
                }

                if (player.playerHealth.health > (12 + burnDamage))
                {
                    player.playerHealth.HurtOther(burnDamage, transform.position, true, -1);
                }
            }

            LiveStatusNote = "IONIZING RADIATION (4m)";
        }

        /// <summary>
        /// With at least two grounded, living players within 13, the first two are flung toward
        /// each other; otherwise the object itself gets a random velocity kick.
        /// </summary>
        private void TriggerMirrorJinx()
        {
            PlayAndSyncAudio(AnomalyAudioProfile.QuantumGlitch);
            BroadcastBurst(18);

            var allPlayers = SemiFunc.PlayerGetAll();
            var eligible = new List<PlayerAvatar>();

            if (allPlayers != null)
            {
                for (int i = 0; i < allPlayers.Count; i++)
                {
                    var player = allPlayers[i];
                    if (player != null && !player.deadSet && player.isGrounded)
                    {
                        if (Vector3.Distance(player.transform.position, transform.position) <= 13f)
                        {
                            eligible.Add(player);
                        }
                    }
                }
            }

            if (eligible.Count >= 2)
            {
                // The pair is the first two eligible players in the order PlayerGetAll returned
                // them.
                var playerA = eligible[0];
                var playerB = eligible[1];

                // The axis points from A to B, so A is pushed toward B and B toward A, each with
                // 7.5 along the axis plus 2.5 up.
                Vector3 swapAxis = (playerB.transform.position - playerA.transform.position).normalized;
                playerA.ForceImpulse(swapAxis * 7.5f + Vector3.up * 2.5f);
                playerB.ForceImpulse(-swapAxis * 7.5f + Vector3.up * 2.5f);
                playerA.PlayerGlitchShort();
                playerB.PlayerGlitchShort();
                LiveStatusNote = "SPATIAL JINX TRIGGERED!";
            }
            else if (Valuable.rb != null)
            {
                Vector3 spin = UnityEngine.Random.onUnitSphere * 5.2f;
                // The kick's vertical part is made positive and scaled to 45%, on a 5.2 random
                // vector.
                spin.y = Mathf.Abs(spin.y) * 0.45f;
                Valuable.rb.AddForce(spin, ForceMode.VelocityChange);
                LiveStatusNote = "MOMENTUM INVERTED!";
            }
        }

        /// <summary>
        /// Repairs and enriches up to four other valuables within 5.5, skipping ones whose dollar
        /// value is not set yet.
        /// </summary>
        private void ApplyMidasPulse()
        {
            var nearby = SemiFunc.PhysGrabObjectAllValuablesWithinRange(5.5f, transform.position, false, SemiFunc.LayerMaskGetPhysGrabObject());
            if (nearby == null)
            {
                return;
            }

            int enriched = 0;
            // enriched only counts valuables whose value was raised, so healed but capped ones
            // don't use up the four slots.
            for (int i = 0; i < nearby.Count && enriched < 4; i++)
            {
                var otherCargo = nearby[i];
                if (otherCargo == null || otherCargo == GrabObject)
                {
                    continue;
                }

                var otherValuable = otherCargo.GetComponent<ValuableObject>();
                if (otherValuable == null || !otherValuable.dollarValueSet)
                {
                    continue;
                }

                if (otherValuable.impactDetector != null && otherValuable.dollarValueCurrent < otherValuable.dollarValueOriginal)
                {
                    otherValuable.impactDetector.Heal(0.06f, otherValuable.transform.position);
                }

                // Gilding raises the current value by 4% plus 50, rounded, up to 1.35 × original;
                // 1000 on a 1000 original becomes 1090, rounded to 1100, against a cap of 1350.
                float gildedCap = otherValuable.dollarValueOriginal * 1.35f;
                if (otherValuable.dollarValueCurrent < gildedCap)
                {
                    otherValuable.dollarValueCurrent = Mathf.Min(gildedCap, RoundToHundred(otherValuable.dollarValueCurrent * 1.04f + 50f));
                    enriched++;
                }
            }

            if (enriched > 0)
            {
                PlayAndSyncAudio(AnomalyAudioProfile.MidasChime);
                BroadcastBurst(14);
            }
        }

        /// <summary>
        /// Freezes every spawned enemy within 8.5 for 2.2 s, heals damaged valuables within 4.8
        /// with a 0.08 heal call, and reports how many enemies were frozen.
        /// </summary>
        private void ApplyChronoPulse()
        {
            var director = EnemyDirector.instance;
            int affectedEnemies = 0;

            if (director != null && director.enemiesSpawned != null)
            {
                for (int i = 0; i < director.enemiesSpawned.Count; i++)
                {
                    var parent = director.enemiesSpawned[i];
                    if (parent == null || !parent.Spawned || parent.Enemy == null)
                    {
                        continue;
                    }

                    if (Vector3.Distance(parent.Enemy.transform.position, transform.position) <= 8.5f)
                    {
                        parent.Enemy.Freeze(2.2f);
                        affectedEnemies++;
                    }
                }
            }

            var nearbyVal = SemiFunc.PhysGrabObjectAllValuablesWithinRange(4.8f, transform.position, false, SemiFunc.LayerMaskGetPhysGrabObject());
            if (nearbyVal != null)
            {
                for (int i = 0; i < nearbyVal.Count; i++)
                {
                    var val = nearbyVal[i];
                    if (val?.GetComponent<ValuableObject>() is ValuableObject otherVal && otherVal.impactDetector != null)
                    {
                        if (otherVal.dollarValueCurrent < otherVal.dollarValueOriginal)
                        {
                            otherVal.impactDetector.Heal(0.08f, otherVal.transform.position);
                        }
                    }
                }
            }

            PlayAndSyncAudio(AnomalyAudioProfile.QuantumGlitch);
            BroadcastBurst(20);
            LiveStatusNote = affectedEnemies > 0 ? $"STASIS FROZE {affectedEnemies} ENEMY!" : "TEMPORAL REPAIR PULSE";
        }

        /// <summary>
        /// Rolls a factor in 0.70..3.10, or 1.15..3.25 with QuantumLock, and applies it to the base
        /// divided by the definition's ValueMultiplier.
        /// </summary>
        private void RollQuantumWave()
        {
            bool luckyCharm = RunSessionManager.HasPerk(ContainmentPerkType.QuantumLock);
            float minScale = luckyCharm ? 1.15f : 0.70f;
            float maxScale = luckyCharm ? 3.25f : 3.10f;

            _quantumMultiplier = Mathf.Lerp(minScale, maxScale, (float)_rng.NextDouble());
            // With a 2000 base and ValueMultiplier 2, a 1.5 factor gives 1500; the original is
            // then kept at the 2000 base and the current becomes 1500.
            float rawValue = RoundToHundred((AuthoritativeBaseValue / Definition.ValueMultiplier) * _quantumMultiplier);
            ApplyDollarValues(Mathf.Max(AuthoritativeBaseValue, rawValue), Mathf.Max(100f, rawValue));

            MeterLabel = "WAVEFORM PEAK";
            MeterPrimary = Mathf.InverseLerp(minScale, maxScale, _quantumMultiplier);
            // Meter position 0.72 or higher reads as a peak, 0.25 or lower as a trough, and
            // anything between as shifting.
            LiveStatusNote = MeterPrimary >= 0.72f ? "GOLD PEAK — EXTRACT NOW!" : (MeterPrimary <= 0.25f ? "LOW TROUGH — WAIT..." : "SUPERPOSITION SHIFTING");
            
            // The glitch sound plays only while the grabbed flag is set, although the state sync
            // below runs either way.
            if (GrabObject.grabbed)
            {
                PlayAndSyncAudio(AnomalyAudioProfile.QuantumGlitch);
            }

            SyncStateNow(LiveStatusNote);
        }

        /// <summary>
        /// Heals 3 to each damaged living player within 8, gives the local player +16 stamina when
        /// within 8, and passes a radius of 14 scaled by foamMult to EnemyInvestigate.
        /// </summary>
        private void ApplySymbioticPulse(float foamMult)
        {
            var allPlayers = SemiFunc.PlayerGetAll();
            if (allPlayers == null)
            {
                return;
            }

            int cured = 0;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                var player = allPlayers[i];
                if (player == null || player.deadSet || player.playerHealth == null)
                {
                    continue;
                }

                if (Vector3.Distance(player.transform.position, transform.position) <= 8f && player.playerHealth.health < player.playerHealth.maxHealth)
                {
                    player.playerHealth.HealOther(3, true);
                    cured++;
                }
            }

            var localPlayerController = PlayerController.instance;
            if (localPlayerController != null && SemiFunc.PlayerAvatarLocal() != null)
            {
                if (Vector3.Distance(SemiFunc.PlayerAvatarLocal().transform.position, transform.position) <= 8f)
                {
                    // Stamina is capped at EnergyStart.
                    localPlayerController.EnergyCurrent = Mathf.Min(localPlayerController.EnergyStart, localPlayerController.EnergyCurrent + 16f);
                }
            }

            SemiFunc.EnemyInvestigate(transform.position, 14f * foamMult, false);
            LiveStatusNote = cured > 0 ? $"CONDUIT HEALED {cured} CREW" : "TEAM STAMINA CONDUIT ACTIVE";
        }

        /// <summary>
        /// The single writer of the authoritative original value: the original is floored at 100
        /// and the current at 0, so a current value can be 0 while the original cannot.
        /// </summary>
        private void ApplyDollarValues(float originalVal, float currentVal)
        {
            if (Valuable == null)
            {
                return;
            }

            AuthoritativeOriginalValue = Mathf.Max(100f, originalVal);
            Valuable.dollarValueOriginal = AuthoritativeOriginalValue;
            Valuable.dollarValueCurrent = Mathf.Max(0f, currentVal);
        }

        /// <summary>
        /// Plays the profile at this position, then broadcasts it as an AudioProfile pulse with the
        /// profile's enum value as the payload.
        /// </summary>
        private void PlayAndSyncAudio(AnomalyAudioProfile profile)
        {
            ProceduralSfx.PlayAtPoint(profile, transform.position, 0.85f, 1f, 18f);
            NetworkSync.BroadcastEffectPulse(ViewId, PulseEffectKind.AudioProfile, transform.position, (int)profile);
        }

        /// <summary>
        /// Bursts particles locally and broadcasts the same count as a ParticleBurst pulse.
        /// </summary>
        private void BroadcastBurst(int count)
        {
            Visuals?.BurstParticles(count);
            NetworkSync.BroadcastEffectPulse(ViewId, PulseEffectKind.ParticleBurst, transform.position, count);
        }

        /// <summary>
        /// Broadcasts the current and original values, both meters and a note; only the master
        /// client or singleplayer sends, so clients that call it through shared paths do nothing.
        /// </summary>
        private void SyncStateNow(string note)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || Valuable == null)
            {
                return;
            }

            // The secondary meter is the instability for VolatileNitro and 40% of the primary
            // meter for other types; ApplyNetworkState feeds it to the instability visual.
            float secondaryMeter = AnomalyType == AnomalyType.VolatileNitro ? _volatileInstability01 : MeterPrimary * 0.4f;
            NetworkSync.BroadcastAnomalyState(ViewId, Valuable.dollarValueCurrent, Valuable.dollarValueOriginal, MeterPrimary, secondaryMeter, note);
        }

        /// <summary>
        /// Rounds to the nearest hundred with a floor of 100: 1270 becomes 1300, and 30 rounds to
        /// 0, then is raised to 100.
        /// </summary>
        private static float RoundToHundred(float val)
        {
            return Mathf.Max(100f, Mathf.Round(val / 100f) * 100f);
        }

        /// <summary>
        /// Removes the instance from the active list, so harmonic resonance stops counting it once
        /// the object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            RunSessionManager.UnregisterActiveAnomaly(this);
        }
    }
}
