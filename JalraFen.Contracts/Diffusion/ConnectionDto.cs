namespace JalraFen.Contracts.Diffusion;

/// <summary>
/// Соединение адресата: чем добывать каталог. Секрет в DTO не ходит, «не задан» видно по <c>HasSecret</c>.
/// </summary>
public sealed record ConnectionDto(
    ConnectorKindDto Kind,
    string BaseUrl,
    string Login,
    string DefaultPath,
    bool HasSecret);
