/*
 * Replaces built-in Rigidbody gravity with an acceleration taken from an optional
 * MoonGravityField, or with a fixed downward value when no field is set. On Awake and OnEnable it
 * turns off useGravity and damping. Each physics step it samples the acceleration at the centre of
 * mass, stores it in CurrentAcceleration and applies it to non-kinematic bodies. An execution
 * order of -100 runs it before scripts with later order values, such as the player controller at
 * -90.
 */
using UnityEngine;

namespace MissionMoon
{
    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody))]
    [AddComponentMenu("Mission Moon/Moon Gravity Body")]
    public sealed class MoonGravityBody : MonoBehaviour
    {
        [Tooltip("Optional. Empty = uniform downward lunar gravity. Assign the same field to the player and loose objects on a spherical Moon.")]
        public MoonGravityField gravityField;

        [Min(0f), Tooltip("Used only when Gravity Field is empty; metres per second squared.")]
        public float fallbackGravity = 1.62f;

        private Rigidbody body;

        /// <summary>
        /// Holds the most recent sample, refreshed in ConfigureBody and in every FixedUpdate, so it
        /// can trail the body's position by up to one step.
        /// </summary>
        public Vector3 CurrentAcceleration { get; private set; }

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            ConfigureBody();
        }

        private void OnEnable()
        {
            if (body == null)
            {
                body = GetComponent<Rigidbody>();
            }

            ConfigureBody();
        }

        private void ConfigureBody()
        {
            body.useGravity = false;
            // Zero damping means no built-in drag, so motion in the airless setting keeps its
            // momentum.
            body.linearDamping = 0f;
            body.angularDamping = 0f;
            CurrentAcceleration = GetAcceleration(body.worldCenterOfMass);
        }

        public Vector3 GetAcceleration(Vector3 worldPosition)
        {
            // The fallback points along world -Y whatever the object's orientation, and a negative
            // value is clamped to zero.
            return gravityField != null
                ? gravityField.GetAcceleration(worldPosition)
                : Vector3.down * Mathf.Max(0f, fallbackGravity);
        }

        private void FixedUpdate()
        {
            CurrentAcceleration = GetAcceleration(body.worldCenterOfMass);
            if (!body.isKinematic)
            {
                // Acceleration mode ignores mass, so light and heavy bodies fall at the same rate.
                body.AddForce(CurrentAcceleration, ForceMode.Acceleration);
            }
        }

        private void OnValidate()
        {
            fallbackGravity = Mathf.Max(0f, fallbackGravity);
        }
    }
}
