// Stands in for the JalraFen server's app-info surface (api/account/desktop-release), which the real
// server proxies from the desktop's release page; here the release comes from the settings
// Stub:DesktopRelease:Version, DownloadUrl, DownloadUrlArm64 and UpdateUrl (204 when none is set).
using JalraFen.Contracts.Account;

namespace JalraFen.ServerStub;

public static class AppInfoEndpoints
{
    public static void MapAppInfo(this IEndpointRouteBuilder api)
    {
        api.MapGet("account/desktop-release", (IConfiguration configuration) =>
        {
            var release = configuration.GetSection("Stub:DesktopRelease");
            if (string.IsNullOrWhiteSpace(release["Version"])
                || !Uri.TryCreate(release["DownloadUrl"], UriKind.Absolute, out var download))
            {
                return Results.NoContent();
            }
            return Results.Ok(new DesktopReleaseDto(download, release["Version"]!,
                Uri.TryCreate(release["DownloadUrlArm64"], UriKind.Absolute, out var arm64) ? arm64 : null,
                Uri.TryCreate(release["UpdateUrl"], UriKind.Absolute, out var update) ? update : null));
        }).AllowAnonymous();
    }
}
