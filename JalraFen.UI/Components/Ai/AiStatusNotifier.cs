namespace JalraFen.UI.Components.Ai;

/// <summary>
/// A tiny fan-out for AI availability changes: publishers call
/// <see cref="NotifyAsync"/> and subscribers listen on <see cref="Changed"/>.
/// </summary>
public sealed class AiStatusNotifier
{
    public event Func<Task>? Changed;

    /// <summary>
    /// Runs every subscriber and completes when all of them have; with no subscribers, this
    /// returns an already-completed task instead of null.
    /// </summary>
    public Task NotifyAsync() =>
        Task.WhenAll(Changed?.GetInvocationList().Cast<Func<Task>>().Select(handler => handler()) ?? []);
}
