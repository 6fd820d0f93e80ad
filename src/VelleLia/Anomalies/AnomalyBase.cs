/*
 * Base MonoBehaviour for one anomaly that can be triggered, investigated and ended, with a setting
 * that decides when it may stop. TriggerAnomaly marks it active, registers with the intensity
 * system in Intensity mode, and calls the subclass start hook. The anomaly then ends in one of two
 * ways: through Investigate, or, when investigation is not required, through a coroutine that
 * waits and then polls the same stop check every frame. Both paths use CanStopAnomaly and finish
 * in EndAnomaly, which runs the subclass end hook, undoes intensity registration and reports the
 * resolution to the AnomalyHandler so it can start queued anomalies.
 */
using System;
using System.Collections;
using VelleLia.HeartRate;
using VelleLia.HeartRate.Ant;
using TMPro;
using UnityEngine;
using static VelleLia.HeartRate.Ant.AntHeartRateHistory;
using HeartRateProviderType = VelleLia.HeartRate.HeartRateSourceManager.Provider;

namespace VelleLia.Anomalies
{
public abstract class AnomalyBase : MonoBehaviour
{
    [Header("Anomaly Info")]
    [SerializeField]
    private string anomalyName = "Unnamed Anomaly";

    [SerializeField]
    private Transform investigationPoint;

    [SerializeField]
    private float investigationDistance = 2f;

    [Header("Type")]
    [SerializeField]
    private bool isJumpscare;

    [Header("Weighting")]
    [SerializeField]
    [Min(0)]
    private int spawnWeight = 1;

    [Header("Completion")]
    [SerializeField]
    private bool requiresInvestigation = true;

    [SerializeField]
    private float autoFinishDuration = 2f;

    [Header("Stop Requirement")]
    public AnomalyStopMode stopMode = AnomalyStopMode.None;

    [Header("Heart Rate Stop Requirement")]
    [Tooltip("The lowest fear state allowed before this anomaly can be stopped.")]
    [SerializeField]
    private FearState minimumStopFearState;

    [Tooltip("The highest fear state allowed before this anomaly can be stopped.")]
    [SerializeField]
    private FearState maximumStopFearState = FearState.Medium;

    [SerializeField]
    private bool requireTrackingToStop = true;

    /// <summary>
    /// When set, a baseline of zero or less blocks stopping.
    /// </summary>
    [SerializeField]
    private bool requireBaselineToStop = true;

    [Header("Intensity Stop Requirement")]
    [SerializeField]
    [Range(0f, 100f)]
    private float maximumIntensityToStop = 70f;

    [SerializeField]
    private float intensityAddedOnStart = 15f;

    [SerializeField]
    private float intensityAddedOnFailedInvestigation = 10f;

    [SerializeField]
    private float intensityReducedOnResolved = 20f;

    [Header("Warning UI")]
    [SerializeField]
    private GameObject warningUI;

    [SerializeField]
    private TMP_Text warningText;

    /// <summary>
    /// Seconds the warning object stays visible; a new warning restarts the count.
    /// </summary>
    [SerializeField]
    private float warningDuration = 7f;

    [Header("State")]
    [SerializeField]
    private bool canRepeat = true;

    private bool isActive;
    private bool isInvestigated;

    /// <summary>
    /// Set only after RegisterIntensityAnomaly has been called, so EndAnomaly unregisters just the
    /// registration this anomaly made.
    /// </summary>
    private bool registeredWithIntensitySystem;

    /// <summary>
    /// Kept so EndAnomaly can stop a pending auto-finish.
    /// </summary>
    private Coroutine autoFinishRoutine;
    private Coroutine warningRoutine;

    private AnomalyHandler handler;
    private HeartRateSourceManager heartRateSourceManager;

    public string AnomalyName => anomalyName;

    public Transform InvestigationPoint
        => investigationPoint;

    public float InvestigationDistance
        => investigationDistance;

    public bool IsJumpscare => isJumpscare;

    public int SpawnWeight => spawnWeight;

    public bool RequiresInvestigation => requiresInvestigation;

