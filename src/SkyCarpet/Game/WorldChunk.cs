namespace SkyCarpet.Game;
/// <summary>
/// One block of the level, as data. The world renders from a list of these, and the player moves by
/// sampling the exact same list -- so the picture and the physics agree.
/// </summary>
public sealed record Building(
    BuildingKind Kind,
    float X0, float Z0, float X1, float Z1,
    float Base, float WallTop,
    int Floors,
    RoofKind Roof, float RoofHeight,
    Surface Wall, Surface RoofColor,
    BuildingStyle Style = BuildingStyle.Classic)
{
    /// <summary>
    /// Centre and size of the footprint rectangle. Width and Depth come out negative if the corners
    /// are given in reverse order.
    /// </summary>
    public float CenterX => (X0 + X1) / 2f;
    public float CenterZ => (Z0 + Z1) / 2f;
    public float Width => X1 - X0;
    public float Depth => Z1 - Z0;
    public bool IsRound => Kind is BuildingKind.Fountain or BuildingKind.Tower;

    /// <summary>Highest point of the building used for collision.</summary>
    public float CollisionTop => Kind switch
    {
        BuildingKind.Tower => WallTop + RoofHeight * 0.8f,
        BuildingKind.Fountain or BuildingKind.Solid => WallTop,
        _ => Roof == RoofKind.Flat ? WallTop + RoofHeight : WallTop + RoofHeight * 0.55f,
    };

    /// <summary>An obstacle-only building with a flat stone top.</summary>
    public static Building Solid(float x0, float z0, float x1, float z1, float bottom, float top) =>
        new(BuildingKind.Solid, x0, z0, x1, z1, bottom, top, 0, RoofKind.Flat, 0, Surface.Stone, Surface.Stone);
}
/// <summary>A scenery tree.</summary>
public sealed record Tree(TreeKind Kind, float X, float Z, float Base, float Height, float Radius, bool Dark, float Spin);
/// <summary>A raised map landmark.</summary>
public sealed record Landmark(LandmarkKind Kind, float X, float Z, float Base, float Width, float Depth, float Height)
{
    /// <summary>
    /// Absolute height of the top: Base 5 and Height 20 give 25.
    /// </summary>
    public float Top => Base + Height;
}
public sealed record WorldChunk(int Cx, int Cz, Building[] Buildings, Tree[] Trees, Landmark[] Landmarks);
