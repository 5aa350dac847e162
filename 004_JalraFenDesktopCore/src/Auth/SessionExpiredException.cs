namespace JalraFen.Desktop.Core.Auth;

/// <summary>
/// Raised when the session can no longer be used; the default message asks the user to sign in
/// again.
/// </summary>
public sealed class SessionExpiredException : Exception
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
}
