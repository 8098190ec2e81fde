using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Readiness of a target.
/// </summary>
public enum TargetReadyStatus
{
    /// <summary>
    /// Testing is the default value (0), so an unset status reads as Testing.
    /// </summary>
    Testing,
    Ready,
    Warning,
    Unreachable,
}
