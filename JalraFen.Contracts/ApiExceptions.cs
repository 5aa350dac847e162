namespace JalraFen.Contracts;

/// <summary>
/// Erreur d'un appel à l'API, traduite depuis son code HTTP ; Message est montré tel quel.
/// </summary>
public class ApiException : Exception
{
    public ApiException(string message) : base(message)
    {
    }

    public ApiException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>Le code HTTP que l'exception représente.</summary>
    public virtual int StatusCode => 500;
}

public sealed class ApiNotFoundException(string message) : ApiException(message)
{
    public override int StatusCode => 404;
}

public sealed class ApiConflictException(string message) : ApiException(message)
{
    public override int StatusCode => 409;
}

public sealed class ApiValidationException(string message) : ApiException(message)
{
    public override int StatusCode => 400;
}

public sealed class ApiUnavailableException(string message) : ApiException(message)
{
    public override int StatusCode => 503;
}

public sealed class ApiForbiddenException(string message) : ApiException(message)
{
    public override int StatusCode => 403;
}
