namespace SkyCarpet.Game;

/// <summary>PLACEHOLDER: Paris.</summary>
public sealed class ParisWorld(int seed) : World(seed)
{
    public static float EiffelProfile(float height) => 31 * MathF.Exp(-height / 45.5f);
    public override Region Region => Region.Paris;
    public override float Height(float x, float z) => 2;
    public override float CityMask(float x, float z) => 0;
    public override float Forest(float x, float z) => 0;
    public override float Downtown(float x, float z) => 0;
    public override Surface GroundAt(float x, float z, float normalY) => Surface.Grass;
    public override bool Barren(float x, float z) => false;
    protected override Landmark[] PlaceLandmarks() => [];
    protected override IEnumerable<Building> Solids(Landmark l) => [];
    protected override void Populate(int cx, int cz, List<Building> buildings, List<Tree> trees) { }
}