    public bool CanRepeat => canRepeat;

    public bool IsActive => isActive;

    public bool IsInvestigated => isInvestigated;

    public AnomalyStopMode StopMode => stopMode;

    public FearState MinimumStopFearState =>
        minimumStopFearState;

    public FearState MaximumStopFearState =>
        maximumStopFearState;

    public float MaximumIntensityToStop =>
        maximumIntensityToStop;

    private void Awake()
    {
        // The handler found in the scene is a fallback that SetHandler can overwrite. The manager
        // singleton is preferred, with a scene search if it is not set yet; CanStopByHeartRate
        // repeats this lookup later if both fail here.
        handler = FindAnyObjectByType<AnomalyHandler>();

        heartRateSourceManager =
            HeartRateSourceManager.Instance;

        if (heartRateSourceManager == null)
        {
            heartRateSourceManager =
                FindAnyObjectByType<HeartRateSourceManager>();
        }
    }
    
    public void SetHandler(
        AnomalyHandler newHandler)
    {
        handler = newHandler;
    }

    public void TriggerAnomaly()
    {
        // Ignored while already active, so repeated calls never register twice or start a second
        // auto-finish coroutine.
        if (isActive)
            return;

        isActive = true;
        isInvestigated = false;

        // Registration and the start-up intensity happen before OnAnomalyStarted, so the subclass
        // starts with the intensity already raised.
        RegisterWithIntensitySystemIfNeeded();

        OnAnomalyStarted();

        // Anomalies that need no investigation end by themselves through AutoFinishRoutine;
        // Investigate ignores them.
        if (!requiresInvestigation)
        {
            autoFinishRoutine = StartCoroutine(
                AutoFinishRoutine());
        }
    }

    public void Investigate()
    {
        if (!isActive || isInvestigated)
            return;

        if (!requiresInvestigation)
            return;

        // A blocked attempt leaves the anomaly active and uninvestigated, so the player can try
        // again; in Intensity mode each failed try adds intensityAddedOnFailedInvestigation.
        if (!CanStopAnomaly(
            out string blockedReason))
        {
            ApplyFailedInvestigationPenalty();
            ShowWarning(blockedReason);

            Debug.Log(
                $"Cannot stop " +
                $"{anomalyName}. " +
                $"{blockedReason}");

            return;
        }

        // Set before EndAnomaly, so a second Investigate call made during the hooks is rejected by
        // the guard above.
        isInvestigated = true;

        OnAnomalyInvestigated();

        EndAnomaly(true);
    }

    private IEnumerator AutoFinishRoutine()
    {
        // Waits autoFinishDuration, then rechecks the stop condition every frame; while it fails
        // the anomaly stays active. For example, in HeartRate mode with no provider selected, it
        // keeps polling until one is chosen.
        yield return new WaitForSeconds(
            autoFinishDuration);

        while (!CanStopAnomaly(out _))
        {
            yield return null;
        }

        EndAnomaly(true);
    }

    private bool CanStopAnomaly(
    out string blockedReason)
    {
        // Whenever the result is true, blockedReason is empty; on failure it carries the message
        // shown by the warning UI.
        blockedReason = string.Empty;

        switch (stopMode)
        {
            case AnomalyStopMode.None:
                return true;

            case AnomalyStopMode.HeartRate:
                return CanStopByHeartRate(
                    out blockedReason);

            case AnomalyStopMode.Intensity:
                return CanStopByIntensity(
                    out blockedReason);

            default:
                return true;
        }
    }

