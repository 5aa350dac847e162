using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Notes;

/// <summary>
/// Settings card for classification levels. People who may edit the catalogue
/// get a form; everyone else sees the read-only summary.
/// </summary>
public partial class ClassificationSettingsCard : ComponentBase
{
    /// <summary>
    /// A level being edited, independent of the saved identifier.
    /// </summary>
    private sealed class Draft
    {
        /// <summary>Identifier of the saved level, <see langword="null"/> for one added now.</summary>
        public Guid? Id { get; init; }

        /// <summary>The level name.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>The tone of the level.</summary>
        public ClassificationColorDto Color { get; set; } = ClassificationColorDto.Gray;

        /// <summary>The official marking for the level.</summary>
        public string Marking { get; set; } = string.Empty;

        /// <summary>The level description.</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>Whether the marking is shown as a watermark.</summary>
        public bool Watermark { get; set; }

        /// <summary>How email handles a body carrying the level.</summary>
        public ClassificationEmailPolicyDto EmailPolicy { get; set; }

        /// <summary>Whether exports are permitted for the level.</summary>
        public bool AllowExports { get; set; } = true;
    }

    /// <summary>Maximum number of levels that can be added.</summary>
    private const int MaxLevels = 8;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private ClassificationStore Classifications { get; set; } = default!;
    [Inject] private IClassificationApi ClassificationApi { get; set; } = default!;

    /// <summary>Whether the signed-in person is the team owner.</summary>
    [Parameter] public bool IsOwner { get; set; }

    private ClassificationSettingsDto? settings;
    private List<Draft> drafts = [];
    private string domains = string.Empty;
    private bool labelEmails = true;
    private bool requireReason = true;
    private int defaultIndex;
    private bool busy;
    private string? error;
    private string? message;

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        try
        {
            Apply(await ClassificationApi.GetAsync());
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    /// <summary>
    /// Loads a snapshot into the editor and the shared store.
    /// </summary>
    /// <param name="value">The settings to display.</param>
    private void Apply(ClassificationSettingsDto value)
    {
        settings = value;
        Classifications.Set(value);
        drafts = [.. value.Levels.Select(l => new Draft
        {
            Id = l.Id,
            Name = l.Name,
            Color = l.Color,
            Marking = l.Marking,
            Description = l.Description,
            Watermark = l.Watermark,
            EmailPolicy = l.EmailPolicy,
            AllowExports = l.AllowExports,
        })];
        // Domains are edited as one comma-separated string and split back into a list on save.
        domains = string.Join(", ", value.Policy?.Domains ?? []);
        // Without a saved policy both rules start switched on.
        labelEmails = value.Policy?.LabelEmails ?? true;
        requireReason = value.Policy?.RequireDowngradeReason ?? true;
        // FindIndex returns -1 when no level is flagged default, so the clamp falls back to the
        // first level; an empty list also yields 0.
        defaultIndex = Math.Max(0, value.Levels.ToList().FindIndex(l => l.IsDefault));
    }

    /// <summary>
    /// Moves a level one position up or down.
    /// </summary>
    /// <param name="index">Zero-based position of the level.</param>
    /// <param name="delta">-1 up, 1 down.</param>
    private void Move(int index, int delta)
    {
        // The caller keeps target in range: the up button is disabled on the first row and the
        // down button on the last.
        var target = index + delta;
        (drafts[index], drafts[target]) = (drafts[target], drafts[index]);
        // The default follows the level it marks, so after swapping rows 1 and 2 a default at 1
        // becomes 2 and one at 2 becomes 1.
        if (defaultIndex == index)
        {
            defaultIndex = target;
        }
        else if (defaultIndex == target)
        {
            defaultIndex = index;
        }
    }

    /// <summary>
    /// Removes a level from the draft.
    /// </summary>
    /// <param name="index">Zero-based position of the level.</param>
    private void Remove(int index)
    {
        drafts.RemoveAt(index);
        // Removing the default level hands the role to the first remaining level; the remove
        // button is disabled on the last level, so one always remains.
        if (defaultIndex == index)
        {
            defaultIndex = 0;
        }
        else if (defaultIndex > index)
        {
            // A default after the removed row shifts down with it, so removing row 1 turns a
            // default at 3 into 2.
            defaultIndex--;
        }
    }

    /// <summary>
    /// Adds an empty level to the draft.
    /// </summary>
    private void Add()
    {
        // New levels carry no Id, which marks them as added now rather than saved; the add button
        // stops at MaxLevels.
        drafts.Add(new Draft { Name = string.Empty, Color = ClassificationColorDto.Gray });
    }

    /// <summary>
    /// Sends the edited catalogue to the service.
    /// </summary>
    private async Task SaveAsync()
    {
        busy = true;
        error = null;
        message = null;
        try
        {
            var levels = new List<ClassificationLevelInput>();
            levels.AddRange(drafts.Select(d => new ClassificationLevelInput(
                d.Id,
                d.Name,
                d.Color,
                d.Marking,
                d.Description,
                d.Watermark,
                d.EmailPolicy,
                d.AllowExports)));
            // The default is sent as a position in the submitted order, not as an Id, so it has to
            // track every move and removal.
            var request = new SaveClassificationRequest(
                [.. levels],
                defaultIndex,
                new ClassificationPolicyInput(
                    [.. domains.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
                    labelEmails,
                    requireReason));
            // The service reply reloads the whole editor and the shared store, so drafts pick up
            // Ids assigned to new levels.
            Apply(await ClassificationApi.SaveAsync(request));
            message = L["ClassificationSaved"];
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Clears busy on failure too, so the save button is enabled again.
            busy = false;
        }
    }
}
