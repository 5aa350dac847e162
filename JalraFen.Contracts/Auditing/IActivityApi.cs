using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Auditing;

/// <summary>The tenant-scoped activity surface (<c>/api/activity</c>); the client derives from this.</summary>
public interface IActivityApi
{
    Task<ActivityPageDto> ListAsync(ActivityQuery query, CancellationToken cancellationToken = default);

    Task<ActivityExportDto> ExportAsync(ActivityQuery query, CancellationToken cancellationToken = default);
}
