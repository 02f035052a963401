using System.Text.Json;

namespace VelbeTec.Sdk.Wire;

/// <summary>
/// A decoded <c>state_sample</c> frame.
/// </summary>
public sealed record WorldStateSample(
    string Entity,
    string ClientKey,
    string Id,
    long Seq,
    JsonElement Data);
