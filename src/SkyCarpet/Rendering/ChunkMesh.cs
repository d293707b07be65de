using Microsoft.Xna.Framework;

namespace SkyCarpet.Rendering;

/// The triangles a MeshBuilder gathered, with the box that holds them.
internal sealed record ChunkMesh(VertexPositionNormalColor[] Vertices, BoundingBox Bounds);
