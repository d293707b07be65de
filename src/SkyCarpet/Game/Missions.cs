/*
 * Holds the six missions of the saga as static definitions and the queries that link them into a
 * path. Each definition names its follow-on missions by string ids, and those ids are matched
 * against each mission's Id. UnlockedBy scans All, asking every mission, for every Ending value,
 * whether that ending leads to a given id. Listed, IsUnlocked and LockHint all build on that scan.
 * Because the links are plain strings, a mistyped id gives no error: Find returns null and
 * UnlockedBy yields nothing.
 */
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>The whole saga.</summary>
public static class Missions
{
    /// <summary>
    /// Static fields initialise in textual order, so every mission must stay declared above All and
    /// Listed; moving one below them would put null into those lists. The string after 170f is
    /// "beyond-the-portal", the Id of BeyondThePortal. The bargain's last string is
    /// "nymphs-bargain", the Id of NymphsBargain. This first mission therefore names two different
    /// missions below it.
    /// </summary>
    public static readonly MissionDefinition PharaohsScarab = new(
        1, "pharaohs-scarab", "Flight Training",
        "The Golden Scarab of Khafre has been on loan to the Grand Museum. Its exhibition is over, and it must go home. Collect it from the museum roof, just north of here, and carry it to its resting place: the tomb beside the Sphinx, on the Giza plateau far to the north-east. Once it is home, a portal will open above the tomb to carry you onward.\n\nTomb robbers on black carpets will try to snatch it, and vultures guard the sands. Every knock damages the scarab, so fly carefully. Blow attackers away with wind gusts, and grab magic lamps to restore it.",
        "Golden Scarab", new Vector2(4f, 60f), 0f,
        [
            new Objective(ObjectiveKind.Pickup, "Collect the scarab", "Slow down and hover over the museum roof", EgyptSites.Museum, 22f, 45f, 2f, 0f),
            new Objective(ObjectiveKind.Deliver, "Deliver it to the tomb", "Slow down and hover at the tomb door", EgyptSites.TombDoor, 14f, 18f, 2f, 0f),
        ],
        new EnemyPlan(10f, 16f, 1, 3, 3, EgyptSites.Giza, 900f),
        new RewardPlan(9, 3),
        170f, "beyond-the-portal",
        new NymphPlan(0.5f, "Samira, daughter of the Serpent",
            "Such a heavy burden, for such a lovely rider. Rest a moment; time will wait for us. The robbers who hunt you are mine, and the vultures too. Give me the scarab, and I will call them away and open a door just for you. Refuse me... and I cannot hold them back.",
            "Give her the scarab", "Refuse her, and fight on alone", "nymphs-bargain"),
        Region.Egypt, 30f, false,
        null, null, null, null, false, null,
        new Showcase(EgyptSites.Giza, 420f, 70f));

    /// <summary>
    /// This mission and NymphsBargain both pass 2 as their number, so LockHint shows the same
    /// figure for either; only the Id tells them apart. The pickup point is a raw position, not a
    /// BaySites entry. The delivery point is Coit Tower shifted 28 units along Y, which puts it on
    /// the lawn rather than on the tower itself. The defence runs the three Wave entries in list
    /// order.
    /// </summary>
    public static readonly MissionDefinition BeyondThePortal = new(
        2, "beyond-the-portal", "The Cathedral on the Hill",
        "The portal carries you out of the dark and high over the Golden Gate. Samira's robbers have followed you through, with gulls and brutes in their pay, and they are coming for Grace Cathedral on Nob Hill.\n\n1. Fly to the cathedral and collect its reliquary.\n2. Carry it to safety at Coit Tower.\n3. Fly back and blow the raiders away from the stained glass, wave after wave.\nBeat them, and a portal will open to carry you onward.",
        "Reliquary", BaySites.Arrival, -MathF.PI / 2f,
        [
            new Objective(ObjectiveKind.Pickup, "Collect the reliquary", "Slow down and hover by the cathedral", new Vector2(-70f, -30f), 16f, 30f, 2f, 0f),
            new Objective(ObjectiveKind.Deliver, "Carry it to Coit Tower", "Slow down and hover on the lawn by the tower", BaySites.CoitTower + new Vector2(0f, 28f), 16f, 30f, 2f, 0f),
        ],
        new EnemyPlan(6f, 12f, 1, 2, 0, BaySites.Cathedral, 0f),
        new RewardPlan(5, 2),
        330f, "beyond-the-golden-gate",
        null,
        Region.Bay, 70f, true,
        new DefensePlan(BaySites.Cathedral, 20f, 34f,
            [new Wave(3, 0, 0), new Wave(2, 5, 1), new Wave(3, 6, 2)],
            12f, 12f, 600f,
            "Defend the stained glass", "Blow the raiders away from the cathedral",
            "The raiders shattered the cathedral's stained glass.", "Stained glass",
            Guarded.Glass, null),
        null, null, null, false, null,
        new Showcase(new Vector2(-2700f, -1230f), 450f, 45f));

