/*
 * Keeps one camera GameObject from a list active and cycles through them with two keys, wrapping
 * around at both ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelleLia.CameraSystem
{
public class TempCamSwitcher : MonoBehaviour
{
    [Header("Camera Setup")]
    [SerializeField]
    private List<Camera> cameras = new List<Camera>();

    [Header("Input Settings")]
    [SerializeField]
    private KeyCode nextKey = KeyCode.RightArrow;

    [SerializeField]
    private KeyCode previousKey = KeyCode.LeftArrow;

    private int currentIndex;

    private void Start()
    {
        if (cameras.Count == 0)
        {
            Debug.LogWarning("CameraSwitcher: No cameras assigned.");
            return;
        }

        // currentIndex starts at 0, so the first listed camera is shown and every other one is
        // disabled.
        ActivateCamera(currentIndex);
    }

    private void Update()
    {
        // With zero or one camera there is nothing to cycle, so key presses are ignored.
        if (cameras.Count <= 1)
            return;

        if (Input.GetKeyDown(nextKey))
        {
            SwitchToNextCamera();
        }

        if (Input.GetKeyDown(previousKey))
        {
            SwitchToPreviousCamera();
        }
    }

    private void SwitchToNextCamera()
    {
        currentIndex++;

        if (currentIndex >= cameras.Count)
        {
            currentIndex = 0;
        }

        ActivateCamera(currentIndex);
    }

    private void SwitchToPreviousCamera()
    {
        currentIndex--;

        // Wraps around: pressing previous on the first of three cameras selects index 2.
        if (currentIndex < 0)
        {
            currentIndex = cameras.Count - 1;
        }

        ActivateCamera(currentIndex);
    }

    private void ActivateCamera(int index)
    {
        for (int i = 0; i < cameras.Count; i++)
        {
            cameras[i].gameObject.SetActive(i == index);
        }
    }
}
}
