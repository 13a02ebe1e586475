/*
 * Enums for moon resources, interaction targets and upgrade kinds. MoonItem.Count follows the real
 * items and so equals their number.
 */
using UnityEngine;

namespace MissionMoon.Gameplay
{
    public enum MoonItem
    {
        Iron,
        Silicon,
        Aluminium,
        Titanium,
        Ice,
        Kreep,
        OxygenCell,
        Count
    }

    public enum MoonInteraction
    {
        Ore,
        Workbench,
        Rocket,
        RecoveryBag
    }

    public enum UpgradeKind
    {
        Oxygen,
        Drill,
        Backpack,
        OxygenCell
    }
}
