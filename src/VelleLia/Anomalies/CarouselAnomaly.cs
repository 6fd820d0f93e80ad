using UnityEngine;

namespace VelleLia.Anomalies
{
    /// <summary>
    /// Anomaly that shows an object while it is active and hides it when it ends. The final
    /// sequence waits until every one of them is active at once.
    /// </summary>
    public class CarouselAnomaly : AnomalyBase
    {
        [Header("Visual")]
        [SerializeField]
        private GameObject anomalyObject;

        public bool IsAnomalyActive => IsActive;

        protected override void OnAnomalyStarted()
        {
            if (anomalyObject != null)
            {
                anomalyObject.SetActive(true);
            }
        }

        protected override void OnAnomalyEnded()
        {
            if (anomalyObject != null)
            {
                anomalyObject.SetActive(false);
            }
        }
    }
}
