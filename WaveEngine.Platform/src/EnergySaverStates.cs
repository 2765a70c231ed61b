namespace WaveEngine.Platform
{
    /// <summary>
    /// States of the energy saver.
    /// </summary>
    public enum EnergySaverStates
    {
        /// <summary>
        /// The state is unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Energy saver mode is on.
        /// </summary>
        On,

        /// <summary>
        /// Energy saver mode is off.
        /// </summary>
        Off,
    }
}
