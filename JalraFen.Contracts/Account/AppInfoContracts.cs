using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Account;

/// <summary>The desktop release the server proxies from GitHub: where to download it, and its version.</summary>
public sealed record DesktopReleaseDto(
    Uri DownloadUrl, string Version, Uri? DownloadUrlArm64 = null, Uri? UpdateUrl = null);

/// <summary>Read-only facts about the running server, for the information dialog. Anonymous.</summary>
public interface IAppInfoApi
{
    /// <summary>Reads the desktop release from GitHub. Null when no release exists.</summary>
    Task<DesktopReleaseDto?> GetDesktopReleaseAsync(CancellationToken cancellationToken = default);
}
