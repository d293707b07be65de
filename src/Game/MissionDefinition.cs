using Microsoft.Xna.Framework;
namespace SkyCarpet.Game;
/// <summary>
/// Add new optional parameters only at the end, or positional callers bind to the wrong ones.
/// Without a Nymph, every ending but Delivered leads nowhere.
/// </summary>
public sealed record MissionDefinition(int Number, string Id, string Title, string Briefing, string Cargo, Vector2 Start, float StartYaw, Objective[] Objectives, EnemyPlan Enemies, RewardPlan Rewards, float ParSeconds, string? NextMission = null, NymphPlan? Nymph = null,
    Region Region = Region.Egypt, float StartAltitude = 30, bool ArrivesByPortal = false, DefensePlan? Defense = null, SurvivalPlan? Survival = null, ChasePlan? Chase = null, DuelPlan? Duel = null, bool StartsCarrying = false, string? Epilogue = null,
    Showcase? Showcase = null)
{
    /// <summary>Where an ending leads on from this mission: the usual ending goes to the next mission, any other
    /// to the nymph's gift mission. A mission with no follow-on answers nothing.</summary>
    public string? LeadsTo(Ending ending) => ending is Ending.Delivered ? NextMission : Nymph?.GiftMission;
}
