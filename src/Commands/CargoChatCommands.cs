/*
 * Registers four chat commands with REPOLib and carries out the mutate command, which turns a held
 * or aimed-at valuable into an anomaly. RegisterAll must run for any of the commands to exist.
 * Each command's handler lambda goes either to a UI toggle, to a status or help toast, or to
 * ExecuteMutate. ExecuteMutate turns the typed name into an AnomalyType and passes it to
 * TryMutateTargetValuable. Feedback to the player is shown through RunSessionManager.PushToast
 * rather than as chat text.
 */
using System;
using System.Collections.Generic;
using CursedCargo.Core;
using CursedCargo.Data;
using REPOLib.Modules;
using UnityEngine;

namespace CursedCargo.Commands
{
    /// <summary>
    /// Registers REPOLib chat commands for Cursed Cargo HUD, triage, and debug injection.
    /// </summary>
    public static class CargoChatCommands
    {
        /// <summary>
        /// Each ChatCommand gets a name, a description, an execute callback, an optional suggestion
        /// callback and an availability predicate. Only /mutate supplies suggestions, and only
        /// /mutate restricts availability: the host or a solo player, while a level is loaded.
        /// </summary>
        public static void RegisterAll()
        {
            // 1. Open Codex
            REPOLib.Modules.Commands.RegisterCommand(
                new DebugCommandHandler.ChatCommand(
                    "codex",
                    "Toggle the Cursed Cargo Syndicate Field Codex & Containment Terminal.",
                    (isAdmin, args) => UI.CodexTerminalUI.Toggle(),
                    null,
                    () => true,
                    false
                )
            );

            // 2. Print Active Status & Contract
            REPOLib.Modules.Commands.RegisterCommand(
                new DebugCommandHandler.ChatCommand(
                    "cargo",
                    "Show active Contraband Incident, Syndicate Contract progress, and active anomaly count.",
                    (isAdmin, args) =>
                    {
                        // The active incident is looked up in its catalog entry for its name and
                        // accent color, so the status toast is tinted in the incident's color.
                        var inc = IncidentCatalog.Get(RunSessionManager.ActiveIncident);
                        // When no contract is assigned, the second toast line uses fixed text
                        // instead of reading fields from a null contract.
                        var contractStatus = RunSessionManager.ActiveContract != null ? $"{RunSessionManager.ActiveContract.Title}: {RunSessionManager.ActiveContract.StatusText}" : "No active contract";
                        RunSessionManager.PushToast($"SECTOR STATUS: {inc.Name.ToUpperInvariant()}", $"Active Anomalies: {RunSessionManager.ActiveAnomalies.Count} | {contractStatus}", inc.AccentColor, 6f);
                    },
                    null,
                    () => true,
                    false
                )
            );

            // 3. Forcibly Mutate Targeted Valuable (Host/SP Only)
            REPOLib.Modules.Commands.RegisterCommand(
                new DebugCommandHandler.ChatCommand(
                    "mutate",
                    "[Host/Solo] Mutate the held or looked-at valuable into a random or named anomaly.",
                    (isAdmin, args) => ExecuteMutate(args),
                    (isAdmin, partial, args) => SuggestAnomalies(partial),
                    () => SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel(),
                    false
                )
            );

            // 4. Basic Help
            REPOLib.Modules.Commands.RegisterCommand(
                new DebugCommandHandler.ChatCommand(
                    "cursedhelp",
                    "Display available Cursed Cargo commands and controls.",
                    (isAdmin, args) =>
                    {
                        RunSessionManager.PushToast("CURSED CARGO COMMANDS", "/codex (or F8) | /cargo | /mutate [anomaly]", new Color(0.32f, 0.9f, 1f), 6.5f);
                    },
                    null,
                    () => true,
                    false
                )
            );
        }

        /// <summary>
        /// Public and callable outside the chat command, so it repeats the host-and-level check
        /// itself and reports the outcome as a bool. Passing null for requested means the anomaly
        /// type is rolled at random.
        /// </summary>
        public static bool TryMutateTargetValuable(AnomalyType? requested = null)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
            {
                return false;
            }

            PhysGrabObject? target = SemiFunc.PhysGrabberLocalGetGrabbedPhysGrabObject();
            if (target == null && PhysGrabber.instance != null)
            {
                // A held object takes priority. The looked-at object is used only when nothing is
                // grabbed and a local PhysGrabber instance exists.
                target = PhysGrabber.instance.currentlyLookingAtPhysGrabObject;
            }

            ValuableObject? valuable = target != null ? target.GetComponent<ValuableObject>() : null;
            if (valuable == null)
            {
                RunSessionManager.PushToast("MUTATE FAILED", "Grab or aim directly at a non-anomalous valuable first.", new Color(1f, 0.45f, 0.25f), 4f);
                return false;
            }

            // Refuses valuables that already carry an AnomalousCargo component, so this path never
            // stacks a second anomaly on one valuable.
            if (valuable.GetComponent<AnomalousCargo>() != null)
            {
                RunSessionManager.PushToast("ALREADY MUTATED", "Target valuable already carries an anomaly signature.", new Color(1f, 0.78f, 0.25f), 4f);
                return false;
            }

            var rng = new System.Random();
            // The random roll uses a fresh unseeded generator, the active incident and
            // levelsCompleted, which falls back to 0 when no RunManager instance exists.
            var typeToApply = requested ?? AnomalyCatalog.RollRandom(rng, RunManager.instance != null ? RunManager.instance.levelsCompleted : 0, RunSessionManager.ActiveIncident);
            var cargo = RunSessionManager.ForceMutateValuable(valuable, typeToApply);

            // A null result from ForceMutateValuable returns false without a toast, unlike the
            // earlier failure paths.
            if (cargo != null)
            {
                RunSessionManager.PushToast($"ANOMALY INJECTED: {cargo.Definition.DisplayName.ToUpperInvariant()}", $"[{cargo.Definition.Code} | {cargo.Definition.TierLabel}] {cargo.Definition.Tagline}", cargo.Definition.PrimaryColor, 4.5f);
                return true;
            }

            return false;
        }

        private static void ExecuteMutate(string[] args)
        {
            AnomalyType? requestedType = null;
            if (args != null && args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
            {
                string name = args[0].Trim();
                foreach (var def in AnomalyCatalog.All)
                {
                    // A name matches on the enum member name, on the display name with all spaces
                    // removed on both sides, or on the short code, all case-insensitively. The
                    // first catalog entry that matches wins. An unknown name leaves requestedType
                    // null, so the command falls through to a random roll instead of reporting an
                    // error.
                    if (def.Type.ToString().Equals(name, StringComparison.OrdinalIgnoreCase) ||
                        def.DisplayName.Replace(" ", "").Equals(name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) ||
                        def.Code.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        requestedType = def.Type;
                        break;
                    }
                }
            }

            // The bool result is ignored here; the player sees the outcome only through the toasts
            // pushed inside.
            TryMutateTargetValuable(requestedType);
        }

        private static List<string> SuggestAnomalies(string partial)
        {
            var results = new List<string>();
            foreach (var def in AnomalyCatalog.All)
            {
                var name = def.Type.ToString();
                // Suggestions prefix-match only enum member names, although ExecuteMutate also
                // accepts display names and codes. An empty or null partial lists every anomaly.
                if (string.IsNullOrEmpty(partial) || name.StartsWith(partial, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(name);
                }
            }
            return results;
        }
    }
}
