namespace CursedCargo.Data
{
    /// <summary>
    /// Values follow AnomalyCatalog's registration order, CC-01 to CC-24.
    /// </summary>
    public enum AnomalyType
    {
        Magnetic,
        HeliumInfused,
        CryoFrost,
        AdrenalineOverclock,
        HarmonicResonant,
        GreasedSlippery,
        SolarBeacon,
        SirenScreamer,
        VampiricLeech,
        PhantomBlinking,
        PheromoneBait,
        ParasiticClingy,
        GamblersLoaded,
        KineticDynamo,
        VolatileNitro,
        SingularityLead,
        RadioactiveIsotope,
        MirrorJinxed,
        PristineCrystal,
        MidasSovereign,
        ChronoWarped,
        QuantumSchrodinger,
        EldritchWhisper,
        SymbioticConduit
    }

    /// <summary>
    /// The codex filter casts 0-3 straight to these, and tier comparisons rely on the order.
    /// Standard sits beneath every other tier.
    /// </summary>
    public enum AnomalyTier
    {
        Standard = -1,
        Uncommon = 0,
        Rare = 1,
        Volatile = 2,
        Eldritch = 3
    }

    public enum AnomalyAudioProfile
    {
        None,
        Geiger,
        Siren,
        MidasChime,
        VolatileTick,
        MagneticHum,
        QuantumGlitch,
        ParasiticThud,
        EldritchWhisper,
        Crystal,
        CryoShimmer,
        DynamoPulse
    }

    /// <summary>
    /// Values start at 1 because the equipped-perk mask sets bit n for perk n.
    /// </summary>
    public enum ContainmentPerkType
    {
        BlackMarketAppraiser = 1,
        HazardSense,
        LeadGloves,
        ShockAbsorbers,
        GravityHarness,
        DampeningFoam,
        RelaySprinter,
        ContainmentSurge,
        QuantumLock,
        ResonanceAmplifier,
        StabilizerField,
        SyndicateKickback
    }

    public enum ContrabandIncidentType
    {
        None = 0,
        BlackMarketSurge,
        ContainmentBreach,
        MagneticStorm,
        PristineAudit,
        QuarantineLockdown,
        HighRollerAuction,
        ZeroGravityLeak,
        WhisperingHalls,
        GildedRush,
        CleanSweep
    }

    public enum ContractObjectiveType
    {
        ExtractAnyAnomalies,
        ExtractPristineAnomalies,
        ExtractHighTierAnomalies,
        TriggerSynergyCombo,
        DiscoverAnomalies,
        ExtractAnomalyValue,
        ExtractDistinctTypes,
        ZeroVolatileDetonations
    }
}
