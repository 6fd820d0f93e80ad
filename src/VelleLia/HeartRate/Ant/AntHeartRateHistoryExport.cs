using System;
using System.Collections.Generic;
using UnityEngine;

#if UNITY_ANDROID && !UNITY_EDITOR
using UnityEngine.Android;
#endif

namespace VelleLia.HeartRate.Ant
{
    [Serializable]
    public class AntHeartRateHistoryExport
    {
        public float baselineHeartRate;
        public float restingHeartRate;
        public float minHeartRate;
        public float maxHeartRate;
        public List<AntHeartRateSample> samples = new List<AntHeartRateSample>();
    }
}
