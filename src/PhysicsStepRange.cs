/*
 * Binds the physics step setting with a 0 to 10 range whose Clamp also logs a warning whenever it
 * changes a value.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Ryverheim;

// 0 disables the override. Values outside 0..10 are logged and clamped.
sealed class PhysicsStepRange : AcceptableValueRange<int>
{
  const string Section = "Physics";
  const string Key = "MaxPhysicsStepsPerFrame";
  readonly ManualLogSource log;

  PhysicsStepRange(ManualLogSource log) : base(0, 10) => this.log = log;

  public static ConfigEntry<int> Bind(ConfigFile config, ManualLogSource log)
    => config.Bind(Section, Key, 0, new ConfigDescription(
      "0 disables the override. Positive values set the time budget in physics steps.",
      new PhysicsStepRange(log)));

  /// <summary>
  /// Example: 15 becomes 10 and -3 becomes 0, each with a warning; the cast expects the boxed value
  /// to be an int.
  /// </summary>
  public override object Clamp(object value)
  {
    var clamped = (int)base.Clamp(value);
    if ((int)value != clamped)
      log.LogWarning($"{Section}.{Key} value {value} is outside {MinValue}..{MaxValue}. " +
        $"Using {clamped}.");
    return clamped;
  }
}
