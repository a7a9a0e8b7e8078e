namespace CursedCargo.Network
{
    /// <summary>
    /// Sent as an int in the EffectPulse payload, so the order is part of the wire format.
    /// </summary>
    public enum PulseEffectKind
    {
        ParticleBurst,
        VolatileExplosion,
        AudioProfile,
        StabilizerVent
    }
}
