/*
 * Tests scene components on the engine test host: directional speaker volume, a music channel
 * whose linked speakers share one playhead, speaker flutter, a wrapping camera switcher, a Y-axis
 * rotator, the screenshot system, a hold-any-key slider, cube and fence generators and a ping-pong
 * rotation. Each test builds its objects inside Load and sets named fields through name and value
 * pairs. It then advances time with EngineHost.RunFrame or Run and simulated key presses. Volumes,
 * angles, active flags and files written under dataPath are checked afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VelleLia.Audio;
using VelleLia.CameraSystem;
using VelleLia.Core;
using VelleLia.ScreenshotSystem;
using VelleLia.UI;
using VolumetricLightsDemo;
using Xunit;

namespace Game.Tests
{
    public class ComponentTests : EngineTest
    {
        /// <summary>
        /// A mono clip at 44.1 kHz, seconds times 44100 samples long, so Clip(10f) holds 441000
        /// samples.
        /// </summary>
        private static AudioClip Clip(float seconds) => AudioClip.Create("Clip", (int)(seconds * 44100), 1, 44100, false);

        private static GameObject MainCamera(Vector3 position)
        {
            GameObject camera = new GameObject("Camera");
            // Tagged MainCamera so that Unity's main-camera lookup can find it.
            camera.tag = "MainCamera";
            camera.transform.position = position;
            camera.AddComponent<Camera>();
            return camera;
        }

        /// <summary>
        /// Lambdas cannot assign out parameters, so the camera is kept in a local and copied out
        /// after Load.
        /// </summary>
        private AudioSource DirectionalSpeaker(Vector3 listenerPosition, out GameObject listener)
        {
            AudioSource source = null;
            GameObject camera = null;
            Load(() =>
            {
                camera = MainCamera(listenerPosition);
                GameObject speaker = new GameObject("Speaker");
                source = speaker.AddComponent<AudioSource>();
                source.volume = 0.8f;
                // Base volume 0.8 with rear multiplier 0.25 gives the expected 0.2 behind; a 90
                // degree cone reaches 45 degrees either side of forward.
                Add<JEDirectionalSpeaker>(speaker, ("coneAngle", 90f), ("rearVolumeMultiplier", 0.25f));
            });
            listener = camera;
            return source;
        }

        [Fact]
        public void DirectionalSpeakerIsFullInsideItsConeAndQuietBehind()
        {
            // A listener 5 units down -z sits behind the speaker, which faces +z at its default
            // rotation.
            AudioSource source = DirectionalSpeaker(new Vector3(0f, 0f, -5f), out GameObject camera);

            EngineHost.RunFrame(1f / 60f);
            // After one frame the volume is only partway from 0.8 to 0.2, so it eases instead of
            // jumping; 2 s lets it settle.
            Assert.InRange(source.volume, 0.21f, 0.79f);
            EngineHost.Run(2f);
            Assert.Equal(0.2f, source.volume, 3);

            camera.transform.position = new Vector3(0f, 0f, 5f);
            EngineHost.Run(2f);
            Assert.Equal(0.8f, source.volume, 3);

            // A new base volume shows within one frame while the listener is in front.
            UnityEngine.Object.FindAnyObjectByType<JEDirectionalSpeaker>().SetBaseVolume(0.5f);
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal(0.5f, source.volume, 3);
        }

        [Fact]
        public void DirectionalSpeakerConeEdgeIsHalfTheConeAngle()
        {
            AudioSource source = DirectionalSpeaker(Vector3.zero, out GameObject camera);

            // Places the listener 5 units away at the given angle from +z in the XZ plane and
            // returns the volume after 2 s.
            float Volume(float degrees)
            {
                float radians = degrees * MathF.PI / 180f;
                camera.transform.position = new Vector3(MathF.Sin(radians), 0f, MathF.Cos(radians)) * 5f;
                EngineHost.Run(2f);
                return source.volume;
            }

            // Either side of 45 degrees the volume flips between the full 0.8 and the rear 0.2, so
            // the edge is half the 90 degree cone.
            Assert.Equal(0.8f, Volume(44.9f), 3);
            Assert.Equal(0.2f, Volume(45.1f), 3);
        }

        [Fact]
        public void MusicChannelKeepsItsSpeakersOnTheSharedPlayhead()
        {
            JEMusicChannel channel = null;
            JESpeakerLink link = null;
            AudioSource first = null, second = null, other = null;
            Load(() =>
            {
                GameObject channelObject = new GameObject("Channel");
                channel = Add<JEMusicChannel>(channelObject, ("musicClip", Clip(10f)));
                GameObject group = new GameObject("Group");
                GameObject inactive = new GameObject("Inactive");
                inactive.transform.SetParent(group.transform);
                inactive.SetActive(false);
                // One source sits on the active group and one on an inactive child; the link still
                // sets the inactive one to loop with full 3D blend before any frame runs.
                first = group.AddComponent<AudioSource>();
                second = inactive.AddComponent<AudioSource>();
                link = Add<JESpeakerLink>(group, ("channel", channel), ("groupVolumeMultiplier", 0.5f));
                other = new GameObject("Other").AddComponent<AudioSource>();
                Add<JESpeakerLink>(other.gameObject, ("channel", channel));
            });
            // The 0.5 group multiplier already shows on the first source when Load ends.
            Assert.Equal(0.5f, first.volume);
            Assert.True(second.loop);
            Assert.Equal(1f, second.spatialBlend);

            EngineHost.Run(2f);
            Assert.True(first.isPlaying && other.isPlaying);
            Assert.InRange(first.time, 1.95f, 2f);
            Assert.Equal(0.5f, first.volume);

            // A stopped speaker is restarted and a 0.2 s drift on another link is pulled back onto
            // the shared time within one frame; the following 0.03 s offset is left alone, so
            // small drift is tolerated.
            first.Stop();
            other.time += 0.2f;
            EngineHost.RunFrame(1f / 60f);
            Assert.True(first.isPlaying);
            Assert.Equal(first.time, other.time, 4);
            other.time += 0.03f;
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal(first.time + 0.03f, other.time, 3);

            // Channel volume 0.3 times the 0.5 multiplier gives 0.15; the new 5 s clip reaches the
            // speakers and restarts them near its start.
            channel.SetVolume(0.3f);
            channel.SetClip(Clip(5f));
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal(0.15f, first.volume, 4);
            Assert.Equal(5f, first.clip.length);
            Assert.InRange(first.time, 0f, 0.05f);

            // Once its link is destroyed, the group source no longer follows the channel's Stop,
            // while the still-linked source does.
            UnityEngine.Object.Destroy(link);
            EngineHost.RunFrame(1f / 60f);
            channel.Stop();
            Assert.True(first.isPlaying);
            Assert.False(other.isPlaying);

            channel.Play();
            // With the clip set to null, the linked speaker stays silent after Play.
            channel.SetClip(null);
            EngineHost.RunFrame(1f / 60f);
            Assert.False(other.isPlaying);
        }

        [Fact]
        public void SpeakerFlutterSwingsAroundItsAwakeVolume()
        {
            AudioSource source = null;
            Load(() =>
            {
                GameObject speaker = new GameObject("Speaker");
                source = speaker.AddComponent<AudioSource>();
                source.volume = 0.5f;
                // A flutter amount of 0.1 around the 0.5 set before startup gives volumes from
                // 0.45 to 0.55 over 6 s, half the amount either way.
                Add<JESpeakerFlutter>(speaker, ("flutterAmount", 0.1f));
            });

            List<float> volumes = new List<float>();
            for (int frame = 0; frame < 360; frame++)
            {
                EngineHost.RunFrame(1f / 60f);
                volumes.Add(source.volume);
            }

            Assert.Equal(0.45f, volumes.Min(), 3);
            Assert.Equal(0.55f, volumes.Max(), 3);
        }

        [Fact]
        public void CameraSwitcherWrapsAtBothEnds()
        {
            List<Camera> cameras = null;
            Load(() =>
            {
                cameras = Enumerable.Range(0, 3).Select(i => new GameObject("Camera" + i).AddComponent<Camera>()).ToList();
                Add<TempCamSwitcher>(new GameObject("Switcher"), ("cameras", cameras));
            });

            // Presses a key, runs a frame, checks exactly one camera is active and returns its
            // index; KeyCode.None reads the starting camera.
            int Active(KeyCode key)
            {
                EngineHost.Press(key);
                EngineHost.RunFrame(0.1f);
                Assert.Single(cameras, c => c.gameObject.activeSelf);
                return cameras.FindIndex(c => c.gameObject.activeSelf);
            }

            Assert.Equal(0, Active(KeyCode.None));
            // Left from 0 wraps to 2, and right from 2 wraps back to 0.
            Assert.Equal(2, Active(KeyCode.LeftArrow));
            Assert.Equal(0, Active(KeyCode.RightArrow));
            Assert.Equal(1, Active(KeyCode.RightArrow));
        }

        [Fact]
        public void RotatorTurnsBetweenItsLimitsThroughTheWrap()
        {
            Transform rotator = null;
            // At 90 degrees per second, 240 frames (4 s) cover more than one full sweep.
            Load(() => rotator = Add<YAxisBetweenRotator>(new GameObject("Rotator"), ("rotationSpeed", 90f)).transform);

            List<float> angles = new List<float>();
            for (int frame = 0; frame < 240; frame++)
            {
                EngineHost.RunFrame(1f / 60f);
                angles.Add(rotator.localEulerAngles.y);
            }

            // Euler angles come back in 0 to 360, so allowed values are 315 to 360 plus 0 to 45;
            // returning near 45 after reaching 315 shows it swings through 0, not the long way
            // round.
            Assert.DoesNotContain(angles, y => y > 45.01f && y < 314.99f);
            Assert.Contains(angles, y => Math.Abs(y - 45f) < 0.01f);
            Assert.Contains(angles, y => Math.Abs(y - 315f) < 0.01f);
            int firstMinimum = angles.FindIndex(y => Math.Abs(y - 315f) < 0.01f);
            Assert.Contains(angles.Skip(firstMinimum), y => y > 40f && y < 45.01f);
        }

        /// <summary>
        /// The flash group and event list come out through locals because the Load lambda cannot
        /// assign out parameters.
        /// </summary>
        private JEScreenshotSystem Screenshots(out CanvasGroup flash, out List<string> events, params (string, object)[] fields)
        {
            JEScreenshotSystem system = null;
            CanvasGroup group = null;
            List<string> raised = new List<string>();
            Load(() =>
            {
                group = new GameObject("Flash").AddComponent<CanvasGroup>();
                group.alpha = 0f;
                UnityEvent requested = new UnityEvent();
                requested.AddListener(() => raised.Add("requested"));
                UnityEvent saved = new UnityEvent();
                saved.AddListener(() => raised.Add("saved"));
                // Caller fields are appended after the flash group and both events, letting each
                // test add a format or super size.
                system = Add<JEScreenshotSystem>(new GameObject("Screenshots"), new[] { ("flashCanvasGroup", (object)group),
                    ("onScreenshotRequested", requested), ("onScreenshotSaved", saved) }.Concat(fields).ToArray());
            });
            flash = group;
            events = raised;
            return system;
        }

        [Fact]
        public void F12SavesAPngWithTheFlashAndBothEvents()
        {
            Screenshots(out CanvasGroup flash, out List<string> events, ("superSize", 2));

            // F12 shows the flash at full alpha and raises requested in the same frame; saving and
            // fading back finish within 0.2 s.
            EngineHost.Press(KeyCode.F12);
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal(1f, flash.alpha);
            Assert.Equal(new[] { "requested" }, events);
            EngineHost.Run(0.2f);

            Assert.Equal(0f, flash.alpha);
            Assert.Equal(new[] { "requested", "saved" }, events);
            string file = Assert.Single(Directory.GetFiles(Path.Combine(dataPath, "Screenshots")));
            Assert.StartsWith("Screenshot_", Path.GetFileName(file));
            byte[] png = File.ReadAllBytes(file);
            // A PNG begins with 0x89 and PNG; bytes 16 to 19 are the big-endian IHDR width, which
            // superSize 2 doubles from Screen.width.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            Assert.Equal(Screen.width * 2, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
        }

        [Fact]
        public void NamedRequestsAreSanitisedAndDroppedDuringACapture()
        {
            JEScreenshotSystem system = Screenshots(out _, out List<string> events, ("imageFormat", JEScreenshotSystem.ImageFormat.JPG));

            // The name is trimmed and its slashes become underscores, giving .._first_shot.jpg;
            // the second request comes during that capture and is dropped, so one file and one
            // event pair result. A JPEG starts with FF D8.
            system.RequestScreenshot(" ../first/shot ");
            system.RequestScreenshot("second");
            EngineHost.Run(0.2f);

            string file = Assert.Single(Directory.GetFiles(Path.Combine(dataPath, "Screenshots")));
            Assert.Equal(".._first_shot.jpg", Path.GetFileName(file));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(file).Take(2));
            Assert.Equal(new[] { "requested", "saved" }, events);
        }

        [Fact]
        public void HoldingAnyKeyFillsTheSliderAndCompletesOnce()
        {
            Slider slider = null;
            int completed = 0;
            Load(() =>
            {
                slider = new GameObject("Slider").AddComponent<Slider>();
                UnityEvent done = new UnityEvent();
                done.AddListener(() => completed++);
                Add<HoldAnyKeySlider>(new GameObject("Hold"), ("holdSlider", slider), ("onHoldComplete", done));
            });
            // The slider stays hidden until a key is held.
            Assert.False(slider.gameObject.activeSelf);

            EngineHost.Hold(KeyCode.Space);
            // 1 s of holding fills half the slider, so a full hold takes 2 s.
            EngineHost.Run(1f);
            Assert.True(slider.gameObject.activeSelf);
            Assert.Equal(0.5f, slider.value, 2);

            // Releasing empties and hides the slider after one frame.
            EngineHost.Release(KeyCode.Space);
            EngineHost.RunFrame(1f / 60f);
            Assert.Equal(0f, slider.value);
            Assert.False(slider.gameObject.activeSelf);

            EngineHost.Hold(KeyCode.A);
            // 3 s of holding A completes once, with the slider left full.
            EngineHost.Run(3f);
            Assert.Equal(1, completed);
            Assert.Equal(1f, slider.value);
        }

        [Fact]
        public void CubeGenDropsCountPlusOneCubesThenRemovesItself()
        {
            GameObject spawner = null;
            Load(() =>
            {
                spawner = new GameObject("CubeGen");
                spawner.transform.position = new Vector3(0f, 10f, 0f);
                spawner.AddComponent<CubeGen>().count = 3;
            });

            // count 3 gives four cubes, each with a Rigidbody, a Collider and a scale between 0.5
            // and 1.5, after which the generator component is gone.
            EngineHost.Run(1f);

            List<GameObject> cubes = EngineHost.GameObjects.Where(o => o.name == "Cube").ToList();
            Assert.Equal(4, cubes.Count);
            Assert.All(cubes, cube =>
            {
                Assert.NotNull(cube.GetComponent<Rigidbody>());
                Assert.NotNull(cube.GetComponent<Collider>());
                Assert.InRange(cube.transform.localScale.x, 0.5f, 1.5f);
                Assert.Equal(1f, cube.transform.forward.magnitude, 3);
            });
            Assert.Null(spawner.GetComponent<CubeGen>());
            // Unity's overloaded != confirms the GameObject itself survives; only the component
            // was removed.
            Assert.True(spawner != null);
        }

        [Fact]
        public void FenceGenLaysPostsAlongItsStepFromWhereItStarted()
        {
            GameObject spawner = null;
            Load(() =>
            {
                spawner = new GameObject("FenceGen");
                spawner.transform.position = new Vector3(1f, 0f, 0f);
                spawner.AddComponent<FenceGen>().count = 2;
            });
            // After the first frame the spawner moves to x 50, yet posts stay at x 1 where it
            // started, stepping 2 units down z from 0 for count+1 posts, each 4 tall.
            EngineHost.RunFrame(0.05f);
            spawner.transform.position = new Vector3(50f, 0f, 0f);

            EngineHost.Run(1f);

            List<GameObject> posts = EngineHost.GameObjects.Where(o => o.name == "Cube").ToList();
            Assert.Equal(new[] { 0f, -2f, -4f }, posts.Select(p => p.transform.position.z));
            Assert.All(posts, p => Assert.Equal(1f, p.transform.position.x));
            Assert.All(posts, p => Assert.Equal(4f, p.transform.localScale.y));
        }

        [Fact]
        public void ObjectRotatePingPongsBetweenItsAngles()
        {
            Transform rotated = null;
            Load(() => rotated = new GameObject("Light").AddComponent<ObjectRotate>().transform);
            // The end angle is set after Load; at 0.25 s steps y reaches 45 after 1 s, 90 after 2
            // s, and is back at 0 two seconds later.
            UnityEngine.Object.FindAnyObjectByType<ObjectRotate>().endAngles = new Vector3(0f, 90f, 0f);

            EngineHost.Run(1f, 0.25f);
            Assert.Equal(45f, rotated.eulerAngles.y, 2);
            EngineHost.Run(1f, 0.25f);
            Assert.Equal(90f, rotated.eulerAngles.y, 2);
            EngineHost.Run(2f, 0.25f);
            Assert.Equal(0f, rotated.eulerAngles.y, 2);
        }
    }
}
