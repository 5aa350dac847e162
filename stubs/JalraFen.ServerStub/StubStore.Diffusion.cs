// Stands in for the JalraFen server's mail and export tables, and for the outside services it
// sends to: each workspace's SMTP settings, the outbox of what the SMTP server was handed, the
// instance-wide Nextcloud/BookStack connections and, per remote account, what was written there.
using JalraFen.Contracts.Diffusion;

namespace JalraFen.ServerStub;

public sealed partial class StubStore
{
    private int remoteIds;

    public Dictionary<Guid, StubSmtpSettings> SmtpSettings { get; } = [];
    /// <summary>Every mail handed to an SMTP server, oldest first.</summary>
    public List<StubMail> Outbox { get; } = [];
    /// <summary>One connection per connector kind for the whole instance, as IExportsApi describes.</summary>
    public Dictionary<ConnectorKindDto, StubConnection> Connections { get; } = [];
    /// <summary>What each remote account holds, by <see cref="StubConnection.RemoteKey"/>.</summary>
    public Dictionary<string, StubRemote> Remotes { get; } = [];

    /// <summary>The next id of a BookStack book, chapter or page.</summary>
    public int NextRemoteId() => ++remoteIds;
}

public sealed class StubSmtpSettings
{
    public required string Host { get; set; }
    public int Port { get; set; }
    public SmtpSecurityDto Security { get; set; }
    public string Username { get; set; } = string.Empty;
    public string? Password { get; set; }
    public required string FromAddress { get; set; }
    public string FromName { get; set; } = string.Empty;

    public SmtpSettingsDto ToDto() =>
        new(Host, Port, Security, Username, !string.IsNullOrEmpty(Password), FromAddress, FromName);
}

public sealed record StubFile(string Name, string ContentType, byte[] Content);

public sealed record StubMail(
    Guid WorkspaceId, DateTimeOffset SentAt, string Server, string From, IReadOnlyList<string> To,
    string Subject, string Body, IReadOnlyList<StubFile> Attachments);

public sealed class StubConnection
{
    public ConnectorKindDto Kind { get; init; }
    public required string BaseUrl { get; set; }
    public required string Login { get; set; }
    public string? Secret { get; set; }
    public string DefaultPath { get; set; } = string.Empty;

    /// <summary>The remote account this connection reaches: same kind, address and login, same files.</summary>
    public string RemoteKey => $"{Kind} {BaseUrl.TrimEnd('/').ToLowerInvariant()} {Login.ToLowerInvariant()}";

    public ConnectionDto ToDto() => new(Kind, BaseUrl, Login, DefaultPath, !string.IsNullOrEmpty(Secret));
}

/// <summary>A Nextcloud account's files by path, or a BookStack instance's books.</summary>
public sealed class StubRemote
{
    public Dictionary<string, StubFile> Files { get; } = [];
    public List<StubBook> Books { get; } = [];
}

public sealed record StubBook(int Id, string Name)
{
    public List<StubChapter> Chapters { get; } = [];
    public List<StubPage> Pages { get; } = [];
}

public sealed record StubChapter(int Id, string Name);

public sealed class StubPage
{
    public int Id { get; init; }
    public Guid NoteId { get; init; }
    public int? ChapterId { get; set; }
    public required string Name { get; set; }
    public required string Markdown { get; set; }
}
