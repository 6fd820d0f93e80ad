/*
 * Polls the heart-rate reader every frame while tracking. It turns the readings into throttled BPM
 * events, deduplicated status strings, and one-shot startle and fear-state change events taken
 * from the history component. The handler's own tracking flag gates all polling and is copied into
 * the history whenever it changes. ExportHistory writes the history's JSON to a time-stamped file
 * and reports the path or the error through events.
 */
using System;
using System.IO;
using UnityEngine;

namespace VelleLia.HeartRate.Ant
{
    /// <summary>
    /// High-level controller that wires AntHeartRate data + AntHeartRateHistory
    /// into game logic. Can be dropped into any scene.
    /// </summary>
    public class AntHeartRateHandler : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private AntHeartRate antHeartRate;
        [SerializeField] private AntHeartRateHistory antHeartRateHistory;

        [Header("Behaviour")]
        [SerializeField]
        private bool trackingEnabledAtStart = true;

        [Tooltip("Minimum time between UI/event updates from this handler (prevents per-frame spam).")]
        [SerializeField]
        private float minUiUpdateIntervalSeconds = 0.1f;

        [Tooltip("If true, will only broadcast OnHeartRateUpdated when BPM changes or interval elapses.")]
        [SerializeField]
        private bool onlyBroadcastOnChange = true;

        [SerializeField]
        private bool autoRecalculateStatsWhenExporting = true;

        [SerializeField]
        private string exportFilePrefix = "heart_rate_history_";

        #region Events
        /// <summary>Fired whenever a new heart-rate value is broadcast.</summary>
        public event Action<float> OnHeartRateUpdated;

        /// <summary>Fired when the fear state changes according to AntHeartRateHistory.</summary>
        public event Action<AntHeartRateHistory.FearState, float> OnFearStateChanged;

        /// <summary>Fired when a startle is detected.</summary>
        public event Action OnStartleDetected;

        /// <summary>Status string for UI (e.g. connection or tracking state).</summary>
        public event Action<string> OnStatusChanged;

        /// <summary>Exported history toast/info (called with file path).</summary>
        public event Action<string> OnHistoryExported;

        /// <summary>Exported history failed (called with error message).</summary>
        public event Action<string> OnHistoryExportFailed;
        #endregion

        #region Public State
        public bool IsTracking => isTracking;
        #endregion

        #region Private State
        private bool isTracking;
        /// <summary>
        /// Starts at 0, so the first broadcast waits until unscaled time has reached the interval.
        /// </summary>
        private float _lastBroadcastTime;
        private float _lastBroadcastBpm;
        /// <summary>
        /// False until the first broadcast, so that broadcast counts as a change even when the BPM
        /// equals the default 0.
        /// </summary>
        private bool _hasLastBroadcast;

        private AntHeartRateHistory.FearState lastFearState;
        private bool hasLastFearState;

        /// <summary>
        /// Records whether the current startle window was already announced, so OnStartleDetected
        /// fires once per window instead of every frame.
        /// </summary>
        private bool lastStartleFlag;
        private string lastStatusMessage;
        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            if (antHeartRate == null)
            {
                antHeartRate = AntHeartRate.Instance;
            }

            if (antHeartRateHistory == null)
            {
                antHeartRateHistory = AntHeartRateHistory.Instance;
            }

            if (antHeartRateHistory != null)
            {
                // Apply the initial tracking state to the history
                isTracking = antHeartRateHistory.IsTracking || trackingEnabledAtStart;
                antHeartRateHistory.SetTracking(isTracking);
            }
            else
            {
                isTracking = trackingEnabledAtStart;
            }

