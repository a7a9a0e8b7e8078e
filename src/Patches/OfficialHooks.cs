/*
 * Harmony hooks that connect the mod's session logic to the game's own lifecycle. The extraction
 * hooks scan the round director's haul list for anomalous cargo and pass each item not yet
 * extracted to RunSessionManager. They close the batch when an extraction point reaches its
 * complete or tax return state. The level hooks reset session state on level generation, level
 * change and progress reset, save the codex before a level change, and have a local non-host
 * multiplayer client ask the host for full state. The valuable hooks forward value setting,
 * discovery and impact breaks to the object's AnomalousCargo component.
 */
using CursedCargo.Core;
using HarmonyLib;

namespace CursedCargo.Patches
{
    [HarmonyPatch(typeof(ExtractionPoint))]
    internal static class ExtractionPatches
    {
        /// <summary>
        /// As a prefix, the scan runs before the game destroys the haul objects, while they are
        /// still in the list and still have their components.
        /// </summary>
        [HarmonyPatch("DestroyTheFirstPhysObjectsInHaulList")]
        [HarmonyPrefix]
        private static void DestroyFirstHaul_Prefix()
        {
            CaptureHaulListAnomalies();
        }

        [HarmonyPatch("DestroyAllPhysObjectsInHaulList")]
        [HarmonyPrefix]
        private static void DestroyAllHaul_Prefix()
        {
            CaptureHaulListAnomalies();
        }

        [HarmonyPatch("StateSet")]
        [HarmonyPostfix]
        private static void StateSet_Postfix(ExtractionPoint.State newState)
        {
            // The same scan runs on entering Extracting and again on completion, so cargo that
            // enters the list between the two states is still caught.
            if (newState == ExtractionPoint.State.Extracting)
            {
                CaptureHaulListAnomalies();
            }
            else if (newState == ExtractionPoint.State.Complete || newState == ExtractionPoint.State.TaxReturn)
            {
                // The final scan runs before the batch is finalized, so cargo added at the last
                // moment belongs to the batch being closed.
                CaptureHaulListAnomalies();
                RunSessionManager.FinalizeExtractionBatch();
            }
        }

        private static void CaptureHaulListAnomalies()
        {
            RoundDirector director = RoundDirector.instance;
            if (director == null || director.dollarHaulList == null)
            {
                return;
            }

            // Destroyed or missing entries in the list are skipped, not treated as errors.
            for (int i = 0; i < director.dollarHaulList.Count; i++)
            {
                UnityEngine.GameObject obj = director.dollarHaulList[i];
                if (obj == null)
                {
                    continue;
                }

                AnomalousCargo cargo = obj.GetComponent<AnomalousCargo>();
                // Cargo whose IsExtracted is already true is skipped. The scan runs from several
                // hooks for one extraction, so this flag is what keeps an item from being recorded
                // twice once it is set.
                if (cargo != null && !cargo.IsExtracted)
                {
                    RunSessionManager.RecordExtractedCargo(cargo);
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class LevelLifecyclePatches
    {
        [HarmonyPatch(typeof(LevelGenerator), "Start")]
        [HarmonyPrefix]
        private static void LevelGeneratorStart_Prefix()
        {
            RunSessionManager.ResetForNewLevel(true);
        }

        [HarmonyPatch(typeof(RoundDirector), "StartRoundLogic")]
        [HarmonyPostfix]
        private static void StartRoundLogic_Postfix()
        {
            RunSessionManager.OnRoundStartedPresentation();
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        [HarmonyPrefix]
        private static void ChangeLevel_Prefix()
        {
            // The codex is saved before the session reset so that it captures the state of the
            // level being left.
            CodexSaveStore.SaveIfDirty();
            RunSessionManager.ResetForNewLevel(false);
        }

        [HarmonyPatch(typeof(RunManager), "ResetProgress")]
        [HarmonyPostfix]
        private static void ResetProgress_Postfix()
        {
            RunSessionManager.ResetForNewLevel(false);
        }

        [HarmonyPatch(typeof(PlayerAvatar), "Start")]
        [HarmonyPostfix]
        private static void PlayerAvatarStart_Postfix(PlayerAvatar __instance)
        {
            // Only the local avatar of a client that is not the master in a multiplayer game asks
            // for full state. The host and single-player games keep their own state.
            if (__instance != null && __instance.isLocal && SemiFunc.IsMultiplayer() && !SemiFunc.IsMasterClient())
            {
                Network.NetworkSync.RequestFullStateFromHost();
            }
        }
    }

    [HarmonyPatch]
    internal static class ValuablePatches
    {
        [HarmonyPatch(typeof(ValuableObject), "DollarValueSetLogic")]
        [HarmonyPostfix]
        private static void DollarValueSetLogic_Postfix(ValuableObject __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Runs after the game has set the dollar value, so any change made here replaces the
            // game's value rather than being overwritten by it.
            RunSessionManager.TryMutateValuableOnHost(__instance);
        }

        [HarmonyPatch(typeof(ValuableObject), "DollarValueSetRPC")]
        [HarmonyPostfix]
        private static void DollarValueSetRPC_Postfix(ValuableObject __instance)
        {
            if (__instance == null)
            {
                return;
            }

            AnomalousCargo cargo = __instance.GetComponent<AnomalousCargo>();
            if (cargo != null)
            {
                // After the value arrives by RPC, the cargo applies its synced base value again on
                // top of what the RPC just set.
                cargo.ReapplySyncedBaseValue();
            }
        }

        [HarmonyPatch(typeof(ValuableObject), "Discover")]
        [HarmonyPostfix]
        private static void Discover_Postfix(ValuableObject __instance, bool __result)
        {
            if (__instance == null)
            {
                return;
            }

            AnomalousCargo cargo = __instance.GetComponent<AnomalousCargo>();
            // The object counts as discovered if this call returned true or if it was already
            // flagged as discovered earlier.
            if (cargo != null && (__result || __instance.discovered))
            {
                cargo.MarkLocalDiscovered();
            }
        }

        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
        [HarmonyPostfix]
        private static void ImpactBreak_Postfix(PhysGrabObjectImpactDetector __instance, float valueLost, int breakLevel)
        {
            // Breaks on objects that are not valuables are ignored. A valuable without
            // AnomalousCargo is skipped by the null-conditional call.
            if (__instance == null || !__instance.isValuable)
            {
                return;
            }

            AnomalousCargo cargo = __instance.GetComponent<AnomalousCargo>();
            cargo?.OnImpactBreak(valueLost, breakLevel);
        }
    }
}
