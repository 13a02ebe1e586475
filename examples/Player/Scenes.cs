/*
 * Builds each scene of the game in code and registers the builders with Host by name, so loading
 * "Intro", "Moon", "Outro" or "Terrain" runs one of these methods. Every builder follows the same
 * order. Root makes a top-level object and deactivates it. Components are added and their fields
 * wired while that root is inactive. Only the last lines switch the roots on, so each component
 * starts with its references already set. The helpers build on one another: Child parents an
 * object, Rect and Stretch add a RectTransform, Text and Image add a sized widget, and
 * Interactable, Shape, Panel, Button and MenuButton assemble larger pieces from these.
 */
using System.Collections.Generic;
using System.Reflection;
using LunarTerrain256Kit;
using MissionMoon;
using MissionMoon.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The game's scenes, built in code as their scene files would hold them: fields are set while a root is inactive,
// then the root is activated, as a scene load does.
public static class Scenes
{
    /// <summary>
    /// Read only when the Intro builder runs, so a change takes effect the next time the intro
    /// scene is built, not in a cutscene already running.
    /// </summary>
    public static IntroCutscene.DetailLevel IntroDetail = IntroCutscene.DetailLevel.Balanced;

    /// <summary>
    /// The "Outro" entry builds nothing, so loading it gives an empty scene; "Moon" must stay
    /// spelled as Intro sets the cutscene's nextSceneName.
    /// </summary>
    public static void Register()
    {
        Host.RegisterScene("Intro", Intro);
        Host.RegisterScene("Moon", Moon);
        Host.RegisterScene("Outro", () => { });
        Host.RegisterScene("Terrain", TerrainKit);
    }

