/*
 * Builds a tiling, time-scrolled foam pattern for waterfall curtains and veils. Sample layers
 * wrapped value noise into stream and cluster fields, which Compose or SampleVeil turn into tint
 * and highlight values. Time feeds the scroll offsets and Frame. VertexAlpha is an independent
 * per-vertex fade.
 */
using System;

namespace Ryverheim;

/// Scrolling band pattern for waterfall curtains, with the animation frame
/// derived from the scroll offset.
internal static class WaterfallBandPattern {
  internal const int TextureSize = 128;
  /// Frames over one scroll cycle.
  internal const int FrameCount = 32;
  /// Rows of the toe and of the downstream apron.
  internal const int ToeRow = 87;
  internal const int ApronRow = 96;

  internal static float ScrollOffset(double time) {
    // For non-negative time the result lies in (-1, 0] and repeats every time span of about 2.61.
    return (float)(-(time * 0.3825 % 1.0));
  }

  internal static float VeilScrollOffset(double time) {
    return (float)(-(time * 0.6034999999999999 % 1.0));
  }

  /// Derives the frame from the scroll offset.
  internal static int Frame(double time) {
    // Negating the offset gives a fraction in [0, 1). For example, time 1 gives offset -0.3825,
    // and 0.3825 * 32 = 12.24, so the frame is 12. The modulo folds a product that rounds up to 32
    // back to 0.
    return (int)(-ScrollOffset(time) * FrameCount) % FrameCount;
  }

  private static float Smooth(float value) {
    value = Math.Clamp(value, 0f, 1f);
    return value * value * (3f - 2f * value);
  }

  private static float Hash(int x, int y, int seed) {
    int value = x * unchecked((int)0x9E3779B9) ^ y * unchecked((int)0x85EBCA6B) ^ seed;
    value = (value ^ (value >>> 16)) * unchecked((int)0x7FEB352D);
    uint output = unchecked((uint)(value ^ (value >>> 15)));
    // Keeping only the low 24 bits makes the division exact, giving a value in [0, 1] for each
    // lattice point and seed.
    return (output & 0x00FFFFFF) / 16777215f;
  }

  private static int Wrap(int a, int period) {
    // The remainder is non-negative even for negative a, so Wrap(-1, 5) = 4.
    return (a % period + period) % period;
  }

  /// The small period repeats exactly across the texture and under the scroll.
  private static float Noise(
      float u, float v, int width, int height, int seed) {
    // width and height are lattice cells per unit of u and v. For example, u = 0.5 with width 3
    // gives x = 1.5, corners 1 and 2, and a smoothed weight of 0.5.
    float x = u * width;
    float y = v * height;
    int x0 = (int)Math.Floor(x);
    int y0 = (int)Math.Floor(y);
    float xFraction = Smooth(x - x0);
    float yFraction = Smooth(y - y0);
    // Wrapping the corners blends cell width-1 into cell 0, so sampling at u and at u + 1 gives
    // the same value.
    int px0 = Wrap(x0, width);
    int px1 = Wrap(x0 + 1, width);
    int py0 = Wrap(y0, height);
    int py1 = Wrap(y0 + 1, height);
    float topLeft = Hash(px0, py0, seed);
    float topRight = Hash(px1, py0, seed);
    float bottomLeft = Hash(px0, py1, seed);
    float bottomRight = Hash(px1, py1, seed);
    float top = topLeft + xFraction * (topRight - topLeft);
    float bottom = bottomLeft + xFraction * (bottomRight - bottomLeft);
    return top + yFraction * (bottom - top);
  }

  /// A signed cross-flow makes the stream and cluster noises vary together
  /// rather than merely shifting the same contour a second time.
  internal static (float Stream, float Clusters) Sample(float u, float v) {
    float crossFlow = 0.15f * (Noise(u, v, 3, 5, 37) - 0.5f);
    float x = u + crossFlow;
    // The weights in each sum total 1, so stream and clusters both stay in [0, 1].
    float stream = 0.68f * Noise(x, v, 9, 3, 135) +
        0.32f * Noise(x, v, 22, 7, 233);
    float clusters = 0.52f * Noise(x, v, 14, 17, 459) +
        0.3f * Noise(u, v, 35, 36, 557) +
        0.18f * Noise(u, v, 59, 49, 655);
    return (stream, clusters);
  }

  /// White-water noise is weighted downstream: stronger where the stream
  /// meets clusters, but never removed wholesale at the upper fall.
  internal static (float Tint, float Highlight) Compose(
      float stream, float clusters, float downstream, bool apron) {
    float reveal = Smooth(downstream);
    float weightedClusters = Smooth(
        (clusters + 0.27f * stream - 0.64f + 0.2f * reveal) * 4f);
    if (apron) {
      // The apron skips the heavy-water term. Its highlight shrinks to 5% as reveal reaches 1,
      // leaving mostly tint.
      float drift = Smooth((clusters + 0.18f * stream - 0.37f) * 2.4f);
      return (
          0.62f + 0.38f * drift,
          (0.12f + 0.75f * drift) * (1f - 0.95f * reveal));
    }

    // Zero until stream passes 0.38, and full at about 0.74.
    float heavyWater = Smooth((stream - 0.38f) * 2.8f);
    float white = Math.Clamp(
        0.4f * heavyWater + (0.22f + 0.65f * reveal) * weightedClusters,
        0f,
        1f);
    // White in [0, 1] maps tint to [0.41, 1] and highlight to [0.09, 0.92].
    return (
        0.41f + 0.59f * white,
        0.09f + 0.83f * white);
  }

  /// A second stream/cluster field for the diagonal veil, sampled from the
  /// main pattern at a horizontal shift.
  internal static (float Tint, float Highlight) SampleVeil(float u, float v) {
    var (stream, clusters) = Sample(u + 0.31f, v);
    const float tint = 1f;
    return (tint,
        0.22f * Smooth((stream + 0.5f * clusters - 0.64f) * 3f));
  }

  /// Product of a travel fade, floored at 0.4, and a wet-edge taper, floored
  /// at 0.18.
  internal static float VertexAlpha(float travel, float edge) {
    // For example, travel -0.5 and edge 0.9 give shelf 0.7 and wetEdge 0.4, so alpha is 0.28.
    // Travel at or above 0 with edge up to 0.75 gives 1.
    float shelf = Math.Clamp(1f + 0.6f * travel, 0.4f, 1f);
    float wetEdge = Math.Clamp((1f - edge) * 4f, 0.18f, 1f);
    return shelf * wetEdge;
  }
}
