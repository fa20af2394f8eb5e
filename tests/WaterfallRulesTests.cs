/*
 * These are unit tests for the plain rules behind the waterfall work, using System.Numerics
 * vectors and no Host. They cover submesh vertex selection, the audit clock's timing, the distance
 * rules for extras and emission, foam seed placement on small test grids, and the band frame and
 * alpha math. The expected values are traced from the inputs in the comments below.
 */
using System;
using System.Linq;
using System.Numerics;
using Xunit;

namespace Ryverheim.Tests;

public class WaterfallRulesTests
{
    [Fact]
    public void SelectCoreNumbersVerticesInFirstSeenOrderAndRejectsBadSubmeshes()
    {
        // Vertices are numbered in the order they are first seen: 7→0, 3→1, 9→2, 5→3. The second
        // triangle, 9, 3, 5, therefore becomes 2, 1, 3.
        var (vertices, triangles) = WaterfallSheetData.SelectCore(10, new[] { 7, 3, 9, 9, 3, 5 });
        Assert.Equal(new[] { 7, 3, 9, 5 }, vertices);
        Assert.Equal(new[] { 0, 1, 2, 2, 1, 3 }, triangles);
        // Rejected inputs are an empty list, a length that isn't a multiple of three, and an index
        // equal to the vertex count of 10.
        Assert.Throws<ArgumentException>(() => WaterfallSheetData.SelectCore(10, new int[0]));
        Assert.Throws<ArgumentException>(() => WaterfallSheetData.SelectCore(10, new[] { 1, 2 }));
        Assert.Throws<ArgumentException>(() => WaterfallSheetData.SelectCore(10, new[] { 1, 2, 10 }));
    }

    [Fact]
    public void TheAuditClockWaitsForTheSceneAndThePlayerAndComesEarlierForNewSheets()
    {
        // The arguments are a scene number, the time in seconds and whether the player is present.
        // At t=0 it is too early, at t=5 with no player it waits, and at t=5 with a player the
        // first audit starts.
        var clock = new WaterfallAuditClock(120);
        Assert.False(clock.TryStart(1, 0, true));
        Assert.False(clock.TryStart(1, 5, false));
        Assert.True(clock.TryStart(1, 5, true));
        Assert.False(clock.TryStart(1, 6, true));
        // Not sooner than 15 s after the last audit.
        clock.SheetAdded(10);
        Assert.False(clock.TryStart(1, 19.9, true));
        Assert.True(clock.TryStart(1, 20, true));
        // After the audit at 20 s, the next regular one comes 120 s later, at 140 s.
        Assert.False(clock.TryStart(1, 139, true));
        Assert.True(clock.TryStart(1, 140, true));
        // A new scene starts over 5 s later.
        Assert.False(clock.TryStart(2, 141, true));
        Assert.True(clock.TryStart(2, 146, true));
    }

    [Fact]
    public void ExtrasAreChosenWithin30mKeptTo40mAndEmitWithin30m()
    {
        // The third argument is a squared distance. A fall not yet chosen qualifies up to 30 m and
        // a chosen one is kept up to 40 m; with the second argument false, nothing qualifies.
        Assert.True(WaterfallEffectsData.Eligible(false, true, 30 * 30));
        Assert.False(WaterfallEffectsData.Eligible(false, true, 31 * 31));
        Assert.True(WaterfallEffectsData.Eligible(true, true, 39 * 39));
        Assert.False(WaterfallEffectsData.Eligible(true, true, 41 * 41));
        Assert.False(WaterfallEffectsData.Eligible(true, false, 1));
        // 900 is 30², so emission stops just beyond 30 m.
        Assert.True(WaterfallEffectsData.Emit(900));
        Assert.False(WaterfallEffectsData.Emit(901));
    }

    /// <summary>A grid of columns by rows; row r sits at position(r), with V = r / rows.</summary>
    private static (Vector3[], Vector3[], Vector4[], int[]) Grid(int rows, Func<float, Vector3> position, Vector3 normal)
    {
        // Each row has three vertices, at x = 0, 1 and 2, and there are rows + 1 rows; each of the
        // two quads per row splits into two triangles.
        var vertices = (from r in Enumerable.Range(0, rows + 1) from c in Enumerable.Range(0, 3)
                        select position((float)r / rows) + new Vector3(c, 0, 0)).ToArray();
        var uv = (from r in Enumerable.Range(0, rows + 1) from c in Enumerable.Range(0, 3)
                  select new Vector4(c, (float)r / rows, 0, 0)).ToArray();
        var triangles = (from r in Enumerable.Range(0, rows) from c in Enumerable.Range(0, 2)
                         let a = r * 3 + c
                         from i in new[] { a, a + 3, a + 1, a + 1, a + 3, a + 4 } select i).ToArray();
        return (vertices, Enumerable.Repeat(normal, vertices.Length).ToArray(), uv, triangles);
    }

    [Fact]
    public void FoamSeedsSitAtTheEdgeAndFaceDownstream()
    {
        // A straight vertical ribbon: impact foam takes its direction from the normals.
        var (vertices, normals, uv, triangles) = Grid(8, v => new Vector3(0, 8 * (1 - v), 0), -Vector3.UnitZ);
        Assert.True(WaterfallEffectsData.TryFoamSeed(vertices, normals, uv, triangles, false, out var seed));
        // The first row in the V band 0.84..1 (row 7 of 8, 1 m up) gives the edge.
        Assert.Equal(new Vector3(1, 1.035f, 0), seed.Centre);
        Assert.Equal(-Vector3.UnitZ, seed.Direction);
        Assert.Equal(1.7f, seed.Width, 4);
        // Cascade foam needs the flow to move: the same ribbon gives none, a flat apron does.
        Assert.False(WaterfallEffectsData.TryFoamSeed(vertices, normals, uv, triangles, true, out _));
        (vertices, normals, uv, triangles) = Grid(3, v => new Vector3(0, 0, -3 * v), Vector3.UnitY);
        Assert.True(WaterfallEffectsData.TryFoamSeed(vertices, normals, uv, triangles, true, out seed));
        Assert.Equal(-Vector3.UnitZ, seed.Direction);
        // A single triangle with 0.2 m legs, an area of 0.02 m², does not count as a surface.
        Assert.False(WaterfallEffectsData.HasSurface(new[] { Vector3.Zero, new Vector3(0.2f, 0, 0), new Vector3(0, 0.2f, 0) }, new[] { 0, 1, 2 }));
    }

    [Fact]
    public void BandFramesFollowTheScrollOffset()
    {
        // An offset of 1 gives frame 12 and 0 gives frame 0. Offsets sampled from 0 to about 5.2
        // always land between 0 and 31.
        Assert.Equal(12, WaterfallBandPattern.Frame(1));
        Assert.Equal(0, WaterfallBandPattern.Frame(0));
        Assert.All(Enumerable.Range(0, 400).Select(i => WaterfallBandPattern.Frame(i * 0.013)), frame => Assert.InRange(frame, 0, 31));
        Assert.InRange(WaterfallBandPattern.ScrollOffset(1), -0.3826f, -0.3824f);
        Assert.Equal(0.28f, WaterfallBandPattern.VertexAlpha(-0.5f, 0.9f), 4);
        Assert.Equal(1f, WaterfallBandPattern.VertexAlpha(0, 0.75f));
    }
}
