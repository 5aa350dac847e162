using JalraFen.Desktop.Core;

namespace JalraFen.Desktop.Services;

/// <summary>
/// Update source that never offers an update, keeping the app-update panel inert.
/// </summary>
internal sealed class NoAppUpdates : IAppUpdates
{
    /// <inheritdoc />
    public string? ReadyVersion => null;

    /// <inheritdoc />
    public event Action? Changed
    {
        // Handlers are dropped because this source never raises Changed, so holding them would
        // serve no purpose.
        add { }
        remove { }
    }

    /// <inheritdoc />
    public void Start()
    {
    }

    /// <inheritdoc />
    public void ApplyAndRestart()
    {
    }
}
