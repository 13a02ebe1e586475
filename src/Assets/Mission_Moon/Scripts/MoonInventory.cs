using System;
using UnityEngine;

namespace MissionMoon.Gameplay
{
    [Serializable]
    public sealed class MoonInventory
    {
        /// <summary>
        /// One slot per MoonItem, indexed by the item's int value, so the length must equal
        /// MoonItem.Count.
        /// </summary>
        public int[] amounts = new int[(int)MoonItem.Count];

        public int Count(MoonItem item) { return amounts[(int)item]; }

        public float Weight
        {
            get
            {
                float weight = 0f;
                // Recomputed on every read as the sum of each count times that item's catalog
                // weight per unit.
                for (int i = 0; i < amounts.Length; i++)
                    weight += amounts[i] * MoonCatalog.Weight((MoonItem)i);
                return weight;
            }
        }

        public void Sanitize()
        {
            // A null or wrong-length array is replaced, keeping the overlapping prefix; for
            // example, a 3-slot array when five slots are expected keeps slots 0 to 2 and zeroes
            // the rest.
            if (amounts == null || amounts.Length != (int)MoonItem.Count)
            {
                int[] previous = amounts;
                amounts = new int[(int)MoonItem.Count];
                if (previous != null)
                    Array.Copy(previous, amounts, Math.Min(previous.Length, amounts.Length));
            }
            for (int i = 0; i < amounts.Length; i++)
                amounts[i] = Mathf.Clamp(amounts[i], 0, 9999);
        }

        public bool CanAdd(MoonItem item, int count, float maxWeight)
        {
            // Written as Count(item) <= 9999 - count so the cap check cannot overflow; with 9999
            // held, adding 1 fails. The .001 slack absorbs float rounding in the weight sum.
            return count > 0 && Count(item) <= 9999 - count &&
                Weight + count * MoonCatalog.Weight(item) <= maxWeight + .001f;
        }

        public bool TryAdd(MoonItem item, int count, float maxWeight)
        {
            if (!CanAdd(item, count, maxWeight))
                return false;
            amounts[(int)item] += count;
            return true;
        }

        public bool Remove(MoonItem item, int count)
        {
            // A non-positive count or too few held items fails without changing anything.
            if (count <= 0 || Count(item) < count)
                return false;
            amounts[(int)item] -= count;
            return true;
        }

        public bool IsEmpty
        {
            get
            {
                foreach (int value in amounts)
                    if (value > 0)
                        return false;
                return true;
            }
        }

        /// <summary>
        /// Cloning the array keeps the copy's amounts independent of this inventory.
        /// </summary>
        public MoonInventory Copy() { return new MoonInventory { amounts = (int[])amounts.Clone() }; }
    }

    [Serializable]
    public sealed class MoonProgress
    {
        public int oxygenLevel;
        public int drillLevel = 1;
        public int backpackLevel;
        public bool completed;

        public void Sanitize()
        {
            // The completed flag is left as it is; only the three levels are bounded.
            oxygenLevel = Mathf.Clamp(oxygenLevel, 0, 3);
            drillLevel = Mathf.Clamp(drillLevel, 1, 3);
            backpackLevel = Mathf.Clamp(backpackLevel, 0, 2);
        }
    }
}
