namespace EvraFen.Core.Licensing;

/// <summary>The activation service's answer: HttpStatusCode 0 when it could not be reached.</summary>
public sealed record ActivationResponse(int HttpStatusCode, string? Token, string? Error, TimeSpan? RetryAfter);

/// <summary>Sends an online key to the activation service.</summary>
public interface IActivationClient
{
    Task<ActivationResponse> ActivateAsync(string key, string machineHash, string appVersion, CancellationToken cancellationToken);
}
