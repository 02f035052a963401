namespace VelbeTec.Sdk;

/// <summary>
/// Metadata for a deployment — how a function is launched and addressed.
/// </summary>
public sealed record Deployment(
    string Slug,
    string FunctionId,
    FunctionKind Kind,
    string ApiUrl
);
