/*
 * Runs the per-frame visuals around the game: a drill model that eases toward the mining point,
 * spins and sprays chip particles; menu buttons that tint on hover or selection; panels that fade
 * in and shrink to fit; and a HUD layer that fades out while paused. The drill reads pause,
 * inventory and mining state from its MoonGame in each LateUpdate, and stays idle until Bind has
 * supplied that owner. The pause fade does nothing until Initialize has received its MoonHUD. The
 * three UI components animate on unscaled time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MissionMoon.Gameplay
{
    /// <summary>
    /// Order 40 makes this LateUpdate run after components at the default order 0 in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(40), DisallowMultipleComponent]
    public sealed class MoonDrillMotion : MonoBehaviour
    {
        public Transform bit;
        /// <summary>
        /// Scales the shake added while mining, together with the current motor value.
        /// </summary>
        [Range(0f, 1f)] public float vibration = .65f;
        /// <summary>
        /// Degrees per second that the bit turns when the motor is at 1.
        /// </summary>
        public float rotationSpeed = 1350f;
        /// <summary>
        /// Copied onto the chip particle renderer inside Bind, so it must be assigned before Bind
        /// runs.
        /// </summary>
        public Material debrisMaterial;

        private MoonGame game;
        /// <summary>
        /// Rest pose, captured by Bind in the parent's local space; the drill eases back to it when
        /// not mining.
        /// </summary>
        private Vector3 home;
        private Quaternion homeRotation;
        private Quaternion bitHome;
        /// <summary>
        /// Ramps between 0 and 1 and drives spin speed, shake size and nothing else.
        /// </summary>
        private float motor;
        private float spin;
        /// <summary>
        /// Fraction of a chip left over from earlier frames, so emission averages 32 chips per
        /// second at any frame rate.
        /// </summary>
        private float carry;
        private Renderer[] renderers;
        private ParticleSystem chips;
        private Mesh chipMesh;

        /// <summary>
        /// Must be called once before the drill does anything. It records the current local pose as
        /// home, looks for a child named Bit if none is assigned, and turns off shadows on every
        /// child renderer. It then builds a chip particle system under the owner rather than under
        /// the drill.
        /// </summary>
        public void Bind(MoonGame owner)
        {
            game = owner;
            home = transform.localPosition;
            homeRotation = transform.localRotation;
            if (!bit)
                bit = transform.Find("Bit");
            if (bit)
                bitHome = bit.localRotation;

            renderers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
                if (r)
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            GameObject particles = new GameObject("Mining - ballistic lunar chips");
            particles.transform.SetParent(owner.transform, false);
            chips = particles.AddComponent<ParticleSystem>();
            // Stops and clears the new system so nothing spawns while its modules are still being
            // configured.
            chips.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = chips.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.18f, .6f);
            main.startSize = new ParticleSystem.MinMaxCurve(.012f, .035f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(.17f);
            // Caps live chips at 96; at 32 per second and a lifetime of at most 0.6 s, about 20
            // are alive at once.
            main.maxParticles = 96;

            ParticleSystem.EmissionModule emission = chips.emission;
            // Automatic emission and the spawn shape are off, because LateUpdate places each chip
            // itself through Emit.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = chips.shape;
            shape.enabled = false;

            ParticleSystem.SizeOverLifetimeModule size = chips.sizeOverLifetime;
            size.enabled = true;
            // Each chip shrinks linearly from full size to nothing over its lifetime.
            size.size = new ParticleSystem.MinMaxCurve(
                1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));

            // Builds a four-vertex tetrahedron with four triangles, used as the mesh for every
            // chip.
            chipMesh = new Mesh { name = "Lunar chip" };
            chipMesh.vertices = new[]
            {
                new Vector3(0f, 1f, 0f), new Vector3(-.7f, -.5f, .5f),
                new Vector3(.7f, -.5f, .5f), new Vector3(0f, -.5f, -.7f)
            };
            chipMesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 };
            chipMesh.RecalculateNormals();
            chipMesh.RecalculateBounds();

            ParticleSystemRenderer renderer = chips.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = chipMesh;
            renderer.sharedMaterial = debrisMaterial;
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Plays with emission disabled, so the system only simulates the chips that LateUpdate
            // emits by hand.
            chips.Play();
        }

        private void LateUpdate()
        {
            // Does nothing until Bind has set game and the game has a camera.
            if (!game || !game.PlayerCamera)
                return;
            bool active = !game.Paused && !game.InventoryOpen;
            bool mining = active && game.IsMining;
            float dt = Time.deltaTime;
            // Hides the whole drill while paused or while the inventory is open.
            foreach (Renderer r in renderers)
                if (r)
                    r.enabled = active;
            // Spins up at 5 per second and down at 8 per second: full speed after 0.2 s of mining,
            // a stop 0.125 s after mining ends.
            motor = Mathf.MoveTowards(motor, mining ? 1f : 0f, dt * (mining ? 5f : 8f));
            spin += rotationSpeed * motor * dt;
            if (bit)
                bit.localRotation = bitHome * Quaternion.AngleAxis(spin, Vector3.up);

            Vector3 targetPosition = home;
            Quaternion targetRotation = homeRotation;
            if (mining)
            {
                // Converts the world mining point into the parent's space, because home and
                // localPosition are both relative to the parent.
                Vector3 target = transform.parent.InverseTransformPoint(game.MiningPoint);
                Vector3 axis = (target - home).normalized;
                // Stands 0.86 units short of the point, on the line from home toward it. The local
                // z is kept at 0.22 or more, and the drill is aimed at the point.
                targetPosition = target - axis * .86f;
                targetPosition.z = Mathf.Max(.22f, targetPosition.z);
                targetRotation = Quaternion.LookRotation(target - targetPosition, Vector3.up);
                // Adds a small three-axis shake: at the default vibration and full motor, 0.0024 ×
                // 0.65 ≈ 0.0016 units.
                targetPosition += new Vector3(
                    Mathf.Sin(Time.time * 63f), Mathf.Cos(Time.time * 79f),
                    Mathf.Sin(Time.time * 92f)) * (.0024f * vibration * motor);

                // At 60 fps, each frame adds about 0.53, so a chip is emitted roughly every other
                // frame. Long frames are capped at 8 chips.
                carry += dt * 32f;
                int count = Mathf.Min(8, Mathf.FloorToInt(carry));
                carry -= count;
                if (chips)
                {
                    ParticleSystem.EmitParams chip = new ParticleSystem.EmitParams();
                    for (int i = 0; i < count; i++)
                    {
                        // Chips spawn 0.018 units off the surface along its normal. They fly
                        // mostly along the normal with random spread, at 0.3 to 1.25 units per
                        // second.
                        chip.position = game.MiningPoint + game.MiningNormal * .018f;
                        chip.velocity = (game.MiningNormal +
                            UnityEngine.Random.insideUnitSphere * .75f).normalized *
                            UnityEngine.Random.Range(.3f, 1.25f);
                        chip.rotation3D = UnityEngine.Random.insideUnitSphere * 180f;
                        chips.Emit(chip, 1);
                    }
                }
            }
            else
                carry = 0f;

            // Smoothing factor that does not depend on frame rate: at 60 fps it is 1 − e^(−13/60)
            // ≈ 0.195 of the remaining distance per frame.
            float response = 1f - Mathf.Exp(-dt * 13f);
            transform.localPosition = Vector3.Lerp(
                transform.localPosition, targetPosition, response);
            transform.localRotation = Quaternion.Slerp(
                transform.localRotation, targetRotation, response);
            // Removes chips in flight whenever the drill is hidden.
            if (!active && chips)
                chips.Clear();
        }

        /// <summary>
        /// The chip system sits under the owner, not the drill, and the mesh was created at
        /// runtime. Both are destroyed here so they don't outlive the drill.
        /// </summary>
        private void OnDestroy()
        {
            if (chips)
                Destroy(chips.gameObject);
            if (chipMesh)
                Destroy(chipMesh);
        }
    }

    /// <summary>
    /// Tints a button's fill, frame, accent and label from its interactable state and a 0–1 glow.
    /// The glow rises on pointer hover or on EventSystem selection. Buttons marked primary get a
    /// solid green fill and a dark label.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(Button))]
    public sealed class MoonMenuFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Image fill;
        public Image frame;
        public Image accent;
        public TMPro.TMP_Text label;
        public bool primary;

        private Button button;
        private bool hover;
        private float glow;

        private void Awake()
        {
            button = GetComponent<Button>();
        }

        public void OnPointerEnter(PointerEventData e)
        {
            hover = true;
        }

        public void OnPointerExit(PointerEventData e)
        {
            hover = false;
        }

        /// <summary>
        /// Resets hover and glow, so a button shown again does not keep the highlight it had when
        /// it was hidden.
        /// </summary>
        private void OnDisable()
        {
            hover = false;
            glow = 0f;
        }

        private void Update()
        {
            if (!button)
                return;
            bool interactable = button.IsInteractable();
            // The highlight also follows EventSystem selection, not only the pointer.
            bool selected = EventSystem.current &&
                EventSystem.current.currentSelectedGameObject == gameObject;
            // Moves the glow 8 units per second on unscaled time, reaching full highlight in 0.125
            // s even when the time scale is zero.
            glow = Mathf.MoveTowards(
                glow, interactable && (hover || selected) ? 1f : 0f,
                Time.unscaledDeltaTime * 8f);
            // A primary interactable fill brightens by only half the glow. Other fills go from a
            // faint white to a translucent green, fainter still when not interactable.
            if (fill)
                fill.color = primary && interactable ? Color.Lerp(
                    new Color(.42f, .86f, .5f, .92f), new Color(.55f, 1f, .6f, 1f),
                    glow * .5f) : Color.Lerp(new Color(
                    1f, 1f, 1f, interactable ? .045f : .018f),
                    new Color(.55f, 1f, .6f, .13f), glow);
            if (frame)
                frame.color = new Color(.8f, .9f, 1f,
                    interactable ? Mathf.Lerp(.2f, .65f, glow) : .08f);
            // The accent is always on for primary buttons, follows the glow on others, and is
            // invisible when the button is not interactable.
            if (accent)
                accent.color = new Color(
                    .55f, 1f, .6f, interactable ? primary ? 1f : glow : 0f);
            if (label)
                label.color = primary && interactable ? new Color(
                    .02f, .08f, .04f, 1f) : new Color(.9f, .94f,
                    1f, interactable ? 1f : .38f);
        }
    }

    /// <summary>
    /// Fades a panel in each time it is enabled and scales an optional window down to fit inside
    /// its parent.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(CanvasGroup))]
    public sealed class MoonPanelMotion : MonoBehaviour
    {
        public float duration = .16f;
        public RectTransform fittedWindow;
        private CanvasGroup group;
        private float phase;

        /// <summary>
        /// Fetches the group and resets alpha on every enable, so each showing fades in from 0.
        /// </summary>
        private void OnEnable()
        {
            group = GetComponent<CanvasGroup>();
            phase = 0f;
            group.alpha = 0f;
        }

        private void LateUpdate()
        {
            // Advances 0 to 1 over the duration. The 0.01 floor prevents division by zero when the
            // duration is 0.
            phase = Mathf.Min(
                1f, phase + Time.unscaledDeltaTime / Mathf.Max(.01f, duration));
            group.alpha = Mathf.SmoothStep(0f, 1f, phase);
            // Skips fitting when there is no window, its parent is not a RectTransform, or the
            // parent has no size yet.
            if (fittedWindow == null ||
                fittedWindow.parent is not RectTransform parent ||
                parent.rect.width <= 0f || parent.rect.height <= 0f)
                return;
            Vector2 size = fittedWindow.sizeDelta;
            // Leaves a 32-unit margin on each side and never enlarges. For example, a 1400×800
            // window in a 1280×720 parent gives min(1, 1216/1400, 656/800) ≈ 0.82.
            float fit = Mathf.Min(
                1f, (parent.rect.width - 64f) / Mathf.Max(1f, size.x),
                (parent.rect.height - 64f) / Mathf.Max(1f, size.y));
            // Never shrinks below a tenth of full size, even if the parent is tiny.
            fittedWindow.localScale = Vector3.one * Mathf.Max(.1f, fit);
        }
    }

    /// <summary>
    /// Fades most of the HUD out while paused and back in on resume. Order 90 runs its LateUpdate
    /// after components with lower order.
    /// </summary>
    [DefaultExecutionOrder(90), DisallowMultipleComponent]
    public sealed class MoonPauseHUDFade : MonoBehaviour
    {
        [Min(0f)] public float fadeOutDuration = .22f;
        [Min(0f)] public float fadeInDuration = .28f;
        private MoonHUD hud;
        private CanvasGroup layer;
        /// <summary>
        /// Fade state: alpha at the start of the current fade, the alpha being approached, and the
        /// timer for that fade.
        /// </summary>
        private float from = 1f, target = 1f, elapsed, duration;
        private bool paused, fading;

        /// <summary>
        /// The guard makes repeat calls do nothing. On the first call, every direct child except
        /// the HUD's pause and reset panels is moved into a new full-stretch layer with a
        /// CanvasGroup. Fading that one group then fades all of them together.
        /// </summary>
        public void Initialize(MoonHUD owner)
        {
            if (layer)
                return;
            hud = owner;
            // Children are collected before the layer is created, so the layer never ends up in
            // its own list.
            List<RectTransform> children = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                RectTransform child = transform.GetChild(i) as RectTransform;
                if (!child || child.gameObject == owner.pausePanel ||
                    child.gameObject == owner.resetPanel)
                    continue;
                children.Add(child);
            }

            GameObject root = new GameObject(
                "HUD - pause fade layer",
                typeof(RectTransform), typeof(CanvasGroup));
            root.layer = gameObject.layer;
            RectTransform rect = (RectTransform)root.transform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(.5f, .5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            // As the first sibling, the layer draws behind the pause and reset panels that stay
            // outside it.
            rect.SetAsFirstSibling();

            foreach (RectTransform child in children)
            {
                // Each child's layout is saved and reapplied after reparenting. The layer fills
                // the old parent exactly, so each child keeps the same on-screen rect.
                Vector2 anchorMin = child.anchorMin;
                Vector2 anchorMax = child.anchorMax;
                Vector2 pivot = child.pivot;
                Vector2 size = child.sizeDelta;
                Vector3 position = child.anchoredPosition3D;
                Vector3 scale = child.localScale;
                Quaternion rotation = child.localRotation;
                child.SetParent(rect, false);
                child.anchorMin = anchorMin;
                child.anchorMax = anchorMax;
                child.pivot = pivot;
                child.sizeDelta = size;
                child.anchoredPosition3D = position;
                child.localRotation = rotation;
                child.localScale = scale;
            }

            layer = root.GetComponent<CanvasGroup>();
            layer.alpha = 1f;
            layer.ignoreParentGroups = false;
            layer.interactable = true;
            layer.blocksRaycasts = true;
        }

        /// <summary>
        /// Input blocking switches at once. Asking for the state the fade already targets returns
        /// without restarting the fade.
        /// </summary>
        public void SetPaused(bool value)
        {
            if (!layer)
                return;
            float next = value ? 0f : 1f;
            paused = value;
            layer.interactable = !paused;
            layer.blocksRaycasts = !paused;
            if (Mathf.Approximately(target, next))
                return;
            // Starts from the current alpha, so reversing mid-fade continues smoothly instead of
            // jumping.
            from = layer.alpha;
            target = next;
            elapsed = 0f;
            duration = Mathf.Max(0f, value ? fadeOutDuration : fadeInDuration);
            fading = true;
            // A zero duration applies the final alpha right away.
            if (duration <= 0f)
                Finish();
        }

        private void LateUpdate()
        {
            if (!fading || !layer)
                return;
            // Uses unscaled time with smoothstep easing. The 0.0001 floor keeps the division
            // finite.
            elapsed += Time.unscaledDeltaTime;
            float value = Mathf.Clamp01(elapsed / Mathf.Max(.0001f, duration));
            layer.alpha = Mathf.Lerp(from, target, Mathf.SmoothStep(0f, 1f, value));
            if (value >= 1f)
                Finish();
        }

        private void Finish()
        {
            layer.alpha = target;
            fading = false;
            // Only once a fade-out has fully finished while still paused are the inventory and
            // workbench closed.
            if (paused && hud)
            {
                hud.ShowInventory(false);
                hud.ShowWorkbench(false);
            }
        }
    }
}
