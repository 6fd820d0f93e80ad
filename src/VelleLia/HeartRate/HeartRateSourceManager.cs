/*
 * Acts as the single point for heart-rate data, whether it comes from the ANT+ or the Pulsoid
 * components. It tracks which provider is active and enables only that provider's component. It
 * also forwards the tracking flag to that provider. Incoming BPM reports are filtered by provider,
 * stored, optionally mirrored into the ANT history, and turned into a fear state by comparing them
 * against a baseline. Listeners are notified through events. SetProvider always resets BPM,
 * tracking, connection and fear state, then raises every event with those reset values. The
 * instance persists across scene loads when configured to.
 */
using System;
using VelleLia.HeartRate.Ant;
using VelleLia.HeartRate.Pulsoid;
using UnityEngine;

namespace VelleLia.HeartRate
{
  public class HeartRateSourceManager : MonoBehaviour
  {
    public enum Provider
    {
      None,
      AntPlus,
      Pulsoid
    }

    [Header("Active Provider")]
    [SerializeField]
    private Provider activeProvider = Provider.None;

    [Header("Provider Components")]
    [SerializeField]
    private MonoBehaviour antProvider;

    [SerializeField]
    private MonoBehaviour pulsoidProvider;

    [SerializeField]
    private AntHeartRate antHeartRate;

    [SerializeField]
    private AntHeartRateHistory antHeartRateHistory;

    [SerializeField]
    private PulsoidHeartRate pulsoidHeartRate;

    [Header("Behaviour")]
    [SerializeField]
    private bool dontDestroyOnLoad = true;

    [SerializeField]
    private bool disableInactiveProviderComponents = true;

    /// <summary>
    /// When on, every accepted BPM report marks the manager as tracking and connected, without
    /// raising the tracking or connection events.
    /// </summary>
    [SerializeField]
    private bool markTrackingWhenBpmReceived = true;

    /// <summary>
    /// When on, reports tagged with a provider other than the active one are dropped. This includes
    /// every tagged report while the active provider is None.
    /// </summary>
    [SerializeField]
    private bool ignoreInactiveProviderReports = true;

    [SerializeField]
    private bool mirrorBpmToAntHistory = true;

    [Header("Fear State")]
    [SerializeField]
    private bool calculateFearStateInternally = true;

    [SerializeField]
    private float calmThreshold = 1.0f;

    [SerializeField]
    private float lowFearMultiplier = 1.05f;

    [SerializeField]
    private float mediumFearMultiplier = 1.20f;

    [SerializeField]
    private float highFearMultiplier = 1.40f;

    [SerializeField]
    private float panicFearMultiplier = 1.70f;

    [Header("Runtime State")]
    [SerializeField]
    private float currentBpm;

    [SerializeField]
    private float baselineHeartRate;

    [SerializeField]
    private bool isTracking;

    [SerializeField]
    private bool isConnected;

    [SerializeField]
    private AntHeartRateHistory.FearState currentFearState;

    public static HeartRateSourceManager Instance { get; private set; }

    public event Action<float> OnHeartRateBpm;
    public event Action<Provider> OnProviderChanged;
    public event Action<bool> OnTrackingChanged;
    public event Action<bool> OnConnectionChanged;
    public event Action<float> OnBaselineChanged;
    public event Action<
      AntHeartRateHistory.FearState,
      float
    > OnFearStateChanged;

    public Provider ActiveProvider => activeProvider;
    public float CurrentBpm => currentBpm;
    public float BaselineHeartRate => baselineHeartRate;
    public bool IsTracking => isTracking;
    public bool IsConnected => isConnected;
    public bool HasActiveProvider => activeProvider != Provider.None;

    public AntHeartRateHistory.FearState CurrentFearState =>
      currentFearState;

    /// <summary>
    /// Fixes the provider state during Awake, so providers that are not selected are disabled
    /// before their own Start runs.
    /// </summary>
    private void Awake()
    {
      if (Instance != null && Instance != this)
      {
        Destroy(gameObject);
        return;
      }

      Instance = this;

      if (dontDestroyOnLoad)
      {
        DontDestroyOnLoad(gameObject);
      }

      ResolveReferences();
      ApplyProviderState();
    }

    private void OnEnable()
    {
      ResolveReferences();
    }

