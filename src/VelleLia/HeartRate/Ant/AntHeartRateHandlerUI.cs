/*
 * Shows live heart-rate readings, fear state and status messages raised by an AntHeartRateHandler,
 * plus an optional analytics panel filled from AntHeartRateHistory statistics. Awake resolves any
 * unassigned references, and OnEnable and OnDisable subscribe and unsubscribe the six handler
 * events as a pair. The fear-state event caches the state so later BPM updates, which carry no
 * state, keep the matching colour. The public click methods forward to the handler or toggle the
 * panel, and the panel's statistics are recalculated only at the moment it opens.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelleLia.HeartRate.Ant
{
    public class AntHeartRateHandlerUI : MonoBehaviour
    {
        [Header("Core References")]
        [SerializeField] private AntHeartRateHandler heartRateHandler;
        [SerializeField] private AntHeartRateHistory heartRateHistory;

        [Header("Live Display UI")]
        [SerializeField] private TMP_Text bpmText;
        [SerializeField] private TMP_Text fearStateText;
        [SerializeField] private TMP_Text statusText;

        [Header("Colours per Fear State")]
        [SerializeField] private Color calmColor    = Color.green;
        [SerializeField] private Color lowColor     = Color.yellow;
        [SerializeField] private Color mediumColor  = new Color(1f, 0.64f, 0f); // Orange
        [SerializeField] private Color highColor    = Color.red;
        [SerializeField] private Color panicColor   = new Color(0.6f, 0f, 0f);  // Dark red


        [Header("Analytics Panel UI (optional)")]
        [SerializeField] private GameObject analyticsPanel;
        [SerializeField] private TMP_Text minText;
        [SerializeField] private TMP_Text maxText;
        [SerializeField] private TMP_Text restingText;
        [SerializeField] private TMP_Text baselineText;
        [SerializeField] private TMP_Text exportResultText;

        // Current fear state, cached so colour selection lives in one place.
        private AntHeartRateHistory.FearState currentFearState;

        /// <summary>
        /// Unity runs Awake before OnEnable on the same object, so the FindObjectOfType fallback is
        /// done before events are subscribed; the panel is hidden here so the first analytics
        /// toggle opens it.
        /// </summary>
        private void Awake()
        {
            if (heartRateHandler == null)
            {
                heartRateHandler = FindObjectOfType<AntHeartRateHandler>();
            }

            if (heartRateHistory == null)
            {
                heartRateHistory = AntHeartRateHistory.Instance;
            }

            if (analyticsPanel != null)
            {
                analyticsPanel.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // With no handler assigned or found, no events are subscribed and the texts keep
            // whatever they were set to in the scene.
            if (heartRateHandler == null)
            {
                return;
            }

            heartRateHandler.OnHeartRateUpdated += HandleHeartRateUpdated;
            heartRateHandler.OnFearStateChanged += HandleFearStateChanged;
            heartRateHandler.OnStartleDetected += HandleStartleDetected;
            heartRateHandler.OnStatusChanged += HandleStatusChanged;
            heartRateHandler.OnHistoryExported += HandleHistoryExported;
            heartRateHandler.OnHistoryExportFailed += HandleHistoryExportFailed;
        }

        private void OnDisable()
        {
            if (heartRateHandler == null)
            {
                return;
            }

            // Removes exactly the handlers added in OnEnable, so a disabled or destroyed UI is no
            // longer called when the handler raises events.
            heartRateHandler.OnHeartRateUpdated -= HandleHeartRateUpdated;
            heartRateHandler.OnFearStateChanged -= HandleFearStateChanged;
            heartRateHandler.OnStartleDetected -= HandleStartleDetected;
            heartRateHandler.OnStatusChanged -= HandleStatusChanged;
            heartRateHandler.OnHistoryExported -= HandleHistoryExported;
            heartRateHandler.OnHistoryExportFailed -= HandleHistoryExportFailed;
        }

        private void HandleHeartRateUpdated(float bpm)
        {
            if (bpmText != null)
            {
                // Zero or negative readings show "-- BPM"; other values are rounded by the "0"
                // format, so 72.6 shows as "73 BPM".
                bpmText.text = bpm > 0 ? $"{bpm:0} BPM" : "-- BPM";
                // This event carries no fear state, so the colour comes from the last state cached
                // by HandleFearStateChanged, or from the enum's default value before any change
                // arrives.
                bpmText.color = GetColorForFearState(currentFearState);
            }
        }

        private void HandleFearStateChanged(AntHeartRateHistory.FearState state, float bpm)
        {
            // Cached so later BPM updates keep this colour.
            currentFearState = state;

            if (fearStateText != null)
            {
                fearStateText.text = state.ToString();
                fearStateText.color = GetColorForFearState(state);
            }

            if (bpmText != null)
            {
                bpmText.color = GetColorForFearState(state);
            }
        }

        private void HandleStartleDetected()
        {
            if (statusText != null)
            {
                statusText.text = "Startle detected!";
            }
        }

        private void HandleStatusChanged(string message)
        {
            if (statusText != null)
            {
                statusText.text = message;
            }
        }

        private void HandleHistoryExported(string path)
        {
            if (exportResultText != null)
            {
                exportResultText.text = $"Exported to:\n{path}";
            }
        }

        private void HandleHistoryExportFailed(string error)
        {
            if (exportResultText != null)
            {
                exportResultText.text = $"Export failed:\n{error}";
            }
        }

        public void OnToggleTrackingClicked()
        {
            if (heartRateHandler == null)
            {
                return;
            }
            // Because the panel is toggled before ToggleTracking, its visibility flips whenever
            // IsTracking is true; if it was hidden, it opens with freshly recalculated statistics.
            if (heartRateHandler.IsTracking)
            {
                OnToggleAnalyticsPanelClicked();
            }

            heartRateHandler.ToggleTracking();
        }

        public void OnExportHistoryClicked()
        {
            if (heartRateHandler == null)
            {
                return;
            }

            heartRateHandler.ExportHistory();
        }

        public void OnToggleAnalyticsPanelClicked()
        {
            if (analyticsPanel == null || heartRateHistory == null)
            {
                return;
            }

            // activeSelf reads only this object's own flag, not whether its parents are active.
            bool show = !analyticsPanel.activeSelf;
            analyticsPanel.SetActive(show);

            if (show)
            {
                // Statistics are refreshed only when the panel opens, so the numbers on an open
                // panel stay fixed until it is closed and opened again.
                heartRateHistory.RecalculateStats();
                UpdateAnalyticsTexts();
            }
        }

        private Color GetColorForFearState(AntHeartRateHistory.FearState state)
        {
            switch (state)
            {
                case AntHeartRateHistory.FearState.Calm:
                    return calmColor;
                case AntHeartRateHistory.FearState.Low:
                    return lowColor;
                case AntHeartRateHistory.FearState.Medium:
                    return mediumColor;
                case AntHeartRateHistory.FearState.High:
                    return highColor;
                case AntHeartRateHistory.FearState.Panic:
                    return panicColor;
                // Any state not listed above falls back to the calm colour.
                default:
                    return calmColor;
            }
        }
        private void UpdateAnalyticsTexts()
        {
            if (heartRateHistory == null)
            {
                return;
            }

            if (minText != null)
            {
                // A value of zero or less is treated as no data and shown as "--".
                minText.text = heartRateHistory.MinHeartRate > 0 ? $"{heartRateHistory.MinHeartRate:0} BPM" : "--";
            }
            if (maxText != null)
            {
                maxText.text = heartRateHistory.MaxHeartRate > 0 ? $"{heartRateHistory.MaxHeartRate:0} BPM" : "--";
            }
            if (restingText != null)
            {
                restingText.text = heartRateHistory.RestingHeartRate > 0 ? $"{heartRateHistory.RestingHeartRate:0} BPM" : "--";
            }
            if (baselineText != null)
            {
                // Zero or less shows "Not calibrated", since a baseline exists only after
                // calibration sets a positive value.
                baselineText.text = heartRateHistory.BaselineHeartRate > 0 ? $"{heartRateHistory.BaselineHeartRate:0} BPM" : "Not calibrated";
            }
        }
    }
}
