using AutoDeployKit.Models;

namespace AutoDeployKit.ServiceHost;

/// <summary>The outcome of authorizing one request.</summary>
/// <param name="Allowed">Whether the operation may proceed.</param>
/// <param name="CanManageAccess">
/// Whether the caller may change the access list, independent of <see cref="Allowed"/>.
/// </param>
/// <param name="Reason">
/// Explains the decision.
/// </param>
public sealed record AccessDecision(bool Allowed, bool CanManageAccess, string Reason = "");
