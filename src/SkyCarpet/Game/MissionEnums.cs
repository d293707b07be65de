/*
 * Game event identifiers, the phases of the nymph encounter, the kinds of mission objective, and
 * the kinds of pickup.
 */
namespace SkyCarpet.Game;

public enum GameEvent
{
    Bump,
    Pickup,
    Deliver,
    Gem,
    Lamp,
    ArtifactHit,
    Gust,
    EnemyDown,
    ThiefIncoming,
    MissionFailed,
    MissionComplete,
    NymphAppears,
    BargainAccepted,
    BargainRefused,
    PortalOpened,
    PortalEntered,
    WaveIncoming,
    WaveCleared,
    AssetHit,
    DefenseBegins,
    DefenseWon,
    BruteStaggered,
    FalsePortal,
    ThiefHit,
    ThiefCaught,
    ShieldBroken,
    SorceressHit,
    HexCast,
    HexBroken,
    SorceressFreed,
}

/// <summary>
/// The nymph's phases run from arriving, through forming and offering, to leaving or guiding, and
/// then gone.
/// </summary>
public enum NymphPhase
{
    Arriving,
    Forming,
    Offering,
    Leaving,
    Guiding,
    Gone,
}

public enum ObjectiveKind
{
    Pickup,
    Deliver,
    Defend,
    Escape,
    Chase,
    Duel,
}

public enum PickupKind
{
    Gem,
    Lamp,
}
