/*
 * Record of two counts, gem clusters and lamps, compared by value.
 */
namespace SkyCarpet.Game;

public sealed record RewardPlan(int GemClusters, int Lamps);
