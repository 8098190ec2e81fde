using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// Readiness of a target.
/// </summary>
public enum TargetReadyStatus
{
    Testing,
    Ready,
    Warning,
    Unreachable,
}

/// <summary>What an import resolved to for a single row.</summary>
public enum TargetImportRowKind
{
    Added,
    Duplicate,
    Rejected,
}
