/*
 * Holds three effect switches, with Any true when at least one is set.
 */
namespace Ryverheim;

/// Which waterfall effects are enabled.
internal readonly struct WaterfallEffectOptions(bool veil, bool impact, bool cascade) {
  internal readonly bool Veil = veil;
  internal readonly bool Impact = impact;
  internal readonly bool Cascade = cascade;
  internal bool Any => Veil || Impact || Cascade;
}
