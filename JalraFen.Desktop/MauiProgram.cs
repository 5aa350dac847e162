using JalraFen.Client;
using JalraFen.Contracts.Account;
using JalraFen.Contracts.Admin;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Diffusion;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Templates;
using JalraFen.Contracts.Tasks;
using JalraFen.Contracts.Billing;
using JalraFen.Contracts.Auditing;
using JalraFen.Contracts.Ai;
using JalraFen.Desktop.Core;
using JalraFen.Desktop.Core.Auth;
using JalraFen.Desktop.Core.Offline;
using JalraFen.Desktop.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UiHosting = JalraFen.UI.Hosting;
using UiComponents = JalraFen.UI.Components;

namespace JalraFen.Desktop;

/// <summary>
/// Desktop app: the SHARED Blazor UI hosted in a .NET MAUI
/// <see cref="Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView"/>
/// (not native WinUI — that would be a second UI UX-drift trap). The UI is
/// identical to the web and Android clients; the desktop difference lives
/// entirely in the two HTTP handlers registered here and in
/// <see cref="DesktopSessionHost"/> (local callback + system browser).
///
/// Server URL comes from the JALRAFEN_SERVER environment variable
/// or the saved settings, so the same build can point at any instance.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Builds the whole desktop container and starts the session host before returning, so sign-in
    /// handling is running by the time the first page renders.
    /// </summary>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Services.AddMauiBlazorWebView();

        var options = new DesktopOptions();
        // The file logger is added before settings are read, so a failure while loading settings
        // can still be logged under the data directory.
        builder.Logging.AddProvider(new FileLoggerProvider(options.DataDirectory));
        var settings = DesktopSettings.Load(options.DataDirectory);
        // The environment variable wins over saved settings. Only HTTPS or a loopback address is
        // accepted; anything else keeps the default server URL in DesktopOptions.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("JALRAFEN_SERVER")
                              ?? settings.ServerUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback))
        {
            options.ServerUrl = uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
        }

        // A saved culture always wins. Otherwise an English system UI gets "en", and every other
        // system language falls back to "fr".
        var i18n = System.Globalization.CultureInfo.GetCultureInfo(
            settings.Culture ?? (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "fr"));
        // Both defaults are set before any thread starts, so background threads and UI threads
        // format and localize the same way.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = i18n;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = i18n;

        var services = builder.Services;
        services.AddSingleton(options);
        services.AddSingleton(TimeProvider.System);

        // Network awareness: shared connectivity state, refreshed by
        // BearerTokenHandler and read by the offline layers.
        services.AddSingleton<ConnectivityState>();

        services.AddSingleton<IBrowserLauncher, SystemBrowserLauncher>();
        services.AddSingleton<ITokenStore, DpapiTokenStore>();

        // Per-USER encryption key for the local cache (DPAPI-protected
        // at rest).
        services.AddSingleton<ILocalKeyStore, DpapiLocalKeyStore>();

        // Auto-update: Velopack.
        services.AddSingleton<IAppUpdates, DesktopUpdateService>();
        services.AddSingleton<INotePdfExporter, WindowsPdfExporter>();

        // Token calls use their own HttpClient without BearerTokenHandler. This keeps sign-in and
        // refresh requests from passing back through the handler that depends on this same
        // service.
        services.AddSingleton(sp => new DesktopAuthService(
            options,
            sp.GetRequiredService<ITokenStore>(),
            sp.GetRequiredService<IBrowserLauncher>(),
            sp.GetRequiredService<ConnectivityState>(),
            new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
            TimeProvider.System,
            receiver: null));

        // One shared authenticated HttpClient for the API clients.
        services.AddSingleton(sp => new HttpClient(new BearerTokenHandler(
            sp.GetRequiredService<DesktopAuthService>(),
            sp.GetRequiredService<ConnectivityState>())
        {
            InnerHandler = new SocketsHttpHandler { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) },
        })
        {
            // This is the unnamed HttpClient singleton. AttachmentCache resolves it too, so
            // attachment downloads carry the bearer token and are limited by the 30-second
            // timeout.
            BaseAddress = options.ServerUrl,
            Timeout = TimeSpan.FromSeconds(30),
        });

        services.AddSingleton<HttpNotesApi>();
        services.AddSingleton<HttpFoldersApi>();
        services.AddSingleton<HttpAttachmentsApi>();
        services.AddSingleton<HttpTemplatesApi>();
        services.AddSingleton<HttpSharingApi>();
        services.AddSingleton<HttpAiApi>();
        // Transcription gets a separate client because its calls can run far beyond the shared
        // 30-second limit, so it is given three minutes.
        services.AddSingleton<ITranscriptionApi>(sp => new HttpTranscriptionApi(new HttpClient(
            new BearerTokenHandler(sp.GetRequiredService<DesktopAuthService>(),
                sp.GetRequiredService<ConnectivityState>())
        {
            InnerHandler = new SocketsHttpHandler
                { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) },
        })
        {
            BaseAddress = options.ServerUrl,
            Timeout = TimeSpan.FromMinutes(3),
        }));
        services.AddSingleton<IAccountApi, HttpAccountApi>();
        services.AddSingleton<IAccountDataApi, HttpAccountDataApi>();
        services.AddSingleton<IAppInfoApi, HttpAppInfoApi>();
        services.AddSingleton<IAdminApi, HttpAdminApi>();
        services.AddSingleton<IBillingApi, HttpBillingApi>();
        services.AddSingleton<IClassificationApi, HttpClassificationApi>();
        services.AddSingleton<IActivityApi, HttpActivityApi>();
        services.AddSingleton<ITasksApi, HttpTasksApi>();
        services.AddSingleton<IWorkspacesApi, HttpWorkspacesApi>();
        services.AddSingleton<IMailApi, HttpMailApi>();
        services.AddSingleton<IExportsApi, HttpExportsApi>();

        // Desktop local layers: offline decorators wrap the HTTP clients
        // over the local note store; the synchronizer keeps the store in
        // step with the server; the AttachmentCache serves attachment
        // downloads offline.
        services.AddSingleton<LocalEncryption>();
        services.AddSingleton<LocalNoteStore>();
        // Interface registrations resolve to offline decorators, while the concrete Http* types
        // stay available for NoteSynchronizer. The synchronizer talks to the server directly
        // instead of going through the local store.
        services.AddSingleton<INotesApi>(sp => new OfflineNotesApi(
            sp.GetRequiredService<HttpNotesApi>(),
            sp.GetRequiredService<LocalNoteStore>(),
            sp.GetRequiredService<DesktopAuthService>(),
            TimeProvider.System));
        services.AddSingleton<IFoldersApi>(sp => new OfflineFoldersApi(
            sp.GetRequiredService<HttpFoldersApi>(),
            sp.GetRequiredService<LocalNoteStore>()));
        services.AddSingleton<ITemplatesApi>(sp => new OfflineTemplatesApi(
            sp.GetRequiredService<HttpTemplatesApi>(),
            sp.GetRequiredService<LocalNoteStore>()));
        services.AddSingleton<ISharingApi>(sp => new OfflineSharingApi(
            sp.GetRequiredService<HttpSharingApi>(),
            sp.GetRequiredService<LocalNoteStore>()));
        services.AddSingleton<IAiApi>(sp => new OfflineAiApi(
            sp.GetRequiredService<HttpAiApi>(),
            sp.GetRequiredService<ConnectivityState>()));
        services.AddSingleton(sp => new NoteSynchronizer(
            sp.GetRequiredService<HttpNotesApi>(),
            sp.GetRequiredService<HttpFoldersApi>(),
            sp.GetRequiredService<HttpTemplatesApi>(),
            sp.GetRequiredService<HttpSharingApi>(),
            sp.GetRequiredService<LocalNoteStore>(),
            TimeProvider.System));
        services.AddSingleton(sp => new AttachmentCache(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<LocalNoteStore>()));
        services.AddSingleton<IAttachmentsApi>(sp => new OfflineAttachmentsApi(
            sp.GetRequiredService<HttpAttachmentsApi>(),
            sp.GetRequiredService<AttachmentCache>()));
        services.AddSingleton<SyncScheduler>();
        services.AddSingleton<DesktopSessionHost>();

        services.AddLocalization();
        services.AddAuthorizationCore();
        services.AddCascadingAuthenticationState();
        services.AddSingleton<DesktopAuthenticationStateProvider>();
        services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<DesktopAuthenticationStateProvider>());
        // Services the shared UI expects from its host.
        services.AddScoped<UiHosting.IAppShell, DesktopAppShell>();
        services.AddScoped<UiComponents.Ai.AiStatusNotifier>();
        services.AddScoped<JalraFen.UI.Markdown.MarkdownRenderer>();
        services.AddScoped<UiHosting.Branding>();
        services.AddScoped<UiHosting.ClassificationStore>();

        var app = builder.Build();
        // Start is called on the built provider because the host is a singleton that must be
        // running before the window opens, not created lazily on first use.
        app.Services.GetRequiredService<DesktopSessionHost>().Start();
        // The update check runs in the background from the start (its first check waits a little).
        app.Services.GetRequiredService<IAppUpdates>().Start();
        return app;
    }
}
