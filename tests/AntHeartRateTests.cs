/*
 * Drives the heart-rate stack on the engine test host: a simulated sensor broadcasts through
 * AntManager into AntHeartRate, HeartRateSourceManager, HeartRateDisplay and AntHeartRateHistory,
 * and the tests check bpm, connection, tracking, fear bands, startle detection, JSON export and
 * the menu, handler and calibration UIs. Each test builds its scene inside Load, setting named
 * fields on added components through name and value pairs. It then advances time with
 * RunWithSensor, RunReporting or EngineHost frames before asserting. The shared fields are
 * assigned inside those load callbacks, so they only refer to objects of the running test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TMPro;
using UnityEngine;
using VelleLia.HeartRate;
using VelleLia.HeartRate.Ant;
using VelleLia.HeartRate.Pulsoid;
using VelleLia.HeartRate.UI;
using Xunit;
using FearState = VelleLia.HeartRate.Ant.AntHeartRateHistory.FearState;

namespace Game.Tests
{
    public class AntHeartRateTests : EngineTest
    {
        /// <summary>
        /// Device number carried by every simulated broadcast; the display test expects its single
        /// scan result to report this number back.
        /// </summary>
        private const ushort SensorNumber = 0x1234;

        /// <summary>
        /// Filled by HeartRateObject or inside a test's Load callback; tests that build only a
        /// history leave the other three unset.
        /// </summary>
        private HeartRateSourceManager manager;
        private AntHeartRate antHeartRate;
        private HeartRateDisplay display;
        private AntHeartRateHistory history;

        /// <summary>The kept heart-rate object of the menu scene.</summary>
        private void HeartRateObject(params (string, object)[] managerFields)
        {
            GameObject heartRate = new GameObject("HeartRate");
            // managerFields reach only the manager, e.g. ("mirrorBpmToAntHistory", false); the
            // other three components are added with their defaults to the same GameObject.
            manager = Add<HeartRateSourceManager>(heartRate, managerFields);
            antHeartRate = Add<AntHeartRate>(heartRate);
            display = Add<HeartRateDisplay>(heartRate);
            history = Add<AntHeartRateHistory>(heartRate);
        }

        /// <summary>
        /// Only the last payload byte varies and carries the bpm, so values above 255 wrap in the
        /// cast. Device type 120 is the ANT+ heart-rate monitor type; other types let a test send
        /// traffic the display must not accept.
        /// </summary>
        private static void Broadcast(int bpm, byte deviceType = 120) =>
            AntManager.Instance.Broadcast(SensorNumber, deviceType, 1, new byte[] { 4, 0, 0, 0, 0, 0, 1, (byte)bpm });

        /// <summary>Runs frames while the sensor broadcasts bpm every interval.</summary>
        private static void RunWithSensor(float seconds, int bpm, float interval = 0.25f)
        {
            // The first broadcast goes out on the first iteration and next then advances by
            // interval, so 1 s at the default 0.25 s sends four broadcasts, while an interval of
            // 1/60 sends one per frame.
            float next = Time.unscaledTime;
            // The 0.001 margin stops the accumulated 1/60 steps, which land just under 1, from
            // running a 61st frame, so one second is exactly 60 frames.
            for (float elapsed = 0f; elapsed < seconds - 0.001f; elapsed += 1f / 60f)
            {
                if (Time.unscaledTime >= next)
                {
                    Broadcast(bpm);
                    next += interval;
                }

                EngineHost.RunFrame(1f / 60f);
            }
        }

        private static TMP_Text Text(string name) => new GameObject(name).AddComponent<TextMeshProUGUI>();

        [Fact]
        public void DisplayFindsTheSensorConnectsAndReportsItsBpm()
        {
            Load(() => HeartRateObject());
            EngineHost.RunFrame(1f / 60f);
            // A device of another type, sent after one frame, must leave the display disconnected.
            Broadcast(90, deviceType: 11);
            Assert.False(display.connected);

            // Four 72 bpm broadcasts then connect it; the manager reports the same bpm and
            // connection even though no provider was chosen in this test.
            RunWithSensor(1f, 72);

            Assert.True(display.connected);
            Assert.Single(display.scanResult);
            Assert.Equal(SensorNumber, display.scanResult[0].deviceNumber);
            Assert.Equal(72f, display.heartRate);
            Assert.Equal(72f, manager.CurrentBpm);
            Assert.True(manager.IsConnected);
        }

        [Fact]
        public void AntHeartRatePushesThrottledSamplesOnceChosen()
        {
            // With mirroring off only AntHeartRate can fill the history, and before a provider is
            // chosen it stays disabled, so the history stays empty.
            Load(() => HeartRateObject(("mirrorBpmToAntHistory", false)));
            RunWithSensor(1f, 72);
            Assert.False(antHeartRate.enabled);
            Assert.Empty(history.History);

            manager.UseAntPlus();
            // About 120 per-frame broadcasts over 2 s end up as only 6 to 8 history entries, so
            // samples are pushed at a throttled rate rather than per broadcast.
            RunWithSensor(2f, 72, interval: 1f / 60f);

            Assert.InRange(history.History.Count, 6, 8);
            Assert.Equal(72f, manager.CurrentBpm);
            Assert.True(manager.IsConnected);
            Assert.True(manager.IsTracking);
        }

        [Fact]
        public void HistoryKeepsItsLimitAndItsStats()
        {
            // A limit of 3 makes the fourth and fifth entries evict the oldest ones.
            Load(() => history = Add<AntHeartRateHistory>(new GameObject("History"), ("historyLimit", 3)));

            history.AddEntry(70f);
            history.AddEntry(60f);
            // The resting rate is not a plain mean: 68 lies a fifth of the way from 70 to 60, and
            // the next expected 68.6 lies a twentieth of the way from 68 to 80.
            Assert.Equal(68f, history.RestingHeartRate, 3);
            history.AddEntry(80f);
            Assert.Equal(68.6f, history.RestingHeartRate, 3);
            history.AddEntry(100f);
            history.AddEntry(90f);

            Assert.Equal(new[] { 80f, 100f, 90f }, new[] { history.History[0].heartRate, history.History[1].heartRate, history.History[2].heartRate });
            // Min and Max still include the evicted 60; only RecalculateStats rebuilds them from
            // the three kept entries, giving 80 as both minimum and resting rate.
            Assert.Equal(60f, history.MinHeartRate);
            Assert.Equal(100f, history.MaxHeartRate);

            history.RecalculateStats();
            Assert.Equal(80f, history.MinHeartRate);
            Assert.Equal(80f, history.RestingHeartRate);

            // After StopTracking, AddEntry is ignored and the count stays at the limit.
            history.StopTracking();
            history.AddEntry(120f);
            Assert.Equal(3, history.History.Count);
        }

        [Fact]
        public void HistoryFearBandsFollowTheBaselineOrItsFallbacks()
        {
            Load(() => history = Add<AntHeartRateHistory>(new GameObject("History")));
            // With neither a baseline nor samples, any bpm, here 90, reads as Calm.
            Assert.Equal(FearState.Calm, history.GetFearStateForBpm(90f));

            history.AddEntry(60f);
            // One 60 bpm sample serves as the fallback, so 72, which is 1.2 times 60, already
            // counts as Medium.
            Assert.Equal(FearState.Medium, history.GetFearStateForBpm(72f));

            // With baseline 70 the probes sit at 73 and at 1.05, 1.2 and 1.45 times it (73.5, 84,
            // 101.5), stepping through Calm, Low, Medium and High, with 120 as Panic.
            history.SetBaseline(70f);
            Assert.Equal(FearState.Calm, history.GetFearStateForBpm(73f));
            Assert.Equal(FearState.Low, history.GetFearStateForBpm(73.5f));
            Assert.Equal(FearState.Medium, history.GetFearStateForBpm(84f));
            Assert.Equal(FearState.High, history.GetFearStateForBpm(101.5f));
            Assert.Equal(FearState.Panic, history.GetFearStateForBpm(120f));
            // GetFearStateForBpm only answers the query; CurrentFearState stays Calm.
            Assert.Equal(FearState.Calm, history.CurrentFearState);
        }

        [Fact]
        public void StartleIsARiseOfEnoughBeatsWithinTheWindow()
        {
            Load(() => history = Add<AntHeartRateHistory>(new GameObject("History")));

            // Timestamps are in milliseconds. Neither 70 to 84 (14 beats in 1 s) nor 84 to 110 (26
            // beats over 3 s) counts as a startle, and the drop to 80 does not either.
            history.AddEntry(new AntHeartRateSample(70f, 10_000));
            history.AddEntry(new AntHeartRateSample(84f, 11_000));
            history.AddEntry(new AntHeartRateSample(110f, 14_000));
            history.AddEntry(new AntHeartRateSample(80f, 14_500));
            EngineHost.Run(3f);
            Assert.False(history.StartleRecentlyDetected);

            // 80 to 95 is 15 beats within 1.5 s and does count; the flag clears again after about
            // 2 s of frames.
            history.AddEntry(new AntHeartRateSample(95f, 16_000));
            Assert.True(history.StartleRecentlyDetected);
            EngineHost.Run(2.1f);
            Assert.False(history.StartleRecentlyDetected);
        }

        [Fact]
        public void HistoryExportsAsJson()
        {
            Load(() => history = Add<AntHeartRateHistory>(new GameObject("History")));
            history.AddEntry(new AntHeartRateSample(70f, 1000));
            history.AddEntry(new AntHeartRateSample(76f, 2000));
            // The baseline is set after the samples and is still exported along with the stats and
            // every sample.
            history.SetBaseline(71f);

            using JsonDocument json = JsonDocument.Parse(history.ExportHistoryAsJson());

            // The export is expected to hold baselineHeartRate, maxHeartRate and a samples array
            // whose items keep timestampMs as a whole number.
            JsonElement root = json.RootElement;
            Assert.Equal(71f, root.GetProperty("baselineHeartRate").GetSingle());
            Assert.Equal(76f, root.GetProperty("maxHeartRate").GetSingle());
            Assert.Equal(2, root.GetProperty("samples").GetArrayLength());
            Assert.Equal(2000, root.GetProperty("samples")[1].GetProperty("timestampMs").GetInt64());
        }

        [Fact]
        public void HandlerEventsShowOnItsUi()
        {
            // Declared outside the lambda so the Load callback can assign them and the asserts can
            // read them afterwards.
            AntHeartRateHandler handler = null;
            TMP_Text bpm = null, fear = null, status = null, min = null, baseline = null, export = null;
            GameObject analytics = null;
            Load(() =>
            {
                HeartRateObject();
                GameObject panel = new GameObject("Panel");
                handler = Add<AntHeartRateHandler>(panel);
                analytics = new GameObject("Analytics");
                // Each text field gets a fresh TextMeshPro object; the assignments inside the
                // tuples also keep those references for the asserts.
                Add<AntHeartRateHandlerUI>(panel, ("bpmText", bpm = Text("Bpm")), ("fearStateText", fear = Text("Fear")), ("statusText", status = Text("Status")),
                    ("analyticsPanel", analytics), ("minText", min = Text("Min")), ("baselineText", baseline = Text("Baseline")), ("exportResultText", export = Text("Export")));
            });
            // The analytics panel starts hidden and is only shown once tracking is toggled off
            // below.
            Assert.False(analytics.activeSelf);
            manager.UseAntPlus();
            // 3 s of 72 bpm lets the UI show the bpm, a green Calm label and the Tracking status.
            RunWithSensor(3f, 72);

            Assert.Equal("72 BPM", bpm.text);
            Assert.Equal("Calm", fear.text);
            Assert.Equal(Color.green, fear.color);
            Assert.Equal("Tracking", status.text);

            // These samples use wall-clock milliseconds; 72 to 95 within 500 ms reads as a startle
            // and shows in the status after one frame.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            history.AddEntry(new AntHeartRateSample(72f, now));
            history.AddEntry(new AntHeartRateSample(95f, now + 500));
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal("Startle detected!", status.text);

            EngineHost.RunFrame(1f / 60f);
            // Toggling pauses both handler and history and shows the analytics panel with the 72
            // minimum and, since no baseline was set, Not calibrated.
            UnityEngine.Object.FindAnyObjectByType<AntHeartRateHandlerUI>().OnToggleTrackingClicked();
            Assert.True(analytics.activeSelf);
            Assert.Equal("72 BPM", min.text);
            Assert.Equal("Not calibrated", baseline.text);
            Assert.Equal("Paused", status.text);
            Assert.False(handler.IsTracking);
            Assert.False(history.IsTracking);

            // The result text starts with an Exported to: line; the rest is a file path directly
            // in dataPath whose JSON holds a samples key.
            handler.ExportHistory();
            string exported = export.text.Substring("Exported to:\n".Length);
            Assert.Equal(dataPath, Path.GetDirectoryName(exported));
            Assert.Contains("\"samples\"", File.ReadAllText(exported));
        }

        [Fact]
        public void ExportWithoutHistoryFails()
        {
            string failure = null;
            // Only a handler exists, with no history in the scene; its failure event receives the
            // message and nothing is written to dataPath.
            Load(() => Add<AntHeartRateHandler>(new GameObject("Handler")).OnHistoryExportFailed += message => failure = message);

            UnityEngine.Object.FindAnyObjectByType<AntHeartRateHandler>().ExportHistory();

            Assert.Contains("AntHeartRateHistory is missing", failure);
            Assert.False(Directory.Exists(dataPath) && Directory.GetFiles(dataPath).Length > 0);
        }

        [Fact]
        public void MenuShowsWhetherTheSensorIsConnected()
        {
            TMP_Text status = null;
            Load(() =>
            {
                HeartRateObject();
                // The menu is pointed at the manager. It shows a red not Connected message after
                // one frame and turns green once the two broadcasts of 0.5 s arrive.
                Add<AntMenuUI>(new GameObject("Menu"), ("combinerManager", manager), ("statusText", status = Text("Status")));
            });

            EngineHost.RunFrame(1f / 60f);
            Assert.Equal("Heart Rate Sensor not Connected!", status.text);
            Assert.Equal(Color.red, status.color);

            RunWithSensor(0.5f, 72);
            Assert.Equal("Heart Rate Sensor Connected!", status.text);
            Assert.Equal(Color.green, status.color);
        }

        /// <summary>
        /// C# lambdas cannot assign out parameters, so the Load callback fills locals that are
        /// copied into the outs afterwards.
        /// </summary>
        private AntHeartRateCalibrationController CalibrationScene(out TMP_Text countdown, out TMP_Text bpm, out TMP_Text info)
        {
            TMP_Text countdownText = null, bpmText = null, infoText = null;
            AntHeartRateCalibrationController controller = null;
            // Registers a Game scene for the controller's sceneToLoad; the tests themselves run in
            // the Test scene.
            EngineHost.RegisterScene("Game", () => new GameObject("Game"));
            Load(() =>
            {
                GameObject heartRate = new GameObject("HeartRate");
                // The provider is set through its field rather than UseAntPlus, and calibration
                // lasts 3 s.
                manager = Add<HeartRateSourceManager>(heartRate, ("activeProvider", HeartRateSourceManager.Provider.AntPlus));
                history = Add<AntHeartRateHistory>(heartRate);
                GameObject root = new GameObject("AntCalibration");
                controller = Add<AntHeartRateCalibrationController>(root, ("sceneToLoad", "Game"), ("calibrationDurationSeconds", 3f));
                Add<AntHeartRateCalibrationUI>(root, ("countdownText", countdownText = Text("Countdown")), ("bpmText", bpmText = Text("Bpm")), ("infoText", infoText = Text("Info")));
            });
            countdown = countdownText;
            bpm = bpmText;
            info = infoText;
            return controller;
        }

        private void RunReporting(float seconds, float bpm)
        {
            // One report precedes each 0.1 s frame, so 1.1 s sends 11 reports; the 0.001 margin
            // stops float drift from adding another.
            for (float elapsed = 0f; elapsed < seconds - 0.001f; elapsed += 0.1f)
            {
                manager.ReportHeartRateFromAnt(bpm);
                EngineHost.RunFrame(0.1f);
            }
        }

        [Fact]
        public void CalibrationSetsTheBaselineWithoutSpikesAndLoadsTheGame()
        {
            AntHeartRateCalibrationController controller = CalibrationScene(out TMP_Text countdown, out TMP_Text bpm, out TMP_Text info);
            // Clicking start before any bpm has been reported leaves the controller idle with its
            // prompt.
            UnityEngine.Object.FindAnyObjectByType<AntHeartRateCalibrationUI>().OnStartCalibrationClicked();
            EngineHost.RunFrame(0.1f);
            Assert.Equal("Press start to calibrate your resting heart rate.", info.text);
            Assert.False(controller.IsCalibrating);

            // One report first, then StartCalibration begins the 3 s countdown.
            manager.ReportHeartRateFromAnt(70f);
            controller.StartCalibration();
            Assert.Equal("Sit still and relax while we measure your baseline.", info.text);
            Assert.Equal("3", countdown.text);
            RunReporting(1.1f, 70f);
            Assert.Equal("2", countdown.text);
            Assert.Equal("70 BPM", bpm.text);
            // A 1 s spike to 100 falls inside the window, yet the baseline comes out 70 in both
            // manager and history, so the spike is left out.
            RunReporting(1f, 100f);
            RunReporting(1f, 70f);

            Assert.Equal("Calibration complete. Baseline set to 70 BPM.", info.text);
            Assert.Equal(70f, manager.BaselineHeartRate);
            Assert.Equal(70f, history.BaselineHeartRate);
            Assert.Equal("Done", countdown.text);
            // The scene is still Test right after calibration; Game loads only after about another
            // second.
            Assert.Equal("Test", EngineHost.CurrentScene);
            EngineHost.Run(1.2f, 0.1f);
            Assert.Equal("Game", EngineHost.CurrentScene);
        }

        [Fact]
        public void CalibrationCanBeCancelledAndFailsWithoutSamples()
        {
            AntHeartRateCalibrationController controller = CalibrationScene(out TMP_Text countdown, out _, out TMP_Text info);
            manager.ReportHeartRateFromAnt(70f);
            controller.StartCalibration();
            RunReporting(1f, 70f);

            // Cancelling mid-run resets the countdown text to -- and stops the manager tracking.
            UnityEngine.Object.FindAnyObjectByType<AntHeartRateCalibrationUI>().OnCancelCalibrationClicked();
            Assert.Equal("Calibration cancelled.", info.text);
            Assert.Equal("--", countdown.text);
            Assert.False(manager.IsTracking);

            // Connected but with no reports, a full 3.1 s run fails, leaves the baseline at 0 and
            // loads no scene.
            manager.SetConnected(true);
            controller.StartCalibration();
            EngineHost.Run(3.1f, 0.1f);
            Assert.Equal("Calibration failed (no valid samples). Please try again.", info.text);
            Assert.Equal(0f, manager.BaselineHeartRate);
            Assert.Equal("Test", EngineHost.CurrentScene);
        }

        [Fact]
        public void SelectorShowsTheRootOfTheActiveProvider()
        {
            GameObject ant = null, pulsoid = null, none = null;
            Load(() =>
            {
                manager = Add<HeartRateSourceManager>(new GameObject("HeartRate"));
                Add<HeartRateCalibrationSelector>(new GameObject("Selector"), ("antCalibrationRoot", ant = new GameObject("Ant")),
                    ("pulsoidCalibrationRoot", pulsoid = new GameObject("Pulsoid")), ("noProviderRoot", none = new GameObject("None")));
            });

            EngineHost.RunFrame(0.1f);
            // With no provider only the none root is active; each switch shows exactly its own
            // root after one frame.
            Assert.Equal((false, false, true), (ant.activeSelf, pulsoid.activeSelf, none.activeSelf));
            manager.UseAntPlus();
            EngineHost.RunFrame(0.1f);
            Assert.Equal((true, false, false), (ant.activeSelf, pulsoid.activeSelf, none.activeSelf));
            manager.UsePulsoid();
            EngineHost.RunFrame(0.1f);
            Assert.Equal((false, true, false), (ant.activeSelf, pulsoid.activeSelf, none.activeSelf));
        }

        [Fact]
        public void ProviderSwitchEnablesOnlyItsComponentAndResetsListeners()
        {
            PulsoidHeartRate pulsoid = null;
            Load(() =>
            {
                HeartRateObject();
                // The test checks only whether this component is enabled.
                pulsoid = Add<PulsoidHeartRate>(manager.gameObject, ("latestHeartRateUrl", "http://127.0.0.1:1/unused"));
            });
            // This report comes before any listener is attached and before a provider is chosen.
            manager.ReportHeartRateFromAnt(80f);
            List<string> events = new List<string>();
            manager.OnProviderChanged += provider => events.Add("provider " + provider);
            manager.OnHeartRateBpm += bpm => events.Add("bpm " + bpm);
            manager.OnConnectionChanged += connected => events.Add("connected " + connected);

            manager.UseAntPlus();
            Assert.True(antHeartRate.enabled);
            Assert.False(pulsoid.enabled);
            // Choosing AntPlus raises the provider change first, then a 0 bpm and a disconnected
            // event, so listeners start from a cleared state.
            Assert.Equal(new[] { "provider AntPlus", "bpm 0", "connected False" }, events);

            manager.UsePulsoid();
            Assert.False(antHeartRate.enabled);
            Assert.True(pulsoid.enabled);
            // UseNone leaves both sources disabled.
            manager.UseNone();
            Assert.False(antHeartRate.enabled || pulsoid.enabled);
        }

        [Fact]
        public void ManagerIgnoresInactiveProvidersAndDerivesTheFearState()
        {
            Load(() => HeartRateObject());
            FearState reported = FearState.Calm;
            manager.OnFearStateChanged += (state, bpm) => reported = state;
            manager.UseAntPlus();
            manager.SetBaseline(70f);

            // With AntPlus active, a Pulsoid report is ignored and the bpm stays 0.
            manager.ReportHeartRateFromPulsoid(90f);
            Assert.Equal(0f, manager.CurrentBpm);
            manager.ReportHeartRateFromAnt(84f);
            Assert.Equal(84f, manager.CurrentBpm);
            // 84 is 1.2 times the baseline of 70, giving Medium both as the current state and
            // through OnFearStateChanged.
            Assert.Equal(FearState.Medium, manager.CurrentFearState);
            Assert.Equal(FearState.Medium, reported);

            // The manager's bands match the history's: 73 Calm, 74 Low, 101.5 High, 120 Panic
            // against baseline 70.
            Assert.Equal(FearState.Calm, manager.GetFearStateForBpm(73f));
            Assert.Equal(FearState.Low, manager.GetFearStateForBpm(74f));
            Assert.Equal(FearState.High, manager.GetFearStateForBpm(101.5f));
            Assert.Equal(FearState.Panic, manager.GetFearStateForBpm(120f));

            // With the baseline cleared, the fallback is the history's resting rate of 79.2, so 84
            // now gives Low instead of Medium.
            manager.ClearBaseline();
            history.AddEntry(new AntHeartRateSample(60f, 1000));
            Assert.Equal(79.2f, history.RestingHeartRate, 3);
            Assert.Equal(FearState.Low, manager.GetFearStateForBpm(84f));
        }

        [Fact]
        public void StopTrackingAndDisconnectClearTheBpm()
        {
            Load(() => HeartRateObject());
            manager.UseAntPlus();
            manager.ReportHeartRateFromAnt(80f);
            Assert.True(manager.IsTracking && manager.IsConnected);

            // StopTracking clears the bpm; a later report followed by SetConnected(false) also
            // ends with 0 bpm and no tracking.
            manager.StopTracking();
            Assert.Equal(0f, manager.CurrentBpm);
            Assert.False(manager.IsTracking);

            manager.ReportHeartRateFromAnt(80f);
            manager.SetConnected(false);
            Assert.Equal(0f, manager.CurrentBpm);
            Assert.False(manager.IsTracking);
        }
    }
}
