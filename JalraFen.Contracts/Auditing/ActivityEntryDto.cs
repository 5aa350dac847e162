/*
 * Record of one audited action: when it happened, the user's email, the action and its target.
 */
namespace JalraFen.Contracts.Auditing;

public sealed record ActivityEntryDto(DateTimeOffset At, string UserEmail, string Action, string Target);
