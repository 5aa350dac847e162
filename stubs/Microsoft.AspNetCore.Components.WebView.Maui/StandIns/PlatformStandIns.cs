// Stand-in for the platform part of MAUI's Windows head: on plain net10.0, MAUI's Launcher.Default
// and MainThread throw NotImplementedInReferenceAssemblyException, and their only hooks are
// internal (Launcher.SetDefault, MainThread.SetCustomImplementation), so they are set by
// reflection; DispatcherProvider.SetCurrent (public) gets MAUI's dispatcher.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;

namespace JalraFen.StandIns;

public static class PlatformStandIns
{
    private static int installed;

    /// <summary>
    /// Makes MAUI's dispatcher and MainThread run on the web view's dispatcher and Launcher open
    /// with <see cref="BrowserLauncher"/>. Safe to call more than once.
    /// </summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref installed, 1) == 1)
            return;
        var dispatcher = new WebViewDispatcher();
        DispatcherProvider.SetCurrent(dispatcher);
        Hook(typeof(MainThread), "SetCustomImplementation",
            (Func<bool>)(() => !dispatcher.IsDispatchRequired), (Action<Action>)(action => dispatcher.Dispatch(action)));
        Hook(typeof(Launcher), "SetDefault", new BrowserLauncher());
    }

    private static void Hook(Type type, string method, params object[] arguments) =>
        (type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new MissingMethodException(type.FullName, method)).Invoke(null, arguments);
}
