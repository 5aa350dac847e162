namespace JalraFen.Contracts.Ai;

/// <summary>The stored drafting settings, never carrying the key itself.</summary>
/// <param name="Provider">The model host identifier.</param>
/// <param name="BaseUrl">The provider's OpenAI-compatible base URL.</param>
/// <param name="Model">The chat model identifier.</param>
/// <param name="HasApiKey">Whether a key is stored, without revealing it.</param>
/// <param name="ApiKeyHint">A short suffix of the key for recognition, or empty.</param>
/// <param name="MaskPersonalData">Whether personal data is redacted before sending.</param>
public sealed record AiSettingsDto(
    string Provider,
    string BaseUrl,
    string Model,
    bool HasApiKey,
    string ApiKeyHint,
    bool MaskPersonalData);
