/*
 * Shows a stack of short notifications, one row per item pickup. Rows come from a fixed pool built
 * once from a template. Show puts the newest row at index 0 of the active list. Update fades each
 * row in and out over its lifetime, eases it to its slot and retires expired rows back to the
 * pool. While the bound game is paused, row ages are held still, so timing resumes where it
 * stopped.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace MissionMoon.Gameplay
{
    [DefaultExecutionOrder(-50)]
    public sealed class MoonPickupFeed : MonoBehaviour
    {
        [Tooltip("Inactive, prefab-authored row with a CanvasGroup and a TMP label.")]
        public RectTransform rowTemplate;
        [Range(1, 12)] public int maxRows = 8;
        [Min(1f)] public float lifetime = 4.2f;
        [Min(.01f)] public float fadeIn = .18f;
        [Min(.01f)] public float fadeOut = .65f;
        [Min(1f)] public float rowHeight = 54f;
        [Min(0f)] public float spacing = 8f;
        [Min(1f)] public float moveSpeed = 13f;

        /// <summary>
        /// Active rows are ordered newest first, and a row's index is its slot in the stack. Active
        /// and pool together always hold the maxRows rows built in Prepare.
        /// </summary>
        readonly List<Row> active = new List<Row>();
        readonly Queue<Row> pool = new Queue<Row>();
        bool ready;
        MoonGame pauseOwner;
        sealed class Row { public RectTransform rect; public CanvasGroup group; public TMP_Text label; public float born; }

        public void Bind(MoonGame owner) { pauseOwner = owner; }
        void Awake() { Prepare(); }

        /// <summary>
        /// Runs lazily from Show as well as from Awake, so a pickup arriving before Awake still
        /// finds rows. If the template is missing or malformed, ready stays false and the feed does
        /// nothing.
        /// </summary>
        void Prepare()
        {
            if (ready || rowTemplate == null) return;
            // Clamped again because code can set the field outside the inspector's 1–12 range.
            maxRows = Mathf.Clamp(maxRows, 1, 12);
            rowTemplate.gameObject.SetActive(false);
            if (rowTemplate.GetComponent<CanvasGroup>() == null || rowTemplate.GetComponentInChildren<TMP_Text>(true) == null)
            {
                Debug.LogError("Moon pickup row needs a CanvasGroup and a TMP label.", this);
                return;
            }
            ready = true;
            for (int i = 0; i < maxRows; i++)
            {
                var rect = Instantiate(rowTemplate, transform, false);
                rect.name = "Pickup Row " + i;
                var row = new Row { rect = rect, group = rect.GetComponent<CanvasGroup>(), label = rect.GetComponentInChildren<TMP_Text>(true) };
                rect.gameObject.SetActive(false);
                row.group.blocksRaycasts = false;
                row.group.interactable = false;
                pool.Enqueue(row);
            }
        }

        public void Show(MoonItem item, int received, int bagTotal)
        {
            // Ignores non-positive counts and any value outside the MoonItem range, including the
            // Count sentinel.
            if (received <= 0 || item < 0 || item >= MoonItem.Count) return;
            Prepare();
            if (!ready) return;
            if (active.Count >= maxRows) Retire(active.Count - 1);  // keep the newest pickup visible
            // Never empty here: a full active list has just given one row back to the pool.
            var row = pool.Dequeue();
            row.label.text = "+" + received + " " + MoonCatalog.Name(item) + " (" + bagTotal + ")";
            row.born = Time.unscaledTime;
            row.group.alpha = 0f;
            // A new row starts 66 px to the right and slides into its slot over the next frames.
            row.rect.anchoredPosition = new Vector2(66f, 0f);
            // The last sibling draws on top, so the newest row overlaps older ones.
            row.rect.SetAsLastSibling();
            row.rect.gameObject.SetActive(true);
            active.Insert(0, row);
        }

        void Update()
        {
            if (pauseOwner != null && pauseOwner.Paused)
            {
                float elapsed = Time.unscaledDeltaTime;
                // Shifting birth times forward by the paused time keeps every row's age, fade and
                // expiry unchanged.
                foreach (var row in active) row.born += elapsed;
                return;
            }
            float now = Time.unscaledTime;
            for (int i = active.Count - 1; i >= 0; i--) if (now - active[i].born >= lifetime) Retire(i);
            // A frame-rate-independent easing factor. With a speed of 13 at 60 fps it is about
            // 0.195 of the remaining distance per frame.
            float blend = 1f - Mathf.Exp(-moveSpeed * Time.unscaledDeltaTime);
            for (int i = 0; i < active.Count; i++)
            {
                var row = active[i];
                float age = now - row.born;
                float in01 = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / Mathf.Max(.01f, fadeIn)));
                // Fades out over the last fadeOut seconds. With the defaults, age 4.0 gives
                // (4.2−4.0)/0.65 ≈ 0.31, smoothed to about 0.23 alpha.
                float out01 = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((lifetime - age) / Mathf.Max(.01f, fadeOut)));
                row.group.alpha = in01 * out01;
                // Slot i sits i × (rowHeight + spacing) below the top, e.g. slot 2 at −124 with
                // the defaults.
                var target = new Vector2(0f, -i * (rowHeight + spacing));
                row.rect.anchoredPosition = Vector2.Lerp(row.rect.anchoredPosition, target, blend);
            }
        }

        /// <summary>
        /// Hides the row and returns it to the pool for reuse instead of destroying it.
        /// </summary>
        void Retire(int index)
        {
            var row = active[index];
            active.RemoveAt(index);
            row.group.alpha = 0f;
            row.rect.gameObject.SetActive(false);
            pool.Enqueue(row);
        }

        public void Clear() { for (int i = active.Count - 1; i >= 0; i--) Retire(i); }
    }
}
