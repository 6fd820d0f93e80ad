/*
 * Drives the anomaly, heart-rate and final-sequence scripts through the engine stubs. Each test
 * builds its scene inside Load, steps time with EngineHost.Run or RunFrame, presses keys with
 * EngineHost.Press, and then checks activity flags, counters, UI state, the current scene and the
 * lines in EngineHost.Logs. The helpers build four things: carousel anomalies with a Collider on
 * layer 8; a handler that waits for StartAnomalySystem unless told otherwise; a player
 * investigator whose mask holds only that layer; and a final-sequence controller that needs two
 * finds. Component fields are given to Add as name and value pairs, and the caller's pairs come
 * after the helper's defaults.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VelleLia.Anomalies;
using VelleLia.HeartRate;
using VelleLia.HeartRate.Ant;
using Xunit;

namespace Game.Tests
{
    public class AnomalyTests : EngineTest
    {
        /// <summary>
        /// Objects on this layer fall inside the player's mask 1 &lt;&lt; 8 = 256; one test moves
        /// an anomaly to layer 0 to show that the mask leaves it out.
        /// </summary>
        private const int AnomalyLayer = 8;

        /// <summary>
        /// Builds an anomaly object with a Collider on the anomaly layer; its name also serves as
        /// anomalyName, and the caller's pairs are appended after that pair.
        /// </summary>
        private static CarouselAnomaly Carousel(string name, Vector3 position, params (string, object)[] fields)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.position = position;
            gameObject.layer = AnomalyLayer;
            gameObject.AddComponent<Collider>();
            // The (object) cast makes the first array (string, object)[] so Concat can take the
            // caller's pairs; without it the element type would be (string, string).
            return Add<CarouselAnomaly>(gameObject, new[] { ("anomalyName", (object)name) }.Concat(fields).ToArray());
        }

        /// <summary>
        /// Automatic start is off by default so a test starts the system itself; the first handler
        /// test passes startAutomatically true after this default and expects spawning, so a later
        /// pair wins over an earlier one.
        /// </summary>
        private static AnomalyHandler Handler(List<AnomalyBase> anomalies, params (string, object)[] fields) =>
            Add<AnomalyHandler>(new GameObject("Handler"), new[] { ("anomalies", (object)anomalies), ("startAutomatically", (object)false) }.Concat(fields).ToArray());

        private static AnomalyInvestigator Player(Vector3 position)
        {
            GameObject player = new GameObject("Player");
            player.transform.position = position;
            // The mask holds only the anomaly layer.
            return Add<AnomalyInvestigator>(player, ("anomalyLayer", (LayerMask)(1 << AnomalyLayer)));
        }

        /// <summary>
        /// Two finds are needed; a new empty UnityEvent is passed when the caller gives none.
        /// </summary>
        private static AnomalyFinalSequenceController FinalSequence(CarouselAnomaly[] carousels, UnityEvent finalEvent = null) =>
            Add<AnomalyFinalSequenceController>(new GameObject("FinalSequence"), ("amountOfAnomaliesNeeded", 2),
                ("nonJumpscareAnomalies", carousels), ("finalSequenceBehaviours", finalEvent ?? new UnityEvent()));

        [Fact]
        public void HandlerSpawnsAfterTheDelayAndCountsResolutions()
        {
            CarouselAnomaly a = null, b = null;
            AnomalyHandler handler = null;
            Load(() =>
            {
                a = Carousel("A", Vector3.zero);
                b = Carousel("B", Vector3.zero);
                handler = Handler(new List<AnomalyBase> { a, b }, ("startAutomatically", true), ("minDelay", 2f), ("maxDelay", 3f));
            });

            // 1.9 s is below minDelay 2, so nothing may have spawned yet.
            EngineHost.Run(1.9f);
            Assert.False(a.IsActive || b.IsActive);

            // 1.9 + 1.2 = 3.1 s is past maxDelay 3, so exactly one anomaly must be active.
            EngineHost.Run(1.2f);
            // Which one spawned is random, so the test names whichever is active as the first.
            CarouselAnomaly first = a.IsActive ? a : b;
            CarouselAnomaly second = first == a ? b : a;
            Assert.True(first.IsActive);
            Assert.False(second.IsActive);

            // Investigating counts the find at once, with no frame in between.
            first.Investigate();
            Assert.Equal(1, handler.anomaliesFound);

            // Another 3.1 s covers a full delay again; since by default the same anomaly may not
            // run twice in a row, the other one must be picked.
            EngineHost.Run(3.1f);
            Assert.True(second.IsActive);
            Assert.False(first.IsActive);
        }

        [Fact]
        public void WeightsPickAnomaliesInProportionAndZeroNever()
        {
            CarouselAnomaly light = null, heavy = null, never = null;
            AnomalyHandler handler = null;
            Load(() =>
            {
                light = Carousel("Light", Vector3.zero, ("spawnWeight", 1));
                heavy = Carousel("Heavy", Vector3.zero, ("spawnWeight", 3));
                never = Carousel("Never", Vector3.zero, ("spawnWeight", 0));
                // Allowing repeats keeps the last pick in the pool, so each request draws from the
                // weights alone.
                handler = Handler(new List<AnomalyBase> { light, heavy, never }, ("allowSameAnomalyTwiceInARow", true), ("debugLogs", false));
            });
            handler.StartAnomalySystem();

            int heavyCount = 0;
            // Each round resolves whichever anomaly is active, so the next request starts a new
            // pick instead of waiting behind it.
            for (int i = 0; i < 400; i++)
            {
                handler.RequestRandomAnomaly();
                Assert.False(never.IsActive);
                if (heavy.IsActive)
                {
                    heavyCount++;
                }

                (heavy.IsActive ? heavy : light).Investigate();
            }

            // Weights 1, 3 and 0 sum to 4, so heavy should come up about 3/4 × 400 = 300 times;
            // the range allows 40 either way, and the zero weight must never be picked.
            Assert.InRange(heavyCount, 260, 340);
        }

        [Fact]
        public void QueueStartsInOrderAndDropsRequestsWhenFull()
        {
            CarouselAnomaly a = null, b = null, c = null, d = null;
            AnomalyHandler handler = null;
            Load(() =>
            {
                a = Carousel("A", Vector3.zero);
                b = Carousel("B", Vector3.zero);
                c = Carousel("C", Vector3.zero);
                d = Carousel("D", Vector3.zero);
                // Two queue places: a starts, b and c queue, and d is dropped with the warning
                // checked below.
                handler = Handler(new List<AnomalyBase> { a, b, c, d }, ("maxQueuedAnomalies", 2));
            });
            handler.StartAnomalySystem();

            handler.RequestAnomaly(a);
            handler.RequestAnomaly(b);
            handler.RequestAnomaly(c);
            handler.RequestAnomaly(d);
            Assert.True(a.IsActive);
            Assert.Contains("Warning: [AnomalyHandler] Queue full. Anomaly ignored.", EngineHost.Logs);

            // Resolving the active anomaly starts the next one in queue order, b before c.
            a.Investigate();
            Assert.True(b.IsActive);
            Assert.False(c.IsActive);

            // A miss is counted apart from finds and also frees the slot for the queued c.
            handler.OnAnomalyMissed(b);
            Assert.Equal(1, handler.anomaliesMissed);
            Assert.True(c.IsActive);

            c.Investigate();
            // d was dropped, not queued, so it stays off; the two finds are a and c, while b was
            // counted as missed.
            EngineHost.Run(1f);
            Assert.False(d.IsActive);
            Assert.Equal(2, handler.anomaliesFound);
        }

        [Fact]
        public void JumpscaresNeverOverlap()
        {
            CarouselAnomaly first = null, second = null, carousel = null;
            AnomalyHandler handler = null;
            Load(() =>
            {
                first = Carousel("Scare 1", Vector3.zero, ("isJumpscare", true));
                second = Carousel("Scare 2", Vector3.zero, ("isJumpscare", true));
                carousel = Carousel("Carousel", Vector3.zero);
                // Three active places, so only the jumpscare rule can hold the second scare back.
                handler = Handler(new List<AnomalyBase> { first, second, carousel }, ("maxActiveAnomalies", 3));
            });
            handler.StartAnomalySystem();

            handler.RequestAnomaly(first);
            handler.RequestAnomaly(second);
            handler.RequestAnomaly(carousel);

            // The carousel starts while the second scare waits behind the first.
            Assert.True(first.IsActive);
            Assert.False(second.IsActive);
            Assert.True(carousel.IsActive);

            // Ending the first scare lets the waiting one start.
            first.Investigate();
            Assert.True(second.IsActive);
        }

        [Fact]
        public void LastAnomalyIsSkippedUnlessAllowedTwiceInARow()
        {
            CarouselAnomaly only = null;
            AnomalyHandler handler = null;
            Load(() =>
            {
                only = Carousel("Only", Vector3.zero);
                handler = Handler(new List<AnomalyBase> { only });
            });
            handler.StartAnomalySystem();
            // With a single anomaly, once it has run it is the last pick, and a random request
            // finds nothing valid.
            handler.RequestRandomAnomaly();
            only.Investigate();

            handler.RequestRandomAnomaly();
            Assert.False(only.IsActive);
            Assert.Contains("Warning: [AnomalyHandler] No valid anomaly found.", EngineHost.Logs);

            // Turning the flag on through EngineHost.Set lets the same anomaly run again.
            EngineHost.Set(handler, "allowSameAnomalyTwiceInARow", true);
            handler.RequestRandomAnomaly();
            Assert.True(only.IsActive);
        }

        [Fact]
        public void StoppingAndRestartingSpawning()
        {
            CarouselAnomaly a = null, b = null;
            AnomalyHandler handler = null;
            Load(() =>
            {
                a = Carousel("A", Vector3.zero);
                b = Carousel("B", Vector3.zero);
                // Equal minDelay and maxDelay make the spawn delay exactly 1 s.
                handler = Handler(new List<AnomalyBase> { a, b }, ("startAutomatically", true), ("minDelay", 1f), ("maxDelay", 1f));
            });

            EngineHost.RunFrame(0.1f);
            // After stopping, even an explicit random request plus 3 s, three full delays, start
            // nothing.
            handler.StopAnomalySystem();
            handler.RequestRandomAnomaly();
            EngineHost.Run(3f);
            Assert.False(a.IsActive || b.IsActive);

            // After a restart an anomaly spawns within 1.1 s, just past the 1 s delay.
            handler.RestartSpawningNewAnomalies();
            EngineHost.Run(1.1f);
            Assert.True(a.IsActive || b.IsActive);

            // Stopping new spawns leaves the active anomaly running; once it is resolved, 3 s
            // bring no new one.
            handler.StopSpawningNewAnomalies();
            (a.IsActive ? a : b).Investigate();
            EngineHost.Run(3f);
            Assert.False(a.IsActive || b.IsActive);
        }

        [Fact]
        public void InvestigatorInvestigatesTheNearestActiveAnomalyInReach()
        {
            CarouselAnomaly near = null, far = null, outOfReach = null, otherLayer = null;
            Load(() =>
            {
                // With the player at the origin, near is 1 away, far 1.5, out of reach 2.5, and
                // other layer 1 but on layer 0.
                near = Carousel("Near", new Vector3(1f, 0f, 0f));
                far = Carousel("Far", new Vector3(0f, 0f, 1.5f));
                outOfReach = Carousel("Out of reach", new Vector3(-2.5f, 0f, 0f));
                otherLayer = Carousel("Other layer", new Vector3(0f, 0f, -1f));
                otherLayer.gameObject.layer = 0;
                Player(Vector3.zero);
                FinalSequence(new[] { near });
            });
            near.TriggerAnomaly();
            far.TriggerAnomaly();
            EngineHost.RunFrame(0.1f);

            // The press takes effect in the frame run after it; only the nearest active anomaly,
            // near at 1, is resolved, and far at 1.5 stays on.
            EngineHost.Press(KeyCode.E);
            EngineHost.RunFrame(0.1f);
            Assert.False(near.IsActive);
            Assert.True(far.IsActive);

            far.Investigate();
            outOfReach.TriggerAnomaly();
            otherLayer.TriggerAnomaly();
            // Now only out of reach and other layer are active: 2.5 is beyond the reach, and layer
            // 0 lies outside mask 256 although that object is only 1 away, so nothing is resolved
            // and the log says so.
            EngineHost.Press(KeyCode.E);
            EngineHost.RunFrame(0.1f);
            Assert.True(outOfReach.IsActive);
            Assert.True(otherLayer.IsActive);
            Assert.Contains("No active anomaly nearby.", EngineHost.Logs);
        }

        [Fact]
        public void InvestigatorNeedsNoFinalSequence()
        {
            CarouselAnomaly horse = null;
            Load(() =>
            {
                horse = Carousel("Horse", new Vector3(1f, 0f, 0f));
                Player(Vector3.zero);
            });
            // No final-sequence controller exists in this scene, yet E still resolves the anomaly
            // at distance 1.
            horse.TriggerAnomaly();
            EngineHost.Press(KeyCode.E);
            EngineHost.RunFrame(0.1f);
            Assert.False(horse.IsActive);
        }

        [Fact]
        public void HeartRateStopRuleRefusesUntilEveryConditionHolds()
        {
            HeartRateSourceManager manager = null;
            CarouselAnomaly anomaly = null;
            GameObject warning = null;
            TMP_Text warningText = null;
            Load(() =>
            {
                manager = Add<HeartRateSourceManager>(new GameObject("HeartRate"), ("dontDestroyOnLoad", false));
                warning = new GameObject("Warning");
                warning.SetActive(false);
                warningText = warning.AddComponent<TextMeshProUGUI>();
                anomaly = Carousel("Horse", Vector3.zero, ("warningUI", warning), ("warningText", warningText), ("warningDuration", 3f));
                anomaly.stopMode = AnomalyStopMode.HeartRate;
            });
            anomaly.TriggerAnomaly();

            // Tries to stop the anomaly, asserts that the refusal kept it active, and returns the
            // warning text shown.
            string Refusal()
            {
                anomaly.Investigate();
                Assert.True(anomaly.IsActive);
                return warningText.text;
            }

            // Each step below meets one more condition, so the messages show the order of the
            // checks: provider, tracking, baseline, a reading, then the fear state range.
            Assert.Equal("No heart rate provider is selected.", Refusal());
            // A refusal also shows the warning object, which started hidden.
            Assert.True(warning.activeSelf);
            manager.UseAntPlus();
            Assert.Equal("Heart rate tracking is not active.", Refusal());
            manager.StartTracking();
            Assert.Contains("no calibrated baseline heart rate", Refusal());
            manager.SetBaseline(70f);
            Assert.Equal("No valid heart rate reading is available.", Refusal());
            // 100 bpm against a baseline of 70 gives a fear state outside the default range.
            manager.ReportHeartRateFromAnt(100f);
            Assert.Contains("fear state is not within the required range", Refusal());

            // With warningDuration 3, the warning is hidden again after 3.1 s.
            EngineHost.Run(3.1f);
            Assert.False(warning.activeSelf);

            // 72 bpm, 2 above the baseline, falls in the default range, so the anomaly stops.
            manager.ReportHeartRateFromAnt(72f);
            anomaly.Investigate();
            Assert.False(anomaly.IsActive);
        }

        [Fact]
        public void FearStateRangeIsInclusiveAtBothEnds()
        {
            HeartRateSourceManager manager = null;
            CarouselAnomaly anomaly = null;
            Load(() =>
            {
                manager = Add<HeartRateSourceManager>(new GameObject("HeartRate"), ("dontDestroyOnLoad", false));
                anomaly = Carousel("Horse", Vector3.zero, ("minimumStopFearState", AntHeartRateHistory.FearState.Low), ("maximumStopFearState", AntHeartRateHistory.FearState.Medium));
                anomaly.stopMode = AnomalyStopMode.HeartRate;
            });
            manager.UseAntPlus();
            manager.SetBaseline(70f);

            // Triggers again before each try so every call starts from an active anomaly.
            bool Stops(float bpm)
            {
                manager.ReportHeartRateFromAnt(bpm);
                anomaly.TriggerAnomaly();
                anomaly.Investigate();
                return !anomaly.IsActive;
            }

            // Against the 70 bpm baseline the tested edges sit at 73.5 (5% above) and 98 (40%
            // above): 73 and 98 fail, while 73.5 and 97 stop the anomaly, so both ends of Low to
            // Medium count.
            Assert.False(Stops(73f));
            Assert.True(Stops(73.5f));
            Assert.True(Stops(97f));
            Assert.False(Stops(98f));
        }

        [Fact]
        public void IntensityStopRuleAllowsAtTheLimitAndPenalisesRefusals()
        {
            AnomalyIntensitySystem intensity = null;
            CarouselAnomaly anomaly = null;
            TMP_Text warningText = null;
            Load(() =>
            {
                intensity = Add<AnomalyIntensitySystem>(new GameObject("Intensity"), ("buildWhenAnomaliesActive", false));
                warningText = new GameObject("WarningText").AddComponent<TextMeshProUGUI>();
                anomaly = Carousel("Lights", Vector3.zero, ("warningText", warningText));
                anomaly.stopMode = AnomalyStopMode.Intensity;
            });

            // The trigger takes intensity to 15 and counts one active intensity anomaly.
            anomaly.TriggerAnomaly();
            Assert.Equal(15f, intensity.CurrentIntensity);
            Assert.Equal(1, intensity.ActiveIntensityAnomalyCount);

            // 80 is above the limit of 70, so the stop is refused and a penalty of 10 is added, 80
            // → 90; the message shows the value before the penalty.
            intensity.SetIntensity(80f);
            anomaly.Investigate();
            Assert.True(anomaly.IsActive);
            Assert.Equal(90f, intensity.CurrentIntensity);
            Assert.Equal("Cannot stop Lights. The anomaly is too unstable. Intensity: 80 / 70", warningText.text);

            // Exactly 70 is allowed; the stop lowers intensity by 20, 70 → 50, and the count drops
            // to 0.
            intensity.SetIntensity(70f);
            anomaly.Investigate();
            Assert.False(anomaly.IsActive);
            Assert.Equal(50f, intensity.CurrentIntensity);
            Assert.Equal(0, intensity.ActiveIntensityAnomalyCount);
        }

        [Fact]
        public void AutoFinishWaitsForItsDurationAndTheStopRule()
        {
            AnomalyIntensitySystem intensity = null;
            CarouselAnomaly anomaly = null;
            AnomalyHandler handler = null;
            Load(() =>
            {
                // Building and decay are off so intensity stays at the values the test sets while
                // time runs.
                intensity = Add<AnomalyIntensitySystem>(new GameObject("Intensity"), ("buildWhenAnomaliesActive", false), ("decayWhenNoAnomaliesActive", false));
                // No investigation is needed: the anomaly ends by itself after 2 s, but only when
                // its stop rule allows it.
                anomaly = Carousel("Whisper", Vector3.zero, ("requiresInvestigation", false), ("autoFinishDuration", 2f));
                anomaly.stopMode = AnomalyStopMode.Intensity;
                handler = Handler(new List<AnomalyBase> { anomaly });
            });
            handler.StartAnomalySystem();
            handler.RequestAnomaly(anomaly);
            intensity.SetIntensity(80f);

            // 2.5 s is past the 2 s duration, yet at intensity 80 neither the timer nor an
            // investigation may end it.
            EngineHost.Run(2.5f);
            anomaly.Investigate();
            Assert.True(anomaly.IsActive);

            // Below the limit, one frame is enough for the auto finish, which the handler counts
            // as found.
            intensity.SetIntensity(10f);
            EngineHost.RunFrame(0.1f);
            Assert.False(anomaly.IsActive);
            Assert.Equal(1, handler.anomaliesFound);
        }

        [Fact]
        public void IntensityBuildsWhileIntensityAnomaliesAreActiveAndDecaysOtherwise()
        {
            AnomalyIntensitySystem intensity = null;
            CarouselAnomaly anomaly = null;
            Load(() =>
            {
                intensity = Add<AnomalyIntensitySystem>(new GameObject("Intensity"));
                anomaly = Carousel("Lights", Vector3.zero);
                anomaly.stopMode = AnomalyStopMode.Intensity;
            });

            // From the 15 that a trigger sets, 25 after 5 s means a rise of 2 per second; the
            // third argument of Assert.Equal compares to 3 decimal places.
            anomaly.TriggerAnomaly();
            EngineHost.Run(5f, 0.25f);
            Assert.Equal(25f, intensity.CurrentIntensity, 3);

            intensity.SetIntensity(50f);
            // Stopping lowers 50 by 20 to 30, as in the intensity stop test; with no intensity
            // anomaly left, 5 s of decay take it to 10, a fall of 4 per second.
            anomaly.Investigate();
            Assert.Equal(30f, intensity.CurrentIntensity, 3);
            EngineHost.Run(5f, 0.25f);
            Assert.Equal(10f, intensity.CurrentIntensity, 3);
        }

        [Fact]
        public void WithoutProviderTheHeartRateUiHidesAndAnomaliesStopByIntensity()
        {
            GameObject heartRateUI = null;
            CarouselAnomaly anomaly = null;
            Load(() =>
            {
                Add<HeartRateSourceManager>(new GameObject("HeartRate"), ("dontDestroyOnLoad", false));
                heartRateUI = new GameObject("HeartRateUI");
                anomaly = Carousel("Horse", Vector3.zero);
                anomaly.stopMode = AnomalyStopMode.HeartRate;
                Add<AnomalyIntensitySystem>(new GameObject("Intensity"), ("heartRateUI", heartRateUI), ("anomalyList", new List<AnomalyBase> { anomaly }));
            });

            // One frame with no provider chosen hides the heart-rate UI and moves the anomaly to
            // the intensity rule; StopMode reports this although stopMode was set to HeartRate.
            EngineHost.RunFrame(0.1f);

            Assert.False(heartRateUI.activeSelf);
            Assert.Equal(AnomalyStopMode.Intensity, anomaly.StopMode);
        }

        [Fact]
        public void JumpscareShowsItsImageAndSoundUntilItEnds()
        {
            JumpscareAnomaly jumpscare = null;
            Image image = null;
            AudioSource audio = null;
            Sprite sprite = new Sprite();
            Load(() =>
            {
                image = new GameObject("Image").AddComponent<Image>();
                image.enabled = false;
                GameObject scare = new GameObject("Scare");
                audio = scare.AddComponent<AudioSource>();
                // The clip is 44100 × 3 samples at 44100 Hz, which is 3 s of sound.
                jumpscare = Add<JumpscareAnomaly>(scare, ("requiresInvestigation", false), ("jumpscareImage", image), ("jumpscareSprite", sprite),
                    ("audioSource", audio), ("jumpscareSound", AudioClip.Create("Scream", 44100 * 3, 1, 44100, false)));
            });

            // After 1 s the image is on with the sprite, and the sound is playing.
            jumpscare.TriggerAnomaly();
            EngineHost.Run(1f);
            Assert.True(image.enabled);
            Assert.Same(sprite, image.sprite);
            Assert.True(audio.isPlaying);

            // By 2.1 s, before the 3 s clip is over, the scare has ended, cleared the image and
            // its sprite, and stopped the sound.
            EngineHost.Run(1.1f);
            Assert.False(jumpscare.IsActive);
            Assert.False(image.enabled);
            Assert.Null(image.sprite);
            Assert.False(audio.isPlaying);
        }

        [Fact]
        public void FinalSequenceStartsOnceEnoughAreFoundWithEveryCarouselActive()
        {
            CarouselAnomaly horse = null, lights = null;
            AnomalyHandler handler = null;
            AnomalyFinalSequenceController finalSequence = null;
            int started = 0;
            Load(() =>
            {
                horse = Carousel("Horse", new Vector3(1f, 0f, 0f));
                lights = Carousel("Lights", new Vector3(-1f, 0f, 0f));
                handler = Handler(new List<AnomalyBase> { horse, lights });
                UnityEvent finalEvent = new UnityEvent();
                finalEvent.AddListener(() => started++);
                finalSequence = FinalSequence(new[] { horse, lights }, finalEvent);
                Player(Vector3.zero);
            });
            // Both carousels are active, but one find is one short of the two needed.
            horse.TriggerAnomaly();
            lights.TriggerAnomaly();
            handler.anomaliesFound = 1;
            EngineHost.Run(0.5f);
            Assert.False(finalSequence.FinalSequenceStarted);

            // With two finds the final event fires, and the listener count shows it fired once.
            handler.anomaliesFound = 2;
            EngineHost.Run(0.5f);
            Assert.True(finalSequence.FinalSequenceStarted);
            Assert.Equal(1, started);

            // During the final sequence E resolves nothing, even with horse only 1 away from the
            // player.
            EngineHost.Press(KeyCode.E);
            EngineHost.RunFrame(0.1f);
            Assert.True(horse.IsActive && lights.IsActive);
        }

        [Fact]
        public void FinalSequenceWaitsForEveryCarousel()
        {
            CarouselAnomaly horse = null, lights = null;
            AnomalyHandler handler = null;
            AnomalyFinalSequenceController finalSequence = null;
            Load(() =>
            {
                horse = Carousel("Horse", Vector3.zero);
                lights = Carousel("Lights", Vector3.zero);
                handler = Handler(new List<AnomalyBase> { horse, lights });
                finalSequence = FinalSequence(new[] { horse, lights });
            });
            // Five finds are more than enough, but with only horse active the sequence does not
            // start.
            handler.anomaliesFound = 5;
            horse.TriggerAnomaly();

            EngineHost.Run(1f);

            Assert.False(finalSequence.FinalSequenceStarted);
        }

        [Fact]
        public void DeathCountdownPlaysTheVoiceThenTheScreamThenLoadsCredits()
        {
            GameObject death = null;
            AudioSource audio = null;
            // Credits is registered so the countdown has a scene to load.
            EngineHost.RegisterScene("Credits", () => new GameObject("CreditsText"));
            Load(() =>
            {
                death = new GameObject("Death");
                death.SetActive(false);
                audio = death.AddComponent<AudioSource>();
                // Equal minimum and maximum set the death time to exactly 6 s, as the log line
                // shows.
                Add<FinalSequenceDeathCountdown>(death, ("ringleaderRunVoiceLine", AudioClip.Create("Run", 44100, 1, 44100, false)),
                    ("deathScreamSfx", AudioClip.Create("Scream", 44100, 1, 44100, false)), ("minimumDeathTime", 6f), ("maximumDeathTime", 6f));
            });

            // Activating the object starts the countdown at once: the voice line plays and the
            // chase is logged.
            death.SetActive(true);
            Assert.True(audio.isPlaying);
            Assert.Contains("Final chase started. Player death in 6.0 seconds.", EngineHost.Logs);

            // The scream comes between 3.9 and 4.1 s after activation, while the scene is still
            // Test.
            EngineHost.Run(3.9f);
            Assert.DoesNotContain("Played death scream SFX.", EngineHost.Logs);
            EngineHost.Run(0.2f);
            Assert.Contains("Played death scream SFX.", EngineHost.Logs);
            Assert.Equal("Test", EngineHost.CurrentScene);

            // At 6.1 s, past the 6 s death time, Credits has been loaded.
            EngineHost.Run(2f);
            Assert.Equal("Credits", EngineHost.CurrentScene);
        }
    }
}
