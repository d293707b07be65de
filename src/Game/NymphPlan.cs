/*
 * Record holding a route progress value, a name and four text strings.
 */
namespace SkyCarpet.Game;

public sealed record NymphPlan(float RouteProgress, string Name,
    string Offer, string Give, string Refuse, string GiftMission);
