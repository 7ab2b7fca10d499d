namespace DorriVio
{
    /// <summary>Pit-Status eines Fahrzeugs, wie LMU ihn roh liefert.</summary>
    internal enum LmuPitState : byte
    {
        /// <summary>
        /// Zero marks a state the raw value did not identify; None is the distinct "not in pit"
        /// state.
        /// </summary>
        Unknown = 0,
        None = 1,
        Request = 2,
        Entering = 3,
        Setup = 4,
        Stopped = 5,
        Exiting = 6,
    }
}