    /// <summary>
    /// Components added after this call don't start until the caller calls SetActive(true).
    /// Components passed in types are added while the new object is still active.
    /// </summary>
    static GameObject Root(string name, params System.Type[] types)
    {
        var go = new GameObject(name, types);
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// worldPositionStays false keeps the new object at local zero under its parent rather than
    /// keeping its world pose. A child of an inactive root is inactive too, so it needs no
    /// SetActive of its own.
    /// </summary>
    static GameObject Child(string name, Transform parent, params System.Type[] types)
    {
        var go = new GameObject(name, types);
        go.transform.SetParent(parent, false);
        return go;
    }

    static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 position = default)
    {
        // The cast holds because adding a RectTransform replaces the object's plain Transform. The
        // default position leaves the rect centred on its parent's anchor.
        var rect = (RectTransform)Child(name, parent, typeof(RectTransform)).transform;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    static RectTransform Stretch(string name, Transform parent)
    {
        // Anchors spanning 0 to 1 with a zero sizeDelta make the rect exactly as large as its
        // parent, and it follows the parent's size.
        var rect = Rect(name, parent, Vector2.zero);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        return rect;
    }

    static TMP_Text Text(string name, Transform parent, string text = "")
    {
        // Every label starts at 600 × 60 with the given text, empty by default.
        var label = Rect(name, parent, new Vector2(600f, 60f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static Image Image(string name, Transform parent, Color color)
    {
        // Every image starts at 300 × 60 whatever its parent's size.
        var image = Rect(name, parent, new Vector2(300f, 60f)).gameObject.AddComponent<Image>();
        image.color = color;
        return image;
    }

    // ---------------- Intro ----------------
    static void Intro()
    {
        var cutsceneObject = Root("IntroCutscene");
        var cutscene = cutsceneObject.AddComponent<IntroCutscene>();
        // Must match the name Register gives the Moon builder.
        cutscene.nextSceneName = "Moon";
        // Copies the static IntroDetail as it stands when the scene is built.
        cutscene.detail = IntroDetail;

        var canvas = Root("Canvas", typeof(RectTransform));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        // Stretch makes StartMenu cover the whole 1920 × 1080 canvas; the panel inside it is 520 ×
        // 420 and sits 560 left of the centre.
        var menuObject = Stretch("StartMenu", canvas.transform).gameObject;
        menuObject.AddComponent<CanvasGroup>();
        var menu = menuObject.AddComponent<IntroStartMenu>();
        menu.panel = Rect("panel", menuObject.transform, new Vector2(520f, 420f), new Vector2(-560f, 0f));
        // The three buttons sit at y 80, 0 and -80, each 64 tall, so they stack with 16 between
        // them around the panel's middle.
        menu.readyButton = MenuButton("readyButton", menu.panel, "Готово", 80f);
        menu.skipIntroButton = MenuButton("skipIntroButton", menu.panel, "Пропустить интро", 0f);
        menu.quitButton = MenuButton("quitButton", menu.panel, "Выход", -80f);

        // The canvas is switched on before the cutscene, so the start menu has started by the time
        // the cutscene does.
        canvas.SetActive(true);
        cutsceneObject.SetActive(true);
    }

    static Button MenuButton(string name, Transform parent, string caption, float y)
    {
        // y places the button within the panel; its body repeats the button's 420 × 64 size.
        var rect = Rect(name, parent, new Vector2(420f, 64f), new Vector2(0f, y));
        var feedback = rect.gameObject.AddComponent<IntroMenuButton>();
        feedback.body = Rect("body", rect, new Vector2(420f, 64f));
        // Fill and frame are both white, at 4% and 20% alpha; as a later sibling, the frame draws
        // over the fill.
        feedback.fill = Image("fill", feedback.body, new Color(1f, 1f, 1f, .04f));
        feedback.frame = Image("frame", feedback.body, new Color(1f, 1f, 1f, .2f));
        // The 4-wide accent centred at x -206 spans -208 to -204, just inside the body's left edge
        // at -210.
        feedback.accent = Rect("accent", feedback.body, new Vector2(4f, 0f), new Vector2(-206f, 0f));
        feedback.label = Text(name + "Label", feedback.body, caption);
        feedback.label.color = new Color(.8f, .85f, .9f, 1f);
        // This method adds no Button; the one returned is whatever Button is on the object once
        // IntroMenuButton has been added.
        return rect.GetComponent<Button>();
    }

    // ---------------- Moon ----------------
    static readonly (MoonItem item, Vector3 position, MoonMeshShape.Shape shape)[] Deposits =
    {
        (MoonItem.Iron, new Vector3(0f, 0f, 6.5f), MoonMeshShape.Shape.Rock),
        (MoonItem.Silicon, new Vector3(5f, 0f, 11f), MoonMeshShape.Shape.Crystal),
        (MoonItem.Aluminium, new Vector3(-5f, 0f, 11f), MoonMeshShape.Shape.Rock),
        (MoonItem.Titanium, new Vector3(9f, 0f, 6f), MoonMeshShape.Shape.Rock),
        (MoonItem.Ice, new Vector3(-9f, 0f, 8f), MoonMeshShape.Shape.Crystal),
        (MoonItem.Kreep, new Vector3(0f, 0f, 16f), MoonMeshShape.Shape.Crystal)
    };

    // A small placeholder for the base hull's art: a floor slab and a back wall.
    const string HullGeometry = "{\"vertices\":[{\"x\":-5.5,\"y\":0,\"z\":-3.75},{\"x\":5.5,\"y\":0,\"z\":-3.75},{\"x\":5.5,\"y\":0,\"z\":3.75},{\"x\":-5.5,\"y\":0,\"z\":3.75},"
        + "{\"x\":-5.5,\"y\":3.2,\"z\":-3.75},{\"x\":5.5,\"y\":3.2,\"z\":-3.75}],"
        + "\"normals\":[{\"x\":0,\"y\":1,\"z\":0},{\"x\":0,\"y\":1,\"z\":0},{\"x\":0,\"y\":1,\"z\":0},{\"x\":0,\"y\":1,\"z\":0},{\"x\":0,\"y\":0,\"z\":1},{\"x\":0,\"y\":0,\"z\":1}],"
        + "\"uv\":[{\"x\":0,\"y\":0},{\"x\":1,\"y\":0},{\"x\":1,\"y\":1},{\"x\":0,\"y\":1},{\"x\":0,\"y\":1},{\"x\":1,\"y\":1}],"
        + "\"triangles\":[0,3,2,0,2,1,0,1,5,0,5,4]}";

    /// <summary>
    /// Created once, when Scenes is first used, and shared by every Moon build.
    /// </summary>
    static readonly TextAsset HullAsset = new TextAsset(HullGeometry) { name = "Moon base hull" };

    static void Moon()
    {
        var terrainObject = Root("Terrain");
        // Placed at -100 with a 200-wide size, the terrain covers -100 to 100 on x and z. That
        // centres it on the origin, around which the base, rocket and deposits stand. 65 is a
        // power of two plus one, the form Unity heightmap resolutions take.
        terrainObject.transform.position = new Vector3(-100f, 0f, -100f);
        terrainObject.AddComponent<Terrain>().terrainData = new TerrainData { heightmapResolution = 65, size = new Vector3(200f, 20f, 200f) };

        var fieldObject = Root("Gravity Field");
        var field = fieldObject.AddComponent<MoonGravityField>();

        var player = Root("Player");
        // The editor calls Reset when the component is added; the scene file keeps the body and capsule it set.
        var controller = player.AddComponent<MoonPlayerController>();
        // Reset is non-public, so it is found through reflection with NonPublic and Instance. The
        // next line reads the MoonGravityBody that Reset leaves on the player, so this call must
        // come first.
        typeof(MoonPlayerController).GetMethod("Reset", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, null);
        player.GetComponent<MoonGravityBody>().gravityField = field;
        var eye = Child("Main Camera", player.transform, typeof(Camera), typeof(AudioListener));
        // The MainCamera tag is what Camera.main searches for; the eye sits 1.7 above the player's
        // origin.
        eye.tag = "MainCamera";
        eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);

        var baseObject = Root("Base");
        var station = baseObject.AddComponent<MoonBaseStation>();
        // The hull floor runs from x -5.5 to 5.5 and z -3.75 to 3.75, that is 11 by 7.5, the same
        // as this footprint.
        baseObject.AddComponent<MoonSurfaceSnap>().footprint = new Vector2(11f, 7.5f);
        station.spawnPoint = Child("SpawnPoint", baseObject.transform).transform;
        // The spawn point sits 0.05 above the base's origin.
        station.spawnPoint.localPosition = new Vector3(0f, .05f, 0f);
        Child("Hull", baseObject.transform).AddComponent<MoonArtMesh>().geometry = HullAsset;
        // A collider centred at y 1 with height 2 spans 0 to 2 above the workbench's origin, which
        // is 2.5 right of the base centre.
        var workbench = Interactable("Workbench", baseObject.transform, MoonInteraction.Workbench, new Vector3(0f, 1f, 0f), new Vector3(1.2f, 2f, 1.2f));
        workbench.transform.localPosition = new Vector3(2.5f, 0f, 0f);
        Shape("Console", workbench.transform, MoonMeshShape.Shape.Rock, Vector3.one * 1.2f);

        // A null parent makes the rocket its own root, so rocket.gameObject must appear in the
        // activation list at the end.
        var rocket = Interactable("Rocket", null, MoonInteraction.Rocket, new Vector3(0f, .65f, 0f), new Vector3(.4f, 1.3f, .4f));
        rocket.displayName = "Ракета";
        rocket.transform.position = new Vector3(-9f, 0f, 0f);
        // The scale of 5 also scales its collider, 0.4 × 1.3 × 0.4 becoming 2 × 6.5 × 2, the same
        // width in x and z as the 2 × 2 footprint.
        rocket.transform.localScale = Vector3.one * 5f;
        rocket.gameObject.AddComponent<MoonSurfaceSnap>().footprint = new Vector2(2f, 2f);
        Shape("Hull", rocket.transform, MoonMeshShape.Shape.RocketHull, Vector3.one);
        Shape("Engine bell", rocket.transform, MoonMeshShape.Shape.EngineBell, Vector3.one);
        var band = Shape("Orange band", rocket.transform, MoonMeshShape.Shape.Ring, Vector3.one);
        band.radius = .16f;
        band.height = .05f;
        band.transform.localPosition = new Vector3(0f, .87f, 0f);
        // Four fins turned 0, 90, 180 and 270 degrees about the vertical axis.
        for (int i = 0; i < 4; i++) Shape("Fin" + i, rocket.transform, MoonMeshShape.Shape.Fin, Vector3.one).transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);

        // Prefabs is never switched on, so the bag and drill view under it stay inactive and are
        // handed to MoonGame as its prefabs.
        var prefabs = Root("Prefabs");
        var bag = Interactable("Recovery Bag", prefabs.transform, MoonInteraction.RecoveryBag, new Vector3(0f, 1f, 0f), new Vector3(.8f, 2f, .8f));
        bag.displayName = "Потерянный рюкзак";
        Shape("Bag", bag.transform, MoonMeshShape.Shape.Rock, new Vector3(.6f, .5f, .6f));
        var drill = Child("Drill View", prefabs.transform);
        drill.transform.localPosition = new Vector3(.28f, -.24f, .45f);
        var motion = drill.AddComponent<MoonDrillMotion>();
        var housing = Shape("Housing", drill.transform, MoonMeshShape.Shape.Ring, Vector3.one);
        housing.radius = .035f;
        housing.height = .22f;
        // Rotating 90 degrees about x turns the housing's and the bit's local y axis onto z. The
        // bit sits 0.12 ahead of the housing along z.
        housing.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        motion.bit = Shape("Bit", drill.transform, MoonMeshShape.Shape.Crystal, new Vector3(.04f, .12f, .04f)).transform;
        motion.bit.localPosition = new Vector3(0f, 0f, .12f);
        motion.bit.localRotation = Quaternion.Euler(90f, 0f, 0f);

        var gameObject = Root("MoonGame");
        var game = gameObject.AddComponent<MoonGame>();
        // MoonVisibility lives on the same object as MoonGame.
        game.visibility = gameObject.AddComponent<MoonVisibility>();
        game.baseStation = station;
        game.recoveryBagPrefab = bag.gameObject;
        game.drillViewPrefab = drill;
        foreach (var (item, position, shape) in Deposits)
        {
            // Each deposit is a child of MoonGame, so its position is local to that object and it
            // activates with it.
            var ore = Interactable("Deposit " + item, gameObject.transform, MoonInteraction.Ore, new Vector3(0f, .7f, 0f), new Vector3(1.1f, 1.45f, 1.1f));
            ore.resource = item;
            // Overwrites the id that Interactable derived from the name. For Iron, the default
            // "deposit iron" becomes "ore-iron".
            ore.persistentId = "ore-" + item.ToString().ToLowerInvariant();
            ore.displayName = MoonCatalog.Name(item);
            ore.transform.localPosition = position;
            // The scale also enlarges the collider: 1.1 × 1.45 × 1.1 becomes about 1.54 × 2.03 ×
            // 1.54.
            ore.transform.localScale = Vector3.one * 1.4f;
            // The mesh shape goes on the ore object itself, not on a child as Shape would make it.
            ore.gameObject.AddComponent<MoonMeshShape>().shape = shape;
            ore.gameObject.AddComponent<MoonSurfaceSnap>().offset = 0f;
        }

        var hud = Hud(out var hudObject);
        game.hud = hud;

        // All roots are switched on together at the end. The terrain, gravity field and base come
        // before the player and game objects that refer to them. Prefabs is left out of the list
        // so it stays inactive.
        foreach (var root in new[] { terrainObject, fieldObject, player, baseObject, rocket.gameObject, gameObject, hudObject }) root.SetActive(true);
    }

    static MoonInteractable Interactable(string name, Transform parent, MoonInteraction kind, Vector3 center, Vector3 size)
    {
        // With no parent the object becomes an inactive root that the caller must activate; with a
        // parent it follows that parent's activation.
        var go = parent == null ? Root(name) : Child(name, parent);
        var box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        var interactable = go.AddComponent<MoonInteractable>();
        interactable.interaction = kind;
        // The default id is the lower-cased name: "Recovery Bag" gives "recovery bag". Callers may
        // overwrite it, as the deposits do.
        interactable.persistentId = name.ToLowerInvariant();
        return interactable;
    }

    static MoonMeshShape Shape(string name, Transform parent, MoonMeshShape.Shape shape, Vector3 scale)
    {
        var go = Child(name, parent);
        // Scale is set on the object before the shape component is added.
        go.transform.localScale = scale;
        var mesh = go.AddComponent<MoonMeshShape>();
        mesh.shape = shape;
        return mesh;
    }

    // ---------------- HUD ----------------
    static MoonHUD Hud(out GameObject root)
    {
        root = Root("HUD", typeof(RectTransform));
        var canvas = (RectTransform)root.transform;
        // The same 1920 × 1080 reference size as the Intro canvas.
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        var hud = root.AddComponent<MoonHUD>();
        hud.sourceFont = new Font("Placeholder Sans");

        hud.oxygenText = Text("oxygenText", canvas);
        var oxygenBar = Rect("oxygenBar", canvas, new Vector2(300f, 12f));
        // The fill is a child of the 300 × 12 bar.
        hud.oxygenFill = Image("oxygenFill", oxygenBar, Color.white);
        hud.statusText = Text("statusText", canvas);
        hud.goalText = Text("goalText", canvas);
        hud.navigationText = Text("navigationText", canvas);
        hud.interactionText = Text("interactionText", canvas);
        var miningBar = Rect("miningBar", canvas, new Vector2(240f, 10f));
        var miningTrack = Rect("miningTrack", miningBar, new Vector2(240f, 10f));
        hud.miningFill = Image("miningFill", miningTrack, new Color(.55f, 1f, .6f));
        hud.toastPanel = Rect("toastPanel", canvas, new Vector2(900f, 80f)).gameObject;
        hud.toastText = Text("toastText", hud.toastPanel.transform);

        var inventory = Panel("inventoryPanel", canvas, new Vector2(1400f, 900f), out var inventoryWindow);
        hud.inventoryPanel = inventory;
        hud.inventoryStatusText = Text("inventoryStatusText", inventoryWindow);
        // One label for each MoonItem value from 0 to Count - 1, so the array length follows the
        // enum's Count member.
        hud.inventoryItemLabels = new TMP_Text[(int)MoonItem.Count];
        for (int i = 0; i < (int)MoonItem.Count; i++) hud.inventoryItemLabels[i] = Text("inventoryItemLabel" + i, inventoryWindow);
        hud.trackButtons = new Button[6];
        hud.trackLabels = new TMP_Text[6];
        // Each of the six track buttons passes its own labelName, giving trackLabel0 to
        // trackLabel5 instead of name + "Label". Its label is written straight into
        // trackLabels[i].
        for (int i = 0; i < 6; i++) hud.trackButtons[i] = Button("trackButton" + i, inventoryWindow, "Отслеживать", out hud.trackLabels[i], "trackLabel" + i);
        // The labels of single buttons are discarded with out _.
        hud.clearTrackingButton = Button("clearTrackingButton", inventoryWindow, "Снять метку", out _);
        hud.inventoryUseCellButton = Button("inventoryUseCellButton", inventoryWindow, "Использовать баллон · R", out _);
        hud.closeInventoryButton = Button("closeInventoryButton", inventoryWindow, "Закрыть", out _);

        var workbench = Panel("workbenchPanel", canvas, new Vector2(1600f, 1100f), out var workbenchWindow);
        hud.workbenchPanel = workbench;
        hud.bagText = Text("bagText", workbenchWindow);
        hud.storageText = Text("storageText", workbenchWindow);
        hud.equipmentText = Text("equipmentText", workbenchWindow);
        hud.workbenchStatusText = Text("workbenchStatusText", workbenchWindow);
        hud.recipeButtons = new Button[MoonCatalog.UpgradePanelCount];
        hud.recipeLabels = new TMP_Text[MoonCatalog.UpgradePanelCount];
        // Recipe buttons start with empty captions; both arrays and the loop follow
        // MoonCatalog.UpgradePanelCount.
        for (int i = 0; i < MoonCatalog.UpgradePanelCount; i++) hud.recipeButtons[i] = Button("recipeButton" + i, workbenchWindow, "", out hud.recipeLabels[i], "recipeLabel" + i);
        hud.depositButton = Button("depositButton", workbenchWindow, "Сложить в хранилище", out _);
        hud.takeCellButton = Button("takeCellButton", workbenchWindow, "Взять баллон", out _);
        hud.workbenchUseCellButton = Button("workbenchUseCellButton", workbenchWindow, "Использовать баллон · R", out _);
        hud.closeWorkbenchButton = Button("closeWorkbenchButton", workbenchWindow, "Закрыть", out _);

        var pause = Panel("pausePanel", canvas, new Vector2(640f, 620f), out var pauseWindow);
        hud.pausePanel = pause;
        Text("pauseTitle", pauseWindow, "ПАУЗА");
        // In each dialog, only the first button is primary: resume here and confirm in the reset
        // dialog.
        hud.resumeButton = MenuButton("resumeButton", pauseWindow, "Продолжить", true);
        hud.saveButton = MenuButton("saveButton", pauseWindow, "Сохранить", false);
        hud.exitButton = MenuButton("exitButton", pauseWindow, "Сохранить и выйти", false);
        hud.newGameButton = MenuButton("newGameButton", pauseWindow, "Новая экспедиция", false);

        var reset = Panel("resetPanel", canvas, new Vector2(720f, 360f), out var resetWindow);
        hud.resetPanel = reset;
        Text("resetQuestion", resetWindow, "Начать новую экспедицию? Текущее сохранение будет заменено.");
        hud.confirmResetButton = MenuButton("confirmResetButton", resetWindow, "Начать заново", true);
        hud.cancelResetButton = MenuButton("cancelResetButton", resetWindow, "Отмена", false);

        var feed = Rect("pickupFeed", canvas, new Vector2(420f, 500f), new Vector2(700f, 0f));
        hud.pickupFeed = feed.gameObject.AddComponent<MoonPickupFeed>();
        // The row template lives under the feed with its own CanvasGroup and label, and is handed
        // to MoonPickupFeed.
        var row = Rect("rowTemplate", feed, new Vector2(400f, 54f));
        row.gameObject.AddComponent<CanvasGroup>();
        Text("pickupLabel", row);
        hud.pickupFeed.rowTemplate = row;

        var tutorialObject = Rect("tutorial", canvas, new Vector2(700f, 260f)).gameObject;
        hud.tutorial = tutorialObject.AddComponent<MoonTutorial>();
        // The tutorial's panel is a child of the tutorial object, and the three texts are children
        // of that panel.
        hud.tutorial.panel = Rect("panel", tutorialObject.transform, new Vector2(700f, 260f)).gameObject;
        hud.tutorial.titleText = Text("titleText", hud.tutorial.panel.transform);
        hud.tutorial.bodyText = Text("bodyText", hud.tutorial.panel.transform);
        hud.tutorial.hintText = Text("hintText", hud.tutorial.panel.transform);
        return hud;
    }

    static GameObject Panel(string name, Transform parent, Vector2 windowSize, out RectTransform window)
    {
        // Each panel is a full-canvas overlay carrying a CanvasGroup and MoonPanelMotion, with a
        // window of windowSize centred inside.
        var panel = Stretch(name, parent).gameObject;
        panel.AddComponent<CanvasGroup>();
        var motion = panel.AddComponent<MoonPanelMotion>();
        // The window's name comes from the panel's: "inventoryPanel" becomes "inventoryWindow",
        // and a name without "Panel" is used unchanged.
        window = Rect(name.Replace("Panel", "Window"), panel.transform, windowSize);
        motion.fittedWindow = window;
        return panel;
    }

    static Button Button(string name, Transform parent, string caption, out TMP_Text label, string labelName = null)
    {
        var rect = Rect(name, parent, new Vector2(360f, 56f));
        rect.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, .06f);
        // ?? binds looser than +, so a null labelName gives name + "Label", for example
        // "depositButtonLabel".
        label = Text(labelName ?? name + "Label", rect, caption);
        // The Button is added last, after the background Image, and is what the caller gets back.
        return rect.gameObject.AddComponent<Button>();
    }

    /// <summary>
    /// Overloads the Intro MenuButton by its last parameter: a bool primary here, a float y there.
    /// </summary>
    static Button MenuButton(string name, Transform parent, string caption, bool primary)
    {
        var button = Button(name, parent, caption, out var label);
        var feedback = button.gameObject.AddComponent<MoonMenuFeedback>();
        feedback.primary = primary;
        // fill reuses the background Image that Button added rather than creating a new one.
        feedback.fill = button.GetComponent<Image>();
        feedback.frame = Image("frame", button.transform, new Color(.8f, .9f, 1f, .2f));
        // The accent starts fully transparent, with alpha 0.
        feedback.accent = Image("accent", button.transform, new Color(.55f, 1f, .6f, 0f));
        feedback.label = label;
        return button;
    }

    // ---------------- Terrain kit ----------------
    static void TerrainKit()
    {
        var terrainObject = Root("Terrain");
        // 257 is two to the eighth plus one; the terrain stays at the origin, so it covers 0 to
        // 2560 on x and z.
        terrainObject.AddComponent<Terrain>().terrainData = new TerrainData { heightmapResolution = 257, size = new Vector3(2560f, 300f, 2560f) };
        var cameraObject = Root("Fly Camera", typeof(Camera));
        cameraObject.tag = "MainCamera";
        // The camera starts above the terrain's centre at (1280, 1280), at half the 300 height,
        // pitched 10 degrees down.
        cameraObject.transform.SetPositionAndRotation(new Vector3(1280f, 150f, 1280f), Quaternion.Euler(10f, 0f, 0f));
        cameraObject.AddComponent<LunarFlyCamera>();
        terrainObject.SetActive(true);
        // The fly camera gets no AudioListener, unlike the Moon scene's camera.
        cameraObject.SetActive(true);
    }
}