    /// <summary>
    /// Fills only the references that are empty. The ANT references come from their singletons or
    /// from a scene search. The Pulsoid reference comes from the assigned provider component,
    /// falling back to a scene search. The generic provider fields are then filled from the typed
    /// references when they were left unassigned.
    /// </summary>
    private void ResolveReferences()
    {
      if (antHeartRate == null)
      {
        antHeartRate = AntHeartRate.Instance != null
          ? AntHeartRate.Instance
          : FindAnyObjectByType<AntHeartRate>();
      }

      if (antHeartRateHistory == null)
      {
        antHeartRateHistory =
          AntHeartRateHistory.Instance != null
            ? AntHeartRateHistory.Instance
            : FindAnyObjectByType<AntHeartRateHistory>();
      }

      if (pulsoidHeartRate == null &&
          pulsoidProvider != null)
      {
        pulsoidHeartRate =
          pulsoidProvider.GetComponent<
            PulsoidHeartRate
          >();
      }

      if (pulsoidHeartRate == null)
      {
        pulsoidHeartRate = FindAnyObjectByType<
          PulsoidHeartRate
        >();
      }

      if (antProvider == null &&
          antHeartRate != null)
      {
        antProvider = antHeartRate;
      }

      if (pulsoidProvider == null &&
          pulsoidHeartRate != null)
      {
        pulsoidProvider = pulsoidHeartRate;
      }
    }

    /// <summary>
    /// Setting the same provider again does nothing and raises no events.
    /// </summary>
    public void SetProvider(Provider provider)
    {
      if (activeProvider == provider)
        return;

      activeProvider = provider;
      currentBpm = 0f;
      isTracking = false;
      isConnected = false;
      currentFearState =
        AntHeartRateHistory.FearState.Calm;

      ApplyProviderState();

      OnProviderChanged?.Invoke(activeProvider);
      OnHeartRateBpm?.Invoke(currentBpm);
      OnTrackingChanged?.Invoke(isTracking);
      OnConnectionChanged?.Invoke(isConnected);
      OnFearStateChanged?.Invoke(
        currentFearState,
        currentBpm
      );
    }

    public void UseAntPlus()
    {
      SetProvider(Provider.AntPlus);
    }

    public void UsePulsoid()
    {
      SetProvider(Provider.Pulsoid);
    }

    public void UseNone()
    {
      SetProvider(Provider.None);
    }

    public void StartTracking()
    {
      SetTracking(true);
    }

    /// <summary>
    /// Clearing BPM here drops the fear state to Calm through UpdateFearState.
    /// </summary>
    public void StopTracking()
    {
      SetTracking(false);
      currentBpm = 0f;
      UpdateFearState(currentBpm);
    }

    public void SetTracking(bool tracking)
    {
      // Tracking cannot be started without a provider, but it can always be stopped.
      if (activeProvider == Provider.None &&
          tracking)
      {
        return;
      }

      SetTrackingInternal(
        tracking,
        notify: true
      );
    }

    public void SetConnected(bool connected)
    {
      SetConnectedInternal(
        connected,
        notify: true
      );
    }

    /// <summary>
    /// Negative values become 0, which acts as no baseline. The value is pushed into the ANT
    /// history and the fear state is re-evaluated at the current BPM.
    /// </summary>
    public void SetBaseline(float bpm)
    {
      baselineHeartRate = Mathf.Max(0f, bpm);

      if (antHeartRateHistory != null)
      {
        antHeartRateHistory.SetBaseline(
          baselineHeartRate
        );
      }

      UpdateFearState(currentBpm);
      OnBaselineChanged?.Invoke(
        baselineHeartRate
      );
    }

    public void ClearBaseline()
    {
      SetBaseline(0f);
    }

    public void ReportHeartRate(float bpm)
    {
      ReportHeartRate(activeProvider, bpm);
    }

    public void ReportHeartRateFromAnt(float bpm)
    {
      ReportHeartRate(
        Provider.AntPlus,
        bpm
      );
    }

    public void ReportHeartRateFromPulsoid(
      float bpm
    )
    {
      ReportHeartRate(
        Provider.Pulsoid,
        bpm
      );
    }

    public void ReportHeartRate(
      Provider provider,
      float bpm
    )
    {
      // Zero and negative readings are discarded before they can touch any state.
      if (bpm <= 0f)
        return;

      if (ignoreInactiveProviderReports &&
          provider != Provider.None &&
          provider != activeProvider)
      {
        return;
      }

      // Adopting a provider here only happens when ignoreInactiveProviderReports is off. This path
      // does not re-apply component enabling and does not raise OnProviderChanged.
      if (activeProvider == Provider.None &&
          provider != Provider.None)
      {
        activeProvider = provider;
      }

      currentBpm = bpm;

      if (markTrackingWhenBpmReceived)
      {
        SetTrackingInternal(true, notify: false);
        SetConnectedInternal(true, notify: false);
      }

      // Mirroring depends only on the ANT history being in tracking mode, so Pulsoid readings are
      // added too when it is.
      if (mirrorBpmToAntHistory &&
          antHeartRateHistory != null &&
          antHeartRateHistory.IsTracking)
      {
        antHeartRateHistory.AddEntry(bpm);
      }

      UpdateFearState(currentBpm);
      OnHeartRateBpm?.Invoke(currentBpm);
    }

