/*
 * Returns gravitational acceleration for a world point. Uniform mode returns surfaceGravity along
 * this object's local down. Spherical mode points toward the object's origin: the strength rises
 * linearly with distance inside referenceRadius and falls with the inverse square outside it, and
 * the two branches meet at surfaceGravity on the radius.
 */
using UnityEngine;

namespace MissionMoon
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Mission Moon/Moon Gravity Field")]
    public sealed class MoonGravityField : MonoBehaviour
    {
        public enum FieldShape { Uniform, Spherical }

        [Tooltip("Uniform: a local terrain patch. Spherical: gravity points to this object's origin.")]
        public FieldShape shape;

        [Min(0f), Tooltip("Acceleration at the surface, in metres per second squared.")]
        public float surfaceGravity = 1.62f;

        [Min(0.1f), Tooltip("Spherical mode only. Match the planet's collider radius, in world metres. The real Moon is approximately 1,737,400 m in radius.")]
        public float referenceRadius = 1_737_400f;

        public Vector3 GetAcceleration(Vector3 worldPosition)
        {
            float gravity = Mathf.Max(0f, surfaceGravity);
            if (shape == FieldShape.Uniform)
            {
                return -transform.up * gravity;
            }

            Vector3 delta = transform.position - worldPosition;
            float distance = delta.magnitude;
            // At or very near the centre the direction is undefined, so zero is returned and the
            // division below is avoided.
            if (distance < 0.0001f)
            {
                return Vector3.zero;
            }

            float reference = Mathf.Max(0.1f, referenceRadius);
            // With gravity 1.62 and reference 1000, distance 500 gives 0.81, distance 1000 gives
            // 1.62 from either branch, and distance 2000 gives 1.62 × 0.25 = 0.405.
            float magnitude = distance < reference
                ? gravity * distance / reference
                : gravity * (reference / distance) * (reference / distance);
            // Dividing delta by its length gives the unit direction toward the origin, which is
            // then scaled by the chosen strength.
            return delta / distance * magnitude;
        }

        private void OnValidate()
        {
            surfaceGravity = Mathf.Max(0f, surfaceGravity);
            referenceRadius = Mathf.Max(0.1f, referenceRadius);
        }
    }
}
