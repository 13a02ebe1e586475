/*
 * Defines a base station's interior as a box in the station's local space and a crafting range
 * around its workbench. Both checks take world positions.
 */
using UnityEngine;

namespace MissionMoon.Gameplay
{
    public sealed class MoonBaseStation : MonoBehaviour
    {
        public Transform spawnPoint;
        public Transform workbench;
        public Vector3 interiorCenter = new Vector3(0f, 1.6f, 0f);
        public Vector3 interiorSize = new Vector3(11f, 3.2f, 7.5f);

        public bool IsInside(Vector3 point)
        {
            // Converting into the station's local space makes the box follow the station's
            // position, rotation and scale.
            Vector3 local = transform.InverseTransformPoint(point);
            return new Bounds(interiorCenter, interiorSize).Contains(local);
        }

        public bool CanCraft(Vector3 playerPosition)
        {
            // Falls back to the station's own origin when no workbench is assigned, and allows
            // crafting within 6 world units.
            Vector3 target = workbench ? workbench.position : transform.position;
            return Vector3.Distance(playerPosition, target) <= 6f;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(.2f, 1f, .8f, .4f);
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(interiorCenter, interiorSize);
        }
    }
}
