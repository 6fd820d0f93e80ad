/*
 * Fills a slider while any key or mouse button is held, and fires onHoldComplete once the hold has
 * lasted holdDuration seconds. Releasing everything resets progress and hides the slider. After
 * firing, Update does nothing until ResetHold clears the triggered flag and hides the slider
 * again.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace VelleLia.UI
{
    public class HoldAnyKeySlider : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private Slider holdSlider;
        [Header("Settings")]
        [SerializeField] private float holdDuration = 2f;
        /// <summary>
        /// When this is set, showing and hiding go through the group's alpha, interactivity and
        /// raycast blocking; otherwise the slider's GameObject is activated and deactivated.
        /// </summary>
        [SerializeField] private CanvasGroup sliderCanvasGroup; // optional
        /// <summary>
        /// Unscaled time lets the hold progress while Time.timeScale is 0, such as in a pause menu.
        /// </summary>
        [SerializeField] private bool useUnscaledTime = false;

        [Header("Events")]
        [SerializeField] private UnityEvent onHoldComplete;

        private float currentHoldTime = 0f;
        private bool hasTriggered = false;

        private void Awake()
        {
            ResetSliderVisuals();
        }

        private void Update()
        {
            if (hasTriggered)
                return;

            if (Input.anyKey)
            {
                ShowSlider();

                float delta = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                currentHoldTime += delta;

                // With holdDuration 2, holding for 0.5 seconds gives 0.25. The clamp stops the
                // last frame's delta from pushing the value past 1.
                float normalized = Mathf.Clamp01(currentHoldTime / holdDuration);

                if (holdSlider != null)
                {
                    holdSlider.value = normalized;
                }

                if (normalized >= 1f)
                {
                    // The flag is set before invoking, so a listener that calls ResetHold re-arms
                    // the hold instead of being overridden.
                    hasTriggered = true;
                    onHoldComplete?.Invoke();
                }
            }
            else
            {
                ResetProgress();
            }
        }

        private void ResetProgress()
        {
            currentHoldTime = 0f;

            if (holdSlider != null)
            {
                holdSlider.value = 0f;
            }

            HideSlider();
        }

        private void ResetSliderVisuals()
        {
            currentHoldTime = 0f;
            hasTriggered = false;

            if (holdSlider != null)
            {
                // The 0 to 1 range matches the normalized progress written in Update.
                holdSlider.minValue = 0f;
                holdSlider.maxValue = 1f;
                holdSlider.value = 0f;
            }

            HideSlider();
        }

        private void ShowSlider()
        {
            if (sliderCanvasGroup != null)
            {
                sliderCanvasGroup.alpha = 1f;
                sliderCanvasGroup.interactable = true;
                sliderCanvasGroup.blocksRaycasts = true;
            }
            else if (holdSlider != null)
            {
                holdSlider.gameObject.SetActive(true);
            }
        }

        private void HideSlider()
        {
            if (sliderCanvasGroup != null)
            {
                sliderCanvasGroup.alpha = 0f;
                sliderCanvasGroup.interactable = false;
                sliderCanvasGroup.blocksRaycasts = false;
            }
            else if (holdSlider != null)
            {
                holdSlider.gameObject.SetActive(false);
            }
        }

        public void ResetHold()
        {
            ResetSliderVisuals();
        }
    }
}
