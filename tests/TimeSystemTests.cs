/*
 * Checks a clock component that shows a time of day counted up from a configured start. Each test
 * builds one clock scene, steps engine time and compares the shown text.
 */
using TMPro;
using UnityEngine;
using VelleLia.TimeSystem;
using Xunit;

namespace Game.Tests
{
    public class TimeSystemTests : EngineTest
    {
        private TMP_Text Clock(int hour, int minute, int second)
        {
            TMP_Text text = null;
            Load(() =>
            {
                GameObject clock = new GameObject("Clock");
                text = clock.AddComponent<TextMeshProUGUI>();
                Add<TemporaryTimeSystem>(clock, ("timeText", text), ("startHour", hour), ("startMinute", minute), ("startSecond", second));
            });
            return text;
        }

        [Fact]
        public void ClockAdvancesOneSecondPerGameSecond()
        {
            TMP_Text text = Clock(2, 0, 0);
            EngineHost.RunFrame(1f / 60f);
            // The first frame shows the start time unchanged.
            Assert.Equal("02:00:00", text.text);

            // 61 seconds from 02:00:00 adds one minute and one second, giving 02:01:01.
            EngineHost.Run(61f);

            Assert.Equal("02:01:01", text.text);
        }

        [Fact]
        public void ClockWrapsPastMidnight()
        {
            TMP_Text text = Clock(23, 59, 59);

            // Just over one second from 23:59:59 wraps the hour back to 00:00:00.
            EngineHost.Run(1.05f);

            Assert.Equal("00:00:00", text.text);
        }
    }
}
