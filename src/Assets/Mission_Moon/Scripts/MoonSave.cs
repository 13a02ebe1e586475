/*
 * Stores a save game as plain [Serializable] classes with public fields: tutorial state, progress,
 * bag and bank, player pose and oxygen, plus per-node remaining amounts and dropped loot bags by
 * id. UpgradeVersion brings an older version up to the current one before the data is used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MissionMoon.Gameplay
{
    [Serializable]
    public sealed class MoonNodeState
    {
        public string id;
        public int remaining;
    }

    [Serializable]
    public sealed class MoonLootState
    {
        public string id;
        public Vector3 position;
        public MoonInventory inventory = new MoonInventory();
    }

    [Serializable]
    public sealed class MoonSave
    {
        public int version = 2;
        public int tutorialStep;
        public bool tutorialDone;
        /// <summary>
        /// Defaults to -1 and is set back to -1 when an old save is upgraded.
        /// </summary>
        public int trackedResource = -1;
        public MoonProgress progress = new MoonProgress();
        public MoonInventory bag = new MoonInventory();
        public MoonInventory bank = new MoonInventory();
        public Vector3 playerPosition;
        public Quaternion playerRotation = Quaternion.identity;
        public float oxygen;
        public List<MoonNodeState> nodes = new List<MoonNodeState>();
        public List<MoonLootState> loot = new List<MoonLootState>();

        /// <summary>
        /// A version 1 save becomes version 2, with the tutorial restarted and the tracked resource
        /// reset. Returns true for versions 1 and 2 and false for any other version, which is left
        /// unchanged.
        /// </summary>
        public bool UpgradeVersion()
        {
            if (version == 1)
            {
                version = 2;
                trackedResource = -1;
                tutorialStep = 0;
                tutorialDone = false;
                return true;
            }
            return version == 2;
        }
    }
}
