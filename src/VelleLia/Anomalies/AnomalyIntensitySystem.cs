/*
 * Holds a single scene-wide anomaly intensity from 0 to 100 that rises while registered anomalies
 * are active and decays while none are. Anomalies report their start and end through
 * RegisterIntensityAnomaly and UnregisterIntensityAnomaly, which keep a shared count. Each frame,
 * Update uses that count to choose between building and decaying. Other code can push the value
 * with AddIntensity, ReduceIntensity or SetIntensity, and can test it with IsIntensityWithinLimit.
 * At Start, the listed anomalies are switched to intensity-based stopping when no heart-rate
 * provider is active.
 */
using UnityEngine;
using System.Collections.Generic;
using VelleLia.HeartRate;

namespace VelleLia.Anomalies
{
    public class AnomalyIntensitySystem : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to reach Awake; any later duplicate destroys its own
        /// GameObject.
        /// </summary>
        public static AnomalyIntensitySystem Instance { get; private set; }

        [SerializeField]
        GameObject heartRateUI;

        [Header("Intensity")]
        [SerializeField]
        [Range(0f, 100f)]
        private float currentIntensity = 0f;

        [SerializeField]
        private float passiveDecayPerSecond = 4f;

        [SerializeField]
        private float activeAnomalyBuildPerSecond = 2f;

        [Header("Rules")]
        [SerializeField]
        private bool decayWhenNoAnomaliesActive = true;

        [SerializeField]
        private bool buildWhenAnomaliesActive = true;

        [SerializeField] private List<AnomalyBase> anomalyList = new();

        [Header("Debug")]
        [SerializeField]
        private bool debugLogs = false;

        /// <summary>
        /// Number of registered active anomalies. It drives the build rate and the choice between
        /// building and decaying.
        /// </summary>
        private int activeIntensityAnomalyCount = 0;

        public float CurrentIntensity => currentIntensity;
        public int ActiveIntensityAnomalyCount => activeIntensityAnomalyCount;

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        void Start()
        {
            // With no heart-rate source every listed anomaly is switched to stop by intensity, and
            // the heart-rate UI is hidden.
            if (FindAnyObjectByType<HeartRateSourceManager>().ActiveProvider == HeartRateSourceManager.Provider.None)
            {
                heartRateUI.SetActive(false);

                foreach (AnomalyBase anomaly in anomalyList)
                {
                    anomaly.stopMode = AnomalyStopMode.Intensity;
                }
            }
        }

        void Update()
        {
            UpdateIntensityOverTime();
        }

        private void UpdateIntensityOverTime()
        {
            // The build rate grows with the count. For example, 3 anomalies at 2 per second give 6
            // per second, or 0.1 per frame at 60 fps. While any anomaly is active there is no
            // decay, even when building is turned off.
            if (activeIntensityAnomalyCount > 0)
            {
                if (buildWhenAnomaliesActive)
                {
                    AddIntensity(activeAnomalyBuildPerSecond * activeIntensityAnomalyCount * Time.deltaTime);
                }
            }
            else if (decayWhenNoAnomaliesActive)
            {
                ReduceIntensity(passiveDecayPerSecond * Time.deltaTime);
            }
        }

        public void RegisterIntensityAnomaly()
        {
            activeIntensityAnomalyCount++;

            if (debugLogs)
            {
                Debug.Log(
                    $"[AnomalyIntensitySystem] Registered anomaly. Active count: {activeIntensityAnomalyCount}"
                );
            }
        }

        public void UnregisterIntensityAnomaly()
        {
            // Floored at zero, so an extra unregister cannot push the count negative.
            activeIntensityAnomalyCount = Mathf.Max(0, activeIntensityAnomalyCount - 1);

            if (debugLogs)
            {
                Debug.Log(
                    $"[AnomalyIntensitySystem] Unregistered anomaly. Active count: {activeIntensityAnomalyCount}"
                );
            }
        }

        public void AddIntensity(float amount)
        {
            // Zero and negative amounts are ignored, so this method only ever raises the value.
            // The clamp keeps it within 0 to 100.
            if (amount <= 0f)
                return;

            currentIntensity = Mathf.Clamp(currentIntensity + amount, 0f, 100f);
        }

        public void ReduceIntensity(float amount)
        {
            if (amount <= 0f)
                return;

            currentIntensity = Mathf.Clamp(currentIntensity - amount, 0f, 100f);
        }

        public void SetIntensity(float value)
        {
            currentIntensity = Mathf.Clamp(value, 0f, 100f);
        }

        /// <summary>
        /// The comparison is inclusive, so an intensity equal to the limit still counts as within
        /// it.
        /// </summary>
        public bool IsIntensityWithinLimit(float maximumAllowedIntensity)
        {
            return currentIntensity <= maximumAllowedIntensity;
        }
    }
}
