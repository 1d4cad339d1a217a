/*
 * Immutable snapshot of a model operation's phase, received bytes, optional total and optional
 * message.
 */
namespace EasyVoice.Core.Models;

/// <summary>
/// Example: 512 of 1024 bytes gives a Fraction of 0.5, and overshoot clamps to 1. A null or zero
/// total gives null.
/// </summary>
public readonly record struct ModelProgress(
    ModelPhase Phase,
    long BytesReceived,
    long? TotalBytes,
    string? Message)
{
    /// <summary>Fraction 0..1 when total is known; otherwise <c>null</c>.</summary>
    public double? Fraction =>
        TotalBytes is { } total && total > 0
            ? Math.Clamp(BytesReceived / (double)total, 0, 1)
            : null;
}
