/*
 * Shows the calibration panel that matches the active heart-rate provider: the ANT+ root, the
 * Pulsoid root, or a fallback root when there is no manager or any other provider is active. Awake
 * resolves the manager, Start can apply the layout once, and Update re-applies it only when
 * ActiveProvider differs from the provider recorded by the last refresh.
 */
using UnityEngine;

namespace VelleLia.HeartRate.UI
{
    public class HeartRateCalibrationSelector : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private HeartRateSourceManager sourceManager;

        [Header("Calibration Roots")]
        [SerializeField] private GameObject antCalibrationRoot;
        [SerializeField] private GameObject pulsoidCalibrationRoot;
        [SerializeField] private GameObject noProviderRoot;

        [Header("Behaviour")]
        [SerializeField] private bool refreshOnStart = true;
        [SerializeField] private bool updateContinuously = true;

        private HeartRateSourceManager.Provider lastProvider;

        /// <summary>
        /// Lookup order is the serialized reference, then the singleton, then a scene search; if
        /// all three fail, a refresh shows only the no-provider root.
        /// </summary>
        private void Awake()
        {
            if (sourceManager == null)
            {
                sourceManager = HeartRateSourceManager.Instance;
            }

            if (sourceManager == null)
            {
                sourceManager = FindAnyObjectByType<HeartRateSourceManager>();
            }
        }

        private void Start()
        {
            if (refreshOnStart)
            {
                RefreshCalibrationStack();
            }
        }

        private void Update()
        {
            if (!updateContinuously)
            {
                return;
            }

            if (sourceManager == null)
            {
                return;
            }

            // Compared every frame, but roots are toggled only on a change, so panels switched by
            // other code stay as set until the provider changes.
            if (lastProvider != sourceManager.ActiveProvider)
            {
                RefreshCalibrationStack();
            }
        }

        public void RefreshCalibrationStack()
        {
            if (sourceManager == null)
            {
                lastProvider = HeartRateSourceManager.Provider.None;
                SetActiveStack(false, false, true);
                return;
            }

            lastProvider = sourceManager.ActiveProvider;

            // Provider.None and any provider other than AntPlus or Pulsoid fall to the default
            // branch and show the no-provider root.
            switch (lastProvider)
            {
                case HeartRateSourceManager.Provider.AntPlus:
                    SetActiveStack(true, false, false);
                    break;

                case HeartRateSourceManager.Provider.Pulsoid:
                    SetActiveStack(false, true, false);
                    break;

                default:
                    SetActiveStack(false, false, true);
                    break;
            }
        }

        /// <summary>
        /// Unassigned roots are skipped and keep their current active state.
        /// </summary>
        private void SetActiveStack(bool antActive, bool pulsoidActive, bool noneActive)
        {
            if (antCalibrationRoot != null)
            {
                antCalibrationRoot.SetActive(antActive);
            }

            if (pulsoidCalibrationRoot != null)
            {
                pulsoidCalibrationRoot.SetActive(pulsoidActive);
            }

            if (noProviderRoot != null)
            {
                noProviderRoot.SetActive(noneActive);
            }
        }
    }
}
