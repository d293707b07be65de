using Microsoft.Xna.Framework;

namespace SkyCarpet.Game;

/// <summary>
/// A cloud in the sky: where its centre sits, how large it is, and the seed it is built from.
/// </summary>
public readonly record struct Cloud(Vector3 Center, float Radius, int Seed);