    public AntHeartRateHistory.FearState
      GetFearStateForBpm(float bpm)
    {
      // With internal calculation off, the ANT history decides the state entirely, and the
      // thresholds below are not used.
      if (!calculateFearStateInternally &&
          antHeartRateHistory != null)
      {
        return antHeartRateHistory.
          GetFearStateForBpm(bpm);
      }

      if (bpm <= 0f)
      {
        return AntHeartRateHistory.
          FearState.Calm;
      }

      // The baseline is taken from the first positive value in this order: this manager's own
      // baseline, the ANT history baseline, and the ANT history resting rate. If none is positive,
      // the reading itself is used.
      float comparisonBaseline =
        baselineHeartRate;

      if (comparisonBaseline <= 0f &&
          antHeartRateHistory != null)
      {
        if (antHeartRateHistory.
              BaselineHeartRate > 0f)
        {
          comparisonBaseline =
            antHeartRateHistory.
              BaselineHeartRate;
        }
        else if (antHeartRateHistory.
                   RestingHeartRate > 0f)
        {
          comparisonBaseline =
            antHeartRateHistory.
              RestingHeartRate;
        }
      }

      if (comparisonBaseline <= 0f)
      {
        comparisonBaseline = bpm;
      }

      // Multiplier is BPM over baseline, with the divisor at least 1: 84 over 70 gives 1.2, which
      // is not below the medium mark of 1.20, so it counts as Medium.
      float multiplier =
        bpm /
        Mathf.Max(
          comparisonBaseline,
          1f
        );

      // Thresholds are checked in ascending order and assume the serialized values stay ascending;
      // with no baseline the multiplier is 1.0 and, below the low mark, stays Calm.
      if (multiplier < calmThreshold)
      {
        return AntHeartRateHistory.
          FearState.Calm;
      }

      if (multiplier <
          lowFearMultiplier)
      {
        return AntHeartRateHistory.
          FearState.Calm;
      }

      if (multiplier <
          mediumFearMultiplier)
      {
        return AntHeartRateHistory.
          FearState.Low;
      }

      if (multiplier <
          highFearMultiplier)
      {
        return AntHeartRateHistory.
          FearState.Medium;
      }

      if (multiplier <
          panicFearMultiplier)
      {
        return AntHeartRateHistory.
          FearState.High;
      }

      return AntHeartRateHistory.
        FearState.Panic;
    }

    /// <summary>
    /// Reapplies which provider components are enabled and which one receives the tracking flag. It
    /// must follow any change of activeProvider to keep both in step.
    /// </summary>
    private void ApplyProviderState()
    {
      ResolveReferences();

      if (disableInactiveProviderComponents)
      {
        if (antProvider != null)
        {
          antProvider.enabled =
            activeProvider ==
            Provider.AntPlus;
        }

        if (pulsoidProvider != null)
        {
          pulsoidProvider.enabled =
            activeProvider ==
            Provider.Pulsoid;
        }
      }

      ApplyTrackingToProvider();
    }

    private void ApplyTrackingToProvider()
    {
      if (antHeartRateHistory != null)
      {
        // Only the provider that is active can be set to tracking; the other one is always turned
        // off.
        antHeartRateHistory.SetTracking(
          isTracking &&
          activeProvider ==
          Provider.AntPlus
        );
      }

      if (pulsoidHeartRate != null)
      {
        pulsoidHeartRate.isTracking =
          isTracking &&
          activeProvider ==
          Provider.Pulsoid;
      }
    }

    private void SetTrackingInternal(
      bool tracking,
      bool notify
    )
    {
      // Even when the flag is unchanged, it is re-applied to the providers so they match the
      // current activeProvider.
      if (isTracking == tracking)
      {
        ApplyTrackingToProvider();
        return;
      }

      isTracking = tracking;
      ApplyTrackingToProvider();

      if (notify)
      {
        OnTrackingChanged?.Invoke(
          isTracking
        );
      }
    }

    private void SetConnectedInternal(
      bool connected,
      bool notify
    )
    {
      if (isConnected == connected)
        return;

      isConnected = connected;

      // A disconnect also clears BPM, which drops the fear state, and stops tracking, telling
      // listeners when this change does.
      if (!isConnected)
      {
        currentBpm = 0f;
        UpdateFearState(currentBpm);
        SetTrackingInternal(
          false,
          notify
        );
      }

      if (notify)
      {
        OnConnectionChanged?.Invoke(
          isConnected
        );
      }
    }

    /// <summary>
    /// The event is raised only when the state changes, so identical consecutive readings produce
    /// no events.
    /// </summary>
    private void UpdateFearState(float bpm)
    {
      AntHeartRateHistory.FearState nextState =
        GetFearStateForBpm(bpm);

      if (nextState == currentFearState)
        return;

      currentFearState = nextState;

      OnFearStateChanged?.Invoke(
        currentFearState,
        bpm
      );
    }
  }
}
