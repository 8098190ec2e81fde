using AutoDeployKit.Models;

namespace AutoDeployKit.Services;

/// <summary>
/// A deployment failure that carries the status the job should end in.
/// </summary>
internal sealed class DeploymentException : Exception
{
    /// <summary>
    /// The status travels with the message, fixed at the moment of throwing.
    /// </summary>
    public DeploymentException(DeploymentStatus status, string message) : base(message)
    {
        Status = status;
    }

    public DeploymentStatus Status { get; }
}
