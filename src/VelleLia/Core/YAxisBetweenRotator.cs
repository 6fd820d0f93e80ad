/*
 * Swings the object back and forth around its local Y axis between two angles at constant speed.
 */
using UnityEngine;

namespace VelleLia.Core
{
public class YAxisBetweenRotator : MonoBehaviour
{
    [Header("Rotation Settings")]
    [SerializeField]
    private float minYAngle = -45f;

    [SerializeField]
    private float maxYAngle = 45f;

    [SerializeField]
    private float rotationSpeed = 50f;

    private float _targetAngle;

    private bool _movingToMax = true;

    private void Start()
    {
        _targetAngle = maxYAngle;
    }

    private void Update()
    {
        float currentY = transform.localEulerAngles.y;

        // MoveTowardsAngle and DeltaAngle work modulo 360, which matters because
        // localEulerAngles.y reads -45 as 315. At the default 50 degrees per second, a 90-degree
        // sweep takes 1.8 seconds.
        float newY = Mathf.MoveTowardsAngle(
            currentY,
            _targetAngle,
            rotationSpeed * Time.deltaTime
        );

        transform.localEulerAngles = new Vector3(
            transform.localEulerAngles.x,
            newY,
            transform.localEulerAngles.z
        );

        float remainingAngle = Mathf.DeltaAngle(
            newY,
            _targetAngle
        );

        // Within 0.1 degrees of the target, the direction flips to the other limit.
        if (Mathf.Abs(remainingAngle) < 0.1f)
        {
            _movingToMax = !_movingToMax;

            _targetAngle = _movingToMax
                ? maxYAngle
                : minYAngle;
        }
    }
}
}
