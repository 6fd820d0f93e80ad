/*
 * Feeds readings from a HeartRateDisplay into the rest of the app through one persistent instance.
 * Each frame it polls the display's heartRate. If the display has a public OnHeartRateUpdated
 * event, a handler bound by reflection also receives pushed values. Both paths go through
 * TryPushSample, which drops zero, too-frequent and, if set, repeated readings, then adds the
 * survivors to AntHeartRateHistory and HeartRateSourceManager. Missing display and manager
 * references are looked up again later, and the event binding is kept in two fields so OnDisable
 * can remove it.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace VelleLia.HeartRate.Ant
{
    /// <summary>
    /// With order -50, Awake, OnEnable and Update run ahead of scripts that keep the default order
    /// 0.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class AntHeartRate : MonoBehaviour
    {
        public static AntHeartRate Instance { get; private set; }

        [Header("Source")]
        [SerializeField] private HeartRateDisplay heartRateDisplay;
        [SerializeField] private bool autoFindHeartRateDisplay = true;
        [SerializeField] private bool reportToSourceManager = true;

        [Header("Manager")]
        [SerializeField] private HeartRateSourceManager sourceManager;

        [Header("Behaviour")]
        [SerializeField] private bool autoStartScan = true;
        [SerializeField] private bool ignoreZeroValues = true;
        /// <summary>
        /// Measured in unscaled seconds. At the default 0.25, at most about four samples per second
        /// get through, counting polling and event samples together.
        /// </summary>
        [SerializeField] private float minSampleIntervalSeconds = 0.25f;
        /// <summary>
        /// When false, a bpm approximately equal to the last pushed one is never pushed again until
        /// a different value has been pushed.
        /// </summary>
        [SerializeField] private bool allowDuplicateBpmAfterInterval = true;

        public float CurrentHeartRate { get; private set; }
        public bool IsConnected => heartRateDisplay != null && heartRateDisplay.connected;

        /// <summary>
        /// Starts at 0, so no sample passes until Time.unscaledTime reaches
        /// minSampleIntervalSeconds.
        /// </summary>
        private float lastPushedTime;
        private float lastPushedBpm;
        private bool hasLastPushed;

        private EventInfo hrUpdatedEvent;
        private Delegate hrUpdatedHandler;

        private void Awake()
        {
            // A later duplicate destroys its own GameObject before Instance is touched, so the
            // first instance survives scene loads.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);

            ResolveHeartRateDisplay();
            ResolveSourceManager();
        }

        private void OnEnable()
        {
            ResolveHeartRateDisplay();
            // Calling this repeatedly is harmless, because subscription returns early once
            // hrUpdatedEvent is set.
            TrySubscribeToHeartRateDisplayEvent();
        }

        private void OnDisable()
        {
            TryUnsubscribeFromHeartRateDisplayEvent();
        }

        private void Start()
        {
            if (heartRateDisplay != null && autoStartScan)
            {
                heartRateDisplay.StartScan();
            }
        }

        private void Update()
        {
            if (heartRateDisplay == null)
            {
                ResolveHeartRateDisplay();
                CurrentHeartRate = 0f;
                return;
            }

            // Polling continues even while the event is bound. The interval check in TryPushSample
            // stops the two paths from both pushing within one interval.
            CurrentHeartRate = heartRateDisplay.heartRate;
            TryPushSample(CurrentHeartRate, Time.unscaledTime);

            if (sourceManager != null)
            {
                // Connection state is sent every frame, whether or not a sample was pushed.
                sourceManager.SetConnected(IsConnected);
            }
        }

        private void ResolveHeartRateDisplay()
        {
            // With auto-find off and no display assigned, heartRateDisplay stays null and Update
            // keeps CurrentHeartRate at 0.
            if (heartRateDisplay != null || !autoFindHeartRateDisplay)
            {
                return;
            }

            heartRateDisplay = HeartRateDisplay.Instance != null
                ? HeartRateDisplay.Instance
                : FindAnyObjectByType<HeartRateDisplay>();

            if (heartRateDisplay != null)
            {
                TrySubscribeToHeartRateDisplayEvent();
            }
        }

        private void ResolveSourceManager()
        {
            if (sourceManager != null)
            {
                return;
            }

            sourceManager = HeartRateSourceManager.Instance != null
                ? HeartRateSourceManager.Instance
                : FindAnyObjectByType<HeartRateSourceManager>();
        }

        // The display's OnHeartRateUpdated event is looked up by reflection, so it is optional.
        private void TrySubscribeToHeartRateDisplayEvent()
        {
            // Returning when already bound prevents adding a second handler to the event.
            if (heartRateDisplay == null || hrUpdatedEvent != null)
            {
                return;
            }

            hrUpdatedEvent = heartRateDisplay.GetType().GetEvent(
                "OnHeartRateUpdated",
                BindingFlags.Public | BindingFlags.Instance
            );

            if (hrUpdatedEvent == null)
            {
                // No event on the display; Update() polling still supplies samples.
                return;
            }

            var handlerMethod = GetType().GetMethod(
                nameof(HandleHeartRateUpdated),
                BindingFlags.NonPublic | BindingFlags.Instance
            );

            if (handlerMethod == null)
            {
                return;
            }

            try
            {
                // This succeeds only if the event's delegate type fits a method taking one float,
                // such as Action<float>. Otherwise it throws and the catch below runs.
                hrUpdatedHandler = Delegate.CreateDelegate(
                    hrUpdatedEvent.EventHandlerType,
                    this,
                    handlerMethod
                );

                hrUpdatedEvent.AddEventHandler(heartRateDisplay, hrUpdatedHandler);
            }
            catch
            {
                // Event is present, but its type does not match a one-float handler.
                // Polling remains active, so we simply clear the event binding.
                hrUpdatedEvent = null;
                hrUpdatedHandler = null;
            }
        }

        private void TryUnsubscribeFromHeartRateDisplayEvent()
        {
            if (heartRateDisplay == null || hrUpdatedEvent == null || hrUpdatedHandler == null)
            {
                return;
            }

            try
            {
                hrUpdatedEvent.RemoveEventHandler(heartRateDisplay, hrUpdatedHandler);
            }
            catch
            {
                // Ignore teardown issues from custom event implementations.
            }
            finally
            {
                // Clearing the fields lets a later OnEnable look up and bind the event again.
                hrUpdatedEvent = null;
                hrUpdatedHandler = null;
            }
        }

        private void HandleHeartRateUpdated(float bpm)
        {
            CurrentHeartRate = bpm;
            TryPushSample(bpm, Time.unscaledTime);
        }

        private void TryPushSample(float bpm, float now)
        {
            if (ignoreZeroValues && bpm <= 0f)
            {
                return;
            }

            // Example: last push at 10.0 and now at 10.2 gives 0.2 < 0.25, so the sample is
            // dropped. At 10.3 it passes.
            if (now - lastPushedTime < minSampleIntervalSeconds)
            {
                return;
            }

            if (hasLastPushed &&
                Mathf.Approximately(bpm, lastPushedBpm) &&
                !allowDuplicateBpmAfterInterval)
            {
                return;
            }

            if (AntHeartRateHistory.Instance != null)
            {
                AntHeartRateHistory.Instance.AddEntry(bpm);
            }

            if (reportToSourceManager)
            {
                // The lookup is repeated on each push, so a manager that appears later is still
                // found.
                ResolveSourceManager();
                if (sourceManager != null)
                {
                    sourceManager.ReportHeartRateFromAnt(bpm);
                }
            }

            // These update only after every check passes, so dropped samples do not restart the
            // interval.
            lastPushedTime = now;
            lastPushedBpm = bpm;
            hasLastPushed = true;
        }
    }
}
