/*
 * Tests waterfall spray eligibility and emission by squared distance, and derives a foam seed from
 * a waterfall mesh. TryFoamSeed checks array lengths and total triangle area through HasSurface.
 * It then splits vertices into source and landing rows by normalised V and picks the widest pair
 * in a V band. It returns their raised midpoint, a flow direction perpendicular to that pair, and
 * a width. SoftFoam is an independent round sprite shape.
 */
using System;
using System.Numerics;

namespace Ryverheim;

/// Distance limits and foam placement for waterfall effects.
internal static class WaterfallEffectsData {
  internal const int WaterfallLimit = 2;
  internal const int ImpactParticleLimit = 12;
  internal const int CascadeParticleLimit = 8;
  internal const float EmissionDistance = 30f;
  internal const float StopDistance = 40f;

  internal static bool Eligible(
      bool selected, bool visible, float distanceSquared) {
    // A selected waterfall stays eligible out to StopDistance (40), while others need
    // EmissionDistance (30). A caller passing the current selection therefore gets a 30 to 40 band
    // where its state holds.
    float distance = selected ? StopDistance : EmissionDistance;
    return visible && distanceSquared <= distance * distance;
  }

  internal static bool Emit(float distanceSquared) {
    return distanceSquared <= EmissionDistance * EmissionDistance;
  }

  internal static bool TryFoamSeed(
      Vector3[] vertices,
      Vector3[] normals,
      Vector4[] uv,
      int[] triangles,
      bool cascade,
      out FoamSeed seed) {
    seed = default;
    if (uv.Length != vertices.Length || normals.Length != vertices.Length ||
        !HasSurface(vertices, triangles)) {
      return false;
    }

    float min = float.PositiveInfinity;
    float max = float.NegativeInfinity;
    foreach (Vector4 coordinate in uv) {
      min = Math.Min(min, coordinate.Y);
      max = Math.Max(max, coordinate.Y);
    }
    float height = max - min;
    // The negated comparison also rejects NaN. V must span more than 0.01.
    if (!(height > 0.01f) || !float.IsFinite(height)) {
      return false;
    }

    int left = -1;
    int right = -1;
    int sourceCount = 0;
    int landingCount = 0;
    Vector3 source = Vector3.Zero;
    Vector3 landing = Vector3.Zero;
    // The edge band is V 0.84 to 1, overlapping the landing rows, or 0.22 to 0.62 for cascades.
    // Left and right are the band's lowest and highest U.
    float minimumV = cascade ? 0.22f : 0.84f;
    float maximumV = cascade ? 0.62f : 1f;

    for (int index = 0; index < vertices.Length; index++) {
      float relativeV = (uv[index].Y - min) / height;
      if (relativeV <= (cascade ? 0.3f : 0.8f)) {
        source += vertices[index];
        sourceCount++;
      }
      if (relativeV >= (cascade ? 0.65f : 0.9f)) {
        landing += vertices[index];
        landingCount++;
      }
      if (relativeV < minimumV || relativeV > maximumV) {
        continue;
      }
      if (left < 0 || uv[index].X < uv[left].X) {
        left = index;
      }
      if (right < 0 || uv[index].X > uv[right].X) {
        right = index;
      }
    }
    if (left < 0 || right < 0 || sourceCount == 0 || landingCount == 0 ||
        !(uv[right].X > uv[left].X + 0.02f)) {
      return false;
    }

    Vector3 lateral = vertices[right] - vertices[left];
    lateral.Y = 0f;
    // The flattened edge must be at least 0.3 long.
    if (!(lateral.LengthSquared() >= 0.09f)) {
      return false;
    }

    // Horizontal motion from the source rows to the landing rows, made
    // perpendicular to the lateral edge below.
    Vector3 motion = landing / landingCount - source / sourceCount;
    motion.Y = 0f;
    Vector3 unit = Vector3.Normalize(lateral);
    float squared = motion.LengthSquared();
    // The threshold is a horizontal shift under 0.2.
    if (!cascade && squared < 0.04f) {
      // A nearly straight ribbon has no useful displacement vector, so the
      // authored normals give the direction instead.
      motion = normals[left] + normals[right];
      motion.Y = 0f;
    }
    // Removes the lateral part. For example, motion (1,0,1) with unit (1,0,0) becomes (0,0,1).
    motion -= unit * Vector3.Dot(motion, unit);
    // At least about 0.09 of length must remain after projection for a direction to exist.
    if (!(motion.LengthSquared() >= 0.008f)) {
      return false;
    }

    // The seed sits 0.035 above the edge midpoint. Width is 85% of the flattened edge length, so
    // an edge of 2 gives 1.7.
    Vector3 centre = (vertices[left] + vertices[right]) * 0.5f +
        Vector3.UnitY * 0.035f;
    seed = new FoamSeed(
        centre,
        Vector3.Normalize(motion),
        lateral.Length() * 0.85f);
    return true;
  }

  internal static bool HasSurface(Vector3[] vertices, int[] triangles) {
    if (triangles.Length < 3 || triangles.Length % 3 != 0) {
      return false;
    }
    float area = 0f;
    for (int index = 0; index < triangles.Length; index += 3) {
      int a = triangles[index];
      int b = triangles[index + 1];
      int c = triangles[index + 2];
      // The uint cast also rejects negative indices in the same test.
      if ((uint)a >= (uint)vertices.Length ||
          (uint)b >= (uint)vertices.Length ||
          (uint)c >= (uint)vertices.Length) {
        return false;
      }
      area += Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a])
          .Length() * 0.5f;
    }
    // For example, a right triangle with legs 0.3 has area 0.045 and just passes. NaN or infinite
    // sums fail.
    return area >= 0.04f && float.IsFinite(area);
  }

  /// Soft round foam sprite with a cosine ripple.
  internal static float SoftFoam(float u, float v) {
    double x = (u - 0.5) * 2.0;
    double y = (v - 0.5) * 2.0;
    // mask is 1 at the centre and 0 at unit radius. Squared and multiplied by arms in [0.56, 1],
    // it gives 1 at the centre and 0 at the corners.
    double mask = 1.0 - x * x - y * y;
    double arms = 0.78 + 0.22 * Math.Cos(Math.PI * (4.0 * x + 3.0 * y));
    return (float)(Math.Clamp(mask, 0.0, 1.0) *
        Math.Clamp(mask, 0.0, 1.0) * arms);
  }

  internal readonly struct FoamSeed(
      Vector3 centre,
      Vector3 direction,
      float width) {
    internal readonly Vector3 Centre = centre;
    internal readonly Vector3 Direction = direction;
    internal readonly float Width = width;
  }
}
