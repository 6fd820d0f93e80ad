/*
 * Defines three anomaly stop modes: None, HeartRate or Intensity.
 */
namespace VelleLia.Anomalies
{
    public enum AnomalyStopMode
    {
        None,
        HeartRate,
        Intensity,
    }
}
