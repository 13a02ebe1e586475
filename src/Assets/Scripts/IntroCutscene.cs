/*
 * Builds and plays a fully procedural intro movie. Awake seeds Random with visualSeed and
 * generates the whole world under one root object, then restores the previous random state: Earth
 * with two cloud layers, a Moon with baked craters, the mineral cluster, the launch pad, the
 * rocket, the star field, a smoke pool and a narration source. Start can run a start menu and a
 * camera move that centres on Earth, then chains six scene coroutines and Finish. The coroutines
 * only write shared fields (camPos, camLook, shakeAmt, flamePower, fade, subA, titleA, letterbox,
 * earthCrisisAmount). Update, LateUpdate and OnGUI read those fields each frame to spin the
 * planets, move the camera, animate smoke and flame, and draw the fade, bars and text. Every
 * runtime mesh, material and texture is recorded in ownedAssets and destroyed together with the
 * root in OnDestroy.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Rendering;

/// <summary>
/// Mission Moon: вводный ролик игры «Миссия Луна».
///
/// Полностью процедурный: сцена, камера, субтитры и озвучка строятся кодом.
///
/// Использование:
/// 1) Пустой объект с этим скриптом - мир построится в Awake.
/// 2) Пропуск - Space / Enter / Esc. Затем загрузится nextSceneName (или ролик просто закончится, если она пуста).
///
/// Как это работает:
/// - Сцена строится в мировых координатах, камера одна. Переходы - общее затемнение.
/// - Земля и Луна: UV-сферы с процедурными текстурами; у Луны рельеф из кратеров, морей и перлин-шума.
/// - Ракета: осесимметричный корпус (тело вращения), детали сливаются через CombineMeshes.
/// - Анимация полёта - кубическая кривая Безье.
/// - Субтитры рисуются через IMGUI (OnGUI).
/// </summary>
public partial class IntroCutscene : MonoBehaviour
{
    /// <summary>
    /// When left empty, Atmosphere looks the shader up by name. If that also fails, it returns a
    /// faint GlowMat whose alpha is multiplied by 0.12.
    /// </summary>
    [Tooltip("Optional but recommended: drag MissionMoonAtmosphere.shader here to retain it in builds.")]
    public Shader atmosphereShader;
    /// <summary>
    /// When empty and the named lookup also fails, LunarMaterial falls back to a plain Lit material
    /// carrying only the colour texture. Relief then comes solely from the displaced mesh vertices.
    /// </summary>
    [Tooltip("Assign MissionMoonLunar.shader for the detailed rough lunar surface, also in builds.")]
    public Shader lunarSurfaceShader;
    /// <summary>
    /// Without this shader or a by-name match, CloudMaterial falls back to GlowMat with a CPU-baked
    /// fBm alpha texture.
    /// </summary>
    [Tooltip("Assign MissionMoonClouds.shader to keep procedural clouds in player builds.")]
    public Shader cloudShader;

    /// <summary>
    /// Finish calls SceneManager.LoadScene only when this is non-empty. StartMenu also tells the
    /// menu, through Open, whether a next scene is set.
    /// </summary>
    [Tooltip("Сцена после катсцены (добавь её в Build Profiles). Пусто - ничего не загружать.")]
    public string nextSceneName = "";
    /// <summary>
    /// Gates both the keyboard check in Update and the hint label in OnGUI. The menu's own skip
    /// button calls SkipIntro without looking at this flag.
    /// </summary>
    [Tooltip("Разрешить пропуск по Space / Enter / Esc")]
    public bool allowSkip = true;

    [Header("Procedural visuals / Performance")]
    public DetailLevel detail = DetailLevel.Balanced;
    /// <summary>
    /// The pool size is fixed once in BuildSmokePool, where the value is clamped to 32..192 again.
    /// When every pooled puff is active, SpawnPuff simply creates nothing.
    /// </summary>
    [Range(32, 192)] public int maxSmokeParticles = 96;
    /// <summary>
    /// Seeds Random only for the duration of BuildWorld. It also shifts Noise3 and the cloud shader
    /// seed through visualSeed % 10000 * 0.0137, so the same seed rebuilds the same world.
    /// </summary>
    public int visualSeed = 2187;
    [Tooltip("Cloud coverage: lower values reveal more ocean and land. Applied when the scene starts.")]
    [Range(0f, 1f)] public float cloudCoverage = 0.35f;

    [Header("Narration")]
    public bool enableNarration = true;
    [Range(0f, 1f)] public float narrationVolume = 0.9f;
    [Tooltip("Optional overrides in subtitle order. Empty slots load Resources/MissionMoonVoice/01...13 automatically.")]
    public AudioClip[] narrationClips = new AudioClip[NarrationLines.Length];
    AudioSource narrationSource;
    /// <summary>
    /// Clips resolved once in BuildNarration, index-parallel to NarrationLines. NarrationClip reads
    /// them by exact subtitle text.
    /// </summary>
    readonly AudioClip[] loadedNarration = new AudioClip[NarrationLines.Length];
    /// <summary>
    /// Say finds a voice only when its text equals one of these strings character for character. A
    /// subtitle edited in a scene but not here plays silently.
    /// </summary>
    static readonly string[] NarrationLines = new[] {
        "2187 год.",
        "Ещё недавно всё было спокойно.",
        "Но затем ядро Земли начало угасать. Магнитный щит слабеет...",
        "Без помощи планета не протянет и года.",
        "Спасти её может лишь одно - элемент Крип.",
        "Сверхредкий. Его нет нигде во Вселенной...",
        "...кроме Луны.",
        "Нужен тот, кто доставит Крип на Землю.",
        "Ты - избранный.",
        "Стартовая площадка «Восход». Обратный отсчёт.",
        "Курс - Луна.",
        "Начинаем посадку...",
        "Посадка выполнена. Добро пожаловать на Луну."
    };

    // ---------- ссылки на созданное (чтобы анимировать) ----------
    Transform worldRoot;
    /// <summary>
    /// clouds and cirrus are children of earth, so they inherit its spin and Update adds their own
    /// slower extra rotation on top.
    /// </summary>
    Transform clouds, cirrus, moon;
    /// <summary>
    /// Kept so PrepareMoonArrival can rescale the shader's _HeightScale when the Moon is enlarged.
    /// </summary>
    Material moonSurfaceMaterial;
    Material smokeMaterial;
    Mesh smokeMesh;
    Light engineLight;
    /// <summary>
    /// Grid of LunarBinsX by LunarBinsY longitude/latitude cells. Each cell lists only the craters
    /// that can reach directions inside it, so LunarSample loops over a short list instead of every
    /// crater.
    /// </summary>
    List<CraterData>[] lunarBins;
    const int LunarBinsX = 48;
    const int LunarBinsY = 24;
    /// <summary>
    /// Earth's world radius. The pad, the rocket and the launch camera are all placed relative to
    /// (0, EarthR, 0), the top of the sphere.
    /// </summary>
    const float EarthR = 6f;
    /// <summary>
    /// Collects every runtime Mesh, Material and Texture2D made through Own, OwnMesh, Lit, GlowMat
    /// and the texture builders. OnDestroy destroys them, since no scene asset holds them.
    /// </summary>
    readonly List<UnityEngine.Object> ownedAssets = new List<UnityEngine.Object>();
    /// <summary>
    /// Keyed by exact Color, so Prim and Ring parts of the same colour share one material.
    /// CombineGroup groups by material, so this sharing is what lets same-colour parts merge into
    /// one mesh.
    /// </summary>
    readonly Dictionary<Color, Material> litCache = new Dictionary<Color, Material>();
    readonly List<PuffData> smokePool = new List<PuffData>();
    readonly List<CraterData> craters = new List<CraterData>();
    readonly List<MareData> lunarMaria = new List<MareData>();
    /// <summary>
    /// Starts at 3 for the Moon built in Awake and the opening mineral shot. PrepareMoonArrival
    /// replaces it with the arrival radius before launch, and Scene5 and Scene6 derive the landing
    /// point from the new value.
    /// </summary>
    float MoonR = 3f;
    /// <summary>
    /// Fixed Moon centre. Every lunar position in the code is moonPos plus a unit direction times
    /// MoonR.
    /// </summary>
    readonly Vector3 moonPos = new Vector3(40, 28, 30);

    [Header("Arrival framing")]
    [Tooltip("Moon radius during flight and landing. The opening mineral shot keeps its original scale.")]
    [Range(12f, 26f)] public float arrivalMoonRadius = 18f;

    // ---------- стартовый экран ----------
    [Header("Start menu")]
    [Tooltip("Стартовый экран: Земля справа, кнопки слева, катсцена - только после «Готово». Выключено - катсцена начинается сразу, как раньше.")]
    public bool showStartMenu = true;
    [Tooltip("Меню - префаб StartMenu на Canvas. Пусто - найдётся в сцене само.")]
    public IntroStartMenu startMenu;
    [Tooltip("Где центр Земли по горизонтали на стартовом экране: 0.5 - по центру, 1 - у правого края.")]
    [Range(0.5f, 0.85f)] public float menuEarthScreenX = 0.65f;
    [Tooltip("Дистанция камеры до Земли в меню и в начале катсцены (раньше катсцена начиналась примерно с 24.5).")]
    [Range(14f, 40f)] public float menuCameraDistance = 22f;
    [Tooltip("За сколько секунд после «Готово» камера встаёт по центру Земли.")]
    [Range(0.3f, 6f)] public float centerOnEarthTime = 2.6f;
    [Tooltip("Скорость вращения Земли, градусов в секунду. Крутится всегда: и в меню, и в катсцене.")]
    public float earthSpinSpeed = 1.5f;
    Transform earth, earthGlow;
    Material glowMat;
    /// <summary>
    /// PrepareMoonArrival moves this cluster onto the enlarged Moon surface so it stays on the
    /// ground.
    /// </summary>
    Transform kreep;               // кластер крипа на Луне
    Transform kreepGlow;
    /// <summary>
    /// Update rewrites this material's colour every frame to pulse the halo's alpha.
    /// </summary>
    Material kreepGlowMat;

    // ---------- ракета и камера ----------
    Transform rocket, flame;
    /// <summary>
    /// Hidden in BuildWorld and Scene1, shown from Scene4 on.
    /// </summary>
    Transform launchPad;
    Renderer earthRend;
    Camera cam;
    /// <summary>
    /// Target camera pose written by coroutines and the menu code. LateUpdate copies it to the real
    /// camera every frame, so when two coroutines write it in the same frame the later one wins.
    /// </summary>
    Vector3 camPos, camLook;
    /// <summary>
    /// Unit directions from the Moon's centre, set in BuildWorld before BuildLunarFeatures. The
    /// terrain is flattened around crystalDir and landDir; sideMoon is perpendicular to crystalDir
    /// and horizontal and offsets the lunar cameras.
    /// </summary>
    Vector3 crystalDir, landDir, sideMoon;
    /// <summary>
    /// Radius of the random per-frame camera offset applied in LateUpdate; 0 means no shake.
    /// </summary>
    float shakeAmt;
    /// <summary>
    /// Drives plume visibility (above 0.01), plume scale and engine light intensity (times 1.8) in
    /// Update.
    /// </summary>
    float flamePower;
    /// <summary>
    /// Time left until the next exhaust puff. It carries over between EmitExhaust calls, so the
    /// emission rate holds across frames.
    /// </summary>
    float puffTimer;

    // ---------- эффекты ----------
    float subA, titleA;
    /// <summary>
    /// bigTitle is reused for the countdown digits, the launch word and the mission title.
    /// </summary>
    string subtitle = "", bigTitle = "";
    /// <summary>
    /// OnGUI uses this as the alpha of a full-screen black quad. Fade and CenterOnEarth are the
    /// only writers.
    /// </summary>
    float fade = 1f;                 // 1 = чёрное, 0 = прозрачно
    GUIStyle subStyle, titleStyle, hintStyle;
    /// <summary>
    /// In Menu, Update keeps the floating camera and skips the key check, and OnGUI hides the skip
    /// hint.
    /// </summary>
    IntroPhase introPhase = IntroPhase.Cutscene;
    /// <summary>
    /// Set once by Finish. It blocks a second Finish, SkipIntro and the keyboard skip.
    /// </summary>
    bool ending;
    /// <summary>
    /// Frame on which Ready was accepted. Update ignores skip keys during that frame and the next
    /// one; the initial -10 blocks nothing.
    /// </summary>
    int readyFrame = -10;
    /// <summary>
    /// 0..1 factor on the red rim alpha, ramped by EarthDarken and reset in Scene1 and Scene4.
    /// </summary>
    float earthCrisisAmount;
    /// <summary>
    /// 0..1 factor for the bar height, eased through SmoothStep in OnGUI. It also scales the hint
    /// alpha.
    /// </summary>
    float letterbox = 1f;
    /// <summary>
    /// True only when showStartMenu is on and a menu instance was found in Start.
    /// </summary>
    bool useMenu;
    bool readyPressed;
    /// <summary>
    /// Handle to the menu's fade-in, so CenterOnEarth can stop it if Ready arrives before it ends
    /// and then continue from the current fade value.
    /// </summary>
    Coroutine menuFadeIn;

    // Стартовая точка камеры в Scene1.
    static readonly Vector3 CutsceneCamStart = new Vector3(-3, 4, -24);

    // ============================================================
    void Awake()
    {
        // Saving and restoring Random.state keeps the generated world fixed for a given visualSeed
        // without changing the random sequence other code sees afterwards.
        var previous = UnityEngine.Random.state;
        UnityEngine.Random.InitState(visualSeed);
        // Every random draw inside BuildWorld happens in a fixed order. Reordering the build steps
        // changes the look for the same seed.
        BuildWorld();
        UnityEngine.Random.state = previous;
    }

    /// <summary>
    /// The whole sequence lives in this one coroutine. StopAllCoroutines in a skip ends it together
    /// with any camera moves, fades and subtitles.
    /// </summary>
    IEnumerator Start()
    {
        // FindObjectsInactive.Include also finds a menu whose GameObject starts inactive.
        if (startMenu == null)
            startMenu = FindAnyObjectByType<IntroStartMenu>(FindObjectsInactive.Include);
        useMenu = showStartMenu && startMenu != null;
        if (showStartMenu && startMenu == null)
            Debug.LogWarning("IntroCutscene: на сцене нет префаба StartMenu - перенеси его на Canvas. Пока катсцена начинается сразу.", this);

        if (useMenu)
        {
            // Yielding an IEnumerator runs it as a nested coroutine to completion, so
            // CenterOnEarth begins only after Ready sets readyPressed.
            yield return StartMenu();
            yield return CenterOnEarth();
        }

        // Set on both paths. From here Update accepts skip keys and OnGUI shows the hint.
        introPhase = IntroPhase.Cutscene;
        yield return Scene1_Earth();
        yield return Scene2_Moon();
        yield return Scene3_Chosen();
        yield return Scene4_Launch();
        yield return Scene5_Flight();
        yield return Scene6_Landing();
        yield return Finish();
    }

    // ============================================================
    IEnumerator Scene1_Earth()
    {
        // Pad and rocket stay hidden through the Earth and Moon scenes; Scene4 shows them.
        launchPad.gameObject.SetActive(false);
        rocket.gameObject.SetActive(false);
        earthCrisisAmount = 0f;
        letterbox = 1f;
        if (!useMenu)            // без меню камера начинает со своей стартовой точки
        {
            // With the menu, camPos already holds CenterOnEarth's end pose and camLook is Earth's
            // centre, so the move starts from there instead.
            camPos = CutsceneCamStart; camLook = Vector3.zero;
        }
        // Runs alongside the narration for 15 s and starts at the current camPos. The scene's own
        // timeline with the fade-in is about 15.7 s: 1.5 + 2.6 + 3.3 + 0.5 + 4.0 + 3.8, where each
        // Say adds 0.8 s of fades to its hold.
        StartCoroutine(CamMove(camPos, new Vector3(2, 1.5f, -16), camLook, Vector3.zero, 15f));

        // After the menu, fade is already 0 from CenterOnEarth, so a short pause replaces the
        // fade-in. Without the menu fade is still 1 from its initialiser.
        if (fade > 0.01f) yield return Fade(fade, 0f, 1.5f);
        else yield return new WaitForSeconds(0.6f);

        yield return Say("2187 год.", 1.8f);
        yield return Say("Ещё недавно всё было спокойно.", 2.5f);
        yield return new WaitForSeconds(0.5f);

        // The 6.5 s tint and red-rim ramp runs in parallel with the next two lines.
        StartCoroutine(EarthDarken(6.5f));
        yield return Say("Но затем ядро Земли начало угасать. Магнитный щит слабеет...", 3.2f);
        yield return Say("Без помощи планета не протянет и года.", 3f);
    }

    // ============================================================
    IEnumerator Scene2_Moon()
    {
        // The cut to the Moon happens while the screen is black.
        yield return Fade(0f, 1f, 0.8f);
        Vector3 kreepPos = kreep.position;
        // Camera path from 7 units out along crystalDir to 1.6 units out, each nudged along
        // sideMoon. At this point MoonR is still 3, so both points sit above the cluster.
        Vector3 c0 = kreepPos + crystalDir * 7f + sideMoon * 4f;
        Vector3 c1 = kreepPos + crystalDir * 1.6f + sideMoon * 1.2f;
        camPos = c0; camLook = moonPos;
        // The look target slides from the Moon's centre to the cluster over 11 s while the three
        // lines play.
        StartCoroutine(CamMove(c0, c1, moonPos, kreepPos, 11f));
        yield return Fade(1f, 0f, 0.8f);

        yield return Say("Спасти её может лишь одно - элемент Крип.", 3f);
        yield return Say("Сверхредкий. Его нет нигде во Вселенной...", 3f);
        yield return Say("...кроме Луны.", 2.5f);
    }

    // ============================================================
    IEnumerator Scene3_Chosen()
    {
        // The screen stays black for this whole scene, so the lines and the title appear over
        // black.
        yield return Fade(0f, 1f, 0.8f);
        yield return Say("Нужен тот, кто доставит Крип на Землю.", 2.8f);
        yield return Say("Ты - избранный.", 2.8f);
        // ShowTitle takes 0.6 s in, 3.5 s hold and 0.8 s out.
        yield return ShowTitle("МИССИЯ: ЛУНА", 3.5f);
    }

    // ============================================================
    IEnumerator Scene4_Launch()
    {
        // Runs while the screen is still black from Scene3, so the Moon grows unseen. Scene5 and
        // Scene6 then use the arrival radius.
        PrepareMoonArrival();
        earthCrisisAmount = 0f;
        // The rim is hidden here, although Update keeps writing its material colour.
        earthGlow.gameObject.SetActive(false);
        launchPad.gameObject.SetActive(true);
        rocket.gameObject.SetActive(true);
        // Top of Earth, the same point BuildPad uses as the platform origin.
        Vector3 pad = new Vector3(0, EarthR, 0);
        camPos = pad + new Vector3(2.4f, 0.5f, -3.4f);
        camLook = pad + Vector3.up * 0.8f;

        yield return Fade(1f, 0f, 1f);
        yield return Say("Стартовая площадка «Восход». Обратный отсчёт.", 2.2f);

        Color smoke = new Color(0.85f, 0.85f, 0.85f, 0.55f);

        // обратный отсчёт 3 - 2 - 1
        foreach (string n in new string[] { "3", "2", "1" })
        {
            // Each digit is shown for about one second while titleA fades from 1 to 0. On "1" the
            // engine lights at 0.45 power and roughly half the frames add a dust puff.
            bigTitle = n;
            flamePower = n == "1" ? 0.45f : 0f;
            float t0 = 0f;
            while (t0 < 1f)
            {
                titleA = 1f - t0;
                if (n == "1" && UnityEngine.Random.value < 0.5f)
                    SurfaceDust(pad, Vector3.up, 1, 2f, smoke, 0.5f);
                yield return null; t0 += Time.deltaTime;
            }
        }
        // TitleFlash fades the launch word over 1.3 s in parallel with the ascent loop below.
        bigTitle = "ПУСК!";
        StartCoroutine(TitleFlash(1.3f));

        SurfaceDust(pad, Vector3.up, 25, 3f, smoke, 0.7f);
        Vector3 start = rocket.position;
        Vector3 camStart = camPos;
        Vector3 camEnd = pad + new Vector3(5, 4, -8);
        // Constant acceleration of 1.6 units/s² integrated per frame. After 4.5 s the rocket is
        // about 0.5 * 1.6 * 4.5² = 16.2 units above the pad.
        float v = 0f, h = 0f;
        float T = 4.5f;
        for (float t = 0; t < T; t += Time.deltaTime)
        {
            v += 1.6f * Time.deltaTime;
            h += v * Time.deltaTime;               // разгон: скорость растёт
            rocket.position = start + Vector3.up * h;
            flamePower = 1f;
            EmitExhaust(45f, 0.5f, smoke, 2.5f);
            // Dust comes only while the rocket is within EarthR * 0.25 = 1.5 units of the pad. At
            // this acceleration that lasts about sqrt(2 * 1.5 / 1.6) ≈ 1.37 s.
            if (h < EarthR * 0.25f) SurfaceDust(pad, Vector3.up, 1, 3f, smoke, 0.6f);
            // Shake eases from 0.06 down to 0.01 over the ascent.
            shakeAmt = Mathf.Lerp(0.06f, 0.01f, t / T);
            camPos = Vector3.Lerp(camStart, camEnd, Mathf.SmoothStep(0, 1, t / T));
            camLook = rocket.position + Vector3.up * 0.6f;
            yield return null;
        }
    }

    // ============================================================
    IEnumerator Scene5_Flight()
    {
        // A is where the ascent left the rocket, S is the landing point on the scaled Moon, and H
        // is a hover point 4 units above S. The curve ends at H and Scene6 descends from there to
        // S.
        Vector3 A = rocket.position;
        Vector3 S = moonPos + landDir * MoonR;
        Vector3 H = S + landDir * 4f;

        // P1 lies 14 units straight up from A, so the path leaves vertically. P2 lies 14 units
        // from H back toward A, so the approach comes from the Earth side.
        Vector3 P1 = A + Vector3.up * 14f;
        Vector3 P2 = H + (A - H).normalized * 14f;

        Color fire = new Color(1f, 0.6f, 0.2f, 0.7f);
        StartCoroutine(SayDelayed("Курс - Луна.", 1.5f, 2.5f));

        const float T = 8f;
        for (float t = 0; t < T; t += Time.deltaTime)
        {
            float y = t / T;
            // Ease-out: y = 0.5 gives s = 0.75, so most of the curve is covered early and the
            // rocket slows toward H.
            float s = 1f - (1f - y) * (1f - y);
            Vector3 p = Bezier(A, P1, P2, H, s);
            Vector3 tg = BezierTangent(A, P1, P2, H, s).normalized;   // 0.55 -> 0.85: разворот
            // Between 0.55 and 0.85 of the flight, the heading blends from the curve tangent to
            // landDir. By the end the rocket's up axis points away from the Moon and the engine
            // faces the surface.
            float wt = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, y));
            rocket.position = p;
            rocket.rotation = Quaternion.FromToRotation(Vector3.up, Vector3.Slerp(tg, landDir, wt).normalized);
            // Full burn for the first 40 %, coasting from 0.4 to 0.85, then a 0.6 braking burn.
            flamePower = (y < 0.4f) ? 1f : (y > 0.85f) ? 0.6f : 0f;
            if (flamePower > 0f) EmitExhaust(40f, 0.25f, fire, 3f);

            // камера по бокам ракеты; в конце - у Луны, сбоку от места посадки
            Vector3 side = Vector3.Cross(tg, Vector3.up);
            // Guards against a tangent almost parallel to world up, where the cross product would
            // be near zero and could not be normalised.
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            side.Normalize();
            // per1 is a chase position 5 units behind the rocket, 2 to the side and 1 up. per2 is
            // a fixed view 3 units above the landing point and 9 along sideMoon. The camera blends
            // between them from 0.5 to 0.9 of the flight.
            Vector3 per1 = p - tg * 5f + side * 2f + Vector3.up * 1f;
            Vector3 per2 = S + landDir * 3f + sideMoon * 9f;
            Vector3 tgt = Vector3.Lerp(per1, per2, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.9f, y)));
            // Exponential smoothing at a rate of 2.5 per second removes jumps from Scene4's end
            // pose and from the per1-to-per2 switch.
            camPos = Vector3.Lerp(camPos, tgt, Time.deltaTime * 2.5f);
            camLook = Vector3.Lerp(camLook, p, Time.deltaTime * 5f);
            shakeAmt = Mathf.Lerp(shakeAmt, 0f, Time.deltaTime * 2f);
            yield return null;
        }
    }

    // ============================================================
    IEnumerator Scene6_Landing()
    {
        // Same landing point as in Scene5, since MoonR does not change between the scenes.
        Vector3 S = moonPos + landDir * MoonR;
        // The descent starts wherever the flight loop left the rocket, close to the hover point.
        Vector3 H = rocket.position;
        Vector3 camTarget = S + landDir * 1.2f + sideMoon * 4.5f;

        Color fire = new Color(1f, 0.6f, 0.2f, 0.7f);
        Color dust = new Color(0.7f, 0.7f, 0.72f, 0.6f);

        // Snaps the rocket to landDir. Scene5's blend already reached landDir after 85 % of the
        // flight, so the visible change is small.
        rocket.rotation = Quaternion.FromToRotation(Vector3.up, landDir);
        StartCoroutine(SayDelayed("Начинаем посадку...", 0.3f, 2.2f));

        const float T = 5.5f;
        for (float t = 0; t < T; t += Time.deltaTime)
        {
            float y = t / T;
            // Cubic ease-out: y = 0.5 gives s = 0.875, so the rocket slows strongly just before
            // touchdown.
            float s = 1f - Mathf.Pow(1f - y, 3.0f);
            rocket.position = Vector3.Lerp(H, S, s);
            flamePower = Mathf.Lerp(0.7f, 0.35f, y);
            EmitExhaust(30f, 0.18f, fire, 2f);
            // Surface dust starts only within 2 units of the landing point.
            if ((rocket.position - S).magnitude < 2f && UnityEngine.Random.value < 0.5f)
                SurfaceDust(S, landDir, 1, 1.5f, dust, 0.35f);
            // камеру без тряски
            camPos = Vector3.Lerp(camPos, camTarget, Time.deltaTime * 1.5f);
            camLook = Vector3.Lerp(camLook, (rocket.position + S) * 0.5f, Time.deltaTime * 3f);
            yield return null;
        }
        // The loop exits on its last frame before T, so position and flame are set exactly here.
        rocket.position = S;
        flamePower = 0f;
        SurfaceDust(S, landDir, 25, 2.5f, dust, 0.5f);
        // A brief 0.6 s touchdown shake.
        shakeAmt = 0.05f;
        yield return new WaitForSeconds(0.6f);
        shakeAmt = 0f;

        yield return Say("Посадка выполнена. Добро пожаловать на Луну.", 3f);
        yield return new WaitForSeconds(0.5f);
    }

    // ============================================================
    IEnumerator Finish()
    {
        // Finish can be reached from the end of Start, from the keyboard skip or from SkipIntro.
        // Only the first call proceeds.
        if (ending) yield break;
        ending = true;
        introPhase = IntroPhase.Ending;
        // Closes the menu when the skip came from the menu itself.
        if (startMenu != null) startMenu.Close();
        if (narrationSource != null) narrationSource.Stop();
        // Starts from the current fade value, so a skip in mid-fade does not jump.
        yield return Fade(fade, 1f, 1.2f);                // плавно в чёрное
        subA = 0; titleA = 0;
        // With an empty nextSceneName the screen stays black and this object stays in place.
        if (!string.IsNullOrEmpty(nextSceneName))
            SceneManager.LoadScene(nextSceneName);
    }

    // ============================================================
    // Стартовый экран: Земля крутится, меню ждёт «Готово».
    // ============================================================
    IEnumerator StartMenu()
    {
        // Menu phase: Update floats the camera and skips the keyboard check.
        introPhase = IntroPhase.Menu;
        readyPressed = false;
        // Bars start hidden; CenterOnEarth grows them back in.
        letterbox = 0f;                   // чёрные полосы на этом экране убраны
        // OnDestroy removes these three handlers again.
        startMenu.ReadyClicked += BeginCutscene;
        startMenu.SkipIntroClicked += SkipIntro;
        startMenu.QuitClicked += QuitGame;
        // The argument is true only when a next scene name is set.
        startMenu.Open(!string.IsNullOrEmpty(nextSceneName));
        // Sets the first menu pose before any frame is rendered.
        UpdateMenuCamera();
        // The fade-in handle is stored so CenterOnEarth can stop it.
        menuFadeIn = StartCoroutine(Fade(1f, 0f, 1.4f));
        while (!readyPressed) yield return null;
    }

    /// <summary>
    /// Accepts the first call during the Menu phase only. Later or repeated calls return without
    /// effect.
    /// </summary>
    public void BeginCutscene()
    {
        if (introPhase != IntroPhase.Menu || readyPressed) return;
        readyPressed = true;
        readyFrame = Time.frameCount;
        if (startMenu != null) startMenu.Close();
    }

    /// <summary>
    /// Works in any phase until Finish has started. StopAllCoroutines ends the whole sequence and
    /// any running fades, camera moves and subtitles, then Finish fades to black from the current
    /// fade value.
    /// </summary>
    public void SkipIntro()
    {
        if (ending) return;
        StopAllCoroutines();
        StartCoroutine(Finish());
    }

    /// <summary>
    /// Application.Quit has no effect inside the Unity editor.
    /// </summary>
    public void QuitGame() { Application.Quit(); }

    // Плавный переход камеры к центру Земли.
    IEnumerator CenterOnEarth()
    {
        // Leaving the Menu phase stops the floating camera in Update and enables the keyboard
        // skip.
        introPhase = IntroPhase.CenteringOnEarth;
        if (menuFadeIn != null) { StopCoroutine(menuFadeIn); menuFadeIn = null; }
        // Starts from the last floating pose with its off-centre look point, and ends at the base
        // position looking at Earth's centre. Earth therefore slides from menuEarthScreenX to the
        // middle of the screen.
        Vector3 p0 = camPos, l0 = camLook, p1 = MenuCameraBase(), l1 = Vector3.zero;
        float f0 = fade;
        // The 0.05 s floor keeps t / dur finite and the move visible.
        float dur = Mathf.Max(0.05f, centerOnEarthTime);
        for (float t = 0; t < dur; t += Time.deltaTime)
        {
            float u = t / dur, s = Mathf.SmoothStep(0f, 1f, u);
            camPos = Vector3.Lerp(p0, p1, s);
            camLook = Vector3.Lerp(l0, l1, s);
            // Bars stay hidden for the first 20 % of the move, then grow to full by the end.
            letterbox = Mathf.InverseLerp(0.2f, 1f, u);
            // затемнение меню уходит за первую четверть перехода
            fade = Mathf.Lerp(f0, 0f, Mathf.Clamp01(u * 4f));
            yield return null;
        }
        // The loop stops on its last frame before dur, so the final pose and values are set
        // exactly.
        camPos = p1; camLook = l1; letterbox = 1f; fade = 0f;
    }

    // Меню: камера слегка плавает вокруг базовой точки
    void UpdateMenuCamera()
    {
        Vector3 basePos = MenuCameraBase();
        float ti = Time.time;
        // Three slow sine offsets with periods of about 27, 37 and 57 s (2π divided by 0.23, 0.17
        // and 0.11). Their amplitude is at most 0.3 units.
        camPos = basePos + new Vector3(Mathf.Sin(ti * 0.23f) * 0.3f, Mathf.Sin(ti * 0.17f + 1.3f) * 0.2f,
                                       Mathf.Sin(ti * 0.11f) * 0.25f);
        // The look point is computed from the fixed base, not the floating position, so Earth's
        // screen spot barely drifts.
        camLook = MenuLookTarget(basePos);
    }

    // Базовая точка меню: направление стартовой точки катсцены на дистанции menuCameraDistance от центра Земли
    Vector3 MenuCameraBase()
    {
        // With the defaults: 22 / 24.52 ≈ 0.897, giving about (-2.69, 3.59, -21.54).
        return CutsceneCamStart.normalized * menuCameraDistance;
    }

    // Точка взгляда, смещённая так, чтобы центр Земли стоял на `menuEarthScreenX`
    Vector3 MenuLookTarget(Vector3 from)
    {
        // Direction from the camera to Earth's centre, which is the world origin.
        Vector3 viewDir = -from;
        // Cross(up, forward) is the camera's screen-right direction in Unity's left-handed space.
        Vector3 right = Vector3.Cross(Vector3.up, viewDir).normalized;
        // Example: 0.65 becomes 0.3 in normalised device x.
        float nx = Mathf.Clamp(menuEarthScreenX, 0.5f, 0.95f) * 2f - 1f;   // to NDC -1..1
        // Horizontal half-extent of the view per unit of distance: tan(25°) ≈ 0.466 at the 50°
        // field of view, times the aspect ratio, so about 0.829 at 16:9. The aspect is floored at
        // 0.5.
        float half = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Max(0.5f, cam.aspect);
        // Shifting the look point left by distance * nx * half puts the origin at nx on screen,
        // measured on the plane through Earth's centre. Example: 22 * 0.3 * 0.829 ≈ 5.47 units.
        return -right * (viewDir.magnitude * nx * half);
    }

    // ============================================================
    //   ПОСТРОЕНИЕ МИРА
    // ============================================================
    void BuildWorld()
    {
        // Everything generated is parented here, so OnDestroy removes it with one Destroy.
        worldRoot = new GameObject("Mission Moon - generated world").transform;

        // Reuse the scene's main camera or create one. The cutscene draws its own background.
        cam = Camera.main;
        // A created camera goes under the root and gets its own AudioListener. An existing Main
        // Camera stays outside the root and survives OnDestroy.
        if (cam == null)
        {
            var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
            camGo.transform.SetParent(worldRoot, false);
            cam = camGo.AddComponent<Camera>();
            camGo.AddComponent<AudioListener>();
        }
        // Solid near-black clear with no skybox. The stars are real geometry drawn by BuildStars.
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.002f, 0.004f, 0.012f);
        cam.nearClipPlane = 0.03f;
        cam.farClipPlane = 2000f;
        cam.fieldOfView = 50f;
        RenderSettings.skybox = null;
        // Flat ambient keeps the night sides of Earth and Moon faintly visible.
        RenderSettings.ambientMode = AmbientMode.Flat;
        // Dark, but not black
        RenderSettings.ambientLight = new Color(0.13f, 0.16f, 0.23f);

        // Солнце - единственный направленный свет, без теней
        Light sun = NewLight("Sun", LightType.Directional, new Color(1f, 0.9f, 0.77f), 1.65f);
        // Its reversed forward vector becomes sunDir, which is passed to the cloud and lunar
        // shaders so their lighting matches this light.
        sun.transform.rotation = Quaternion.Euler(30f, -40f, 0f);
        sun.shadows = LightShadows.None;

        // Star count by detail level: 450, 850 or 1400.
        BuildStars(detail == DetailLevel.Low ? 450 : detail == DetailLevel.High ? 1400 : 850);

        // ---------- ЗЕМЛЯ - UV-сфера + процедурная текстура ----------
        int earthLon = detail == DetailLevel.Low ? 64 : detail == DetailLevel.High ? 160 : 96;
        // 2:1 equirectangular texture that matches SphereMesh's UV layout.
        int earthTexW = detail == DetailLevel.Low ? 512 : detail == DetailLevel.High ? 2048 : 1024;
        // EarthDarken later tints this same material through sharedMaterial.
        Material earthMat = Lit(new Color(0.88f, 0.95f, 1f), 0.1f, 0.48f);
        earthMat.mainTexture = EarthTexture(earthTexW, earthTexW / 2);
        // Half as many latitude rings as longitude segments, so the quads stay roughly square near
        // the equator.
        earth = MeshObject("Earth", SphereMesh(earthLon, earthLon / 2, false), earthMat, worldRoot).transform;
        earth.localScale = Vector3.one * EarthR;
        earthRend = earth.GetComponent<Renderer>();

        Vector3 sunDir = -sun.transform.forward;
        // два слоя облаков: основной и тонкие перистые
        Material cloudMat = CloudMaterial(sunDir, false);
        // The cloud shells reuse Earth's sphere mesh as children of earth. Scale 1.012 is relative
        // to the parent, giving a world radius of about 6.07.
        clouds = MeshObject("Cloud layer", earth.GetComponent<MeshFilter>().sharedMesh,
                            cloudMat, earth).transform;
        clouds.localScale = Vector3.one * 1.012f;

        Material thinMat = CloudMaterial(sunDir, true);
        cirrus = MeshObject("High thin cirrus", earth.GetComponent<MeshFilter>().sharedMesh,
                            thinMat, earth).transform;
        cirrus.localScale = Vector3.one * 1.017f;
        // The thin layer is rotated so its pattern does not line up with the main layer.
        cirrus.localRotation = Quaternion.Euler(11f, 37f, -8f);

        // красный ободок кризиса, сначала прозрачный
        glowMat = Atmosphere(new Color(1f, 0.15f, 0.05f, 0));
        // Parented to worldRoot rather than earth, so it does not spin. Its scale is absolute:
        // EarthR * 1.045 ≈ 6.27.
        earthGlow = MeshObject("Earth crisis rim", earth.GetComponent<MeshFilter>().sharedMesh, glowMat, worldRoot).transform;
        earthGlow.localScale = Vector3.one * EarthR * 1.045f;

        // голубая атмосфера
        MeshObject("Blue atmosphere", earth.GetComponent<MeshFilter>().sharedMesh,
                   Atmosphere(new Color(0.12f, 0.48f, 1f, 0.36f)), earth)
            .transform.localScale = Vector3.one * 1.026f;

        // Стартовая площадка стоит на верхней точке Земли.
        BuildPad();

        // ---------- ЛУНА ----------
        crystalDir = new Vector3(-0.45f, 0.55f, -0.7f).normalized;   // направление к крипу на видимом полушарии
        // sideMoon is horizontal and perpendicular to crystalDir.
        sideMoon = Vector3.Cross(crystalDir, Vector3.up).normalized;
        // The landing site sits next to the cluster, offset by 0.35 along sideMoon.
        landDir = (crystalDir + sideMoon * 0.35f).normalized;        // место посадки рядом с крипом
        // Must run before SphereMesh(lunar) and LunarMaterial, which read the craters, maria and
        // bins it builds. It also consumes random numbers, so its position in the order affects
        // the result for a given seed.
        BuildLunarFeatures();

        // High segment counts are needed because crater relief is baked into the vertices.
        int moonLon = detail == DetailLevel.Low ? 192 : detail == DetailLevel.High ? 512 : 320;
        int moonTexW = detail == DetailLevel.Low ? 512 : detail == DetailLevel.High ? 2048 : 1024;
        // Built while MoonR is 3, so the shader's height scale starts at 3 / 12 = 0.25.
        Material moonMat = LunarMaterial(moonTexW, sunDir);
        moonSurfaceMaterial = moonMat;
        moon = MeshObject("Moon - rough regolith, maria and impact craters",
                          SphereMesh(moonLon, moonLon / 2, true), moonMat, worldRoot).transform;
        moon.position = moonPos;
        // Initial radius of 3 for the opening shot; PrepareMoonArrival rescales it later.
        moon.localScale = Vector3.one * MoonR;

        // ---------- КРИП на Луне ----------
        BuildCrystals();

        // ---------- РАКЕТА ----------
        BuildRocket();

        // Dust and exhaust share one reusable pool, so long moon landings
        // do not accumulate GameObjects.
        BuildSmokePool();

        // Needs cam, which may receive an AudioListener.
        BuildNarration();

        // Both stay hidden during the menu.
        launchPad.gameObject.SetActive(false);   // появится с катсценой запуска
        rocket.gameObject.SetActive(false);
        // Gives LateUpdate a valid pose before Start runs.
        camPos = CutsceneCamStart;
        camLook = Vector3.zero;
    }

    // ---------- стартовая площадка «Восход» ----------
    void BuildPad()
    {
        // Origin of the platform at the top of the Earth sphere.
        Vector3 origin = new Vector3(0, EarthR, 0);
        Transform parent = new GameObject("VOSKHOD - launch platform").transform;
        launchPad = parent;
        parent.SetParent(worldRoot, false);
        parent.position = origin;

        Color dark = new Color(0.19f, 0.23f, 0.28f);
        Color steel = new Color(0.65f, 0.70f, 0.73f);

        // Unity's cylinder primitive is 2 units tall with a diameter of 1. A y-scale of 0.07
        // therefore makes a slab 0.14 thick, and an x/z-scale of 1.55 makes it 1.55 across.
        Prim(PrimitiveType.Cylinder, "Foundation", new Vector3(0f, -0.055f, 0f),
             new Vector3(1.55f, 0.07f, 1.55f), dark, parent);
        Prim(PrimitiveType.Cylinder, "Landing deck", Vector3.zero,
             new Vector3(1.25f, 0.04f, 1.25f), steel, parent);
        Prim(PrimitiveType.Cylinder, "Blast plate", new Vector3(0f, 0.045f, 0f),
             new Vector3(0.75f, 0.009f, 0.75f), dark, parent);

        // разметка палубы по кругу
        const int marks = 12;
        // Twelve marks every 30°: a = i * π / 6, placed on a 0.48 circle and rotated so each long
        // edge points outward.
        for (int i = 0; i < marks; i++)
        {
            float a = i * Mathf.PI / (marks / 2f);
            Prim(PrimitiveType.Cube, "Deck marking",
                 new Vector3(Mathf.Sin(a) * 0.48f, 0.043f, Mathf.Cos(a) * 0.48f),
                 new Vector3(0.035f, 0.006f, 0.14f), new Color(1f, 0.67f, 0.12f), parent)
                .transform.localRotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
        }

        // решётчатая башня обслуживания
        for (int x = 0; x < 2; x++)
        for (int z = 0; z < 2; z++)
            Rod("Tower upright", new Vector3(0.54f + x * 0.22f, 0f, (z - 0.5f) * 0.24f),
                new Vector3(0.54f + x * 0.22f, 1.6f, (z - 0.5f) * 0.24f), 0.025f, dark, parent);

        // Crossbeams every 0.3 units from 0 to 1.5 on both tower faces. Diagonals fill only the
        // five gaps between levels, so the top level gets none.
        for (int level = 0; level <= 5; level++)
        {
            float y = level * 0.30f;
            for (int z = -1; z <= 1; z += 2)
            {
                Rod("Tower crossbeam", new Vector3(0.54f, y, z * 0.12f), new Vector3(0.76f, y, z * 0.12f),
                    0.014f, steel, parent);
                if (level < 5)
                    Rod("Tower diagonal", new Vector3(0.54f, y, z * 0.12f), new Vector3(0.76f, y + 0.30f, z * 0.12f),
                        0.011f, steel, parent);
            }
        }
        // Horizontal arm at 1.02 that reaches from the tower to x = 0.21, beside the rocket hull.
        Rod("Service arm", new Vector3(0.65f, 1.02f, 0f), new Vector3(0.21f, 1.02f, 0f), 0.025f, dark, parent);

        // Parts are merged per material, so the platform ends up as one mesh per colour it uses.
        CombineGroup(parent);
    }

    // ---------- РАКЕТА: осесимметричный корпус ----------
    void BuildRocket()
    {
        // Hull parts go under a child object that gets combined. The plume and the engine light
        // hang directly under rocket, so CombineGroup does not merge them and Update can animate
        // them.
        rocket = new GameObject("Rocket").transform;
        rocket.SetParent(worldRoot, false);
        rocket.position = new Vector3(0, EarthR + 0.075f, 0);    // опоры стоят на палубе площадки
        Transform hull = new GameObject("Detailed hull").transform;
        hull.SetParent(rocket, false);

        Color white = new Color(0.86f, 0.90f, 0.93f);
        Color panel = new Color(0.07f, 0.095f, 0.13f);
        Color orange = new Color(0.88f, 0.24f, 0.07f);
        Color metal = new Color(0.40f, 0.47f, 0.53f);
        // Number of sides for every lathe and ring on the hull.
        int lon = detail == DetailLevel.Low ? 24 : 40;

        // Герметичный корпус - тело вращения профиля.
        MeshObject("Pressure hull", Lathe(new Vector2[] {
            new Vector2(.105f,.17f), new Vector2(.150f,.25f), new Vector2(.158f,.34f),
            new Vector2(.158f,.92f), new Vector2(.145f,1.02f), new Vector2(.120f,1.10f),
            new Vector2(.073f,1.20f), new Vector2(.026f,1.27f), new Vector2(0f,1.3f)
        }, lon), Lit(white, 0.38f, 0.58f), hull);

        // Bands and seams use a radius slightly larger than the hull's 0.158, so they sit on top
        // of its surface.
        Ring("Upper orange band", .159f, .87f, .052f, orange, hull, lon);
        Ring("Lower orange band", .159f, .34f, .035f, orange, hull, lon);
        // The seam at 1.01 uses 0.147 because the hull has narrowed to about 0.145 there.
        foreach (float band in new[] { .28f, .41f, .72f, 1.01f })
            Ring("Hull seam", band > 1 ? .147f : .1595f, band, .008f, metal, hull, lon);

        // This profile runs down the outer wall and back up the inside, giving the bell a wall
        // thickness. The second point is lower than the first, so Lathe flips the triangle
        // winding.
        MeshObject("Bell nozzle", Lathe(new Vector2[] {
            new Vector2(.062f,.22f), new Vector2(.050f,.15f), new Vector2(.064f,.10f),
            new Vector2(.105f,.035f), new Vector2(.088f,.035f), new Vector2(.045f,.145f)
        }, lon), Lit(panel, 0.7f, 0.38f), hull);
        Ring("Nozzle lip", .106f, .035f, .012f, metal, hull, lon);

        // Стабилизаторы, посадочные опоры и сервисные панели
        for (int i = 0; i < 4; i++)
        {
            // Four fins 90° apart; FinMesh lies in +z and each copy is yawed into place.
            float a = i * 90f;
            Quaternion yaw = Quaternion.Euler(0, a, 0);
            MeshObject("Swept stabilizer", FinMesh(), Lit(orange, .35f, .40f), hull)
                .transform.localRotation = yaw;
            // Each strut runs from the hull to a foot on the 0.32 radius at 0.015 height, and a
            // brace meets it at footPos.
            Vector3 strut = yaw * new Vector3(0, .36f, .14f),
                    footPos = yaw * new Vector3(0, .13f, .29f),
                    footZero = yaw * new Vector3(0, .015f, .32f);
            Rod("Landing strut", strut, footZero, .018f, metal, hull);
            Rod("Hydraulic brace", yaw * new Vector3(0, .20f, .12f), footPos, .012f, panel, hull);
            Prim(PrimitiveType.Cylinder, "Landing foot", footZero, new Vector3(.105f,.012f,.09f), panel, hull);

            // Сервисная панель с вентиляционными решётками.
            Prim(PrimitiveType.Cube, "Service panel", yaw * new Vector3(0, .57f, .156f),
                 new Vector3(.075f,.16f,.008f), metal, hull).transform.localRotation = yaw;
            // Three thin vent slats 0.033 apart, stacked over each service panel.
            for (int k = 0; k < 3; k++)
                Prim(PrimitiveType.Cube, "Panel vent", yaw * new Vector3(0, .53f + k * .033f, .162f),
                     new Vector3(.048f,.006f,.003f), panel, hull).transform.localRotation = yaw;
        }

        // Три иллюминатора через 120 градусов
        for (int i = 0; i < 3; i++)
        {
            // Three portholes 120° apart, each a flattened sphere frame.
            Quaternion yaw = Quaternion.Euler(0, i * 120f, 0);
            Vector3 pos = yaw * new Vector3(0, .965f, -.146f);
            Prim(PrimitiveType.Sphere, "Porthole frame", pos, new Vector3(.105f,.105f,.027f), metal, hull)
                .transform.localRotation = yaw;
            // The glass sits 0.012 further out than the frame along the same yaw. It takes an
            // explicit material, so it bypasses litCache and merges only with parts that share
            // that instance.
            Prim(PrimitiveType.Sphere, "Blue glass", pos + yaw * Vector3.back * .012f,
                 new Vector3(.079f,.079f,.018f), Color.white, hull,
                 Lit(new Color(.025f,.19f,.30f), .65f, .94f)).transform.localRotation = yaw;
        }

        // After this the original hull renderers are disabled and only the merged per-material
        // meshes draw.
        CombineGroup(hull);

        // Plume profile hangs below the rocket origin down to -1. The same mesh serves the outer
        // plume and the core.
        Mesh plume = Lathe(new Vector2[] {
            new Vector2(.320f, 0f), new Vector2(.500f, -.18f),
            new Vector2(.310f, -.52f), new Vector2(0, -1.0f)
        }, 18);
        // Update rescales this object each frame from flamePower; the core is a child, so it
        // follows.
        flame = MeshObject("Engine plume", plume, GlowMat(new Color(0.25f, 0.6f, 1f, 0.65f)), rocket).transform;
        MeshObject("White hot core", plume, GlowMat(new Color(.8f,.94f,1f,.90f)), flame).transform.localScale =
            new Vector3(.48f,.60f,.48f);
        // Starts at intensity 0; Update sets flamePower * 1.8.
        engineLight = NewLight("Engine light", LightType.Point, new Color(0.25f, 0.58f, 1f), 0f);
        engineLight.transform.SetParent(rocket, false);
        engineLight.transform.localPosition = Vector3.down * 0.12f;
        engineLight.range = 2.5f;
        // Hidden until Update sees flamePower above 0.01.
        flame.gameObject.SetActive(false);
    }

    // ---------- КРИП - кластер из 9 кристаллов ----------
    void BuildCrystals()
    {
        // Placed on the surface with its up axis along crystalDir, so the crystals stand radially.
        kreep = new GameObject("Kreep - mineral cluster").transform;
        kreep.SetParent(worldRoot, false);
        kreep.position = moonPos + crystalDir * MoonR;
        kreep.rotation = Quaternion.FromToRotation(Vector3.up, crystalDir);

        Material cryMat = Lit(new Color(0.08f, 0.50f, 0.27f), 0.42f, 0.72f);
        // Emission makes the crystals glow regardless of sunlight.
        cryMat.EnableKeyword("_EMISSION");
        cryMat.SetColor("_EmissionColor", new Color(0.05f, 0.65f, 0.22f));
        Material baseMat = Lit(new Color(0.18f, 0.22f, 0.23f), 0f, 0.14f);

        // Nine crystals, each with a small base rock.
        for (int i = 0; i < 9; i++)
        {
            // Each crystal's azimuth advances by 2.39996 rad (about 137.5°), so successive
            // crystals land at widely spread angles.
            float azimuth = i * 2.39996f;
            // Crystal 0 stands in the centre with the fixed length 0.7. The others get random
            // offsets and lengths.
            float radius = i == 0 ? 0f : UnityEngine.Random.Range(0.10f, 0.29f);
            float len = i == 0 ? 0.7f : UnityEngine.Random.Range(0.24f, 0.51f);
            // The base radius grows with length: 0.045 + 0.7 * 0.055 ≈ 0.0835 for the central
            // crystal.
            Transform cry = MeshObject("Hexagonal mineral", CrystalMesh(0.045f + len * 0.055f, len),
                              cryMat, kreep).transform;
            cry.localPosition = new Vector3(Mathf.Cos(azimuth) * radius, -0.025f, Mathf.Sin(azimuth) * radius);
            cry.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-18f, 18f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-18f, 18f));
            // обломок породы у основания
            MeshObject("Fractured base rock", CrystalMesh(UnityEngine.Random.Range(0.07f, 0.12f),
                       UnityEngine.Random.Range(0.06f, 0.13f)), baseMat, kreep).transform.localPosition =
                new Vector3(Mathf.Cos(azimuth) * 0.25f, -0.045f, Mathf.Sin(azimuth) * 0.25f);
        }
        // Merges the crystals and rocks into two meshes, one per material. The halo and light are
        // added afterwards, so they stay separate.
        CombineGroup(kreep);

        // Pulsing glow halo
        kreepGlowMat = Atmosphere(new Color(0.3f, 1f, 0.4f, 0.22f));
        // Parented to kreep, so PrepareMoonArrival's move carries the halo and the light with it.
        kreepGlow = MeshObject("Mineral aura", SphereMesh(24, 16, false), kreepGlowMat, kreep).transform;
        kreepGlow.localPosition = new Vector3(0, 0.25f, 0);
        kreepGlow.localScale = Vector3.one * 0.45f;

        Light l = NewLight("Mineral light", LightType.Point, new Color(0.12f, 1f, 0.42f), 1.7f);
        l.transform.SetParent(kreep, false);
        l.transform.localPosition = Vector3.up * 0.35f;
        l.range = 1.8f;
    }

    // ============================================================
    //   АНИМАЦИЯ
    // ============================================================
    void Update()
    {
        // Sine pulse 0..1 with a period of about 2.5 s (2π / 2.5). It drives both the crisis rim
        // and the mineral halo.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.5f);

        // Earth spins in every phase, and its child cloud shells add their own rotation on top.
        earth.Rotate(0, earthSpinSpeed * Time.deltaTime, 0);
        clouds.Rotate(0, 0.6f * Time.deltaTime, 0);
        cirrus.Rotate(0, 0.75f * Time.deltaTime, 0);
        UpdateSmoke();

        engineLight.intensity = flamePower * 1.8f;
        // Rim alpha swings between 0.10 and 0.28, scaled by earthCrisisAmount, so it is invisible
        // at 0.
        glowMat.color = new Color(1f, 0.15f, 0.05f, (0.10f + 0.18f * pulse) * earthCrisisAmount);
        kreepGlowMat.color = new Color(0.3f, 1f, 0.4f, 0.15f + 0.25f * pulse);
        kreepGlow.localScale = Vector3.one * (0.43f + 0.04f * pulse);

        // факел
        bool on = flamePower > 0.01f;
        // SetActive is called only when the state changes.
        if (flame.gameObject.activeSelf != on) flame.gameObject.SetActive(on);
        if (on)
        {
            // мерцание факела
            flame.localScale = new Vector3(0.24f, 0.80f * Random.Range(0.85f, 1.15f), 0.24f) * flamePower;
            flame.localPosition = new Vector3(0f, 0.038f, 0f);
        }
        // Returning here means the menu never reaches the skip check below.
        if (introPhase == IntroPhase.Menu)
        {
            UpdateMenuCamera();
            return;
        }
        // Key presses count only after the cutscene starts and at least two frames after Ready,
        // and never once Finish has begun.
        if (allowSkip && !ending && Time.frameCount > readyFrame + 1 && SkipPressed())
        {
            StopAllCoroutines();
            StartCoroutine(Finish());
        }
    }

    /// <summary>Тряска добавляется к позиции камеры каждый кадр заново - так не копится.</summary>
    void LateUpdate()
    {
        // LookAt runs after the shaken position is set, so the camera keeps aiming at camLook
        // while it trembles.
        cam.transform.position = camPos + Random.insideUnitSphere * shakeAmt;
        cam.transform.LookAt(camLook, Vector3.up);
    }

    // ---------- дым: пул квадратов с мягкой радиальной текстурой ----------
    void EmitExhaust(float rate, float size, Color c, float speed)
    {
        // Accumulator: each spawn adds 1 / rate seconds. At 60 fps and rate 45, puffs appear on
        // three frames out of four, about 45 per second. At most 5 spawn per frame, and any
        // leftover debt is dropped.
        puffTimer -= Time.deltaTime;
        int safety = 0;
        while (puffTimer <= 0 && safety++ < 5)
        {
            puffTimer += 1f / rate;
            // Puffs start 0.2 below the rocket origin along its own down axis and move that way
            // with 30 % random jitter, so they follow the rocket's current orientation.
            Vector3 pos = rocket.position - rocket.up * 0.2f;
            Vector3 v = (-rocket.up) * speed + Random.insideUnitSphere * speed * 0.3f;
            SpawnPuff(pos, v, size, 1.1f, c);
        }
        if (puffTimer < 0) puffTimer = 0;   // не копится
    }

    // Пыль от поверхности: клубы расходятся вдоль неё
    void SurfaceDust(Vector3 point, Vector3 normal, int count, float speed, Color c, float size)
    {
        // Each puff moves mostly along the surface plane with a slight 0.15 lift, starts 0.1 above
        // the point, lives 1.6 s and gets a random speed factor of 0.6–1.2.
        for (int i = 0; i < count; i++)
        {
            Vector3 tangent = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, normal).normalized;
            SpawnPuff(point + normal * 0.1f, (tangent + normal * 0.15f) * speed * UnityEngine.Random.Range(0.6f, 1.2f), size, 1.6f, c);
        }
    }

    void BuildSmokePool()
    {
        // One shared white material. Each puff's colour comes from its own property block.
        smokeMaterial = GlowMat(Color.white);
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Soft radial smoke" };
        tex.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // r is 0 at the texture centre and 1 at the middle of each edge. Alpha is (1 -
                // r)^1.5, so r = 0.5 gives about 0.354 and the corners are fully transparent.
                float r = new Vector2((x + 0.5f) / 32f - 1f, (y + 0.5f) / 32f - 1f).magnitude;
                float alpha = Mathf.Pow(Mathf.Clamp01(1f - r), 1.5f);
                pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
            }
        tex.SetPixels(pixels);
        // Upload without mipmaps and release the CPU copy, so the pixels can no longer be read
        // back.
        tex.Apply(false, true);
        ownedAssets.Add(tex);
        smokeMaterial.mainTexture = tex;
        // Unit quad in the XY plane. Puffs copy the camera rotation, so the quad faces the view.
        smokeMesh = OwnMesh(new Mesh { name = "Smoke quad" });
        smokeMesh.vertices = new[] {
            new Vector3(-0.5f,-0.5f,0), new Vector3(0.5f,-0.5f,0), new Vector3(0.5f,0.5f,0), new Vector3(-0.5f,0.5f,0)
        };
        smokeMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        smokeMesh.triangles = new[] { 0,2,1, 0,3,2 };
        smokeMesh.RecalculateNormals();
        // The clamp guards values set from code outside the slider range.
        int size = Mathf.Clamp(maxSmokeParticles, 32, 192);
        for (int i = 0; i < size; i++)
        {
            GameObject go = MeshObject("Pooled smoke", smokeMesh, smokeMaterial, worldRoot);
            smokePool.Add(new PuffData { tr = go.transform, renderer = go.GetComponent<Renderer>() });
            go.SetActive(false);
        }
    }

    /// <summary>
    /// Takes the first inactive entry. When all are busy, the puff is dropped.
    /// </summary>
    void SpawnPuff(Vector3 pos, Vector3 vel, float size, float life, Color c)
    {
        foreach (PuffData p in smokePool)
        {
            if (p.active) continue;
            p.active = true;
            p.age = 0;
            p.life = life;
            p.size = size;
            p.velocity = vel;
            p.color = c;
            p.tr.position = pos;
            p.tr.localScale = Vector3.one * size * .3f;
            // Copying the camera rotation billboards the quad toward the view.
            p.tr.rotation = cam.transform.rotation;
            // The per-puff property block lets every puff share one material with its own colour.
            p.block.SetColor("_Color", c);
            p.renderer.SetPropertyBlock(p.block);
            p.tr.gameObject.SetActive(true);
            return;
        }
    }

    /// <summary>
    /// Ages each active puff and retires it at its lifetime. Velocity decays by exp(-1.5 dt), about
    /// 0.22 of the original after one second. Scale grows from 0.3 to 1.4 times size, and alpha
    /// falls as (1 - k) * 0.6 of the colour's alpha; for example colour alpha 0.55 at k = 0.5 gives
    /// 0.165.
    /// </summary>
    void UpdateSmoke()
    {
        foreach (PuffData p in smokePool)
        {
            if (!p.active) continue;
            p.age += Time.deltaTime;
            if (p.age >= p.life)
            {
                p.active = false;
                p.tr.gameObject.SetActive(false);
                continue;
            }
            float k = p.age / p.life;
            p.tr.position += p.velocity * Time.deltaTime;
            p.velocity *= Mathf.Exp(-1.5f * Time.deltaTime);
            p.tr.localScale = Vector3.one * p.size * Mathf.Lerp(0.3f, 1.4f, k);
            p.tr.rotation = cam.transform.rotation;      // всегда к камере
            Color c = p.color;
            c.a *= (1f - k) * 0.6f;
            p.block.SetColor("_Color", c);
            p.renderer.SetPropertyBlock(p.block);
        }
    }

    /// <summary>
    /// Changes the colour of Earth's runtime material directly. The rim factor and the tint share
    /// the same eased k, so they stay in step.
    /// </summary>
    IEnumerator EarthDarken(float dur)
    {
        Color from = new Color(0.88f, 0.95f, 1f);
        Color to = new Color(0.4f, 0.28f, 0.42f);
        float duration = Mathf.Max(0.01f, dur);
        for (float t = 0; t < duration; t += Time.deltaTime)
        {
            float k = Mathf.SmoothStep(0, 1, t / duration);
            earthCrisisAmount = k;
            earthRend.sharedMaterial.color = Color.Lerp(from, to, k);
            yield return null;
        }
        earthCrisisAmount = 1f;
        earthRend.sharedMaterial.color = to;
    }

    /// <summary>
    /// Has no final snap: the last pose is the one from the frame just before dur. With dur at 0 or
    /// below, nothing is written.
    /// </summary>
    IEnumerator CamMove(Vector3 p0, Vector3 p1, Vector3 l0, Vector3 l1, float dur)
    {
        for (float t = 0; t < dur; t += Time.deltaTime)
        {
            float s = Mathf.SmoothStep(0, 1, t / dur);
            camPos = Vector3.Lerp(p0, p1, s);
            camLook = Vector3.Lerp(l0, l1, s);
            yield return null;
        }
    }

    /// <summary>
    /// Snaps to the target at the end. With dur at 0 or below, it jumps straight there.
    /// </summary>
    IEnumerator Fade(float from, float to, float dur)
    {
        for (float t = 0; t < dur; t += Time.deltaTime)
        {
            fade = Mathf.Lerp(from, to, t / dur);
            yield return null;
        }
        fade = to;
    }

    /// <summary>
    /// 0.4 s fade-in, a hold, and a 0.4 s fade-out. With a voice clip the hold becomes the longer
    /// of hold and clip length + 0.18; for example hold 3 with a 3.5 s clip waits 3.68 s.
    /// </summary>
    IEnumerator Say(string text, float hold)
    {
        subtitle = text;
        float t = 0;
        while (t < 0.4f) { subA = t / 0.4f; yield return null; t += Time.deltaTime; }
        subA = 1f;

        // Looks up the voice by the exact subtitle text.
        AudioClip voice = NarrationClip(text);
        if (voice != null && enableNarration && narrationSource != null)
        {
            // субтитр держится, пока звучит голос
            narrationSource.Stop();
            narrationSource.volume = narrationVolume;
            narrationSource.clip = voice;
            narrationSource.Play();
            yield return new WaitForSeconds(Mathf.Max(hold, voice.length + 0.18f));
        }
        else
            yield return new WaitForSeconds(hold);

        t = 0;
        while (t < 0.4f) { subA = 1f - t / 0.4f; yield return null; t += Time.deltaTime; }
        subA = 0;
    }

    /// <summary>
    /// Used in the flight and landing scenes, where it runs beside the frame loop that moves the
    /// rocket.
    /// </summary>
    IEnumerator SayDelayed(string text, float delay, float hold)
    {
        yield return new WaitForSeconds(delay);
        yield return Say(text, hold);
    }

    /// <summary>
    /// Fades in over 0.6 s, holds, and fades out over 0.8 s, writing titleA each frame.
    /// </summary>
    IEnumerator ShowTitle(string text, float hold)
    {
        bigTitle = text;
        float t = 0;
        while (t < 0.6f) { titleA = t / 0.6f; yield return null; t += Time.deltaTime; }
        titleA = 1f;
        yield return new WaitForSeconds(hold);
        t = 0;
        while (t < 0.8f) { titleA = 1f - t / 0.8f; yield return null; t += Time.deltaTime; }
        titleA = 0f;
    }

    /// <summary>
    /// Linear fade of whatever bigTitle currently holds.
    /// </summary>
    IEnumerator TitleFlash(float dur)
    {
        for (float t = 0; t < dur; t += Time.deltaTime)
        {
            titleA = 1f - t / dur;
            yield return null;
        }
        titleA = 0;
    }

    /// <summary>
    /// GUI.skin can only be read inside OnGUI, so the styles are built on the first call. Font
    /// sizes are recomputed every call, so they follow resolution changes.
    /// </summary>
    void OnGUI()
    {
        if (subStyle == null)
        {
            subStyle = new GUIStyle(GUI.skin.label)
            { alignment = TextAnchor.MiddleCenter, wordWrap = true, fontStyle = FontStyle.Italic };
            subStyle.normal.textColor = Color.white;
            titleStyle = new GUIStyle(subStyle) { fontStyle = FontStyle.Bold, wordWrap = false };
            hintStyle = new GUIStyle(subStyle) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Normal };
        }
        float screenW = Screen.width, screenH = Screen.height;
        // Each bar is at most 10 % of the screen height.
        float bar = screenH * 0.1f;
        // Example at 1080 px: subtitles 41 px, title 119 px, hint 24 px.
        subStyle.fontSize = Mathf.RoundToInt(screenH * 0.038f);
        titleStyle.fontSize = Mathf.RoundToInt(screenH * 0.11f);
        hintStyle.fontSize = Mathf.RoundToInt(screenH * 0.022f);
        Texture2D white = Texture2D.whiteTexture;

        // The fade quad is drawn first, so the bars, subtitles and titles on top stay visible over
        // black.
        GUI.color = new Color(0, 0, 0, fade);
        GUI.DrawTexture(new Rect(0, 0, screenW, screenH), white);      // общее затемнение

        // Кинематографические чёрные полосы сверху и снизу.
        float targetBar = bar * Mathf.SmoothStep(0f, 1f, letterbox);
        // Bars thinner than half a pixel are skipped.
        if (targetBar > 0.5f)
        {
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, screenW, targetBar), white);
            GUI.DrawTexture(new Rect(0, screenH - targetBar, screenW, targetBar), white);
        }

        if (subA > 0)
        {
            // The subtitle box sits above the bottom bar, spanning 80 % of the screen width.
            Rect r = new Rect(screenW * 0.1f, screenH - bar - screenH * 0.14f, screenW * 0.8f, screenH * 0.12f);
            GUI.color = new Color(0, 0, 0, subA * 0.8f);
            // A black copy offset by 2 px acts as a drop shadow.
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), subtitle, subStyle);
            GUI.color = new Color(1, 1, 1, subA);
            GUI.Label(r, subtitle, subStyle);
        }

        if (titleA > 0)
        {
            Rect r = new Rect(0, screenH * 0.35f, screenW, screenH * 0.3f);
            GUI.color = new Color(0, 0, 0, titleA * 0.8f);
            GUI.Label(new Rect(r.x + 3, r.y + 3, r.width, r.height), bigTitle, titleStyle);
            // The title is drawn in green with its own 3 px shadow.
            GUI.color = new Color(0.55f, 1f, 0.6f, titleA);
            GUI.Label(r, bigTitle, titleStyle);
        }

        if (allowSkip && !ending && introPhase != IntroPhase.Menu)
        {
            // Alpha follows letterbox, so the hint stays hidden while the bars are retracted.
            GUI.color = new Color(1, 1, 1, 0.35f * letterbox);
            GUI.Label(new Rect(0, screenH - bar, screenW - 20, bar), "Space - пропустить", hintStyle);
        }
        // Resets GUI.color so later IMGUI drawing is not tinted.
        GUI.color = Color.white;
    }

    bool SkipPressed()
    {
        // Keyboard.current is null when no keyboard is present, so the check then returns false.
        var kb = Keyboard.current;
        return kb != null && (kb.spaceKey.wasPressedThisFrame || kb.escapeKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame);
    }


    // ============================================================
    //   УТИЛИТЫ
    // ============================================================
    T Own<T>(T asset) where T : UnityEngine.Object { ownedAssets.Add(asset); return asset; }
    /// <summary>
    /// Registers a runtime mesh for destruction in OnDestroy and returns it unchanged.
    /// </summary>
    Mesh OwnMesh(Mesh mesh) => Own(mesh);

    /// <summary>
    /// Lit-материал: URP/Lit или Standard, запасной вариант - Sprites/Default.
    /// </summary>
    Material Lit(Color color, float metallic = 0.18f, float smoothness = 0.38f)
    {
        // Uses URP Lit when a render pipeline asset is active and Standard otherwise, then tries
        // the other one, and finally Sprites/Default.
        Shader shader = Shader.Find(GraphicsSettings.currentRenderPipeline != null ? "Universal Render Pipeline/Lit" : "Standard");
        if (shader == null) shader = Shader.Find("Standard");
        if (shader == null) shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) shader = Shader.Find("Sprites/Default");
        Material mat = Own(new Material(shader));
        mat.color = color;
        // Colour is written both to the main colour and to _BaseColor. Smoothness goes to
        // _Smoothness (URP) and _Glossiness (Standard), each only when the shader has it.
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
        return mat;
    }

    Material GlowMat(Color color)
    {
        // Sprites/Default is unlit and alpha-blended and multiplies by vertex colour, which is
        // what lets the star mesh's per-vertex colours show.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        Material mat = Own(new Material(shader));
        mat.color = color;
        return mat;
    }

    void BuildNarration()
    {
        GameObject voice = new GameObject("Narrator - 2D voice");
        voice.transform.SetParent(worldRoot, false);
        narrationSource = voice.AddComponent<AudioSource>();
        narrationSource.playOnAwake = false;
        narrationSource.loop = false;
        // Fully 2D with no doppler shift. Priority 32 is high on Unity's 0–256 scale, where lower
        // means more important.
        narrationSource.spatialBlend = 0f;
        narrationSource.dopplerLevel = 0f;
        narrationSource.priority = 32;
        narrationSource.volume = narrationVolume;
        // Adds a listener to the camera only if the scene has none, so voice stays audible.
        if (FindFirstObjectByType<AudioListener>() == null)
            cam.gameObject.AddComponent<AudioListener>();
        for (int i = 0; i < loadedNarration.Length; i++)
        {
            // The inspector slot wins when it is filled.
            AudioClip clip = (narrationClips != null && i < narrationClips.Length) ? narrationClips[i] : null;
            // The path uses a two-digit index counted from 1, for example "MissionMoonVoice/07"
            // for slot 6.
            if (clip == null) clip = Resources.Load<AudioClip>("MissionMoonVoice/" + (i + 1).ToString("00"));
            loadedNarration[i] = clip;
            // Warns once per missing clip. Say then just shows the subtitle for its fixed hold.
            if (enableNarration && clip == null)
                Debug.LogWarning("Missing narration clip " + (i + 1).ToString("00") + ". Subtitle will still play.", this);
        }
    }

    /// <summary>
    /// Linear search that returns the first exact match, or null when the text is not in the table.
    /// </summary>
    AudioClip NarrationClip(string text)
    {
        for (int i = 0; i < NarrationLines.Length; i++)
            if (NarrationLines[i] == text) return loadedNarration[i];
        return null;
    }

    void PrepareMoonArrival()
    {
        // Example: the default 18 gives a Moon six times larger than the opening 3. Mesh relief
        // lives in object space, so it scales along.
        MoonR = Mathf.Clamp(arrivalMoonRadius, 12f, 26f);
        moon.localScale = Vector3.one * MoonR;
        // Keeps the cluster on the enlarged surface.
        kreep.position = moonPos + crystalDir * MoonR;
        if (moonSurfaceMaterial.HasProperty("_HeightScale"))
            moonSurfaceMaterial.SetFloat("_HeightScale", MoonR / 12f);
    }

    Material CloudMaterial(Vector3 sunDirection, bool thin)
    {
        Shader shader = cloudShader != null ? cloudShader : Shader.Find("MissionMoon/Clouds");
        if (shader == null)
        {
            Debug.LogWarning("Assign MissionMoonClouds.shader for detailed clouds. Using a smooth fallback.", this);
            Material fallback = GlowMat(new Color(1, 1, 1, thin ? .08f : .25f));
            fallback.mainTexture = CloudFallbackTexture(thin);
            return fallback;
        }
        Material mat = Own(new Material(shader));
        mat.SetVector("_SunDirection", sunDirection);
        // Seed offset example: 2187 * 0.0137 ≈ 29.96. The thin layer adds 43 so its pattern
        // differs from the main layer.
        mat.SetFloat("_Seed", visualSeed % 10000 * .0137f + (thin ? 43f : 0f));
        mat.SetFloat("_Thin", thin ? 1f : 0f);
        mat.SetFloat("_Coverage", cloudCoverage);
        mat.SetFloat("_Opacity", thin ? .25f : .88f);
        mat.SetFloat("_Octaves", detail == DetailLevel.Low ? 4 : detail == DetailLevel.High ? 7 : 6);
        // Queue 3001 draws the thin layer after the main one at 3000.
        mat.renderQueue = thin ? 3001 : 3000;
        return mat;
    }

    Texture2D CloudFallbackTexture(bool thin)
    {
        // A 2:1 texture, 512 or 1024 wide depending on detail.
        int w = detail == DetailLevel.Low ? 512 : 1024, h = w / 2;
        Texture2D tex = Own(new Texture2D(w, h, TextureFormat.RGBA32, true) {
            name = "Cloud fallback (assign cloud shader for close-ups)",
            wrapModeU = TextureWrapMode.Repeat, wrapModeV = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear, anisoLevel = 8
        });
        Color[] pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Same pixel-to-direction mapping the sphere UVs use, so the noise wraps without a
                // seam in longitude.
                Vector3 p = LunarDirection((x + .5f) / w, (y + .5f) / h);
                float n = Fbm(p * (thin ? 19f : 7f), 4);
                // The cutoff moves from 0.62 at coverage 0 to 0.43 at coverage 1; the default 0.35
                // gives 0.5535. Alpha then ramps over the next 0.15 of the fBm value.
                float lowerCutoff = Mathf.Lerp(.62f, .43f, cloudCoverage);
                // This second factor fades all clouds out as coverage drops below 0.08.
                float c = Mathf.SmoothStep(0,1,Mathf.InverseLerp(lowerCutoff, lowerCutoff + .15f, n))
                        * Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,.08f,cloudCoverage));
                pixels[y*w+x] = new Color(1,1,1,c);
            }
        tex.SetPixels(pixels);
        // Builds mipmaps, then releases the CPU copy.
        tex.Apply(true, true);
        return tex;
    }

    Material Atmosphere(Color color)
    {
        Shader shader = atmosphereShader != null ? atmosphereShader : Shader.Find("MissionMoon/Atmosphere");
        // Fallback alpha example: 0.36 * 0.12 ≈ 0.043.
        if (shader == null) return GlowMat(new Color(color.r, color.g, color.b, color.a * 0.12f));
        Material mat = Own(new Material(shader));
        mat.color = color;
        return mat;
    }

    /// <summary>
    /// Every generated mesh object gets shadows off in both directions, matching the shadowless
    /// sun.
    /// </summary>
    GameObject MeshObject(string name, Mesh mesh, Material material, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    GameObject Prim(PrimitiveType type, string name, Vector3 localPos, Vector3 localScale,
                    Color color, Transform parent = null, Material mat = null)
    {
        GameObject go = GameObject.CreatePrimitive(type);
        go.name = name;
        Collider col = go.GetComponent<Collider>();
        // Destroy only takes effect at the end of the frame, so the collider is also disabled at
        // once.
        if (col != null) { col.enabled = false; Destroy(col); }   // коллайдеры не нужны
        go.transform.SetParent(parent != null ? parent : worldRoot, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = localScale;
        // An explicit material skips the cache. Otherwise one material per colour is created and
        // reused.
        if (mat == null && !litCache.TryGetValue(color, out mat))
        {
            mat = Lit(color, 0.18f, 0.38f);
            litCache.Add(color, mat);
        }
        Renderer r = go.GetComponent<Renderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    Light NewLight(string name, LightType type, Color color, float intensity)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(worldRoot, false);
        Light l = go.AddComponent<Light>();
        l.type = type;
        l.color = color;
        l.intensity = intensity;
        l.shadows = LightShadows.None;
        return l;
    }

    // цилиндр-стержень от точки a до точки b
    void Rod(string name, Vector3 a, Vector3 b, float radius, Color color, Transform parent)
    {
        // The cylinder is 2 units tall along Y, so the y-scale is half the rod length and the
        // x/z-scale is its diameter. FromToRotation turns Y onto b - a.
        GameObject go = Prim(PrimitiveType.Cylinder, name, (a + b) * .5f,
                             new Vector3(radius * 2f, (b - a).magnitude * .5f, radius * 2f), color, parent);
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.up, (b - a));
    }

    void Ring(string name, float radius, float y, float height, Color color, Transform parent, int sides)
    {
        // Shares the cache with Prim, so a colour's first user decides that material's metallic
        // and smoothness.
        if (!litCache.TryGetValue(color, out Material mat))
        {
            mat = Lit(color, 0.45f, 0.50f);
            litCache.Add(color, mat);
        }
        // A two-point profile makes an open tube without end caps.
        MeshObject(name, Lathe(new[] { new Vector2(radius, y - height * .5f), new Vector2(radius, y + height * .5f) }, sides), mat, parent);
    }

    // ---------- меши одного материала сливаются в один ----------
    void CombineGroup(Transform group)
    {
        // Groups enabled child mesh renderers by material, bakes each into the group's local
        // space, and creates one merged child per material. Parts added after the call are not
        // merged.
        Dictionary<Material, List<CombineInstance>> parts = new Dictionary<Material, List<CombineInstance>>();
        foreach (MeshFilter f in group.GetComponentsInChildren<MeshFilter>())
        {
            MeshRenderer r = f.GetComponent<MeshRenderer>();
            if (r == null || !r.enabled || f.sharedMesh == null) continue;
            Material mat = r.sharedMaterial;
            if (!parts.TryGetValue(mat, out List<CombineInstance> list)) parts[mat] = list = new List<CombineInstance>();
            list.Add(new CombineInstance
            {
                mesh = f.sharedMesh,
                transform = group.worldToLocalMatrix * f.transform.localToWorldMatrix
            });
            // The originals stay in the hierarchy but are disabled. That prevents double drawing
            // and keeps a repeat call from merging them again.
            r.enabled = false;
        }
        foreach (var kv in parts)
        {
            // 32-bit indices let a merged mesh exceed 65,535 vertices.
            Mesh merged = new Mesh { name = group.name + " combined", indexFormat = IndexFormat.UInt32 };
            OwnMesh(merged).CombineMeshes(kv.Value.ToArray(), true, true);
            MeshObject("Combined " + kv.Key.name, merged, kv.Key, group);
        }
    }

    // Тело вращения: профиль (радиус, высота) вращается вокруг оси Y.
    Mesh Lathe(Vector2[] profile, int sides)
    {
        // One extra vertex per ring duplicates the seam, so u runs the full 0..1 range.
        int stride = sides + 1;
        Vector3[] verts = new Vector3[profile.Length * stride];
        Vector2[] uv = new Vector2[verts.Length];
        var tris = new List<int>();
        // Triangle winding is chosen from the direction of the first profile segment only.
        bool topDown = profile[1].y < profile[0].y;

        for (int i = 0; i < profile.Length; i++)
        {
            for (int j = 0; j <= sides; j++)
            {
                float a = j * Mathf.PI * 2f / sides;
                int vIndex = i * stride + j;
                verts[vIndex] = new Vector3(Mathf.Cos(a) * profile[i].x, profile[i].y, Mathf.Sin(a) * profile[i].x);
                // v is spaced by profile index, not by distance along the profile.
                uv[vIndex] = new Vector2((float)j / sides, (float)i / (profile.Length - 1));
                if (i != profile.Length - 1 && j != sides)
                {
                    // Each quad joins ring i to ring i + 1 across one side.
                    int next = vIndex + stride;
                    if (!topDown)
                        tris.AddRange(new[] { vIndex, next, vIndex + 1, vIndex + 1, next, next + 1 });
                    else
                        tris.AddRange(new[] { vIndex, vIndex + 1, next, vIndex + 1, next + 1, next });
                }
            }
        }

        Mesh mesh = OwnMesh(new Mesh { name = "Revolved profile" });
        mesh.vertices = verts;
        mesh.uv = uv;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Six segments, each a wall quad up to 0.7 of the height plus a triangle up to the apex.
    /// Segments do not share vertices, and the base has no cap.
    /// </summary>
    Mesh CrystalMesh(float radius, float height)
    {
        var verts = new List<Vector3>();
        var tris = new List<int>();
        for (int i = 0; i < 6; i++)
        {
            float angle = i * Mathf.PI * 2f / 6f, next = (i + 1) * Mathf.PI * 2f / 6f;
            Vector3 outer0 = new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
            Vector3 outer1 = new Vector3(Mathf.Cos(next) * radius, 0, Mathf.Sin(next) * radius);
            Vector3 shoulder0 = outer0 + Vector3.up * height * .7f, shoulder1 = outer1 + Vector3.up * height * .7f;
            int index = verts.Count;
            verts.AddRange(new[] { outer0, shoulder0, outer1, shoulder1, Vector3.up * height });
            tris.AddRange(new[] { index, index + 1, index + 2, index + 2, index + 1, index + 3, index + 1, index + 4, index + 3 });
        }
        Mesh mesh = OwnMesh(new Mesh { name = "Flat shaded hexagonal crystal" });
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // Стабилизатор - треугольная призма с плоскими гранями.

    Mesh FinMesh()
    {
        // A triangular fin profile at x = ±0.015, giving a 0.03 thick prism.
        Vector3[] src = {
            new Vector3(-.015f,.15f,.13f), new Vector3(-.015f,.48f,.14f), new Vector3(-.015f,.13f,.3f),
            new Vector3(.015f,.15f,.13f), new Vector3(.015f,.48f,.14f), new Vector3(.015f,.13f,.3f)
        };
        // Two end caps plus three sides of two triangles each: eight triangles, 24 indices.
        int[] face = { 0,2,1, 3,4,5, 0,1,4, 0,4,3, 1,2,5, 1,5,4, 2,0,3, 2,3,5 };
        Vector3[] verts = new Vector3[face.Length];
        int[] tris = new int[face.Length];
        // Unrolling gives every triangle its own vertices, so RecalculateNormals produces flat
        // face normals.
        for (int i = 0; i < face.Length; i++) { verts[i] = src[face[i]]; tris[i] = i; }
        Mesh m = OwnMesh(new Mesh { name = "Swept fin" });
        m.vertices = verts;
        m.triangles = tris;
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// UV-сфера для Земли и Луны. У Луны вершины смещены рельефом,
    /// нормали на шве UV усредняются.
    /// </summary>
    Mesh SphereMesh(int longitude, int latitude, bool lunar)
    {
        // theta 0 is the +Y pole and v = 1 is the top row. The seam column is duplicated, and each
        // pole row collapses stride vertices onto one point.
        int stride = longitude + 1;
        Vector3[] verts = new Vector3[stride * (latitude + 1)];
        Vector2[] uv = new Vector2[verts.Length];
        var tris = new List<int>(longitude * latitude * 6);
        for (int lat = 0; lat <= latitude; lat++)
            for (int lon = 0; lon <= longitude; lon++)
            {
                float theta = lat / (float)latitude * Mathf.PI;
                float phi = lon / (float)longitude * Mathf.PI * 2f;
                Vector3 unit = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi),
                                           Mathf.Cos(theta),
                                           Mathf.Sin(theta) * Mathf.Sin(phi));
                int vIndex = lat * stride + lon;
                // Lunar radius is 1 + relief on the unit sphere; the object's scale turns that
                // into world size.
                verts[vIndex] = unit * (lunar ? MoonRadius(unit) : 1f);
                uv[vIndex] = new Vector2(lon / (float)longitude, 1f - lat / (float)latitude);
                if (lat != latitude && lon != longitude)
                {
                    int next = vIndex + stride;
                    tris.AddRange(new[] { vIndex, vIndex + 1, next, vIndex + 1, next + 1, next });
                }
            }
        // 32-bit indices are required at higher segment counts: 512 longitude segments give 513 *
        // 257 = 131,841 vertices.
        Mesh mesh = OwnMesh(new Mesh { name = lunar ? "Cratered lunar sphere" : "Smooth sphere", indexFormat = IndexFormat.UInt32 });
        mesh.vertices = verts;
        mesh.uv = uv;
        mesh.SetTriangles(tris, 0);
        if (lunar)
        {
            // Relief is baked into the mesh; normals along the UV seam are shared.
            mesh.RecalculateNormals();
            // The first and last columns share positions, so averaging their normals hides the UV
            // seam in the lighting.
            Vector3[] n = mesh.normals;
            for (int lat = 0; lat <= latitude; lat++)
            {
                int a = lat * stride, b = a + longitude;
                Vector3 avg = (n[a] + n[b]).normalized;
                n[a] = avg; n[b] = avg;
            }
            mesh.normals = n;
        }
        else
        {
            // On a unit sphere the normal equals the normalised position, which is exact and
            // smoother than recalculated normals.
            Vector3[] normals = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) normals[i] = verts[i].normalized;
            mesh.normals = normals;
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    void BuildLunarFeatures()
    {
        // Both lists are cleared first, so a rebuild does not stack features.
        craters.Clear();
        lunarMaria.Clear();

        // Three maria frame the mining site; five more are placed at random.
        lunarMaria.Add(new MareData { dir=(crystalDir + sideMoon * .65f + Vector3.up * .22f).normalized,
                                      radius=.57f, darkness=.94f });
        // Each mare stores a unit direction, a radius in chord units on the unit sphere, and a
        // peak darkness.
        lunarMaria.Add(new MareData { dir=(crystalDir - sideMoon * .48f + Vector3.up * .42f).normalized,
                                      radius=.36f, darkness=.80f });
        lunarMaria.Add(new MareData { dir=(crystalDir + sideMoon * .12f - Vector3.up * .70f).normalized,
                                      radius=.42f, darkness=.86f });
        // Five more maria at random directions and sizes.
        for (int i = 0; i < 5; i++)
            lunarMaria.Add(new MareData { dir=UnityEngine.Random.onUnitSphere,
                                          radius=UnityEngine.Random.Range(.22f,.48f),
                                          darkness=UnityEngine.Random.Range(.62f,.90f) });

        // The first 18 craters are large, the first 10 of them near the mining site;
        // the rest are small. Every fourth large one (i % 4 == 0) gets bright rays.
        int fineCount = detail == DetailLevel.Low ? 140 : detail == DetailLevel.High ? 480 : 300;
        // 140, 300 or 480 craters by detail level.
        for (int i = 0; i < fineCount; i++)
        {
            // Large craters get radius 0.08–0.19. Small ones are biased toward the low end by the
            // 2.8 power; a random value of 0.5 gives 0.012 + 0.073 * 0.144 ≈ 0.0225.
            float angular = i < 18 ? UnityEngine.Random.Range(.08f,.19f)
                                   : Mathf.Lerp(.012f,.085f,Mathf.Pow(UnityEngine.Random.value,2.8f));
            Vector3 center = UnityEngine.Random.onUnitSphere;
            if (i < 10)
                center = (crystalDir + sideMoon * UnityEngine.Random.Range(-.7f,.7f)
                          + Vector3.up * UnityEngine.Random.Range(-.65f,.65f)).normalized;
            // Builds a tangent frame around the centre and falls back to the right axis near the
            // poles, where crossing with up would degenerate.
            Vector3 tangent = Vector3.Cross(center, Mathf.Abs(center.y) < .9f ? Vector3.up : Vector3.right).normalized;
            craters.Add(new CraterData{
                dir=center, tangent=tangent, bitangent=Vector3.Cross(center,tangent),
                radius=angular, depth=angular * UnityEngine.Random.Range(.075f,.13f),
                age=UnityEngine.Random.value, phase=UnityEngine.Random.Range(0,Mathf.PI*2f),
                rays=i < 18 && i % 4 == 0
            });
        }

        lunarBins = new List<CraterData>[LunarBinsX * LunarBinsY];
        // A crater is added to a cell when its reach (1.6 radii, or 3.8 with rays) plus this
        // margin touches the cell centre. For example radius 0.1 without rays gives a limit of
        // about 0.291.
        float binMargin = .1308997f; // one bin width in longitude (7.5 degrees)
        for (int y = 0; y < LunarBinsY; y++)
            for (int x = 0; x < LunarBinsX; x++)
            {
                Vector3 center = LunarDirection((x+.5f)/LunarBinsX, (y+.5f)/LunarBinsY);
                List<CraterData> bucket = new List<CraterData>();
                foreach (CraterData crater in craters)
                {
                    float limit = crater.radius * (crater.rays ? 3.8f : 1.6f) + binMargin;
                    if ((center - crater.dir).sqrMagnitude <= limit * limit) bucket.Add(crater);
                }
                lunarBins[y * LunarBinsX + x] = bucket;
            }
    }

    /// <summary>
    /// u is longitude and v = 1 is the +Y pole, the same layout as SphereMesh's UVs.
    /// </summary>
    Vector3 LunarDirection(float u, float v)
    {
        float theta = (1f - v) * Mathf.PI;
        float phi = u * Mathf.PI * 2f;
        return new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
    }

    /// <summary>
    /// Inverse of LunarDirection. It clamps the indices, so exact edge values still land in a valid
    /// cell.
    /// </summary>
    List<CraterData> LunarBucket(Vector3 direction)
    {
        float u = Mathf.Atan2(direction.z,direction.x) / (Mathf.PI*2f);
        if(u<0)u += 1f;
        float v = 1f - Mathf.Acos(Mathf.Clamp(direction.y,-1f,1f)) / Mathf.PI;
        int x = Mathf.Clamp((int)(u * LunarBinsX), 0, LunarBinsX - 1);
        int y = Mathf.Clamp((int)(v * LunarBinsY), 0, LunarBinsY - 1);
        return lunarBins[y * LunarBinsX + x];
    }

    /// <summary>
    /// Takes the maximum over all maria, not the sum, so overlapping maria never exceed the darkest
    /// one. Noise moves each edge by up to ±0.21 radii. Example: a distance of 0.85 sits halfway
    /// through the 0.62–1.08 falloff, so soft is 0.5.
    /// </summary>
    float LunarMare(Vector3 direction, float broadNoise)
    {
        float result = 0f;
        foreach (MareData mare in lunarMaria)
        {
            float distance = (direction - mare.dir).magnitude / mare.radius + (broadNoise - .5f) * .42f;
            float soft = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.62f, 1.08f, distance));
            result = Mathf.Max(result, soft * mare.darkness);
        }
        return result;
    }

    /// <summary>
    /// Returns 0 within 0.115 (chord distance) of the landing site or the cluster and 1 beyond
    /// 0.20. At radius 18, 0.115 is about 2 world units.
    /// </summary>
    float LunarProtection(Vector3 direction)
    {
        float fromLandingSite = (direction - landDir).magnitude;
        float fromCrystals = (direction - crystalDir).magnitude;
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.115f, .20f, Mathf.Min(fromLandingSite, fromCrystals)));
    }

    /// <summary>
    /// Shared by the mesh (fine false, relief only) and the texture (fine true, which adds ray
    /// streaks and grain to the tone).
    /// </summary>
    void LunarSample(Vector3 direction, List<CraterData> bucket, bool fine,
                     out float relief, out float tone)
    {
        float mareNoise = Noise3(direction * 8);
        float mare = LunarMare(direction, mareNoise);
        float roughness = Noise3(direction * 34) - .5f;
        // Small base undulation, damped by up to 78 % inside maria.
        relief = ((mareNoise - .5f) * .005f + roughness * .0015f) * (1f - mare * .78f);
        float rays = 0f;
        foreach (CraterData crater in bucket)
        {
            float r2 = (direction - crater.dir).sqrMagnitude;
            float rayLimit = crater.rays && fine ? 3.8f : 1.6f;
            // Cheap squared-distance rejection before any square root or trigonometry.
            if(r2 > crater.radius * crater.radius * rayLimit*rayLimit) continue;
            float r=Mathf.Sqrt(r2)/crater.radius;
            // Angle around the crater in its own tangent frame, used for the rim wobble and the
            // ray spokes.
            float theta=Mathf.Atan2(Vector3.Dot(direction,crater.bitangent),
                                    Vector3.Dot(direction,crater.tangent));
            // The rim radius wobbles by a few percent through two sine harmonics.
            float wobbleR=r*(1f+.025f*Mathf.Sin(theta*5+crater.phase)
                                  +.014f*Mathf.Sin(theta*9-crater.phase));
            if (wobbleR < 1.6f)
            {
                float rimWidth = Mathf.Lerp(.09f,.19f,crater.age);
                // "bowl" is a positive Gaussian ring peaking at wobbleR = 1 whose width grows with
                // age. "raisedRim" is a negative depression of full depth at the centre that eases
                // out from 0.22 to 1 radius.
                float bowl = crater.depth * Mathf.Lerp(.34f,.20f,crater.age)
                             * Mathf.Exp(-Mathf.Pow((wobbleR-1f)/rimWidth,2));
                float outside = Mathf.SmoothStep(0,1,Mathf.InverseLerp(.22f,1f,wobbleR));
                float raisedRim = wobbleR < 1f ? -crater.depth*(1f-outside) : 0f;
                // Only craters wider than 0.065 get a peak. It falls off fast: at wobbleR 0.2,
                // exp(-2.2) ≈ 0.11 of its height remains.
                float centralPeak = crater.radius > .065f
                    ? crater.depth*.26f*Mathf.Exp(-wobbleR*wobbleR*55f) : 0f;
                relief += bowl + raisedRim + centralPeak;
            }
            if (fine && crater.rays && r > .85f && r < 3.8f)
            {
                // Eleven sharp spokes between 0.85 and 3.8 radii, fading with distance; they
                // brighten only the tone.
                float soft = Mathf.Pow(Mathf.Max(0,Mathf.Sin(theta*11+crater.phase+r*.6f)),12);
                float fade = 1 - Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.05f,3.8f,r));
                rays += (.016f + soft * .065f) * fade;
            }
        }
        float protection = LunarProtection(direction);
        // Multiplying by protection flattens the terrain under the cluster and the landing point
        // in both the mesh and the texture.
        relief *= protection;
        // Maria darken the tone from 0.52 toward 0.29; noise adds small variation.
        tone = Mathf.Lerp(.52f,.29f,mare) + (mareNoise-.5f)*.10f + roughness*.035f;
        if (fine)
        {
            float grain = Noise3(direction * 260) - .5f;
            // Fine grain is reduced near the protected sites but never removed.
            relief += grain * .00017f * (.25f + .75f * protection);
            tone += grain * .022f + rays * protection;
        }
        // Clamping keeps the tone inside a narrow grey range.
        tone = Mathf.Clamp(tone, .22f, .68f);
    }

    /// <summary>
    /// Mesh radius for one direction, using relief only.
    /// </summary>
    float MoonRadius(Vector3 direction)
    {
        LunarSample(direction, LunarBucket(direction), false, out float relief, out _);
        return 1f + relief;
    }

    float Noise3(Vector3 p)
    {
        // Seed-based offset, so different visualSeed values sample different regions of the noise.
        float offset = visualSeed % 10000 * .0137f;
        p += Vector3.one * (offset + 37.3f);
        float ab = Mathf.PerlinNoise(p.x, p.y);
        float bc = Mathf.PerlinNoise(p.y + 11.7f, p.z);
        float ca = Mathf.PerlinNoise(p.z + 21.3f, p.x);
        // Averages three 2D Perlin slices over the xy, yz and zx planes to fake 3D noise. The
        // result centres near 0.5.
        return (ab + bc + ca) / 3f;
    }

    /// <summary>
    /// Each octave doubles the frequency (×2.03 with an offset) and halves the amplitude. Dividing
    /// by the amplitude sum keeps the result in the noise's range; four octaves sum to 0.9375.
    /// </summary>
    float Fbm(Vector3 p, int octaves)
    {
        float value = 0f, amp = .5f, norm = 0f;
        for (int i = 0; i < octaves; i++)
        {
            value += Noise3(p) * amp;
            norm += amp;
            p = p * 2.03f + Vector3.one * 5.2f;
            amp *= .5f;
        }
        return value / norm;
    }

    /// <summary>
    /// Same direction mapping as LunarDirection. An fBm value below 0.53 is ocean, shaded deeper
    /// toward 0.40; above it is land.
    /// </summary>
    Texture2D EarthTexture(int width, int height)
    {
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, true)
        { name = "Procedural oceans and continents" };
        Own(tex);
        tex.wrapModeU = TextureWrapMode.Repeat; tex.wrapModeV = TextureWrapMode.Clamp;
        tex.anisoLevel = 8; tex.filterMode = FilterMode.Trilinear;
        Color[] pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float theta = (1f - (y + .5f)/height) * Mathf.PI, phi = (x+.5f)/width * Mathf.PI*2;
                Vector3 p = new Vector3(Mathf.Sin(theta)*Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta)*Mathf.Sin(phi));
                float lat = Mathf.Abs(p.y);
                float continent = Fbm(p * 2.4f, 5);
                float elevation = Mathf.InverseLerp(.53f,.70f,continent);
                Color land;
                if (continent < .53f)
                    land = Color.Lerp(new Color(.012f,.055f,.16f), new Color(.035f,.31f,.42f), Mathf.InverseLerp(.40f,.53f,continent));
                else
                {
                    // Desert grows toward the equator (|y| below 0.45) with a noisy boundary.
                    float desert = Mathf.Clamp01((.45f-lat)*1.6f + (Noise3(p*9f)-.5f)*2f);
                    land = Color.Lerp(new Color(.08f,.24f,.12f), new Color(.51f,.39f,.20f), desert);
                    // Higher land shifts toward grey as the square of its elevation.
                    land = Color.Lerp(land, new Color(.44f,.42f,.36f), elevation*elevation);
                    // Narrow coastal tint.
                    if(continent < .537f)
                        land = Color.Lerp(new Color(.44f,.43f,.24f), land, (continent-.53f)/.007f);
                }
                // Polar caps fade in where |y| passes about 0.9–0.98, with a noisy edge.
                float cloud = Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.9f,.98f,lat + (Noise3(p*19f)-.5f)*.08f));
                pixels[y*width+x] = Color.Lerp(land, new Color(.82f,.90f,.94f), cloud);
            }
        tex.SetPixels(pixels); tex.Apply(true,true);
        return tex;
    }

    /// <summary>
    /// Bakes a colour map and a relief map from the same LunarSample call, so shading and geometry
    /// agree.
    /// </summary>
    Material LunarMaterial(int width, Vector3 sunDirection)
    {
        int height = width / 2;
        Texture2D color = Own(new Texture2D(width,height,TextureFormat.RGBA32,true)
            {name="Neutral lunar regolith and basalt maria"});
        // The relief texture is created linear (last argument true), so its packed values are not
        // colour-corrected.
        Texture2D relief = Own(new Texture2D(width,height,TextureFormat.RGBA32,true,true)
            {name="Packed lunar relief RG"});
        foreach (Texture2D t in new[]{color,relief})
        {
            t.wrapModeU=TextureWrapMode.Repeat; t.wrapModeV=TextureWrapMode.Clamp;
            t.anisoLevel=4; t.filterMode=FilterMode.Trilinear;
        }
        Color[] colors = new Color[width*height], reliefs = new Color[width*height];
        for(int y=0;y<height;y++)for(int x=0;x<width;x++){
            Vector3 p=LunarDirection((x+.5f)/width,(y+.5f)/height);
            // Picks the bin from the pixel index, the same cell LunarBucket would return for this
            // pixel's centre.
            int u = Mathf.Min((int)((x+.5f)*LunarBinsX/width), LunarBinsX-1);
            int v = Mathf.Min((int)((y+.5f)*LunarBinsY/height), LunarBinsY-1);
            LunarSample(p,lunarBins[v*LunarBinsX+u],true,out float displaced,out float tone);
            // Slight blue shift on an otherwise grey tone.
            colors[y*width+x]=new Color(tone*.99f,tone,tone*1.008f,1);
            // Relief is centred on 0.5 and scaled by 12. R stores the coarse 8 bits and G the
            // remainder. Example: displaced 0.01 gives 0.62, so R = 158/255 and G ≈ 0.1.
            float scaled=Mathf.Clamp(.5f+displaced*12f,.001f,.999f);
            float high=Mathf.Floor(scaled*255f);
            reliefs[y*width+x]=new Color(high/255f,scaled*255f-high,0,1);
        }
        color.SetPixels(colors); color.Apply(true,true);
        relief.SetPixels(reliefs); relief.Apply(true,true);

        Shader shader = lunarSurfaceShader != null ? lunarSurfaceShader : Shader.Find("MissionMoon/LunarSurface");
        Material material;
        if (shader != null)
        {
            material=Own(new Material(shader));
            material.mainTexture=color;
            material.SetTexture("_HeightTex",relief);
            // Starts at 3 / 12 = 0.25; PrepareMoonArrival updates it.
            material.SetFloat("_HeightScale",MoonR/12f);
            // The Moon centre never changes; only its scale does.
            material.SetVector("_MoonCenter",new Vector4(moonPos.x,moonPos.y,moonPos.z,1));
            material.SetVector("_SunDirection",new Vector4(sunDirection.x,sunDirection.y,sunDirection.z,0));
            material.SetColor("_SunColor",new Color(1.12f,1.12f,1.12f,1));
        }
        else
        {
            Debug.LogWarning("MissionMoonLunar.shader is missing. Using basic lunar material without fine relief.", this);
            // Nearly matte white, so the tone texture alone gives the colour.
            material=Lit(Color.white,0,.025f);
            material.mainTexture=color;
        }
        return material;
    }

    /// <summary>
    /// Each star is a six-vertex octahedron 500–800 units from the origin, inside the 2000 far
    /// plane. All stars share one mesh and one renderer, with colour carried per vertex.
    /// </summary>
    void BuildStars(int count)
    {
        var verts = new List<Vector3>(count * 6);
        var tris = new List<int>(count * 24);
        var colors = new List<Color>(count * 6);
        Vector3[] local = {
            Vector3.up,Vector3.down,Vector3.right,Vector3.forward,Vector3.left,Vector3.back
        };
        int[] octa = { 0,3,2, 0,4,3, 0,5,4, 0,2,5, 1,2,3, 1,3,4, 1,4,5, 1,5,2 };
        for (int i = 0; i < count; i++)
        {
            Vector3 center = UnityEngine.Random.onUnitSphere*UnityEngine.Random.Range(500f,800f);
            float radius = UnityEngine.Random.Range(0.18f,0.85f);
            // Colours blend from blue-white to warm, with brightness 0.5–1.
            Color color = Color.Lerp(new Color(.55f,.73f,1), new Color(1,.85f,.63f), UnityEngine.Random.value)*UnityEngine.Random.Range(.5f,1);
            color.a=1;
            int start = verts.Count;
            foreach(Vector3 v in local){verts.Add(center+v*radius);colors.Add(color);}
            foreach(int t in octa)tris.Add(start+t);
        }
        Mesh mesh = OwnMesh(new Mesh { name="Stars - single mesh" });
        mesh.SetVertices(verts);
        mesh.SetColors(colors);
        mesh.SetTriangles(tris,0);
        mesh.RecalculateBounds();
        MeshObject("Star field - one renderer",mesh,GlowMat(Color.white),worldRoot);
    }

    void OnDestroy()
    {
        // Stops the sequence first, so no coroutine touches destroyed objects.
        StopAllCoroutines();
        // Removes every generated object. A pre-existing Main Camera lives outside the root and is
        // not destroyed.
        if(worldRoot != null) Destroy(worldRoot.gameObject);
        if(startMenu != null)
        {
            startMenu.ReadyClicked -= BeginCutscene;
            startMenu.SkipIntroClicked -= SkipIntro;
            startMenu.QuitClicked -= QuitGame;
        }
        foreach(var asset in ownedAssets)
            if(asset != null) Destroy(asset);
        // Owned meshes, materials and textures are destroyed explicitly because destroying objects
        // does not free them.
        ownedAssets.Clear();
    }

    /// <summary>
    /// Cubic Bernstein form: t = 0 gives a and t = 1 gives d.
    /// </summary>
    static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        float u = 1f - t;
        return u*u*u*a + 3*u*u*t*b + 3*u*t*t*c + t*t*t*d;
    }

    /// <summary>
    /// Derivative of the curve above, used for the rocket heading and the chase camera.
    /// </summary>
    static Vector3 BezierTangent(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        float u = 1f - t;
        return 3*u*u*(b-a) + 6*u*t*(c-b) + 3*t*t*(d-c);
    }

    // ============================================================
    //   ДАННЫЕ КАТСЦЕНЫ
    // ============================================================
    class PuffData { public Transform tr; public Renderer renderer; public Vector3 velocity; public Color color;
                     /// <summary>
                     /// PuffData is a class, so the foreach loops in SpawnPuff and UpdateSmoke
                     /// change the pooled entries in place.
                     /// </summary>
                     public float age, life, size; public bool active;
                     /// <summary>
                     /// One property block per puff so that all puffs share a single material.
                     /// </summary>
                     public MaterialPropertyBlock block = new MaterialPropertyBlock(); }

    /// <summary>
    /// Selects resolution and counts throughout world building.
    /// </summary>
    public enum DetailLevel { Low, Balanced, High }

    struct CraterData
    {
        /// <summary>
        /// dir is the crater's unit centre; tangent and bitangent form an orthonormal frame around
        /// it.
        /// </summary>
        public Vector3 dir, tangent, bitangent;
        /// <summary>
        /// radius is a chord distance on the unit sphere. age 0..1 widens the rim and makes the
        /// crater shallower. phase shifts the wobble and the rays.
        /// </summary>
        public float radius, depth, age, phase;
        public bool rays;
    }

    struct MareData
    {
        /// <summary>
        /// Unit centre direction on the Moon sphere.
        /// </summary>
        public Vector3 dir;
        public float radius, darkness;
    }

    /// <summary>
    /// Phases run in this order: Menu and CenteringOnEarth only when the menu is used, then
    /// Cutscene, then Ending.
    /// </summary>
    enum IntroPhase { Menu, CenteringOnEarth, Cutscene, Ending }
}
