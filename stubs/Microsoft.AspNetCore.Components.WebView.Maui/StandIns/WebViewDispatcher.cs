// Stand-in for the UI thread of MAUI's Windows head (WinUI's DispatcherQueue), which plain net10.0
// does not have. The web view's dispatcher is the UI thread here: one Blazor dispatcher that every
// page's WebViewManager renders on, which MAUI's IDispatcher (DispatcherProvider) and MainThread
// run on too.
using Microsoft.Maui.Dispatching;
using BlazorDispatcher = Microsoft.AspNetCore.Components.Dispatcher;

namespace JalraFen.StandIns;

/// <summary>MAUI's dispatcher on the web view's dispatcher.</summary>
public sealed class WebViewDispatcher : IDispatcher, IDispatcherProvider
{
    /// <summary>The web view's dispatcher: the app's UI thread.</summary>
    public static BlazorDispatcher Main { get; } = BlazorDispatcher.CreateDefault();

    /// <summary>True off the UI thread.</summary>
    public bool IsDispatchRequired => !Main.CheckAccess();

    /// <summary>Runs <paramref name="action"/> on the UI thread (at once when already on it and free).</summary>
    public bool Dispatch(Action action)
    {
        _ = Main.InvokeAsync(action);
        return true;
    }

    /// <summary>Runs <paramref name="action"/> on the UI thread after <paramref name="delay"/>.</summary>
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Main.InvokeAsync(action), TaskScheduler.Default);
        return true;
    }

    /// <summary>Not called by the desktop.</summary>
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException("No dispatcher timer in the stand-in.");

    /// <summary>Every thread shares the one UI dispatcher.</summary>
    public IDispatcher GetForCurrentThread() => this;
}
