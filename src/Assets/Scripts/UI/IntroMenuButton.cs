/*
 * Animates a menu button between its normal and selected look, based only on whether the
 * EventSystem's current selection is this button. Hovering moves that selection here, so the
 * pointer and arrow keys share one highlight. Awake records the inspector colors and the body
 * position as the normal state. Update then eases a 0–1 value toward the target on unscaled time,
 * and Apply blends the shift, accent height and colors by it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Кнопка главного меню: хвостик у названия растёт, а весь текст сдвигается вправо,
// когда кнопка выделена - то есть когда игрок её действительно выбрал.
[DisallowMultipleComponent]
[RequireComponent(typeof(Button))]
public class IntroMenuButton : MonoBehaviour, IPointerEnterHandler
{
    [Header("Части кнопки")]
    [Tooltip("Содержимое кнопки: сдвигается вправо, когда кнопка выбрана.")]
    public RectTransform body;
    public Image fill;
    public Image frame;

    [Tooltip("Полоска слева: вырастает у выбранной кнопки.")]
    public RectTransform accent;
    public TMPro.TMP_Text label;

    [Header("Выбранная кнопка")]
    public Color fillSelected = new Color(1f, 1f, 1f, 0.15f);
    public Color frameSelected = new Color(1f, 1f, 1f, 0.6f);
    public Color labelSelected = Color.white;
    public float selectedShift = 12f;
    /// <summary>
    /// Accent height at full selection; at rest the height is 0 and the width is never changed.
    /// </summary>
    public float accentHeight = 34f;

    [Tooltip("Скорость анимации выбора.")]
    public float speed = 7f;

    private Selectable selectable;
    /// <summary>
    /// Captured in Awake, so Apply(0) restores exactly what the inspector set.
    /// </summary>
    private Color fillNormal, frameNormal, labelNormal;
    private Vector2 bodyHome;
    /// <summary>
    /// Raw progress from 0 to 1, eased by SmoothStep before Apply; with speed 7 a full transition
    /// takes about 1/7 s (≈0.14 s).
    /// </summary>
    private float glow;

    private void Awake()
    {
        selectable = GetComponent<Selectable>();
        if (fill != null) fillNormal = fill.color;
        if (frame != null) frameNormal = frame.color;
        if (label != null) labelNormal = label.color;
        if (body != null) bodyHome = body.anchoredPosition;
        Apply(0f);
    }

    private void OnDisable()
    {
        // Without resetting glow, a button still selected when re-enabled would have glow equal to
        // the target, so Update would return early and leave it looking unselected.
        glow = 0f;
        Apply(0f);
    }

    // EventSystem у кнопки тот же, что стрелками на геймпаде: выделение с курсора сбивалось бы.
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Only interactable buttons take the selection, so hovering a disabled one leaves the
        // highlight where it is.
        if (selectable != null && selectable.IsInteractable() && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(gameObject);
    }

    private void Update()
    {
        var current = EventSystem.current;
        float target = current != null && current.currentSelectedGameObject == gameObject ? 1f : 0f;
        // Once settled, Apply is skipped, so the colors are not rewritten every frame.
        if (glow == target) return;
        // Unscaled time keeps the animation running while the game is paused via timeScale.
        glow = Mathf.MoveTowards(glow, target, Time.unscaledDeltaTime * speed);
        Apply(Mathf.SmoothStep(0f, 1f, glow));
    }

    private void Apply(float g)
    {
        // Сдвиг всего текста вправо - главный признак выбранной кнопки.
        if (body != null) body.anchoredPosition = bodyHome + new Vector2(selectedShift * g, 0f);
        // Хвостик у названия вырастает слева.
        if (accent != null) accent.sizeDelta = new Vector2(accent.sizeDelta.x, accentHeight * g);

        if (fill != null) fill.color = Color.Lerp(fillNormal, fillSelected, g);
        if (frame != null) frame.color = Color.Lerp(frameNormal, frameSelected, g);
        if (label != null) label.color = Color.Lerp(labelNormal, labelSelected, g);
    }
}
