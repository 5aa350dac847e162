namespace JalraFen.Contracts.Ai;

/// <summary>Whether changelog drafting is currently possible and with what model.</summary>
/// <param name="Configured">Whether the user has saved usable settings.</param>
/// <param name="Available">Whether a draft can actually be produced right now.</param>
/// <param name="Provider">The configured provider, empty when unconfigured.</param>
/// <param name="Model">The configured model, empty when unconfigured.</param>
public sealed record AiStatusDto(bool Configured, bool Available, string Provider, string Model);
