/*
 * Polls a HeartRateSourceManager every frame and shows a coloured connected or not-connected
 * message; Update does nothing unless statusText is assigned.
 */
using TMPro;
using UnityEngine;

namespace VelleLia.HeartRate.Ant
{
    public class AntMenuUI : MonoBehaviour
    {
        [Header("Core References")]
        [SerializeField] private HeartRateSourceManager combinerManager;
        [SerializeField] private TMP_Text statusText;

        [Header("Colors")]
        [SerializeField] private Color notConnected = Color.red;
        [SerializeField] private Color connected    = Color.green;

        private void Awake()
        {
            if (statusText == null)
            {
                Debug.LogWarning("[AntMenuUI] statusText is not assigned.");
            }
        }

        private void Update()
        {
            if (statusText == null)
            {
                return;
            }

            // A missing manager counts as not connected, so the red message shows.
            bool isConnected = combinerManager != null && combinerManager.IsConnected;
            statusText.color = isConnected ? connected : notConnected;
            statusText.text = isConnected ? "Heart Rate Sensor Connected!" : "Heart Rate Sensor not Connected!";
        }
    }
}