    private bool CanStopByHeartRate(
    out string blockedReason)
    {
        // Checks in order that a manager exists, a provider is selected, tracking is on if
        // required, a positive baseline exists if required, and the current BPM is positive. The
        // first failed step sets the reason and returns false; only after all pass is the BPM
        // mapped to a FearState.
        blockedReason = string.Empty;

        if (heartRateSourceManager == null)
        {
            // Retries the lookup Awake made, in case the manager became available after this
            // anomaly woke.
            heartRateSourceManager =
                HeartRateSourceManager.Instance;

            if (heartRateSourceManager == null)
            {
                heartRateSourceManager =
                    FindAnyObjectByType<HeartRateSourceManager>();
            }
        }

        if (heartRateSourceManager == null)
        {
            blockedReason =
                $"[{anomalyName}] Cannot stop: " +
                $"HeartRateSourceManager is missing.";

            Debug.LogWarning(blockedReason);

            return false;
        }

        if (heartRateSourceManager.ActiveProvider ==
            HeartRateProviderType.None)
        {
            blockedReason =
                "No heart rate provider is selected.";

            return false;
        }

        if (requireTrackingToStop &&
            !heartRateSourceManager.IsTracking)
        {
            blockedReason =
                "Heart rate tracking is not active.";

            return false;
        }

        if (requireBaselineToStop &&
            heartRateSourceManager.BaselineHeartRate <= 0f)
        {
            blockedReason =
                $"[{anomalyName}] Cannot stop: " +
                $"no calibrated baseline heart rate has been set.";

            Debug.LogWarning(blockedReason);

            return false;
        }

        float currentBpm =
            heartRateSourceManager.CurrentBpm;

        if (currentBpm <= 0f)
        {
            blockedReason =
                "No valid heart rate reading is available.";

            return false;
        }

        FearState resolvedFearState =
            heartRateSourceManager.GetFearStateForBpm(
                currentBpm);

        // Inclusive at both ends: with the maximum at its default of Medium, a resolved state of
        // exactly Medium still passes.
        bool canStop =
            resolvedFearState >=
            minimumStopFearState &&
            resolvedFearState <=
            maximumStopFearState;

        if (!canStop)
        {
            blockedReason =
                $"Cannot stop {anomalyName}. " +
                $"Heart rate fear state is not within " +
                $"the required range.";
        }

        // Logged on every check, including each frame of an auto-finish wait in this mode.
        Debug.Log(
            $"[{anomalyName}] Heart Rate Stop Check | " +
            $"Provider: {heartRateSourceManager.ActiveProvider} | " +
            $"Current BPM: {currentBpm} | " +
            $"Baseline BPM: {heartRateSourceManager.BaselineHeartRate} | " +
            $"Current Fear State: {resolvedFearState} | " +
            $"Required Fear State: {minimumStopFearState} - {maximumStopFearState} | " +
            $"Tracking: {heartRateSourceManager.IsTracking} | " +
            $"Connected: {heartRateSourceManager.IsConnected} | " +
            $"Require Tracking: {requireTrackingToStop}");

        return canStop;
    }

    private bool CanStopByIntensity(
        out string blockedReason)
    {
        blockedReason = string.Empty;

        AnomalyIntensitySystem intensitySystem =
            AnomalyIntensitySystem.Instance;

        // A missing intensity system blocks stopping.
        if (intensitySystem == null)
        {
            blockedReason =
                $"[{anomalyName}] Cannot stop: " +
                $"AnomalyIntensitySystem.Instance is null.";

            Debug.LogWarning(blockedReason);

            return false;
        }

        bool canStop =
            intensitySystem.IsIntensityWithinLimit(
                maximumIntensityToStop);

        if (!canStop)
        {
            // Both values are rounded to whole numbers by the :0 format, so the message reads like
            // "Intensity: 82 / 70".
            blockedReason =
                $"Cannot stop {anomalyName}. " +
                $"The anomaly is too unstable. " +
                $"Intensity: " +
                $"{intensitySystem.CurrentIntensity:0} / " +
                $"{maximumIntensityToStop:0}";
        }

        Debug.Log(
            $"[{anomalyName}] Intensity Stop Check | " +
            $"Current Intensity: " +
            $"{intensitySystem.CurrentIntensity:0.0} | " +
            $"Maximum Allowed: " +
            $"{maximumIntensityToStop:0.0}");

        return canStop;
    }

