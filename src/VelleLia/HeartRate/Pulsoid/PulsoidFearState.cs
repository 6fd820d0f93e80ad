/*
 * Five fear levels from Calm to Panic, with underlying values 0 to 4.
 */
namespace VelleLia.HeartRate.Pulsoid
{
    public enum PulsoidFearState
    {
        Calm,
        Low,
        Medium,
        High,
        Panic,
    }
}
