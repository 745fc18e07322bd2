namespace torneTec.HostCoreServer.IOFunctionLibrary.SmartHilWheelspeedOut
{
    /// <summary>
    /// Standstill Behaviour Enumeration
    /// </summary>
    internal enum StandstillBehaviour
    {
        /// <summary>
        /// Periodic Transmission
        /// </summary>
        PeriodicTransmission = 0,
        /// <summary>
        /// PitchSynchronousTransmission (Reset)
        /// </summary>
        PitchSynchronousTransmission = 1,
        /// <summary>
        /// Quiescent (no pulses at standstill)
        /// </summary>
        Quiescent = 2
    }
}
