/*
 * Fixed world positions and sizes for the scene's landmarks: XZ ground points, rectangles given as
 * (x0, z0, x1, z1) corners, and heights and radii. Everything is a constant except CableHeight,
 * which turns a Z along the bridge into the main cable's height using the tower and anchorage
 * constants.
 */
using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

public static class BaySites
{
    public const float CathedralLength = 60f;   // at X = 2, running down to -28
    public const float CathedralWidth = 28f;
    public const float LabyrinthRadius = 9f;
    /// <summary>
    /// This is computed on each read, so it follows Cathedral even though that field is declared
    /// below; 2 - 60/2 gives -28.
    /// </summary>
    public static float CathedralFront => Cathedral.X - CathedralLength / 2;
    public static readonly Vector2 Cathedral = new(2f, 0f);
    public static readonly Vector2 Labyrinth = new(-44f, 0f);

    public static readonly (float x0, float z0, float x1, float z1) Precinct = (-124f, -44f, 44f, 44f);
    /// <summary>
    /// Shares the Precinct's west edge and Z extent, covering its western slice from X -124 to -62.
    /// </summary>
    public static readonly (float x0, float z0, float x1, float z1) Park = (-124f, -44f, -62f, 44f);

    public const float TransamericaBase = 26f;
    public const float TransamericaHeight = 130f;
    public static readonly Vector2 CoitTower = new(820f, -620f);
    public static readonly Vector2 Transamerica = new(760f, 180f);
    public static readonly Vector2 Downtown = new(980f, 260f);

    public static readonly Vector2 ParkFountain = new(-93f, 0f);
    public static readonly (Vector2 XZ, float Height, float Radius)[] Hills = {
        (new(0f, 0f), 58f, 320f),
        (new(-520f, -430f), 50f, 220f),
        (CoitTower, 45f, 170f),
        (new(-1450f, -200f), 55f, 420f),
        (new(-2350f, -450f), 30f, 450f),
        (new(-3350f, -300f), 40f, 300f),
        (new(-1250f, 2500f), 140f, 550f)
    };

    public static readonly (float x0, float z0, float x1, float z1)[] Woods = {
        (-3250f, -870f, -1750f, 150f),
        (-3600f, 1000f, -900f, 1500f)
    };

    public const float AlcatrazRadius = 80f;
    public const float AngelIslandRadius = 560f;
    public static readonly Vector2 Alcatraz = new(250f, -1950f);
    public static readonly Vector2 AngelIsland = new(-450f, -3350f);
    public static readonly Vector2 Arrival = new(-3500f, -1200f);

    public const float DeckTop = 34f;
    public const float DeckDepth = 4.5f;
    public const float DeckHalfWidth = 9f;
    public const float BridgeX = -2700f;
    public const float SouthTowerZ = -910f;
    public const float NorthTowerZ = -1550f;
    public const float SouthAnchorZ = -680f;
    public const float NorthAnchorZ = -1730f;
    public const float TowerTop = 115f;
    public const float TowerLegX = 8f;
    private const float CableLow = 40f;

    /// <summary>Height of the main cable above the water; the catenary between the towers,
    /// and the straighter line from each tower top to its anchorage on land.</summary>
    public static float CableHeight(float z)
    {
        if (z <= SouthTowerZ && z >= NorthTowerZ)
        {
            // t maps the span to -1..1. The midpoint (-910 + -1550)/2 = -1230 gives 0 and either
            // tower gives ±1, so the parabola runs from 40 at mid-span up to 112 at each tower.
            float t = (z - (SouthTowerZ + NorthTowerZ) / 2) / ((SouthTowerZ - NorthTowerZ) / 2);
            return CableLow + (112f - CableLow) * t * t;
        }
        float top = z > SouthTowerZ ? SouthTowerZ : NorthTowerZ;
        float anchor = z > SouthTowerZ ? SouthAnchorZ : NorthAnchorZ;
        // s is 0 at the tower and 1 at the anchorage, and clamping keeps points beyond the
        // anchorage at 38. The sine term sags the line by up to 8 at s = 0.5, so 75 - 8 = 67
        // there.
        float s = Math.Clamp((z - top) / (anchor - top), 0f, 1f);
        return MathHelper.Lerp(112f, 38f, s) - MathF.Sin(s * MathF.PI) * 8f;
    }
}
