namespace VelbeTec.Sdk;

/// <summary>
/// Handles a cloud function request and returns a response payload.
/// </summary>
public interface IPlatformFunction
{
    /// <summary>
    /// Handles the request.
    /// </summary>
    /// <param name="request">The function request to handle.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The response (success or error).</returns>
    Task<FunctionResponse> HandleAsync(
        FunctionRequest request,
        CancellationToken ct = default);
}
