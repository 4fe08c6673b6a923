using PelteTec.PatchCore;

namespace PelteTec.Launcher;

/// <summary>
/// The ratios are optional; null means no fraction was reported for that level.
/// </summary>
public readonly record struct LauncherProgressUpdate(int Step, int TotalSteps, string Status, double? FileProgressRatio = null, double? TotalProgressRatio = null);
