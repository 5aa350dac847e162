namespace JalraFen.Contracts.Diffusion;

/// <summary>Which non-native connector a notebook connects to.</summary>
public enum ConnectorKindDto
{
    /// <summary>Nextcloud Notes — a user provides URL + token (optional, default app).</summary>
    Nextcloud,

    /// <summary>BookStack — server-operated, token required.</summary>
    BookStack,
}
