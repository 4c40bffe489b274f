/*
 * Rates type choices, fixed as ACTUAL 0, BETAFLIGHT 1, RACEFLIGHT 2.
 */
namespace GardeTro.Comm.bfconfig
{
    public enum RatesTypeEnum
    {
        ACTUAL = 0,
        BETAFLIGHT = 1,
        RACEFLIGHT = 2
    }
}
