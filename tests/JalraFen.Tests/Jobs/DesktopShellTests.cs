/*
 * Tests the desktop shell. LanguageJobTests switches to English and checks that settings.json
 * stores it and a later start applies it. ReleasedServer is a server fixture announcing release
 * 2.0.0 at a local feed address. UpdateJobTests serves that feed with a one-entry package, runs
 * Velopack with a test locator as installed 1.0.0, waits for the update banner and applies the
 * update.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Bunit;
using JalraFen.Desktop.Components;
using JalraFen.Desktop.Core;
using JalraFen.Tests.Desktop;
using JalraFen.Tests.Support;
using JalraFen.UI.Components;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Velopack;
using Velopack.Locators;

namespace JalraFen.Tests.Jobs;

/// <summary>D7: the language switch, kept in the desktop settings for the next start.</summary>
[Collection(nameof(DesktopProgramTests))]
public class LanguageJobTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task D7_SetCulture_StoresTheCulture_ThatTheNextStartApplies()
    {
        // The switch and the next start set process-wide cultures, so both defaults and current
        // values are saved for the finally block.
        var (culture, uiCulture) = (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture);
        var (current, currentUi) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        try
        {
            string home;
            await using (var app = await DesktopProgram.StartAsync(server, "lang@jalrafen.test"))
            {
                // Kept so the second start reads the same data directory.
                home = app.Home;
                using var context = app.CreateContext();
                await context.Render<LanguageSwitcher>().Find("button[lang=en]").ClickAsync(new());

                var settings = Path.Combine(app.Services.GetRequiredService<DesktopOptions>().DataDirectory, "settings.json");
                // The choice is stored under the "Culture" key of settings.json.
                Assert.Equal("en", JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("Culture").GetString());
            }
            // Cleared so that only the next start can set it back to "en".
            CultureInfo.DefaultThreadCurrentUICulture = null;

            // The second start uses the same home, so it reads the settings.json written above.
            await using var again = DesktopProgram.Start(server, home);

            Assert.Equal("en", CultureInfo.DefaultThreadCurrentUICulture?.Name);
        }
        finally
        {
            (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (culture, uiCulture);
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (current, currentUi);
        }
    }
}

/// <summary>The stand-in announcing release 2.0.0, whose update feed the D6 test serves itself.</summary>
public sealed class ReleasedServer() : ServerFixture(
    "--Stub:DesktopRelease:Version=2.0.0",
    "--Stub:DesktopRelease:DownloadUrl=" + Feed + "JalraFen-win-Setup.exe",
    "--Stub:DesktopRelease:UpdateUrl=" + Feed)
{
    /// <summary>
    /// Chosen once per process, so the server arguments and the feed host in the test use the same
    /// address.
    /// </summary>
    public static readonly string Feed = $"http://127.0.0.1:{FreePort()}/";

    private static int FreePort()
    {
        // Port 0 lets the system pick; disposing the listener releases the port on return.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// D6: the update check, with Velopack as if installed (its test locator) and a feed holding 2.0.0.
/// The check waits 20 s after the start, as in the program.
/// </summary>
[Collection(nameof(DesktopProgramTests))]
public class UpdateJobTests(ReleasedServer server) : IClassFixture<ReleasedServer>
{
    [Fact]
    public async Task D6_AReadyUpdate_ShowsItsVersionInTheBanner_AndIsApplied()
    {
        // One temporary folder is the Velopack install root and also holds the feed.
        var root = Directory.CreateTempSubdirectory("jalrafen-velopack").FullName;
        var feed = Directory.CreateDirectory(Path.Combine(root, "feed", "win-x64")).FullName;
        var package = Path.Combine(feed, "JalraFen-2.0.0-full.nupkg");
        // A package whose only entry is an empty nuspec file.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            zip.CreateEntry("JalraFen.nuspec");
        }
        // The hashes and size written into releases.win.json are computed from these exact bytes.
        var bytes = File.ReadAllBytes(package);
        File.WriteAllText(Path.Combine(feed, "releases.win.json"), JsonSerializer.Serialize(new
        {
            Assets = new[] { new { PackageId = "JalraFen", Version = "2.0.0", Type = "Full", FileName = Path.GetFileName(package),
                SHA1 = Convert.ToHexString(SHA1.HashData(bytes)), SHA256 = Convert.ToHexString(SHA256.HashData(bytes)), Size = bytes.Length } },
        }));
        // Serves the feed at ReleasedServer.Feed, the address the server fixture announces.
        await using var host = WebApplication.Create(["--urls", ReleasedServer.Feed]);
        // ServeUnknownFileTypes lets the host return the .nupkg file, whose extension has no
        // registered content type.
        host.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(root, "feed")), ServeUnknownFileTypes = true });
        await host.StartAsync();
        // Installed 1.0.0; the updater it starts to apply is a program that exists and does nothing.
        var locator = new TestVelopackLocator("JalraFen", "1.0.0", root, root, root, "/bin/true", "win", null!, null!, null!);
        // Runs the Velopack start-up with the test locator so the program's update check sees an
        // installed 1.0.0.
        VelopackApp.Build().SetArgs([]).SetLocator(locator).Run();

        await using var app = await DesktopProgram.StartAsync(server, "update@jalrafen.test");
        using var context = app.CreateContext();
        var routes = context.Render<Routes>();

        // 60 s leaves room for the 20 s delay before the check plus the download.
        routes.WaitForAssertion(() => Assert.Equal("La version 2.0.0 est prête à être installée.", routes.Find(".an-update span").TextContent),
            TimeSpan.FromSeconds(60));
        await routes.On(".an-update button", e => e.ClickAsync(new()));
        Assert.Equal(0, locator.ExitCode);
    }
}
