namespace Clap.Core;

/// <summary>
/// How a call reaches Account's servers. Abstracted so every call runs against a fake - the shipped HTTPS stack
/// never sees a test request, and the tests touch no network.
/// </summary>
public interface IAccountTransport
{
    /// <summary>Bytes and status. Never throws - anything that stops a response coming back is <c>-1</c>, which is
    /// <see cref="AccountClient.Offline"/> and always retryable.</summary>
    Task<(byte[] Body, int Status)> SendAsync(AccountRequest request);
}
