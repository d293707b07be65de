using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace SkyCarpet.Rendering;

/// A world vertex: position, normal, albedo (material in alpha), and an extra colour whose red is the
/// openness to the sky (255 = open) and whose green is the sway weight.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct VertexPositionNormalColor : IVertexType
{
    /// <summary>
    /// Pack = 1 and this field order fix the offsets 0, 12, 24 and 28 in Declaration (32 bytes a
    /// vertex); reordering or resizing the fields breaks the match.
    /// </summary>
    public Vector3 Position;
    public Vector3 Normal;
    public Color Color;
    public Color Extra;

    /// <summary>
    /// Extra reaches the shader as a second colour, usage index 1.
    /// </summary>
    public static readonly VertexDeclaration Declaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(28, VertexElementFormat.Color, VertexElementUsage.Color, 1));

    VertexDeclaration IVertexType.VertexDeclaration => Declaration;

    public VertexPositionNormalColor(Vector3 position, Vector3 normal, Color color)
    {
        Position = position;
        Normal = normal;
        Color = color;
        // Fully open to the sky with no sway, until Occlude or Sway change it.
        Extra = new Color(255, 0, 0, 255);
    }
}
