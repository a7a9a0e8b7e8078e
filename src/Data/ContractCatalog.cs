/*
 * Builds syndicate contracts from a fixed table of templates, either by rolling a random one
 * scaled to how many levels have been completed or by rebuilding one from values received over the
 * network. RollContract derives target and reward from a depth tier, while FromNetwork looks the
 * template up by id and takes target, reward and progress as sent, without recomputing them. Both
 * fill the description format with the target as its only argument.
 */
using System;
using System.Collections.Generic;

namespace CursedCargo.Data
{
    public static class ContractCatalog
    {
        /// <summary>
        /// BaseTarget is the goal at tier zero, DepthStep is added to it per tier, and BaseReward
        /// is the tier-zero payout; DescriptionFormat holds the single placeholder for the target.
        /// </summary>
        private readonly struct ContractTemplate
        {
            public readonly string Id;
            public readonly string Title;
            public readonly string DescriptionFormat;
            public readonly ContractObjectiveType Type;
            public readonly int BaseTarget;
            public readonly int DepthStep;
            public readonly int BaseReward;

            public ContractTemplate(string id, string title, string desc, ContractObjectiveType type, int baseTarget, int depthStep, int baseReward)
            {
                Id = id;
                Title = title;
                DescriptionFormat = desc;
                Type = type;
                BaseTarget = baseTarget;
                DepthStep = depthStep;
                BaseReward = baseReward;
            }
        }

        /// <summary>
        /// FromNetwork matches on Id and takes the first hit, so ids must stay unique and identical
        /// on every peer for contracts to rebuild.
        /// </summary>
        private static readonly List<ContractTemplate> Templates = new List<ContractTemplate>
        {
            new ContractTemplate(
                "quota_extract",
                "Contraband Quota",
                "Extract {0} anomalous valuables this level.",
                ContractObjectiveType.ExtractAnyAnomalies,
                2, 1, 2200
            ),
            new ContractTemplate(
                "white_glove",
                "White-Glove Protocol",
                "Extract {0} undamaged anomalous valuables.",
                ContractObjectiveType.ExtractPristineAnomalies,
                2, 1, 2800
            ),
            new ContractTemplate(
                "heavy_containment",
                "Heavy Containment",
                "Extract {0} Rare, Volatile, or Eldritch anomalies.",
                ContractObjectiveType.ExtractHighTierAnomalies,
                1, 1, 3000
            ),
            new ContractTemplate(
                "synergy_broker",
                "Synergy Broker",
                "Trigger {0} Extraction Synergy Combo this level.",
                ContractObjectiveType.TriggerSynergyCombo,
                1, 0, 2600
            ),
            new ContractTemplate(
                "field_survey",
                "Field Survey",
                "Scan & discover {0} anomalous valuables in the facility.",
                ContractObjectiveType.DiscoverAnomalies,
                3, 1, 1800
            ),
            new ContractTemplate(
                "black_ledger",
                "Black Ledger Target",
                "Extract at least ${0:N0} total anomalous value.",
                ContractObjectiveType.ExtractAnomalyValue,
                6500, 2500, 3200
            ),
            new ContractTemplate(
                "curio_collector",
                "Curio Collector",
                "Extract {0} distinct anomaly types this level.",
                ContractObjectiveType.ExtractDistinctTypes,
                2, 1, 2900
            ),
            new ContractTemplate(
                "bomb_disposal",
                "Zero-Incident Haul",
                "Extract {0} anomalous items without any Volatile detonations.",
                ContractObjectiveType.ZeroVolatileDetonations,
                2, 1, 2700
            )
        };

        public static SyndicateContract RollContract(Random rng, int levelsCompleted)
        {
            // Every template is equally likely, and the same seeded Random yields the same pick.
            int index = rng.Next(Templates.Count);
            ContractTemplate tmpl = Templates[index];

            // The tier rises once every three completed levels and is capped at 3: levelsCompleted
            // 7 gives 7 / 3 = 2, and 12 or more gives 3.
            int tier = UnityEngine.Mathf.Clamp(levelsCompleted / 3, 0, 3);
            // Example at tier 2: black_ledger gets target 6500 + 2500 * 2 = 11500 and reward 3200
            // + 2 * 750 = 4700. synergy_broker has DepthStep 0, so its target stays 1 at every
            // tier.
            int target = tmpl.BaseTarget + (tmpl.DepthStep * tier);
            int reward = tmpl.BaseReward + (tier * 750);

            // The N0 format in black_ledger renders the target with thousands separators and no
            // decimals, using the current culture.
            string desc = string.Format(tmpl.DescriptionFormat, target);

            return new SyndicateContract(
                tmpl.Id,
                tmpl.Title,
                desc,
                tmpl.Type,
                target,
                reward
            );
        }

        /// <summary>
        /// An unknown id returns null, so callers must check the result.
        /// </summary>
        public static SyndicateContract FromNetwork(string id, int target, int reward, int progress, bool completed, bool failed)
        {
            foreach (var t in Templates)
            {
                if (t.Id == id)
                {
                    // The description is rebuilt locally from the received target, and progress
                    // and outcome flags are restored rather than reset.
                    return new SyndicateContract(t.Id, t.Title, string.Format(t.DescriptionFormat, target), t.Type, target, reward)
                    {
                        CurrentProgress = progress,
                        Completed = completed,
                        Failed = failed
                    };
                }
            }
            return null;
        }
    }
}
