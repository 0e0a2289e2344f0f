/*
 * Estimates how many in-game days a tree needs to reach stage 7. It uses expected-value tables
 * built once at class load, one for one growth attempt per night and one for two. It then turns
 * the estimate into a status line for stumps, mature trees and growing trees.
 */
using System;

namespace MelveLin;

internal static class TreeGrowth
{
    private const int MatureStage = 7;
    private const double GrowthChance = 0.52;

    private static readonly double[] OrdinaryDays = ExpectedDays(1);
    private static readonly double[] FruitDays = ExpectedDays(2);

    internal static double EstimateDays(int stage, bool fruitTree)
    {
        // Stages outside 1 to 7 give NaN, which Format reports as unknown; stage 7 gives 0.
        return stage is < 1 or > MatureStage ? double.NaN : (fruitTree ? FruitDays : OrdinaryDays)[stage];
    }

    internal static string Format(int stage, bool fruitTree, bool stump)
    {
        if (stump)
        {
            return "Tree stump";
        }
        if (stage >= MatureStage)
        {
            return "Fully grown";
        }
        double days = EstimateDays(stage, fruitTree);
        if (double.IsNaN(days))
        {
            return "Growth time unknown";
        }
        int roundedUp = (int)Math.Ceiling(days);
        return "Estimated " + roundedUp + " in-game " + (roundedUp == 1 ? "day" : "days") + " to mature";
    }

    /// <summary>
    /// Works backwards from stage 6, because each stage's expectation needs those of later stages;
    /// result[7] stays 0.
    /// </summary>
    private static double[] ExpectedDays(int attemptsPerNight)
    {
        double[] result = new double[MatureStage + 1];
        for (int stage = MatureStage - 1; stage >= 1; stage--)
        {
            double[] distribution = new double[MatureStage + 1];
            distribution[stage] = 1;
            for (int attempt = 0; attempt < attemptsPerNight; attempt++)
            {
                double[] next = new double[MatureStage + 1];
                for (int current = stage; current <= MatureStage; current++)
                {
                    // Stages 1 and 2 always advance; later stages advance with chance 0.52 per
                    // attempt.
                    double chance = current <= 2 ? 1 : GrowthChance;
                    if (current == MatureStage)
                    {
                        next[current] += distribution[current];
                        continue;
                    }
                    next[current] += distribution[current] * (1 - chance);
                    next[current + 1] += distribution[current] * chance;
                }
                distribution = next;
            }
            double futureDays = 0;
            for (int future = stage + 1; future <= MatureStage; future++)
            {
                futureDays += distribution[future] * result[future];
            }
            // Solves E = 1 + P(stay)·E + Σ P(f)·E[f] for E; with one attempt at stage 6 that is 1
            // / 0.52 ≈ 1.92, shown as 2 days.
            result[stage] = (1 + futureDays) / (1 - distribution[stage]);
        }
        return result;
    }
}
