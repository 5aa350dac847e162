using JalraFen.Contracts;

namespace JalraFen.Desktop.Core.Auth;

/// <summary>
/// Raised when the session can no longer be used; the default message asks the user to sign in
/// again.
/// </summary>
public sealed class SessionExpiredException : ApiException
{
    public SessionExpiredException()
        : base("Session expirée : reconnectez-vous.")
    {
    }

    public SessionExpiredException(string message) : base(message)
    {
    }

    public SessionExpiredException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <remarks>
    /// Like the server's 401, it means "open a session": the pages show the message while the
    /// session change brings back the sign-in screen.
    /// </remarks>
    public override int StatusCode => 401;
}
