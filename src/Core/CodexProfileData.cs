/*
 * Serializable data for a player's persistent codex. It holds a record for each anomaly type, plus
 * profile-wide XP, lifetime totals, combo ids seen, incident ids seen and equipped perk ids. Enums
 * are stored as plain ints so JsonUtility can write and read them.
 */
using System.Collections.Generic;
using CursedCargo.Data;

namespace CursedCargo.Core
{
    [System.Serializable]
    public sealed class AnomalyCodexEntry
    {
        public int anomalyType;
        public bool discovered;
        public int extractedCount;
        public int pristineCount;
        public int highestValue;
    }

    [System.Serializable]
    public sealed class CodexProfileData
    {
        public int version = 1;
        public int containmentXp;
        public int totalAnomaliesExtracted;
        public int totalPristineExtracted;
        public int totalContractsCompleted;
        public int totalCursedEarnings;
        public List<AnomalyCodexEntry> entries = new List<AnomalyCodexEntry>();
        public List<string> triggeredCombos = new List<string>();
        public List<int> experiencedIncidents = new List<int>();
        public List<int> equippedPerks = new List<int>();
    }
}
