// Stands in for the JalraFen server's AI and transcription tables: each workspace's AI provider
// settings (the key kept, never sent back) and the seconds of audio each workspace had transcribed.
using JalraFen.Contracts.Ai;

namespace JalraFen.ServerStub;

public sealed partial class StubStore
{
    public Dictionary<Guid, StubAiSettings> AiSettings { get; } = [];
    /// <summary>Seconds of audio transcribed, per workspace.</summary>
    public Dictionary<Guid, double> TranscribedSeconds { get; } = [];

    /// <summary>The workspace's AI settings when they are usable (caller holds the lock).</summary>
    public StubAiSettings? AiOf(Guid workspaceId) =>
        AiSettings.TryGetValue(workspaceId, out var settings) && settings.Problem() is null ? settings : null;

    partial void HasOwnAiProvider(Guid workspaceId, ref bool own) => own = AiOf(workspaceId) is not null;
}

public sealed class StubAiSettings
{
    public string Provider { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string? ApiKey { get; set; }
    public bool MaskPersonalData { get; set; }

    /// <summary>What keeps these settings from reaching a model, or null when they can.</summary>
    public string? Problem()
    {
        if (!Uri.TryCreate(BaseUrl?.Trim(), UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
        {
            return "L'adresse du fournisseur n'est pas une URL http(s).";
        }
        if (string.IsNullOrWhiteSpace(Model))
        {
            return "Indiquez le modèle à utiliser.";
        }
        // A model served on this machine (Ollama) needs no key; a hosted one does.
        return string.IsNullOrEmpty(ApiKey) && !url.IsLoopback ? $"{url.Host} demande une clé API." : null;
    }

    public AiSettingsDto ToDto() =>
        new(Provider, BaseUrl, Model, !string.IsNullOrEmpty(ApiKey),
            ApiKey is { Length: > 4 } key ? "…" + key[^4..] : string.Empty, MaskPersonalData);
}