            // Listeners that subscribe after this call miss it; the message is still stored, so
            // they hear nothing until the status changes.
            SendStatus(isTracking ? "Tracking" : "Paused");
        }

        private void Update()
        {
            if (!isTracking || antHeartRate == null)
            {
                return;
            }

            float bpm = antHeartRate.CurrentHeartRate;
            float now = Time.unscaledTime;

            // Throttle UI updates
            bool intervalPassed = (now - _lastBroadcastTime) >= minUiUpdateIntervalSeconds;
            // With a 0.1 s interval and the last broadcast at 5.00, a frame at 5.05 is skipped. A
            // frame at 5.12 broadcasts if the BPM changed or onlyBroadcastOnChange is off.
            bool valueChanged = !_hasLastBroadcast || !Mathf.Approximately(bpm, _lastBroadcastBpm);

            if (intervalPassed && (!onlyBroadcastOnChange || valueChanged))
            {
                _lastBroadcastTime = now;
                _lastBroadcastBpm = bpm;
                _hasLastBroadcast = true;
                OnHeartRateUpdated?.Invoke(bpm);
            }

            // Without a history there is no startle or fear logic, so only the connection status
            // is reported.
            if (antHeartRateHistory == null)
            {
                // Still okay to show BPM without history/fear logic.
                if (antHeartRate.IsConnected)
                {
                    SendStatus("Tracking (no history)");
                }
                else
                {
                    SendStatus("Searching for HR sensor...");
                }
                return;
            }

            // While disconnected, lastStartleFlag is left as it is, and the fear state is still
            // evaluated below.
            if (!antHeartRate.IsConnected)
            {
                SendStatus("Searching for HR sensor...");
            }
            else
            {
                if (antHeartRateHistory.StartleRecentlyDetected)
                {
                    if (!lastStartleFlag)
                    {
                        lastStartleFlag = true;
                        SendStatus("Startle detected");
                        OnStartleDetected?.Invoke();
                    }
                }
                else
                {
                    // Cleared only once the history's startle window has passed, which re-arms the
                    // one-shot event.
                    lastStartleFlag = false;
                    SendStatus("Tracking");
                }
            }

            var fearState = antHeartRateHistory.CurrentFearState;
            // hasLastFearState makes the first evaluated state fire, Calm included; the event
            // carries the BPM read this frame.
            if (!hasLastFearState || fearState != lastFearState)
            {
                hasLastFearState = true;
                lastFearState = fearState;
                OnFearStateChanged?.Invoke(fearState, bpm);
            }
        }
        #endregion

        #region Public API
        public void ToggleTracking()
        {
            SetTracking(!isTracking);
        }

        public void SetTracking(bool enabled)
        {
            // Returning on no change skips both the history call and a duplicate status.
            if (isTracking == enabled)
            {
                return;
            }

            isTracking = enabled;
            if (antHeartRateHistory != null)
            {
                antHeartRateHistory.SetTracking(enabled);
            }

            SendStatus(isTracking ? "Tracking" : "Paused");
        }

        /// <summary>
        /// Exports the full heart rate history (samples + stats) as JSON to a file in Application.persistentDataPath.
        /// </summary>
        public void ExportHistory()
        {
            if (antHeartRateHistory == null)
            {
                string missingRef = "[AntHeartRateHandler] Cannot export history, AntHeartRateHistory is missing.";
                Debug.LogWarning(missingRef);
                OnHistoryExportFailed?.Invoke(missingRef);
                return;
            }

            if (autoRecalculateStatsWhenExporting)
            {
                // Replaces the running min, max and resting estimates with values computed from
                // the whole stored history before they are written out.
                antHeartRateHistory.RecalculateStats();
            }

            string json = antHeartRateHistory.ExportHistoryAsJson();
            // Local time to the second; two exports within one second get the same name, and the
            // second write replaces the first file.
            string fileName = $"{exportFilePrefix}{DateTime.Now:yyyyMMdd_HHmmss}.json";
            string fullPath = Path.Combine(Application.persistentDataPath, fileName);

            // IO and permission errors are caught, logged and reported through the failure event
            // instead of propagating.
            try
            {
                File.WriteAllText(fullPath, json);
                Debug.Log($"[AntHeartRateHandler] Heart rate history exported to: {fullPath}");
                OnHistoryExported?.Invoke(fullPath);
            }
            catch (Exception ex)
            {
                string msg = $"[AntHeartRateHandler] Failed to export history: {ex.Message}";
                Debug.LogError(msg);
                OnHistoryExportFailed?.Invoke(msg);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Update calls this on most frames while tracking, and the comparison with the last
        /// message keeps OnStatusChanged to real changes.
        /// </summary>
        private void SendStatus(string message)
        {
            if (message == lastStatusMessage)
            {
                return;
            }

            lastStatusMessage = message;
            OnStatusChanged?.Invoke(message);
        }
        #endregion
    }
}
