/*
 * Decides, from plain strings and flags, how a nearby renderer's material is treated: whether its
 * shader counts as broken, whether it may be repaired, whether a path is a water surface, and
 * which kind it falls into. Text is always matched case-insensitively.
 */
namespace Ryverheim;

internal static class NearbyMaterialPolicy
{
  internal const string ErrorShader = "Hidden/InternalErrorShader";
  internal const float Radius = 40f;

  internal static bool IsBroken(string shader, bool supported) =>
    !supported || string.IsNullOrEmpty(shader) || shader == ErrorShader;

  internal static bool ShouldRepair(bool enabled, bool ownedByRal, bool protectedRenderer) =>
    enabled && ownedByRal && !protectedRenderer;

  /// <summary>
  /// When fromWaterVolume is false, path must not be null, since EndsWith is called on it.
  /// </summary>
  internal static bool IsVanillaWaterSurface(string path, bool fromWaterVolume) =>
    fromWaterVolume || path.EndsWith("/Water/WaterSurface", System.StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Order settles overlaps: a particle renderer wins first, then the compatible terms, then
  /// spray-like terms, then water terms, else Compatible. For example, an object named
  /// waterfall_mist is Particles because mist is tested before waterfall, and a shader under
  /// RiversAndLakes/Water/Ice is Compatible because "/Ice" is tested first.
  /// </summary>
  internal static NearbyMaterialKind Classify(
    bool particleRenderer,
    bool ral,
    string shader,
    string material,
    string objectName)
  {
    // Null-safe, so a missing name never matches.
    bool Contains(string value, string term) =>
      value is not null && value.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0;
    bool Matches(string term) => Contains(shader, term) || Contains(material, term) || Contains(objectName, term);

    if (particleRenderer) return NearbyMaterialKind.Particles;
    if (
      Matches("lava") ||
      Contains(shader, "/Ice") ||
      Contains(material, " ice") ||
      Contains(objectName, "_ice") ||
      Matches("frozen") ||
      Matches("caustic") ||
      Matches("underwater") ||
      Matches("shadow") ||
      Matches("mirror") ||
      Matches("wave") ||
      Matches("lilypad"))
      return NearbyMaterialKind.Compatible;
    if (Matches("mist") || Matches("spray") || Matches("splash") || Matches("foam"))
      return NearbyMaterialKind.Particles;
    if (
      Matches("waterfall") ||
      Matches("water_surface") ||
      Matches("watersurface") ||
      Contains(shader, "RiversAndLakes/Water") ||
      Contains(shader, "Custom/Water") ||
      Contains(shader, "RiversAndLakes/Fall") ||
      (ral && (Contains(objectName, "surface") || Contains(objectName, "river") || Contains(objectName, "lake"))))
      return NearbyMaterialKind.Water;
    return NearbyMaterialKind.Compatible;
  }
}
