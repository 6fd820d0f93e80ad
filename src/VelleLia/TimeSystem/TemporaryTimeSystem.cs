/*
 * Runs an in-game 24-hour clock that starts at the configured time, advances one second per real
 * second and shows the time as hours, minutes and seconds.
 */
using TMPro;
using UnityEngine;

namespace VelleLia.TimeSystem
{
public class TemporaryTimeSystem : MonoBehaviour
{
    [Header("Start Time")]
    [SerializeField]
    private int startHour = 2;

    [SerializeField]
    private int startMinute;

    [SerializeField]
    private int startSecond;

    [Header("UI")]
    [SerializeField]
    private TMP_Text timeText;

    [Header("Runtime Values (Read Only)")]
    [SerializeField]
    private int currentHour;
    [SerializeField]
    private int currentMinute;
    [SerializeField]
    private int currentSecond;

    private float timer;

    private void Start()
    {
        currentHour = startHour;
        currentMinute = startMinute;
        currentSecond = startSecond;

        UpdateUI();
    }

    private void Update()
    {
        timer += Time.deltaTime;

        if (timer >= 1f)
        {
            // Subtracting keeps the fractional surplus, so the clock does not drift. At most one
            // second is added per frame; any extra carries into later frames.
            timer -= 1f;

            Tick();
            UpdateUI();
        }
    }

    private void Tick()
    {
        currentSecond++;

        if (currentSecond >= 60)
        {
            currentSecond = 0;
            currentMinute++;

            if (currentMinute >= 60)
            {
                currentMinute = 0;
                currentHour++;

                // After 23:59:59 the clock wraps to 00:00:00.
                if (currentHour >= 24)
                {
                    currentHour = 0;
                }
            }
        }
    }

    private void UpdateUI()
    {
        if (timeText == null)
            return;

        // The 00 format pads each part to two digits, so 2:05:09 shows as 02:05:09.
        timeText.text = $"{currentHour:00}:{currentMinute:00}:{currentSecond:00}";
    }
}
}
