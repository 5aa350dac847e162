/*
 * Polls in the background for a newer desktop release and, once one is downloaded, lets the app
 * restart onto it. Start launches one loop that waits 20 seconds and then checks every 6 hours
 * while online. Each check asks the app info API for the update address, picks the channel for the
 * process architecture and downloads through Velopack. A finished download becomes the ready
 * update, raises Changed and ends the loop, and ApplyAndRestart uses it.
 */
using System.Runtime.InteropServices;
using JalraFen.Contracts.Account;
using JalraFen.Desktop.Core;
using Velopack;
using Velopack.Sources;

namespace JalraFen.Desktop.Services;

/// <summary>Cherche les mises à jour en arrière-plan et peut relancer l'application dessus.</summary>
internal sealed class DesktopUpdateService : IAppUpdates, IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);

    private readonly IAppInfoApi appInfo;
    private readonly ConnectivityState connectivity;
    private readonly CancellationTokenSource stopping = new();
    private int started;
    private UpdateManager? manager;
    private UpdateInfo? ready;

    public DesktopUpdateService(IAppInfoApi appInfo, ConnectivityState connectivity)
    {
        this.appInfo = appInfo;
        this.connectivity = connectivity;
    }

    public string? ReadyVersion => ready?.TargetFullRelease.Version.ToString();

    public event Action? Changed;

    public void Start()
    {
        // Exchange returns the previous flag value, so only the first Start call sees 0 and
        // launches the loop; later calls do nothing.
        if (Interlocked.Exchange(ref started, 1) == 0)
            _ = RunAsync(stopping.Token);
    }

    public void ApplyAndRestart()
    {
        // Reads the field once, so the null check and the apply use the same update.
        var update = ready;
        if (manager is not null && update is not null)
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    public void Dispose()
    {
        stopping.Cancel();
        stopping.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(FirstCheckDelay, cancellationToken);
            while (!cancellationToken.IsCancellationRequested && ready is null)
            {
                if (connectivity.IsOnline)
                    await CheckAsync(cancellationToken);
                await Task.Delay(CheckInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            var release = await appInfo.GetDesktopReleaseAsync(cancellationToken);
            if (release?.UpdateUrl is not { } updateUrl)
                return;

            // The channel is resolved as a relative path against the update address. When that
            // address ends in a slash, an Arm64 process gets the address plus win-arm64/ and every
            // other architecture gets the address plus win-x64/.
            var channel = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
            manager ??= new UpdateManager(
                new SimpleWebSource(new Uri(updateUrl, channel + "/").AbsoluteUri));
            // When the app is not running from a Velopack install, nothing is fetched. Because
            // ready stays null, the loop still runs the check again every 6 hours.
            if (!manager.IsInstalled)
                return;

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
                return;

            await manager.DownloadUpdatesAsync(update, null, cancellationToken);
            ready = update;
            Changed?.Invoke();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
    }
}