    /// <summary>
    /// The angle after the start point is computed from the arrival site with Atan2(X, Y), so it
    /// follows MoorSites.Arrival if that site moves. For example, an arrival at (0, 100) gives 0,
    /// and (100, 0) gives π/2. The single Escape objective uses a 140-unit radius around
    /// Stonehenge, far wider than the other objectives. The SurvivalPlan takes the portal ring,
    /// lift and bearings from MoorSites.
    /// </summary>
    public static readonly MissionDefinition NymphsBargain = new(
        2, "nymphs-bargain", "Storm over Stonehenge",
        "Samira's door opens onto Salisbury Plain at midnight, in the teeth of a thunderstorm. Her whole horde is waiting: more robbers and carrion birds than you have ever seen.\n\n1. Survive: blow them out of the sky, and grab the magic lamps to restore your LifeForce.\n2. Reach the three portals flickering round Stonehenge.\nOnly one leads out of the storm; the false ones throw you back to where you began. They say the true door never turns with the others.",
        "LifeForce", MoorSites.Arrival, MathF.Atan2(MoorSites.Arrival.X, MoorSites.Arrival.Y),
        [
            new Objective(ObjectiveKind.Escape, "Reach the portals", "Three stand round the stones: one leads out", MoorSites.Stonehenge, 140f, 30f, 2f, 0f),
        ],
        new EnemyPlan(3f, 3f, 3, 7, 8, MoorSites.Stonehenge, 3600f),
        new RewardPlan(6, 4),
        180f, "beyond-the-golden-gate",
        null,
        Region.Moor, 30f, true,
        null,
        new SurvivalPlan(MoorSites.Stonehenge, MoorSites.PortalRing, MoorSites.PortalLift, MoorSites.PortalBearings,
            "Reach the portals", "Three stand round the stones: one leads out",
            "The horde tore your carpet to rags."),
        null, null, false, null,
        new Showcase(MoorSites.Stonehenge, 55f, 12f));

