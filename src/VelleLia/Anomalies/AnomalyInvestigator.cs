/*
 * Lets the player press a key to investigate the nearest active anomaly within reach. The press is
 * ignored while the final-sequence controller found at Start reports that investigation is not
 * allowed. Each press runs a physics overlap on the anomaly layer and filters the hits by activity
 * and by each anomaly's own investigation distance. The closest remaining anomaly gets Investigate
 * called on it.
 */
using UnityEngine;

namespace VelleLia.Anomalies
{
    public class AnomalyInvestigator : MonoBehaviour
    {
        [Header("Input")]
        [SerializeField]
        private KeyCode investigateKey = KeyCode.E;

        [Header("Detection")]
        [SerializeField]
        private float checkRadius = 3f;

        [SerializeField]
        private LayerMask anomalyLayer;

        [Header("Debug")]
        [SerializeField]
        private bool debugLogs = true;

        private AnomalyFinalSequenceController finalSequenceController;

        void Start()
        {
            if (finalSequenceController == null)
            {
                finalSequenceController =
                    FindObjectOfType<AnomalyFinalSequenceController>();
            }
        }

        void Update()
        {
            if (Input.GetKeyDown(investigateKey))
            {
                TryInvestigate();
            }
        }

        private void TryInvestigate()
        {
            // Without a controller in the scene, investigating is always allowed.
            if (finalSequenceController != null && !finalSequenceController.CanInvestigate)
            {
                return;
            }

            // checkRadius only collects candidates. Each anomaly's InvestigationDistance still has
            // to pass below, so the tighter of the two limits applies.
            Collider[] hits =
                Physics.OverlapSphere(transform.position, checkRadius, anomalyLayer);

            AnomalyBase closestAnomaly = null;
            float closestDistance = Mathf.Infinity;

            foreach (Collider hit in hits)
            {
                // The parent lookup lets colliders on child objects resolve to their anomaly.
                // Several colliders of one anomaly just repeat the same check.
                AnomalyBase anomaly = hit.GetComponentInParent<AnomalyBase>();

                if (anomaly == null)
                    continue;

                if (!anomaly.IsActive)
                    continue;

                // Distance is measured to the investigation point when one is set, otherwise to
                // the anomaly's own transform, not to the collider that was hit.
                Transform target =
                    anomaly.InvestigationPoint != null
                        ? anomaly.InvestigationPoint
                        : anomaly.transform;

                float distance =
                    Vector3.Distance(transform.position, target.position);

                if (distance > anomaly.InvestigationDistance)
                    continue;

                // The strict less-than keeps the first of two anomalies at exactly the same
                // distance.
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestAnomaly = anomaly;
                }
            }

            if (closestAnomaly == null)
            {
                if (debugLogs)
                {
                    Debug.Log("No active anomaly nearby.");
                }

                return;
            }

            closestAnomaly.Investigate();
        }
    }
}
