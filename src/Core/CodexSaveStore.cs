/*
 * Keeps one static CodexProfileData in memory and stores it as indented JSON in the BepInEx config
 * folder. Load replaces the profile from disk, then EnsureDefaults repairs lists, adds entries and
 * seeds starter perks. The Record methods update entries, totals and XP. Discovery and perk
 * toggles save at once, while extraction, combo, incident and contract records only mark the
 * profile dirty for a later SaveIfDirty. Clearance rank is never stored: it is recomputed from XP
 * against a fixed threshold table, and crossing a threshold pushes a toast.
 */
using System.Collections.Generic;
using CursedCargo.Data;
using UnityEngine;

namespace CursedCargo.Core
{
    public static class CodexSaveStore
    {
        private static readonly string SavePath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "CursedCargo_Codex.json");
        private static CodexProfileData _profile = new CodexProfileData();
        /// <summary>
        /// Set by mutating calls and cleared only after a successful write, so a failed Save leaves
        /// it set and SaveIfDirty will try again.
        /// </summary>
        private static bool _dirty;

        public static CodexProfileData Profile => _profile;
        public static int ClearanceRank => ComputeRank(_profile.containmentXp);
        public static int XpForCurrentRank => XpThresholdForRank(ClearanceRank);
        /// <summary>
        /// At rank 10 the target stays at the rank 10 threshold of 10500, so there is no rank 11
        /// goal.
        /// </summary>
        public static int XpForNextRank => ClearanceRank < 10 ? XpThresholdForRank(ClearanceRank + 1) : XpThresholdForRank(10);
        public static int DiscoveredCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _profile.entries.Count; i++)
                {
                    if (_profile.entries[i].discovered) count++;
                }
                return count;
            }
        }

        /// <summary>
        /// If there is no file, the current profile is kept. A read or parse failure copies the file
        /// to CursedCargo_Codex.json.bak, so the fresh profile's saves do not destroy it, and
        /// resets the profile to a fresh one. EnsureDefaults runs in every case.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (System.IO.File.Exists(SavePath))
                {
                    string json = System.IO.File.ReadAllText(SavePath);
                    // Any list that comes back null is replaced by EnsureDefaults afterwards.
                    CodexProfileData loaded = JsonUtility.FromJson<CodexProfileData>(json);
                    if (loaded != null) _profile = loaded;
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not load Codex profile, starting fresh: " + ex.Message);
                try
                {
                    System.IO.File.Copy(SavePath, SavePath + ".bak", true);
                }
                catch (System.Exception copyEx)
                {
                    Plugin.Log.LogWarning("Could not keep a copy of the unreadable Codex profile: " + copyEx.Message);
                }
                _profile = new CodexProfileData();
            }
            // Running after both success and failure means later calls can rely on non-null lists
            // and on an entry for each catalog anomaly.
            EnsureDefaults();
        }

        public static void Save()
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(SavePath);
                // GetDirectoryName can return null or empty for a bare root path, so the guard
                // skips directory creation then.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                // The true argument writes indented, readable JSON.
                string json = JsonUtility.ToJson(_profile, true);
                System.IO.File.WriteAllText(SavePath, json);
                _dirty = false;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Failed saving Codex profile: " + ex.Message);
            }
        }

        public static void SaveIfDirty()
        {
            if (_dirty) Save();
        }

        private static void EnsureDefaults()
        {
            if (_profile.entries == null) _profile.entries = new List<AnomalyCodexEntry>();
            if (_profile.triggeredCombos == null) _profile.triggeredCombos = new List<string>();
            if (_profile.experiencedIncidents == null) _profile.experiencedIncidents = new List<int>();
            if (_profile.equippedPerks == null) _profile.equippedPerks = new List<int>();

            // Entries are only ever added here, never removed, so records for types no longer in
            // the catalog stay in the file.
            foreach (AnomalyDefinition definition in AnomalyCatalog.All)
            {
                if (GetEntry(definition.Type) == null)
                {
                    _profile.entries.Add(new AnomalyCodexEntry
                    {
                        anomalyType = (int)definition.Type
                    });
                }
            }

            // Zero XP with no equipped perks is taken as a fresh profile: two starter perks are
            // equipped regardless of rank and saved at once. A zero-XP player who unequips both
            // gets them back on the next Load.
            if (_profile.containmentXp == 0 && _profile.equippedPerks.Count == 0)
            {
                _profile.equippedPerks.Add((int)ContainmentPerkType.BlackMarketAppraiser);
                _profile.equippedPerks.Add((int)ContainmentPerkType.HazardSense);
                _dirty = true;
                Save();
            }
        }

        /// <summary>
        /// Linear search on the stored int. Null means no entry: RecordDiscovery then returns false
        /// and RecordExtraction skips the per-entry counters.
        /// </summary>
        public static AnomalyCodexEntry GetEntry(AnomalyType type)
        {
            int t = (int)type;
            for (int i = 0; i < _profile.entries.Count; i++)
            {
                if (_profile.entries[i].anomalyType == t) return _profile.entries[i];
            }
            return null;
        }

        /// <summary>
        /// Returns true only the first time, awarding 120 XP and saving immediately.
        /// RecordExtraction also sets discovered without this bonus, so a type first seen through
        /// extraction never earns it later.
        /// </summary>
        public static bool RecordDiscovery(AnomalyType type)
        {
            AnomalyCodexEntry entry = GetEntry(type);
            if (entry == null) return false;
            if (entry.discovered) return false;
            entry.discovered = true;
            AddXp(120);
            _dirty = true;
            Save();
            return true;
        }

        public static void RecordExtraction(AnomalyType type, AnomalyTier tier, int finalValue, bool pristine)
        {
            AnomalyCodexEntry entry = GetEntry(type);
            if (entry != null)
            {
                entry.discovered = true;
                entry.extractedCount++;
                if (pristine) entry.pristineCount++;
                // highestValue starts at 0, so negative values never replace it.
                if (finalValue > entry.highestValue) entry.highestValue = finalValue;
            }

            // Totals are counted even when the type has no entry.
            _profile.totalAnomaliesExtracted++;
            if (pristine) _profile.totalPristineExtracted++;
            _profile.totalCursedEarnings += Mathf.Max(0, finalValue);

            // Example: a pristine Volatile extraction gives 160 + 35 = 195 XP. Any tier not listed
            // here gives 75.
            int xp = tier switch
            {
                AnomalyTier.Eldritch => 220,
                AnomalyTier.Volatile => 160,
                AnomalyTier.Rare => 110,
                _ => 75
            };
            if (pristine) xp += 35;

            AddXp(xp);
            _dirty = true;
        }

        public static void RecordCombo(string comboId)
        {
            // Only the id list is deduplicated; a repeated combo still awards 140 XP every time.
            if (!_profile.triggeredCombos.Contains(comboId))
            {
                _profile.triggeredCombos.Add(comboId);
            }
            AddXp(140);
            _dirty = true;
        }

        public static void RecordIncident(ContrabandIncidentType incident)
        {
            // None is ignored, and XP is given once per distinct incident type.
            if (incident == ContrabandIncidentType.None) return;
            int id = (int)incident;
            if (!_profile.experiencedIncidents.Contains(id))
            {
                _profile.experiencedIncidents.Add(id);
                AddXp(60);
                _dirty = true;
            }
        }

        public static void RecordContractCompleted()
        {
            _profile.totalContractsCompleted++;
            AddXp(180);
            _dirty = true;
        }

        public static bool HasCombo(string comboId)
        {
            return _profile.triggeredCombos.Contains(comboId);
        }

        public static bool IsPerkUnlocked(ContainmentPerkType perk)
        {
            ContainmentPerkDefinition def = PerkCatalog.Get(perk);
            // Unlocking is not stored; it follows the current rank, so a perk unlocks as soon as
            // XP reaches the required rank.
            return ClearanceRank >= def.RequiredRank;
        }

        public static bool IsPerkEquipped(ContainmentPerkType perk)
        {
            return _profile.equippedPerks.Contains((int)perk);
        }

        /// <summary>
        /// Returns true when the equip state changed. Unequipping is allowed even for perks above
        /// the current rank. Equipping fails when the perk is locked or the slots for the current
        /// rank are full.
        /// </summary>
        public static bool TogglePerk(ContainmentPerkType perk)
        {
            int p = (int)perk;
            if (_profile.equippedPerks.Contains(p))
            {
                _profile.equippedPerks.Remove(p);
                _dirty = true;
                Save();
                return true;
            }
            else
            {
                if (!IsPerkUnlocked(perk)) return false;
                int maxSlots = PerkCatalog.GetMaxEquipSlots(ClearanceRank);
                if (_profile.equippedPerks.Count >= maxSlots) return false;
                _profile.equippedPerks.Add(p);
                _dirty = true;
                Save();
                return true;
            }
        }

        public static int GetEquippedPerkMask()
        {
            // Each equipped id n from 1 to 30 sets bit n, keeping shifts clear of the sign bit;
            // other ids are dropped. Example: ids 2 and 5 give 4 | 32 = 36.
            int mask = 0;
            for (int i = 0; i < _profile.equippedPerks.Count; i++)
            {
                int type = _profile.equippedPerks[i];
                if (type >= 1 && type <= 30)
                {
                    mask |= (1 << type);
                }
            }
            return mask;
        }

        private static void AddXp(int amount)
        {
            if (amount <= 0) return;
            // Rank is compared before and after, so one award that jumps several ranks shows a
            // single toast naming only the final rank.
            int oldRank = ClearanceRank;
            _profile.containmentXp += amount;
            int newRank = ClearanceRank;
            if (newRank > oldRank)
            {
                RunSessionManager.PushToast(
                    $"CLEARANCE RANK {newRank} UNLOCKED!",
                    "New Containment Perks available in [F8] Field Codex.",
                    new UnityEngine.Color(1f, 0.84f, 0.25f),
                    5.2f
                );
            }
        }

        private static int XpThresholdForRank(int rank)
        {
            // Cumulative XP needed to reach each rank: rank 1 and below need 0, and rank 10 and
            // above need 10500.
            return rank switch
            {
                2 => 300,
                3 => 750,
                4 => 1400,
                5 => 2250,
                6 => 3300,
                7 => 4600,
                8 => 6200,
                9 => 8200,
                _ when rank <= 1 => 0,
                _ => 10500
            };
        }

        private static int ComputeRank(int xp)
        {
            // Scans downward so the highest rank whose threshold is met wins. Example: 800 XP
            // passes 750 but not 1400, giving rank 3. Negative XP matches nothing and falls
            // through to 1.
            for (int rank = 10; rank >= 1; rank--)
            {
                if (xp >= XpThresholdForRank(rank)) return rank;
            }
            return 1;
        }
    }
}
