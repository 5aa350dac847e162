using System;

namespace JalraFen.Contracts.Auditing;

/// <summary>Parameters for browsing or exporting the activity log.</summary>
/// <param name="From">Oldest instant to include.</param>
/// <param name="Until">Newest instant to include.</param>
/// <param name="Category">Narrows to one event category.</param>
/// <param name="UserId">Narrows to one actor or affected user.</param>
/// <param name="Page">The zero-based page number.</param>
public sealed record ActivityQuery(
    DateTimeOffset? From = null,
    DateTimeOffset? Until = null,
    string? Category = null,
    Guid? UserId = null,
    int Page = 0)
{
    /// <summary>Entries returned per page.</summary>
    public const int PageSize = 100;
}
