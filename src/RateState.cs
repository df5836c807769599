/*
 * Names the four pricing states; Unknown, value zero, is the default.
 */
namespace DeepSeekTray
{
    public enum RateState
    {
        Unknown = 0,
        OffPeak = 1,
        Peak = 2,
        Flat = 3
    }
}
