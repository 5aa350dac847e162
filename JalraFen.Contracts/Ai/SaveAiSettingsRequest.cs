namespace JalraFen.Contracts.Ai;

/// <summary>The settings a changelog draft is produced with.</summary>
/// <param name="Provider">The model host identifier; empty selects the default.</param>
/// <param name="BaseUrl">The provider's OpenAI-compatible base URL.</param>
/// <param name="Model">The chat model identifier.</param>
/// <param name="ApiKey">The new key; omit to keep the stored one.</param>
/// <param name="MaskPersonalData">Whether personal data is redacted before sending.</param>
public sealed record SaveAiSettingsRequest(
    string Provider,
    string BaseUrl,
    string Model,
    string? ApiKey,
    bool MaskPersonalData);
