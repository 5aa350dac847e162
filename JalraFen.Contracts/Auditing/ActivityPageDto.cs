using System.Collections.Generic;

namespace JalraFen.Contracts.Auditing;

/// <summary>One filtered page of activity plus presentation-ready members.</summary>
/// <param name="Entries">The entries, most recent first.</param>
/// <param name="HasMore">Whether an older page exists.</param>
/// <param name="Members">Every user referenced by an entry, for display.</param>
public sealed record ActivityPageDto(
    IReadOnlyList<ActivityEntryDto> Entries,
    bool HasMore,
    IReadOnlyList<ActivityMemberDto> Members);