    private void RegisterWithIntensitySystemIfNeeded()
    {
        // Does nothing outside Intensity mode. If the system is missing,
        // registeredWithIntensitySystem stays false, so nothing is unregistered later.
        if (stopMode != AnomalyStopMode.Intensity)
            return;

        AnomalyIntensitySystem intensitySystem =
            AnomalyIntensitySystem.Instance;

        if (intensitySystem == null)
        {
            Debug.LogWarning(
                $"[{anomalyName}] " +
                $"No AnomalyIntensitySystem found.");

            return;
        }

        intensitySystem
            .RegisterIntensityAnomaly();

        intensitySystem
            .AddIntensity(
                intensityAddedOnStart);

        registeredWithIntensitySystem = true;
    }

    private void UnregisterWithIntensitySystemIfNeeded()
    {
        if (!registeredWithIntensitySystem)
            return;

        AnomalyIntensitySystem intensitySystem =
            AnomalyIntensitySystem.Instance;

        // If Instance has become null, the flag stays set.
        if (intensitySystem == null)
            return;

        intensitySystem
            .UnregisterIntensityAnomaly();

        registeredWithIntensitySystem = false;
    }

    private void ApplyFailedInvestigationPenalty()
    {
        if (stopMode !=
            AnomalyStopMode.Intensity)
        {
            return;
        }

        AnomalyIntensitySystem intensitySystem =
            AnomalyIntensitySystem.Instance;

        if (intensitySystem == null)
            return;

        intensitySystem.AddIntensity(
            intensityAddedOnFailedInvestigation);
    }

    private void ApplyResolvedIntensityReduction()
    {
        if (stopMode !=
            AnomalyStopMode.Intensity)
        {
            return;
        }

        AnomalyIntensitySystem intensitySystem =
            AnomalyIntensitySystem.Instance;

        if (intensitySystem == null)
            return;

        intensitySystem.ReduceIntensity(
            intensityReducedOnResolved);
    }

    private void EndAnomaly(
        bool resolved)
    {
        // This guard makes a second EndAnomaly call a no-op, so the handler hears about each
        // activation at most once.
        if (!isActive)
            return;

        if (autoFinishRoutine != null)
        {
            // When EndAnomaly was reached from AutoFinishRoutine, this stops that same coroutine
            // at its last step.
            StopCoroutine(
                autoFinishRoutine);

            autoFinishRoutine = null;
        }

        // OnAnomalyEnded runs while IsActive is still true; isActive is cleared only afterwards.
        OnAnomalyEnded();

        isActive = false;

        // Unregistering comes before the reduction. Both apply only in Intensity mode, and the
        // reduction only when resolved.
        UnregisterWithIntensitySystemIfNeeded();

        if (resolved)
        {
            ApplyResolvedIntensityReduction();
        }

        // The handler is notified last, after isActive is false. Its OnAnomalyResolved tries the
        // queue immediately, and CanStartAnomalyNow rejects anomalies that still report IsActive.
        if (resolved &&
            handler != null)
        {
            handler.OnAnomalyResolved(this);
        }
    }

    protected virtual void OnAnomalyInvestigated()
    {
        Debug.Log(
            $"Investigated anomaly: " +
            $"{anomalyName}");
    }

    private void ShowWarning(string message)
    {
        // The text is updated even when there is no warning object. When one exists, any running
        // warning coroutine is stopped first, so the new message gets the full warningDuration.
        if (warningText != null)
            warningText.text = message;

        if (warningUI == null)
            return;

        if (warningRoutine != null)
            StopCoroutine(warningRoutine);

        warningRoutine = StartCoroutine(
            WarningRoutine());
    }

    private IEnumerator WarningRoutine()
    {
        warningUI.SetActive(true);

        yield return new WaitForSeconds(
            warningDuration);

        warningUI.SetActive(false);

        warningRoutine = null;
    }

    /// <summary>
    /// Subclasses put their effect here; OnAnomalyStarted runs inside TriggerAnomaly and
    /// OnAnomalyEnded inside EndAnomaly.
    /// </summary>
    protected abstract void OnAnomalyStarted();
    protected abstract void OnAnomalyEnded();
}
}
