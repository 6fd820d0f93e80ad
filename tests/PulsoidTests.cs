/*
 * Drives the heart rate components against a local Pulsoid server, running engine frames in real
 * time so that polling requests can finish. Each test starts the server on a free loopback port,
 * then loads a scene built by HeartRateObject, optionally with calibration UI on top. The tests
 * cover live readings and history tracking, failed requests, a full calibration that loads the
 * next scene, and calibration failures.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PulsoidStandIn;
using TMPro;
using UnityEngine;
using VelleLia.HeartRate;
using VelleLia.HeartRate.Pulsoid;
using VelleLia.HeartRate.UI;
using Xunit;

namespace Game.Tests
{
    public class PulsoidTests : EngineTest
    {
        /// <summary>
        /// Set by HeartRateObject while the scene layout runs, so they are only usable after Load.
        /// </summary>
        private HeartRateSourceManager manager;
        private PulsoidHeartRate pulsoid;
        private PulsoidHeartRateHistory history;

        private static PulsoidServer StartServer()
        {
            // Binding to port 0 lets the OS choose a free port, and stopping the probe frees that
            // port so the server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new PulsoidServer(port);
        }

        private void HeartRateObject(string url, bool withPulsoid = true, bool withHistory = true)
        {
            GameObject heartRate = new GameObject("HeartRate");
            manager = Add<HeartRateSourceManager>(heartRate);
            if (withPulsoid)
            {
                // A poll interval of 0.05 seconds makes several requests fit into the few frames
                // each RunUntil waits.
                pulsoid = Add<PulsoidHeartRate>(heartRate, ("latestHeartRateUrl", url), ("accessToken", "test-token"), ("pollInterval", 0.05f));
            }

            if (withHistory)
            {
                history = Add<PulsoidHeartRateHistory>(heartRate);
            }
        }

        /// <summary>Runs frames in real time, as the game does, until the condition holds.</summary>
        private static void RunUntil(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Caps each wait at 10 seconds of wall time, so a server that never answers fails
                // the test.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                EngineHost.RunFrame(1f / 60f);
                // Sleeping about one frame's worth gives the real web requests time to complete
                // between frames.
                Thread.Sleep(16);
            }
        }

        [Fact]
        public void ManagerOnPulsoidReceivesTheServersBpm()
        {
            using PulsoidServer server = StartServer();
            Load(() => HeartRateObject(server.LatestHeartRateUrl));
            server.Bpm = 75;

            manager.UsePulsoid();
            RunUntil(() => manager.CurrentBpm == 75f);
            Assert.Equal(75f, pulsoid.currentHeartRate);
            Assert.True(manager.IsConnected);
            // History stays empty until StartTracking is called, even while readings arrive.
            Assert.Empty(history.History);

            manager.StartTracking();
            server.Bpm = 90;
            RunUntil(() => manager.CurrentBpm == 90f && history.History.Count > 0);
            Assert.Equal(90f, history.History[history.History.Count - 1].heartRate);
        }

        [Fact]
        public void FailedRequestsWarnAndKeepTheLastValue()
        {
            using PulsoidServer server = StartServer();
            Load(() => HeartRateObject(server.LatestHeartRateUrl));
            manager.UsePulsoid();
            // Before any Bpm is set, the test expects a logged 412 status while the reading stays
            // at 0.
            RunUntil(() => EngineHost.Logs.Exists(l => l.Contains("412")));
            Assert.Equal(0f, pulsoid.currentHeartRate);

            server.Bpm = 80;
            RunUntil(() => pulsoid.currentHeartRate == 80f);
            // Clearing the token makes later polls fail, as the 401 log shows; the extra half
            // second covers about ten more polls, and the reading must stay at 80, not 95.
            EngineHost.Set(pulsoid, "accessToken", "");
            server.Bpm = 95;
            RunUntil(() => EngineHost.Logs.Exists(l => l.Contains("401")));
            EngineHost.Run(0.5f);
            Assert.Equal(80f, pulsoid.currentHeartRate);
        }

        /// <summary>
        /// Indices 0–3 of texts belong to HRPulsoidDemoCalibration (status, timer, current,
        /// baseline) and 4–6 to JEPulsoidCalibrationUI (heart rate, status, timer).
        /// </summary>
        private PulsoidHeartRateCalibrationController CalibrationScene(string url, bool withPulsoid, bool withHistory, float seconds, out TMP_Text[] texts)
        {
            TMP_Text[] made = new TMP_Text[7];
            TMP_Text Text(int index) => made[index] = new GameObject("Text" + index).AddComponent<TextMeshProUGUI>();
            PulsoidHeartRateCalibrationController controller = null;
            // Registers the Game scene so the demo component has a target when it loads the next
            // scene.
            EngineHost.RegisterScene("Game", () => new GameObject("Game"));
            Load(() =>
            {
                HeartRateObject(url, withPulsoid, withHistory);
                GameObject root = new GameObject("PulsoidCalibration");
                controller = Add<PulsoidHeartRateCalibrationController>(root, ("calibrationDurationSeconds", seconds));
                Add<HRPulsoidDemoCalibration>(root, ("statusText", Text(0)), ("timerText", Text(1)), ("currentBpmText", Text(2)),
                    ("baselineText", Text(3)), ("loadNextSceneAfterCalibration", true), ("nextSceneName", "Game"));
                Add<JEPulsoidCalibrationUI>(root, ("heartRateText", Text(4)), ("statusText", Text(5)), ("timerText", Text(6)));
            });
            // Copied out after Load because a lambda cannot capture an out parameter.
            texts = made;
            return controller;
        }

        [Fact]
        public void CalibrationShowsCountdownLiveBpmAndBaselineThenLoadsTheNextScene()
        {
            using PulsoidServer server = StartServer();
            server.Bpm = 72;
            PulsoidHeartRateCalibrationController controller = CalibrationScene(server.LatestHeartRateUrl, true, true, 3f, out TMP_Text[] texts);
            // One frame lets the components start and show the idle prompt before anything else
            // runs.
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal("Press start to begin heart rate calibration.", texts[0].text);
            manager.UsePulsoid();
            RunUntil(() => pulsoid.currentHeartRate == 72f);

            controller.BeginCalibration();
            Assert.Equal("Sit still and relax. Calibrating baseline heart rate...", texts[0].text);
            Assert.Equal("Time left: 3s", texts[1].text);
            Assert.Equal("Calibrating...", texts[5].text);
            // Status and timer texts change at once in BeginCalibration, but live values need a
            // frame.
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal("Current: 72 bpm", texts[2].text);
            Assert.Equal("72 BPM", texts[4].text);
            Assert.Equal("3s", texts[6].text);

            // The three-second calibration runs in real time while the server keeps returning 72.
            RunUntil(() => !controller.IsCalibrating);

            Assert.True(controller.CalibrationCompleted);
            Assert.Equal("Calibration complete!", texts[0].text);
            Assert.Equal("Baseline: 72 bpm", texts[3].text);
            Assert.Equal("Calibration complete.", texts[5].text);
            Assert.Equal("0s", texts[6].text);
            Assert.Equal(72f, history.BaselineHeartRate);
            Assert.Equal(72f, manager.BaselineHeartRate);
            Assert.Equal("Game", EngineHost.CurrentScene);
        }

        [Fact]
        public void CalibrationFailuresShowTheirReasons()
        {
            (string demo, string ui) Failure(bool withPulsoid, bool withHistory)
            {
                // Each case shares one test, so the engine is reset by hand before building a new
                // scene.
                EngineHost.Reset();
                PulsoidHeartRateCalibrationController controller = CalibrationScene("http://127.0.0.1:1/unused", withPulsoid, withHistory, 1f, out TMP_Text[] texts);
                EngineHost.RunFrame(1f / 60f);
                controller.BeginCalibration();
                // Runs just past the one-second duration so calibration ends and reports its
                // result.
                EngineHost.Run(1.1f);
                Assert.False(controller.CalibrationCompleted);
                return (texts[0].text, texts[5].text);
            }

            Assert.Equal(("Error: No HeartRateHistory found.", "Pulsoid heart rate history was not found."), Failure(true, false));
            Assert.Equal(("Error: No PulsoidHeartRate found.", "Pulsoid heart rate source was not found."), Failure(false, true));
            // With both components present, the asserts expect too few samples to form a baseline.
            Assert.Equal(("Not enough data. Please try calibration again.", "Not enough heart rate samples. Try calibrating again."), Failure(true, true));
        }
    }
}
