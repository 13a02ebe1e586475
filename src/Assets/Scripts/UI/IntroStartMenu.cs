/*
 * Drives the start menu. It fades and slides a panel in after Open and out after Close, and
 * forwards button clicks as events only while open. Open activates the object, makes sure an
 * EventSystem with the Input System UI module exists, enables input and selects a button. Update
 * moves a show value toward 1 once showDelay has passed, or toward 0 after Close, and deactivates
 * the object when fully hidden. While open, it keeps a selection on an active button so keyboard
 * or gamepad navigation always has a starting point.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

// Главное меню при старте игры.
[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
public class IntroStartMenu : MonoBehaviour
{
    [Header("Кнопки")]
    [Tooltip("Запускает катсцену.")]
    public Button readyButton;

    [Tooltip("Сразу загружает Next Scene Name из IntroCutscene. Скрыта, если сцена не указана.")]
    public Button skipIntroButton;

    [Tooltip("Выход из игры. В WebGL и iOS кнопка скрыта: там выход не поддерживается.")]
    public Button quitButton;

    [Header("Появление")]
    [Tooltip("Пауза перед появлением меню, сек.")]
    public float showDelay = 0.35f;
    public float fadeInTime = 0.8f;
    public float fadeOutTime = 0.35f;

    [Tooltip("Колонка меню - выезжает слева при появлении.")]
    public RectTransform panel;

    [Tooltip("На сколько пикселей колонка выезжает слева.")]
    public float slideDistance = 60f;

    private CanvasGroup group;
    private Vector2 panelHome;
    /// <summary>
    /// 0 means hidden and 1 fully shown; ApplyShow eases it with SmoothStep.
    /// </summary>
    private float show;
    /// <summary>
    /// Unscaled time of the last Open; showDelay is counted from it.
    /// </summary>
    private float openedAt;
    private bool open;

    public event Action ReadyClicked;
    public event Action SkipIntroClicked;
    public event Action QuitClicked;

    public bool IsOpen => open;

    private void Awake()
    {
        group = GetComponent<CanvasGroup>();
        if (panel != null) panelHome = panel.anchoredPosition;

        // Колбэк проверяет open: скрытое меню не должно запускать катсцену от случайного клика.
        if (readyButton != null)
            readyButton.onClick.AddListener(() => { if (open) ReadyClicked?.Invoke(); });
        if (skipIntroButton != null)
            skipIntroButton.onClick.AddListener(() => { if (open) SkipIntroClicked?.Invoke(); });
        if (quitButton != null)
            quitButton.onClick.AddListener(() => { if (open) QuitClicked?.Invoke(); });

        // На мобильном (iOS) и в WebGL кнопка выхода убирается.
        if (Application.platform == RuntimePlatform.IPhonePlayer ||
            Application.platform == RuntimePlatform.WebGLPlayer)
        {
            if (quitButton != null) quitButton.gameObject.SetActive(false);
        }

        // Starts hidden: alpha 0, panel shifted left by slideDistance and not clickable, so
        // nothing flashes before Open.
        show = 0f;
        ApplyShow();
        SetInteractable(false);
    }

    // skipIntroAvailable - в Next Scene Name указана реальная сцена; иначе кнопка пропуска скрывается.
    public void Open(bool skipIntroAvailable)
    {
        // Needed because Update, which runs the fade, does not run on an inactive object, and
        // Update deactivates it after a Close.
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        // This only hides; when skipIntroAvailable is true, the button's active state is left as
        // it is.
        if (!skipIntroAvailable && skipIntroButton != null) skipIntroButton.gameObject.SetActive(false);

        EnsureEventSystem();
        open = true;
        openedAt = Time.unscaledTime;
        SetInteractable(true);
        SelectFirst();
    }

    public void Close()
    {
        open = false;
        // The object stays active; Update fades it out and deactivates it once show reaches 0.
        SetInteractable(false);
    }

    private void Update()
    {
        // With showDelay 0.35 and fadeInTime 0.8, the target stays hidden for 0.35 s and then show
        // climbs to 1 over 0.8 s.
        bool target = open && Time.unscaledTime - openedAt >= showDelay;
        float duration = target ? fadeInTime : fadeOutTime;
        // A non-positive duration gives a step of 1, so the menu jumps at once and there is no
        // division by zero.
        show = Mathf.MoveTowards(show, target ? 1f : 0f, duration > 0f ? Time.unscaledDeltaTime / duration : 1f);
        ApplyShow();

        // Полностью спрятанное меню не должно перехватывать курсор и быть в дереве выбора.
        if (!open && show <= 0f)
        {
            gameObject.SetActive(false);
            return;
        }

        if (open) KeepSelection();
    }

    private void ApplyShow()
    {
        float t = Mathf.SmoothStep(0f, 1f, show);
        if (group != null) group.alpha = t;
        // Выезжает слева: пока меню не проявилось, колонка сдвинута влево от своего места.
        if (panel != null) panel.anchoredPosition = panelHome - new Vector2(slideDistance * (1f - t), 0f);
    }

    private void SetInteractable(bool on)
    {
        if (group == null) return;
        group.interactable = on;
        // Turning off blocksRaycasts lets clicks pass through a hidden or fading menu.
        group.blocksRaycasts = on;
    }

    // Без этого стрелки геймпада/клавиатуры не начнут навигацию: выделения просто нет.
    private void KeepSelection()
    {
        var system = EventSystem.current;
        if (system == null) return;
        var selected = system.currentSelectedGameObject;
        // Существующее выделение не трогаем.
        if (selected == null || !selected.activeInHierarchy) SelectFirst();
    }

    private void SelectFirst()
    {
        var system = EventSystem.current;
        var first = FirstButton();
        if (system != null && first != null) system.SetSelectedGameObject(first.gameObject);
    }

    private Button FirstButton()
    {
        // The ready button is preferred; otherwise the first active, enabled Button in hierarchy
        // order is used.
        if (readyButton != null && readyButton.isActiveAndEnabled) return readyButton;
        foreach (var button in GetComponentsInChildren<Button>())
            if (button.isActiveAndEnabled) return button;
        return null;
    }

    // В сцене может не оказаться EventSystem - тогда создаём свой; на Input System модуле.
    private static void EnsureEventSystem()
    {
        // Falls back to searching the scene when EventSystem.current is not set.
        var system = EventSystem.current != null ? EventSystem.current : FindAnyObjectByType<EventSystem>();
        if (system == null)
        {
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
            return;
        }

        // An old StandaloneInputModule without the Input System module is replaced. It is disabled
        // first because Destroy only takes effect at the end of the frame.
        var legacy = system.GetComponent<StandaloneInputModule>();
        if (legacy != null && system.GetComponent<InputSystemUIInputModule>() == null)
        {
            legacy.enabled = false;
            Destroy(legacy);
            system.gameObject.AddComponent<InputSystemUIInputModule>();
        }
    }
}