    /// <summary>
    /// HarborSites.Torch is a three-component point. Its X and Z become the two-dimensional
    /// position of the delivery objective, and its Y minus 2 feeds the DefensePlan, so moving the
    /// torch moves both. The delivery objective is also the only one here with a non-zero last
    /// argument (46). The next-mission string "harbor-next" is the Id of ThiefOfParis below.
    /// </summary>
    public static readonly MissionDefinition TorchOfLiberty = new(
        3, "beyond-the-golden-gate", "The Torch of Liberty",
        "The portal sets you down over New York Harbor. Samira's raiders got here first: the Statue of Liberty's torch has gone dark.\n\n1. Fly past the statue to Battery Park, at the tip of Manhattan, and collect the eternal flame.\n2. Carry it to the statue and hover beside her raised torch to relight it.\n3. Keep the torch burning: blow the raiders away from the flame, wave after wave.\nBeat them, and a portal will open to carry you onward.",
        "Flame", HarborSites.Arrival, 0f,
        [
            new Objective(ObjectiveKind.Pickup, "Collect the eternal flame", "Slow down and hover in Battery Park", HarborSites.BatteryLawn, 18f, 30f, 2f, 0f),
            new Objective(ObjectiveKind.Deliver, "Relight the torch", "Hover beside the torch, high on the statue", new Vector2(HarborSites.Torch.X, HarborSites.Torch.Z), 10f, 68f, 2f, 46f),
        ],
        new EnemyPlan(5f, 11f, 1, 2, 0, HarborSites.Statue, 0f),
        new RewardPlan(4, 1),
        300f, "harbor-next",
        null,
        Region.Harbor, 45f, true,
        new DefensePlan(HarborSites.Statue, HarborSites.Torch.Y - 2f, 24f,
            [new Wave(3, 0, 0), new Wave(2, 5, 1), new Wave(3, 6, 2)],
            8f, 12f, 600f,
            "Keep the torch burning", "Blow the raiders away from the flame",
            "The raiders snuffed out Liberty's torch.", "Torch flame",
            Guarded.Flame, HarborSites.Torch),
        null, null, null, false, null,
        new Showcase(HarborSites.Statue, 120f, 45f));

    /// <summary>
    /// The chase objective is placed at Item1 of the first ChaseRoute entry. An empty route would
    /// throw while this class initialises, making every member of Missions unusable. The 6 passed
    /// to ChasePlan matches the six gusts promised in the briefing, so the text and the number must
    /// change together.
    /// </summary>
    public static readonly MissionDefinition ThiefOfParis = new(
        4, "harbor-next", "The Thief of Paris",
        "The portal opens over Paris at dusk, in falling snow. A masked thief on a crimson carpet has stolen the Rose of Notre-Dame, and he is fleeing across the city to a portal of his own.\n\n1. Chase him: follow the red marker west along the Seine.\n2. Blow him down with six gusts before he reaches his portal by the white church on the hill.\nHis gang will try to drain your LifeForce; grab the magic lamps to restore it. Catch him, and a portal will open to carry you onward.",
        "LifeForce", ParisSites.Arrival, MathF.PI / 2f,
        [
            new Objective(ObjectiveKind.Chase, "Catch the thief", "Gust him down before he reaches his portal", ParisSites.ChaseRoute[0].Item1, 20f, 30f, 2f, 0f),
        ],
        new EnemyPlan(10f, 9f, 2, 3, 3, ParisSites.EiffelTower, 700f),
        new RewardPlan(5, 3),
        200f, "paris-next",
        null,
        Region.Paris, 26f, true,
        null, null,
        new ChasePlan(ParisSites.ChaseRoute, 33f, 6,
            "Catch the thief", "Gust him down before he reaches his portal",
            "The thief's gang tore your carpet to rags.",
            "The thief reached his portal with the Rose of Notre-Dame."),
        null, false, null,
        new Showcase(ParisSites.EiffelTower, 300f, 70f));

