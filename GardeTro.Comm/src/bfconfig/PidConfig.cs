namespace GardeTro.Comm.bfconfig
{
    /// <summary>
    /// Simplified PIDs 模式
    /// </summary>
    public enum SimplifiedPidsMode
    {
        /// <summary>
        /// Explicit values keep each mode's number stable when members are reordered.
        /// </summary>
        OFF = 0,
        RP = 1,
        RPY = 2
    }

    /// <summary>
    /// TPA 模式
    /// </summary>
    public enum TpaMode
    {
        PD = 0,  // P/D Gains
        D = 1    // D Gains
    }
    
}
