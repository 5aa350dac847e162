// Stands in for the JalraFen server: a small in-memory ASP.NET Core app that answers what the 003
// clients and the desktop's sign-in call, on a loopback address given by the `urls` setting.
using Microsoft.AspNetCore.Authorization;

namespace JalraFen.ServerStub;

public static class ServerStubApp
{
    /// <summary>The address used when no <c>urls</c> setting (--urls, ASPNETCORE_URLS, appsettings) is given.</summary>
    public const string DefaultUrl = "http://127.0.0.1:7233";

    /// <summary>
    /// Builds the stand-in; <c>Run()</c> it, or <c>StartAsync()</c> it in a test and read
    /// <c>Urls</c> for the bound address (with <c>--urls http://127.0.0.1:0</c> for a free port).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (string.IsNullOrWhiteSpace(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        var store = new StubStore { AdminEmail = builder.Configuration["Stub:AdminEmail"] };
        builder.Services.AddSingleton(store);

        var app = builder.Build();

        // Every api/* call needs a valid bearer access token, unless its endpoint is anonymous.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api")
                && context.GetEndpoint()?.Metadata.GetMetadata<IAllowAnonymous>() is null)
            {
                if (StubHttp.Authenticate(store, context.Request.Headers.Authorization) is not { } caller)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.Headers.WWWAuthenticate = "Bearer";
                    return;
                }
                context.Items[typeof(Caller)] = caller;
            }
            await next(context);
        });

        app.MapAuth();
        app.MapInvitationPage();
        // One Map call per area; each area's endpoints live in their own file.
        var api = app.MapGroup("api");
        api.MapAccount();
        api.MapWorkspaces();
        api.MapClassification();
        api.MapActivity();
        api.MapAdmin();
        api.MapBilling();
        api.MapAppInfo();
        api.MapNotes();
        api.MapFolders();
        api.MapTemplates();
        api.MapTasks();
        api.MapSharing();
        api.MapMail();
        api.MapExports();
        api.MapAi();
        api.MapTranscription();
        return app;
    }
}
