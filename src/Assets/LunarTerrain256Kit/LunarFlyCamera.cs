/*
 * Free-flight camera built on the Input System. Each frame it reads the keyboard and mouse, turns
 * the camera while the right button is held and lets the wheel rescale the base speed. It moves
 * along the camera's right and forward axes plus world up. Yaw and pitch are kept in fields,
 * seeded from the current rotation on enable.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace LunarTerrain256Kit
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class LunarFlyCamera : MonoBehaviour
    {
        [Min(1f)] public float moveSpeed = 200f;
        [Range(0.01f, 1f)] public float lookSensitivity = 0.12f;
        [Min(1f)] public float fastMultiplier = 8f;

        float yaw;
        float pitch;

        void OnEnable()
        {
            Vector3 angles = transform.eulerAngles;
            yaw = angles.y;
            // eulerAngles reports x in 0..360, so an upward tilt of 30 degrees reads 330. Mapping
            // it to -30 keeps the later ±88 clamp from snapping the view.
            pitch = angles.x > 180f ? angles.x - 360f : angles.x;
        }

        void Update()
        {
            Vector3 movement = Vector3.zero;
            Vector2 mouseDelta = Vector2.zero;
            bool look = false;
            bool fast = false;
            float wheel = 0f;

            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (keyboard != null)
            {
                if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) movement.z += 1f;
                if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) movement.z -= 1f;
                if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) movement.x += 1f;
                if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) movement.x -= 1f;
                if (keyboard.eKey.isPressed || keyboard.pageUpKey.isPressed) movement.y += 1f;
                if (keyboard.qKey.isPressed || keyboard.pageDownKey.isPressed) movement.y -= 1f;
                fast = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            }

            if (mouse != null)
            {
                look = mouse.rightButton.isPressed;
                mouseDelta = mouse.delta.ReadValue();
                // A raw reading of 120 becomes one step, and one frame may change speed by at most
                // three steps.
                wheel = Mathf.Clamp(mouse.scroll.ReadValue().y / 120f, -3f, 3f);
            }

            if (look)
            {
                yaw += mouseDelta.x * lookSensitivity;
                pitch = Mathf.Clamp(pitch - mouseDelta.y * lookSensitivity, -88f, 88f);
                transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            }

            if (Mathf.Abs(wheel) > 0.01f)
                moveSpeed = Mathf.Clamp(moveSpeed * Mathf.Pow(1.2f, wheel), 1f, 30000f);

            Vector3 direction = transform.right * movement.x + Vector3.up * movement.y + transform.forward * movement.z;
            // Normalizing only above length 1 stops combined input, such as forward plus right at
            // about 1.41, from moving faster than single-axis input.
            if (direction.sqrMagnitude > 1f) direction.Normalize();
            // Unscaled time keeps the camera moving even when Time.timeScale is zero.
            transform.position += direction * moveSpeed * (fast ? fastMultiplier : 1f) * Time.unscaledDeltaTime;
        }
    }
}
