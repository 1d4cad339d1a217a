/*
 * Holds optional ETag, last-modified and size values, any of which may be null.
 */
namespace EasyVoice.Core.Models;

public readonly record struct RemoteValidators(
    string? ETag,
    string? LastModified,
    long? Size);
