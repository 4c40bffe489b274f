namespace GardeTro.Comm.bfconfig
{
    /// <summary>
    /// Acro Trainer 调试数据轴选择
    /// </summary>
    public enum AcroTrainerDebugAxis
    {
        /// <summary>
        /// Explicit values keep each axis number fixed if members are reordered.
        /// </summary>
        ROLL = 0,
        PITCH = 1,
        YAW = 2
    }
}
