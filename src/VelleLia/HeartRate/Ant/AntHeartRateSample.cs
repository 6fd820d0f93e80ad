using System;

namespace VelleLia.HeartRate.Ant
{
    /// <summary>
    /// A single heart-rate reading taken from the monitor.
    /// </summary>
    [Serializable]
    public class AntHeartRateSample
    {
        /// <summary>Heart rate in beats per minute.</summary>
        public float heartRate;

        /// <summary>Unix timestamp in milliseconds.</summary>
        public long timestampMs;

        /// <summary>
        /// No validation here. AddEntry(float) filters out non-positive rates, but samples passed
        /// in directly are stored as given.
        /// </summary>
        public AntHeartRateSample(float heartRate, long timestampMs)
        {
            this.heartRate = heartRate;
            this.timestampMs = timestampMs;
        }
    }
}
