/*
 * Sets up a headless run of the game and drives it from a script of text commands read from
 * standard input. Main reads optional Pulsoid settings from the arguments, registers one layout
 * method per scene with EngineHost, loads "Menu", and hands each input line to Execute. Execute
 * turns the line into key input, button calls, teleports, scene loads, screen dumps or a simulated
 * ANT+ heart-rate sensor. Each layout method clears the shared shownObjects list and refills it,
 * so PrintScreen reports panels of the scene laid out last. Frames are stepped in RunFor, so hold,
 * release and bpm show their effect on the next command that runs frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VelleLia.Anomalies;
using VelleLia.Audio;
using VelleLia.CameraSystem;
using VelleLia.Core;
using VelleLia.HeartRate;
using VelleLia.HeartRate.Ant;
using VelleLia.HeartRate.Pulsoid;
using VelleLia.HeartRate.UI;
using VelleLia.ScreenshotSystem;
using VelleLia.TimeSystem;
using VelleLia.UI;
using VolumetricLightsDemo;

/// <summary>
/// The host's part of starting the game: lays out each scene as its scene file would, loads
/// "Menu", runs the player loop at 60 frames per game second in real time, and takes the
/// player's commands from standard input, one a line.
/// </summary>
public static class Program
{
    /// <summary>
    /// Frame step in game seconds; RunFor converts wait times into counts of it, so 1 second is 60
    /// frames.
    /// </summary>
    private const float FrameLength = 1f / 60f;
    /// <summary>
    /// Passed as the simulated sensor's device number on every broadcast.
    /// </summary>
    private const ushort SensorDeviceNumber = 0x1234;
    private const byte HeartRateDeviceType = 120;
    /// <summary>
    /// Layer index given to every anomaly object; the investigator's mask is built from the same
    /// constant as 1 &lt;&lt; 8 = 256, so the two stay in step.
    /// </summary>
    private const int AnomalyLayer = 8;

    // Objects a scene shows as panels or pictures; `screen` lists the active ones.
    private static readonly List<GameObject> shownObjects = new List<GameObject>();

    /// <summary>
    /// Set from --pulsoid-url; while null, the Pulsoid component keeps its serialized URL.
    /// </summary>
    private static string pulsoidUrl;
    private static string pulsoidToken;
    /// <summary>
    /// Simulated sensor rate set by the bpm command; 0 or less stops broadcasts.
    /// </summary>
    private static int sensorBpm;
    /// <summary>
    /// Advanced on each broadcast and, being a byte, wraps from 255 to 0.
    /// </summary>
    private static byte beatCount;
    /// <summary>
    /// Unscaled game time at which the next sensor broadcast is due.
    /// </summary>
    private static float nextBroadcast;

    public static void Main(string[] args)
    {
        // Arguments are read as flag and value pairs, so an unknown flag also consumes the word
        // after it and a lone last word is ignored; "--verbose --pulsoid-url u" pairs "--verbose"
        // with "--pulsoid-url" and drops "u".
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--pulsoid-url")
            {
                pulsoidUrl = args[i + 1];
            }
            else if (args[i] == "--pulsoid-token")
            {
                pulsoidToken = args[i + 1];
            }
        }

        // Layouts are registered before the first LoadScene so that any later load by name, from
        // the load command or from the layouts' own events, has a layout to build.
        EngineHost.RegisterScene("Menu", LayOutMenu);
        EngineHost.RegisterScene("Game", LayOutGame);
        EngineHost.RegisterScene("Credits", LayOutCredits);
        EngineHost.RegisterScene("VolumetricLights", LayOutVolumetricLights);
        EngineHost.LoadScene("Menu");

        string line;
        // Runs until standard input ends, when ReadLine returns null.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without an echo, so scripts can
            // carry notes.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            // Echoes each command so the output shows which command produced which lines.
            Console.WriteLine("> " + line);
            // Splits off only the first word: "click pulsoid-calibrate" gives command "click" and
            // argument "pulsoid-calibrate", and an argument may itself contain spaces.
            string[] words = line.Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
            try
            {
                // Bad numbers raise FormatException and unknown key names raise ArgumentException
                // from Enum.Parse; both are reported and the loop goes on, while any other
                // exception leaves Main and ends the run.
                Execute(words[0], argument);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                Console.WriteLine($"Can't read '{line}': {e.Message}");
            }
        }
    }

    private static void Execute(string command, string argument)
    {
        switch (command)
        {
            case "wait":
                // Seconds are parsed with a dot as decimal separator whatever the machine culture;
                // "wait 0.5" runs 30 frames.
                RunFor(float.Parse(argument, CultureInfo.InvariantCulture));
                break;
            case "press":
                // Enum.Parse matches KeyCode names case-sensitively, so "Space" works and "space"
                // fails; one frame follows so the game sees the press.
                EngineHost.Press(Enum.Parse<KeyCode>(argument));
                RunFor(FrameLength);
                break;
            case "hold":
                // Hold and release only change key state and run no frame, so a following wait is
                // what lets the game see them.
                EngineHost.Hold(Enum.Parse<KeyCode>(argument));
                break;
            case "release":
                EngineHost.Release(Enum.Parse<KeyCode>(argument));
                break;
            case "bpm":
                // Only stored here; RunFor starts or stops broadcasting from the next frame it
                // runs.
                sensorBpm = int.Parse(argument, CultureInfo.InvariantCulture);
                break;
            case "click":
                Click(argument);
                break;
            case "goto":
                GoTo(argument);
                break;
            case "load":
                // One frame is run after the request, as Unity finishes a LoadScene call in the
                // following frame.
                SceneManager.LoadScene(argument);
                RunFor(FrameLength);
                break;
            case "screen":
                PrintScreen();
                break;
            default:
                // Unknown commands are reported and skipped instead of thrown.
                Console.WriteLine($"Unknown command '{command}'. Commands: wait, press, hold, release, bpm, click, goto, load, screen.");
                break;
        }
    }

    /// <summary>Runs frames in real time; the ANT+ sensor broadcasts four times a second.</summary>
    private static void RunFor(float seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Rounds to whole frames with at least one: 0.1 s gives 6 frames, 0.01 s rounds to 1, and
        // 0 or a negative time still runs one.
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameLength));
        for (int frame = 1; frame <= frames; frame++)
        {
            // Uses unscaled time, so broadcasts keep their quarter-second spacing when the game
            // changes its time scale.
            if (sensorBpm > 0 && Time.unscaledTime >= nextBroadcast)
            {
                // Schedules from the current time instead of adding to the old due time, so a late
                // frame pushes later broadcasts back rather than bunching them.
                nextBroadcast = Time.unscaledTime + 0.25f;
                beatCount++;
                // The payload carries the beat count and the rate, cast to a byte, in its last two
                // bytes.
                AntManager.Instance.Broadcast(SensorDeviceNumber, HeartRateDeviceType, 1, new byte[] { 0x04, 0, 0, 0, 0, 0, beatCount, (byte)sensorBpm });
            }

            EngineHost.RunFrame(FrameLength);
            // Each frame's due time is measured from the start of the whole run, so a slow frame
            // is made up by shorter sleeps later; frame 3 is due at 50 ms, so with 40 ms elapsed
            // it sleeps 10.
            int due = (int)(frame * FrameLength * 1000f - clock.ElapsedMilliseconds);
            if (due > 0)
            {
                Thread.Sleep(due);
            }
        }
    }

    private static void Click(string button)
    {
        // Each button name maps to the call its on-screen button would make; On yields null when
        // the current scene has no such component.
        Action press = button switch
        {
            "ant" => On<HeartRateSourceManager>(t => t.UseAntPlus()),
            "pulsoid" => On<HeartRateSourceManager>(t => t.UsePulsoid()),
            "none" => On<HeartRateSourceManager>(t => t.UseNone()),
            "calibrate" => On<AntHeartRateCalibrationUI>(t => t.OnStartCalibrationClicked()),
            "cancel" => On<AntHeartRateCalibrationUI>(t => t.OnCancelCalibrationClicked()),
            "pulsoid-calibrate" => On<PulsoidHeartRateCalibrationController>(t => t.BeginCalibration()),
            "tracking" => On<AntHeartRateHandlerUI>(t => t.OnToggleTrackingClicked()),
            "analytics" => On<AntHeartRateHandlerUI>(t => t.OnToggleAnalyticsPanelClicked()),
            "export" => On<AntHeartRateHandlerUI>(t => t.OnExportHistoryClicked()),
            "screenshot" => On<JEScreenshotSystem>(t => t.RequestScreenshot()),
            _ => null
        };

        // Unknown names and buttons whose component is absent from the scene give the same
        // message.
        if (press == null)
        {
            Console.WriteLine($"No button '{button}' on this screen.");
            return;
        }

        press();
        // One frame lets the component react before the next command.
        RunFor(FrameLength);
    }

    /// <summary>The button's call on the scene's component, or null when the scene has none.</summary>
    private static Action On<T>(Action<T> call) where T : UnityEngine.Object
    {
        // FindAnyObjectByType skips inactive objects by default, so a button on a hidden panel
        // counts as missing; the target is found once and captured, and Unity's null check also
        // treats a destroyed object as missing.
        T target = UnityEngine.Object.FindAnyObjectByType<T>();
        return target != null ? () => call(target) : null;
    }

    /// <summary>The player's movement is not in the scripts: this puts the player beside the object.</summary>
    private static void GoTo(string name)
    {
        // Matches the first object with exactly that name, such as "Carousel Horse".
        GameObject target = EngineHost.GameObjects.FirstOrDefault(o => o.name == name);
        GameObject player = EngineHost.GameObjects.FirstOrDefault(o => o.name == "Player");
        if (target == null || player == null)
        {
            Console.WriteLine($"Can't go to '{name}' here.");
            return;
        }

        // Places the player one unit along +x from the target, at the target's height.
        player.transform.position = target.transform.position + new Vector3(1f, 0f, 0f);
        // Only direct children are moved, each to the player's own position, so any offset a child
        // had, such as the camera's, is lost.
        foreach (GameObject child in EngineHost.GameObjects.Where(o => o.transform.parent == player.transform))
        {
            child.transform.position = player.transform.position;
        }
    }

    private static void PrintScreen()
    {
        // One snapshot of active objects feeds the camera heading, the text section and the image
        // section.
        List<GameObject> active = EngineHost.GameObjects.Where(o => o.activeInHierarchy).ToList();
        // The camera name comes from Camera.main, which needs the MainCamera tag, else from the
        // first enabled camera on an active object, else "none".
        Console.WriteLine($"--- screen: scene {EngineHost.CurrentScene}, camera {Camera.main?.name ?? active.Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled)?.name ?? "none"} ---");
        // Lists only enabled text with content, with line breaks turned into spaces, so the empty
        // fields created by Text stay out until the game fills them.
        foreach (TMP_Text text in active.Select(o => o.GetComponent<TMP_Text>()).Where(t => t != null && t.enabled && t.text.Length > 0))
        {
            Console.WriteLine($"  text  {text.name}: \"{text.text.Replace("\n", " ")}\" {text.color}");
        }

        // Panels come only from objects registered with Shown; the null check skips any destroyed
        // since, and inactive ones are left out.
        foreach (GameObject shown in shownObjects.Where(o => o != null && o.activeInHierarchy))
        {
            Slider slider = shown.GetComponent<Slider>();
            CanvasGroup group = shown.GetComponent<CanvasGroup>();
            // A CanvasGroup at alpha 0 hides the panel, so FlashPanel is listed only while the
            // flash is visible; a slider adds its value as a percentage, 0.5 printing as 50%.
            if (group == null || group.alpha > 0f)
            {
                Console.WriteLine($"  panel {shown.name}" + (slider != null ? $" ({slider.value:0%})" : string.Empty));
            }
        }

        // Only enabled images are listed, so JumpscareImage stays out until something enables it.
        foreach (Image image in active.Select(o => o.GetComponent<Image>()).Where(i => i != null && i.enabled))
        {
            Console.WriteLine($"  image {image.name}: {image.sprite?.name ?? "no sprite"}");
        }
    }

    /// <summary>
    /// Adds the component, then writes each named field through EngineHost.Set in the order given;
    /// the tuple names are the component's field names.
    /// </summary>
    private static T Add<T>(GameObject gameObject, params (string field, object value)[] fields) where T : Component
    {
        T component = gameObject.AddComponent<T>();
        foreach ((string field, object value) in fields)
        {
            EngineHost.Set(component, field, value);
        }

        return component;
    }

    private static GameObject Child(string name, GameObject parent, bool active = true)
    {
        GameObject child = new GameObject(name);
        // A null parent leaves the object at the scene root, as the credits text does.
        child.transform.SetParent(parent?.transform);
        // Passing false creates the object hidden, for panels and visuals that the game turns on
        // later.
        child.SetActive(active);
        return child;
    }

    private static TMP_Text Text(string name, GameObject parent, string content = "")
    {
        TMP_Text text = Child(name, parent).AddComponent<TextMeshProUGUI>();
        text.text = content;
        return text;
    }

    private static GameObject Shown(GameObject gameObject)
    {
        // Registers the object for the panel section of PrintScreen; each layout clears the list
        // first.
        shownObjects.Add(gameObject);
        return gameObject;
    }

    /// <summary>
    /// Wraps a host action as a UnityEvent for serialized event fields such as onHoldComplete.
    /// </summary>
    private static UnityEvent Event(UnityAction action)
    {
        UnityEvent unityEvent = new UnityEvent();
        unityEvent.AddListener(action);
        return unityEvent;
    }

    /// <summary>
    /// Silent mono clip at 44100 Hz whose sample count follows the length, so 1.5 seconds gives
    /// 66150 samples.
    /// </summary>
    private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

    private static void LayOutMenu()
    {
        // Drops the previous scene's panels before this scene registers its own.
        shownObjects.Clear();

        // All heart-rate components share one object; the manager and history references are kept
        // to wire into the UI below.
        GameObject heartRate = new GameObject("HeartRate");
        HeartRateSourceManager manager = Add<HeartRateSourceManager>(heartRate);
        Add<AntHeartRate>(heartRate);
        Add<HeartRateDisplay>(heartRate);
        AntHeartRateHistory history = Add<AntHeartRateHistory>(heartRate);
        PulsoidHeartRate pulsoid = Add<PulsoidHeartRate>(heartRate);
        // Command-line values replace the serialized Pulsoid settings only when they were given.
        if (pulsoidUrl != null)
        {
            EngineHost.Set(pulsoid, "latestHeartRateUrl", pulsoidUrl);
        }

        if (pulsoidToken != null)
        {
            EngineHost.Set(pulsoid, "accessToken", pulsoidToken);
        }

        Add<PulsoidHeartRateHistory>(heartRate);

        GameObject canvas = new GameObject("MenuCanvas");
        Add<AntMenuUI>(Child("SensorStatus", canvas), ("combinerManager", manager), ("statusText", Text("SensorStatusText", canvas)));

        GameObject heartRatePanel = Child("HeartRatePanel", canvas);
        AntHeartRateHandler handler = Add<AntHeartRateHandler>(heartRatePanel);
        // The four stat texts are children of AnalyticsPanel, so PrintScreen lists them only while
        // that panel is active.
        GameObject analytics = Shown(Child("AnalyticsPanel", heartRatePanel));
        Add<AntHeartRateHandlerUI>(heartRatePanel,
            ("heartRateHandler", handler), ("heartRateHistory", history),
            ("bpmText", Text("BpmText", heartRatePanel)), ("fearStateText", Text("FearStateText", heartRatePanel)),
            ("statusText", Text("TrackingStatusText", heartRatePanel)), ("analyticsPanel", analytics),
            ("minText", Text("MinText", analytics)), ("maxText", Text("MaxText", analytics)),
            ("restingText", Text("RestingText", analytics)), ("baselineText", Text("BaselineText", analytics)),
            ("exportResultText", Text("ExportResultText", heartRatePanel)));

        GameObject antRoot = Shown(Child("AntCalibrationPanel", canvas));
        // sceneToLoad names "Game" for the ANT+ calibration, which also gets a five-second window.
        AntHeartRateCalibrationController antCalibration = Add<AntHeartRateCalibrationController>(antRoot,
            ("sourceManager", manager), ("sceneToLoad", "Game"), ("calibrationDurationSeconds", 5f));
        Add<AntHeartRateCalibrationUI>(antRoot, ("calibrationController", antCalibration),
            ("countdownText", Text("CountdownText", antRoot)), ("bpmText", Text("CalibrationBpmText", antRoot)), ("infoText", Text("CalibrationInfoText", antRoot)));

        GameObject pulsoidRoot = Shown(Child("PulsoidCalibrationPanel", canvas));
        // Five seconds here replaces the Pulsoid controller's 15-second default, keeping scripted
        // runs short.
        PulsoidHeartRateCalibrationController pulsoidCalibration = Add<PulsoidHeartRateCalibrationController>(pulsoidRoot,
            ("sourceManager", manager), ("calibrationDurationSeconds", 5f));
        // Two UI components share one Pulsoid controller; HRPulsoidDemoCalibration is the one
        // given the next scene.
        Add<HRPulsoidDemoCalibration>(pulsoidRoot, ("calibrationController", pulsoidCalibration),
            ("statusText", Text("PulsoidStatusText", pulsoidRoot)), ("timerText", Text("PulsoidTimerText", pulsoidRoot)),
            ("currentBpmText", Text("PulsoidCurrentBpmText", pulsoidRoot)), ("baselineText", Text("PulsoidBaselineText", pulsoidRoot)),
            ("loadNextSceneAfterCalibration", true), ("nextSceneName", "Game"));
        Add<JEPulsoidCalibrationUI>(pulsoidRoot, ("calibrationController", pulsoidCalibration),
            ("heartRateText", Text("PulsoidHeartRateText", pulsoidRoot)), ("statusText", Text("PulsoidCalibrationStatusText", pulsoidRoot)),
            ("timerText", Text("PulsoidCalibrationTimerText", pulsoidRoot)));

        GameObject noProviderRoot = Shown(Child("NoProviderPanel", canvas));
        Text("NoProviderText", noProviderRoot, "No heart-rate sensor: hold any key to play.");
        // The slider's object is registered too, so PrintScreen shows its fill percentage.
        Slider slider = Shown(Child("HoldSlider", noProviderRoot)).AddComponent<Slider>();
        // Completing the hold loads "Game" directly through SceneManager.
        Add<HoldAnyKeySlider>(noProviderRoot, ("holdSlider", slider), ("onHoldComplete", Event(() => SceneManager.LoadScene("Game"))));

        // The selector receives the source manager and all three calibration panels.
        Add<HeartRateCalibrationSelector>(Child("CalibrationSelector", canvas), ("sourceManager", manager),
            ("antCalibrationRoot", antRoot), ("pulsoidCalibrationRoot", pulsoidRoot), ("noProviderRoot", noProviderRoot));
    }

    private static void LayOutGame()
    {
        shownObjects.Clear();

        GameObject canvas = new GameObject("GameCanvas");
        GameObject heartRateUI = Shown(Child("HeartRatePanel", canvas));
        // The warning panel starts inactive, so it and its text stay out of the screen dump until
        // something activates it.
        GameObject warningPanel = Shown(Child("WarningPanel", canvas, false));
        TMP_Text warningText = Text("WarningText", warningPanel);
        Image jumpscareImage = Child("JumpscareImage", canvas).AddComponent<Image>();
        // The jumpscare image starts disabled and the flash at alpha 0, so neither appears in
        // PrintScreen at first.
        jumpscareImage.enabled = false;
        CanvasGroup flash = Shown(Child("FlashPanel", canvas)).AddComponent<CanvasGroup>();
        flash.alpha = 0f;

        GameObject handlerObject = new GameObject("AnomalyHandler");
        GameObject jumpscare = Child("Jumpscare", handlerObject);
        // The jumpscare sits 20 units along +z on the anomaly layer with a collider, so the
        // investigator's layer mask covers it.
        jumpscare.transform.position = new Vector3(0f, 0f, 20f);
        jumpscare.layer = AnomalyLayer;
        jumpscare.AddComponent<Collider>();
        JumpscareAnomaly jumpscareAnomaly = Add<JumpscareAnomaly>(jumpscare,
            ("anomalyName", "Jumpscare"), ("isJumpscare", true), ("requiresInvestigation", false),
            ("jumpscareImage", jumpscareImage), ("jumpscareSprite", new Sprite { name = "JumpscareFace" }),
            ("audioSource", jumpscare.AddComponent<AudioSource>()), ("jumpscareSound", Clip("JumpscareSound", 1.5f)));

        // Two carousel anomalies on either side of the origin, one with the HeartRate stop mode
        // and one with Intensity.
        CarouselAnomaly horse = Carousel("Carousel Horse", "Moving Carousel Horse", new Vector3(10f, 0f, 0f), AnomalyStopMode.HeartRate, handlerObject, warningPanel, warningText);
        CarouselAnomaly lights = Carousel("Carousel Lights", "Flickering Carousel Lights", new Vector3(-10f, 0f, 0f), AnomalyStopMode.Intensity, handlerObject, warningPanel, warningText);
        List<AnomalyBase> anomalies = new List<AnomalyBase> { jumpscareAnomaly, horse, lights };

        // The intensity system gets its own copy of the list, so the two components hold separate
        // lists.
        Add<AnomalyIntensitySystem>(new GameObject("AnomalyIntensitySystem"), ("heartRateUI", heartRateUI), ("anomalyList", new List<AnomalyBase>(anomalies)));
        Add<AnomalyHandler>(handlerObject, ("anomalies", anomalies), ("minDelay", 3f), ("maxDelay", 6f),
            ("maxActiveAnomalies", 3), ("allowSameAnomalyTwiceInARow", true));

        GameObject player = new GameObject("Player");
        GameObject playerCamera = Child("PlayerCamera", player);
        // The MainCamera tag is what lets Camera.main, and so the screen heading, find this
        // camera.
        playerCamera.tag = "MainCamera";
        Camera mainCamera = playerCamera.AddComponent<Camera>();
        playerCamera.AddComponent<AudioListener>();
        // The mask 1 << 8 selects only layer 8, the layer the anomalies are put on.
        Add<AnomalyInvestigator>(player, ("anomalyLayer", (LayerMask)(1 << AnomalyLayer)));
        Add<JEScreenshotSystem>(player, ("flashCanvasGroup", flash));

        GameObject securityCamera = new GameObject("SecurityCamera");
        securityCamera.transform.position = new Vector3(0f, 5f, -10f);
        Camera secondCamera = securityCamera.AddComponent<Camera>();
        // The list puts the player camera first and the security camera second.
        Add<TempCamSwitcher>(new GameObject("CameraSwitcher"), ("cameras", new List<Camera> { mainCamera, secondCamera }));

        Add<TemporaryTimeSystem>(new GameObject("Clock"), ("timeText", Text("ClockText", canvas)));

        GameObject music = new GameObject("MusicChannel");
        JEMusicChannel channel = Add<JEMusicChannel>(music, ("musicClip", Clip("CarouselMusic", 30f)));
        GameObject speaker = Child("Speaker", music);
        speaker.transform.position = new Vector3(0f, 2f, 5f);
        AudioSource output = speaker.AddComponent<AudioSource>();
        output.volume = 0.8f;
        Add<JESpeakerLink>(speaker, ("channel", channel));
        Add<JEDirectionalSpeaker>(speaker, ("source", output));
        speaker.AddComponent<JESpeakerFlutter>();

        Add<YAxisBetweenRotator>(new GameObject("CarouselTop"));

        GameObject death = new GameObject("DeathCountdown");
        // The death countdown starts inactive; the final sequence's event is what activates it.
        death.SetActive(false);
        Add<FinalSequenceDeathCountdown>(death, ("audioSource", death.AddComponent<AudioSource>()),
            ("ringleaderRunVoiceLine", Clip("RunVoiceLine", 3f)), ("deathScreamSfx", Clip("DeathScream", 2f)),
            ("minimumDeathTime", 6f), ("maximumDeathTime", 10f));
        // Only the two carousel anomalies are listed as non-jumpscare anomalies, and two are
        // needed.
        Add<AnomalyFinalSequenceController>(new GameObject("FinalSequence"), ("amountOfAnomaliesNeeded", 2),
            ("nonJumpscareAnomalies", new[] { horse, lights }), ("finalSequenceBehaviours", Event(() => death.SetActive(true))));
    }

    private static CarouselAnomaly Carousel(string name, string anomalyName, Vector3 position, AnomalyStopMode stopMode, GameObject parent, GameObject warningPanel, TMP_Text warningText)
    {
        // Parented to the anomaly handler object, like the jumpscare.
        GameObject anomaly = Child(name, parent);
        anomaly.transform.position = position;
        anomaly.layer = AnomalyLayer;
        anomaly.AddComponent<Collider>();
        // The visual starts inactive and is registered with Shown, so PrintScreen lists "Carousel
        // Horse (anomalous)" only while CarouselAnomaly has turned it on.
        GameObject visual = Shown(Child(name + " (anomalous)", anomaly, false));
        CarouselAnomaly carousel = Add<CarouselAnomaly>(anomaly, ("anomalyName", anomalyName), ("anomalyObject", visual),
            ("warningUI", warningPanel), ("warningText", warningText), ("warningDuration", 3f), ("spawnWeight", 2));
        // stopMode is a public field and is set directly instead of through Add.
        carousel.stopMode = stopMode;
        return carousel;
    }

    private static void LayOutCredits()
    {
        shownObjects.Clear();
        // Root-level text and the only object in the scene.
        Text("CreditsText", null, "Thank you for playing.");
    }

    private static void LayOutVolumetricLights()
    {
        shownObjects.Clear();
        CubeGen cubes = new GameObject("CubeGen").AddComponent<CubeGen>();
        cubes.count = 10;
        FenceGen fence = new GameObject("FenceGen").AddComponent<FenceGen>();
        fence.count = 10;
        new GameObject("RotatingLight").AddComponent<ObjectRotate>().endAngles = new Vector3(0f, 90f, 0f);
    }
}
