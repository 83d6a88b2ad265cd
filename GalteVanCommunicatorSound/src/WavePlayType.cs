namespace GalteVan.Communicator.Sound
{
    /// <summary>
    /// How a <see cref="IWavePlayer"/> plays its sound: once to the end, or over and over until
    /// stopped.
    /// </summary>
    public enum WavePlayType
    {
        /// <summary>
        /// Plays to the end of the data and stops.
        /// </summary>
        Single = 0,

        /// <summary>
        /// The same as <see cref="Single"/>: the players end playback only for Single, so any other
        /// value would loop.
        /// </summary>
        Once = Single,

        /// <summary>
        /// Starts again from the beginning at the end of the data until stopped.
        /// </summary>
        Loop = 1
    }
}
