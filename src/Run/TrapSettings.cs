/*
 * Declares the per-run trap settings and the idle, warning and flame states a fire vent steps
 * through. The trap kinds themselves are declared with the trap layouts in TrapSlot.cs.
 */
namespace ValhallaGauntlet.Run
{
    /// <summary>
    /// Resolved trap settings for a run. Traps don't appear while <see cref="Enabled"/> is false.
    /// </summary>
    internal struct TrapSettings
    {
        /// <summary>
        /// A default TrapSettings leaves this false and every count zero, so traps stay off unless
        /// the fields are set.
        /// </summary>
        public bool Enabled;
        public int FirstWave;     // wave at which the first trap enters the mix
        public int SpikeStrips;
        public int MaxTraps;      // concurrent live-trap cap
        public int MoreEvery;
    }

    /// <summary>
    /// Vent lifecycle: idle → warning → flame.
    /// </summary>
    internal enum VentState
    {
        Idle,
        Warning,
        Flame
    }
}
