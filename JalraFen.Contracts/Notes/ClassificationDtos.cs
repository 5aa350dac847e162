using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.Contracts.Notes;

/// <summary>Optional color of a classification level.</summary>
public enum ClassificationColorDto
{
    /// <summary>
    /// A label only; each client maps it to its own rendering.
    /// </summary>
    Green,
    Blue,
    Orange,
    Red,
    Purple,
    Gray,
}

/// <summary>Whether a level's notes can be emailed.</summary>
public enum ClassificationEmailPolicyDto
{
    /// <summary>
    /// No restriction on emailing notes at this level.
    /// </summary>
    Allowed,
    /// <summary>
    /// Emailing is limited to the organization.
    /// </summary>
    OrganizationOnly,
    /// <summary>
    /// Notes at this level are never emailed.
    /// </summary>
    Forbidden,
}

/// <summary>
/// Classification levels are read and written as one whole set, never level by level.
/// </summary>
public interface IClassificationApi
{
    /// <summary>This user's levels and note count, plus the workspace's own count so the UI
    /// can tell "nothing classified here" apart from "organization already in use".</summary>
    Task<ClassificationSettingsDto> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Full replacement — replacing the whole set is how the editor handles adding,
    /// renaming, recoloring, reordering and removing levels.</summary>
    Task<ClassificationSettingsDto> SaveAsync(SaveClassificationRequest request, CancellationToken cancellationToken = default);
}
