using JalraFen.StandIns;
using Velopack;

namespace JalraFen.Desktop;

/// <summary>
/// The start, in place of MAUI's Windows head: Velopack's hooks, the app, its window served on a
/// loopback address, then the wait until the program is stopped.
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        VelopackApp.Build().Run();
        // On Windows the local application data folder always exists; DesktopOptions finds the data
        // directory there only if it does.
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));
        var app = MauiProgram.CreateMauiApp();
        await using var head = LoopbackHead.Create(app);
        var address = await head.StartAsync();
        Console.WriteLine($"JalraFen: open {address} in your browser (Ctrl+C stops).");
        await head.WaitForShutdownAsync();
    }
}
