/*
 * Keeps GPU vertex buffers for the chunks within LoadRadius of the eye and draws them. Update
 * applies a few finished background builds, drops far chunks, then launches new builds in order of
 * distance. Launch and the Update loop share the done queue and inFlight, which tie each
 * background result back to its entry. Update and Draw run on the caller's thread, and only
 * ChunkMesher.Build runs on the pool.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SkyCarpet.Game;

namespace SkyCarpet.Rendering;

/// <summary>Meshes only the chunks around the player, a few per frame.</summary>
/// <remarks>
/// Far chunks use a coarse mesh until the camera closes in.
/// </remarks>
internal sealed class ChunkStreamer : IDisposable
{
  public const float LoadRadius = 720f;
  private const float DetailRadius = 260f;
  private const float DetailHysteresis = 40f;
  private const int UploadsPerFrame = 4;
  // Concurrent builds, bounded by the host's logical cores.
  private static readonly int MaxInFlight = Math.Clamp(Environment.ProcessorCount - 2, 2, 6);
  private const int MaxRetries = 5;
  /// <summary>
  /// Shifted by Failures-1, capped at a shift of 6: the first failure waits 2 s and the third waits
  /// 8 s.
  /// </summary>
  private const long RetryMs = 2000; // doubles per failure, caps at ~2 min

  /// <summary>
  /// Pending marks a queued or running build, so the same chunk is never launched twice at once.
  /// </summary>
  private sealed class Entry
  {
    public VertexBuffer? Buffer;
    public BoundingBox Bounds;
    public bool Detailed;
    public bool Pending;
    public int Failures;
    public long RetryAt;
  }

  private readonly GraphicsDevice device;
  private readonly World world;
  private readonly Dictionary<(int, int), Entry> entries = new();
  private readonly ConcurrentQueue<((int, int) key, bool detailed, ChunkMesh? result)> done = new();
  private readonly List<((int, int) key, bool detailed, float dist)> wanted = new();
  private int inFlight;

  public ChunkStreamer(GraphicsDevice device, World world) { this.device = device; this.world = world; }

  public int LoadedCount => entries.Count(e => e.Value.Buffer != null);
  public int TriangleCount { get; private set; }

  public void Update(Vector3 eye)
  {
    long now = Environment.TickCount64;
    // Pull finished work in first.
    for (int n = 0; n < UploadsPerFrame && done.TryDequeue(out var item); n++)
    {
      // Every result counts here, even one whose entry was dropped meanwhile, so inFlight stays
      // equal to the number of unreturned tasks.
      inFlight--;
      if (!entries.TryGetValue(item.key, out var e)) continue;
      e.Pending = false;
      var mesh = item.result;
      if (mesh is null)
      {
        e.Failures++;
        e.RetryAt = now + (RetryMs << Math.Min(e.Failures - 1, 6));
        continue;
      }
      e.Buffer?.Dispose();
      e.Buffer = null;
      // An empty mesh leaves Buffer null with Failures 0, and such an entry is never rebuilt while
      // it stays loaded.
      if (mesh.Vertices.Length > 0)
      {
        e.Buffer = new VertexBuffer(device, VertexPositionNormalColor.Declaration,
            mesh.Vertices.Length, BufferUsage.WriteOnly);
        e.Buffer.SetData(mesh.Vertices);
      }
      e.Bounds = mesh.Bounds;
      e.Detailed = item.detailed;
      e.Failures = 0;
    }

    var (cx, cz) = World.ChunkOf(eye.X, eye.Z);
    // The extra ring covers an eye that sits anywhere inside its own chunk.
    int reach = (int)MathF.Ceiling(LoadRadius / World.ChunkSize) + 1;

    // Drop what is well outside.
    foreach (var key in entries.Keys.ToList())
      if (ChunkDistance(key, eye) > LoadRadius + 80f)
      {
        entries[key].Buffer?.Dispose();
        entries.Remove(key);
      }

    wanted.Clear();
    for (int dx = -reach; dx <= reach; dx++)
      for (int dz = -reach; dz <= reach; dz++)
      {
        var key = (cx + dx, cz + dz);
        float dist = ChunkDistance(key, eye);
        if (dist > LoadRadius) continue;
        bool wantDetail = dist < DetailRadius;
        if (!entries.TryGetValue(key, out var e))
        {
          wanted.Add((key, wantDetail, dist));
          continue;
        }
        if (!e.Pending && e.Buffer == null && e.Failures > 0 && e.Failures <= MaxRetries
            && now >= e.RetryAt)
        {
          // Failed before — try again, but only after its backoff has
          // elapsed, not every frame.
          wanted.Add((key, wantDetail, dist));
          continue;
        }
        // A chunk whose rebuild failed keeps its old buffer but waits out the backoff before any
        // detail change.
        if (e.Pending || e.Buffer == null || e.Failures > MaxRetries || now < e.RetryAt) continue;
        // Detail is gained below 260 and lost only at 300, so a chunk at 280 keeps whichever mesh
        // it has.
        bool want = e.Detailed ? dist < DetailRadius + DetailHysteresis
                               : dist < DetailRadius;
        if (want != e.Detailed) wanted.Add((key, want, dist));
      }
    wanted.Sort((a, b) => a.dist.CompareTo(b.dist));
    foreach (var (key, detailed, _) in wanted)
    {
      // Whatever is left is listed again next frame, still nearest first.
      if (inFlight >= MaxInFlight) return;
      Launch(key, detailed);
    }
  }

  public void Draw(WorldShader shader, BoundingFrustum frustum)
  {
    int tris = 0;
    shader.World = Matrix.Identity;
    shader.Apply();
    foreach (var e in entries.Values)
    {
      if (e.Buffer == null || !frustum.Intersects(e.Bounds)) continue;
      device.SetVertexBuffer(e.Buffer);
      device.DrawPrimitives(PrimitiveType.TriangleList, 0, e.Buffer.VertexCount / 3);
      tris += e.Buffer.VertexCount / 3;
    }
    TriangleCount = tris;
  }

  private void Launch((int, int) key, bool detailed)
  {
    // The old buffer stays drawn until the replacement mesh arrives.
    if (!entries.TryGetValue(key, out var e)) entries[key] = e = new Entry();
    e.Pending = true;
    inFlight++;
    Task.Run(() =>
    {
      ChunkMesh? mesh = null;
      try { mesh = ChunkMesher.Build(world, key.Item1, key.Item2, detailed); }
      catch (Exception) { }
      done.Enqueue((key, detailed, mesh));
    });
  }

  /// <summary>
  /// Uses horizontal distance from the chunk's centre, ignoring height.
  /// </summary>
  private static float ChunkDistance((int, int) key, Vector3 eye)
  {
    float cx = (key.Item1 + 0.5f) * World.ChunkSize;
    float cz = (key.Item2 + 0.5f) * World.ChunkSize;
    return MathF.Sqrt((cx - eye.X) * (cx - eye.X) + (cz - eye.Z) * (cz - eye.Z));
  }

  public void Dispose()
  {
    foreach (var e in entries.Values) e.Buffer?.Dispose();
    entries.Clear();
  }
}
