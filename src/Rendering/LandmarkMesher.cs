/*
 * Sends each landmark to the mesher for its region, chosen by its kind, passing the same mesh
 * builder and detail flag through unchanged so every region mesher adds to one shared mesh.
 */
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>Builds a landmark's mesh with the mesher of its region.</summary>
internal static class LandmarkMesher
{
    /// <summary>
    /// Appends the landmark's geometry to mb and returns nothing; detailed is forwarded as is, so
    /// each region mesher decides what it changes.
    /// </summary>
    public static void Build(MeshBuilder mb, Landmark l, bool detailed)
    {
        // A kind that matches no case falls out of the switch and adds nothing to mb, with no
        // error.
        switch (l.Kind)
        {
            // A new LandmarkKind must go into exactly one of these lists, or it is never drawn.
            case LandmarkKind.BridgeTower or LandmarkKind.BridgeSpan or LandmarkKind.BridgeAnchorage or LandmarkKind.Cathedral
                or LandmarkKind.CoitTower or LandmarkKind.Transamerica or LandmarkKind.Alcatraz:
                BayLandmarks.Build(mb, l, detailed); break;
            case LandmarkKind.Liberty or LandmarkKind.EllisIsland or LandmarkKind.OneWtc or LandmarkKind.BrooklynTower or LandmarkKind.BrooklynSpan:
                HarborLandmarks.Build(mb, l, detailed); break;
            case LandmarkKind.Stonehenge or LandmarkKind.HeelStone:
                MoorLandmarks.Build(mb, l, detailed); break;
            case LandmarkKind.EiffelTower or LandmarkKind.ArcDeTriomphe or LandmarkKind.NotreDame or LandmarkKind.Louvre or LandmarkKind.SacreCoeur:
                ParisLandmarks.Build(mb, l, detailed); break;
            case LandmarkKind.Basilica or LandmarkKind.Campanile or LandmarkKind.DogesPalace or LandmarkKind.Rialto
                or LandmarkKind.Salute or LandmarkKind.SanGiorgio:
                VeniceLandmarks.Build(mb, l, detailed); break;
            case LandmarkKind.Museum or LandmarkKind.Pyramid or LandmarkKind.Sphinx or LandmarkKind.Tomb or LandmarkKind.Mastaba or LandmarkKind.Pool:
                EgyptLandmarks.Build(mb, l, detailed); break;
        }
    }
}