    /// <summary>
    /// The next-mission string is null, so this definition names no mission after it. It is also
    /// the only definition that passes true and a closing line in the slots where the others pass
    /// false and null. Its objective list holds just one Deliver step, so no Pickup precedes it.
    /// </summary>
    public static readonly MissionDefinition MaskedSorceress = new(
        5, "paris-next", "The Masked Sorceress",
        "The portal opens over the lagoon of Venice at midnight, under a full moon. You carry the Rose of Notre-Dame. Samira waits above St Mark's Square inside a shield of shadow, and her masked horde is out to stop you.\n\n1. Fly the Rose east along the Grand Canal to St Mark's Basilica, and hover before its doors to set it there.\n2. The Rose's light will break her shield and restore your LifeForce. Then duel her: blow her out of the sky.\nDodge her dark bolts, or blow them apart with a gust. She says no one can free her. Prove her wrong.",
        "Rose", VeniceSites.Arrival, -MathF.PI / 2f,
        [
            new Objective(ObjectiveKind.Deliver, "Set the Rose before St Mark's", "Hover before the basilica's doors", VeniceSites.Altar, 16f, 26f, 2f, 0f),
        ],
        new EnemyPlan(8f, 11f, 1, 3, 0, VeniceSites.Basilica, 0f),
        new RewardPlan(5, 3),
        240f, null,
        null,
        Region.Venice, 24f, true,
        null, null, null,
        new DuelPlan(VeniceSites.DuelCenter, 32f, 55f, 14f, 3.2f, 8, [0, 1, 2],
            "Samira", "Duel Samira", "Gust her down; dodge or break her bolts",
            "Samira's dark magic tore your carpet apart."),
        true, "Samira is free, and the night is yours. The end.",
        new Showcase(new Vector2(300f, 190f), 230f, 60f));

    /// <summary>Everything, in saga order.</summary>
    public static readonly IReadOnlyList<MissionDefinition> All =
    [
        PharaohsScarab, BeyondThePortal, NymphsBargain, TorchOfLiberty,
        ThiefOfParis, MaskedSorceress,
    ];

    /// <summary>The Mission Select carpet and the full profile grid.</summary>
    public static readonly IReadOnlyList<MissionDefinition> Listed =
        [.. All.Where(m => m == All[0] || UnlockedBy(m.Id).Any(u => u.ending == Ending.Delivered))];

    /// <summary>A mission by its stable id, or null.</summary>
    public static MissionDefinition? Find(string id) =>
        All.FirstOrDefault(m => m.Id == id);

    /// <summary>Every (mission, ending) that leads to the given one, across all
    /// missions.</summary>
    public static IEnumerable<(MissionDefinition mission, Ending ending)> UnlockedBy(string id) =>
        from m in All
        from ending in Enum.GetValues<Ending>()
        where m.LeadsTo(ending) == id
        select (m, ending);

    /// <summary>Mission 1 is always open; every other mission opens from an
    /// ending reached in another mission.</summary>
    public static bool IsUnlocked(MissionDefinition m, IReadOnlyDictionary<string, MissionBest> bests) =>
        m == All[0] || UnlockedBy(m.Id).Any(u =>
            bests.TryGetValue(u.mission.Id, out var b) && b.Reached.Contains(u.ending));

    /// <summary>The mission-select hint for a locked mission: which ending
    /// elsewhere opens it. Prefers the Delivered route when one leads here, so
    /// the cheapest known way in is shown.</summary>
    public static string LockHint(MissionDefinition m)
    {
        // UnlockedBy is a lazy query that rescans every mission and ending each time it is
        // enumerated. Materialising it once lets the count, the search and the indexing below all
        // use the same single scan.
        var routes = UnlockedBy(m.Id).ToList();
        // No mission's ending leads here. That also holds for the first mission unless some ending
        // points back to it, although IsUnlocked treats the first mission as always open.
        if (routes.Count == 0) return "Coming soon";
        // When no Delivered route exists, FirstOrDefault returns the default tuple, whose mission
        // is null. The null check below relies on that rather than on the ending, because the
        // default ending is just the enum's zero value.
        var delivered = routes.FirstOrDefault(r => r.ending == Ending.Delivered);
        // For example, with routes [(X, Bargain), (Y, Delivered)] the Delivered pair for Y is
        // chosen. With routes [(X, Bargain)] only, routes[0] is used, and routes is known to be
        // non-empty here.
        var (mission, ending) = delivered.mission is null ? routes[0] : delivered;
        // The ending decides the wording: only a Delivered route yields the plain "Complete
        // mission" hint, and any other ending gets the vaguer line. Either way the mission's
        // shared Number is shown, not its Id.
        return ending == Ending.Delivered
            ? $"Complete mission {mission.Number} to open it"
            : $"Another path through mission {mission.Number} leads here";
    }
}
