/*
 * Renders a version-history dialog by building the render tree by hand: BuildRenderTree draws the
 * overlay, the dialog and the error line, and hands the header, the list and the preview to three
 * helper methods. OnInitializedAsync loads the version list. A click on a list item fetches that
 * version's detail into selected, and the restore button sends selected back to the API and passes
 * the returned note to OnRestored. The fields versions, selected, busy and error decide what the
 * helpers draw. An ApiException from any of the three API calls is stored in error rather than
 * thrown. Sequence numbers are literals that stay unique across all helpers, so each helper keeps
 * its own range.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.UI.Localization;
using JalraFen.UI.Markdown;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Notes;

/// <summary>
/// The "Version history" modal: lists the note's versions, shows the
/// selected one in Markdown, and restores it. <see cref="OnRestored"/> hands
/// back the updated note so the opener can refresh its copy.
/// </summary>
public class VersionHistory : ComponentBase
{
    /// <summary>
    /// Stays null until ListVersionsAsync returns, and stays null if that call fails.
    /// </summary>
    private IReadOnlyList<NoteVersionDto>? versions;
    /// <summary>
    /// Holds the full detail of the last version fetched; list items compare their Id against it to
    /// mark the pressed item.
    /// </summary>
    private NoteVersionDetailDto? selected;
    /// <summary>
    /// True only while RestoreAsync awaits the API and OnRestored; it disables the restore button
    /// during that time.
    /// </summary>
    private bool busy;
    private string? error;

    [Parameter, EditorRequired] public Guid NoteId { get; set; }
    [Parameter] public EventCallback<NoteDto> OnRestored { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private MarkdownRenderer Markdown { get; set; } = null!;
    [Inject] private INotesApi NotesApi { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "an-overlay");
        // A click on the backdrop closes the dialog through OnClose.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "an-dialog wide");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "history-title");
        // Stops clicks inside the dialog from bubbling to the overlay, which would otherwise close
        // it.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        RenderHeader(builder);
        // RenderHeader uses sequence numbers 9 to 21, so the numbering picks up at 22 here.
        builder.AddMarkupContent(22, "\n");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "an-history");
        RenderVersionList(builder);
        builder.AddMarkupContent(49, "\n");
        RenderPreview(builder);
        builder.CloseElement();

        // The load, SelectAsync and RestoreAsync set this, and nothing clears it, so the message
        // stays until the dialog closes.
        if (error is not null)
        {
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "an-error");
            builder.AddAttribute(69, "role", "alert");
            builder.AddContent(70, error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "an-dialog-head");

        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "id", "history-title");
        builder.AddContent(13, L["HistoryTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "an-icon-btn");
        builder.AddAttribute(18, "aria-label", L["Close"].Value);
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenComponent<Icon>(20);
        builder.AddComponentParameter(21, "Name", "close");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderVersionList(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, "ul");
        builder.AddAttribute(26, "class", "an-history-list");

        // A null list means the load in OnInitializedAsync has not finished, or failed. An empty
        // list means the note has no versions.
        if (versions is null)
        {
            builder.OpenElement(27, "li");
            builder.AddAttribute(28, "class", "an-muted");
            builder.AddContent(29, L["Loading"].Value);
            builder.CloseElement();
        }
        else if (versions.Count == 0)
        {
            builder.OpenElement(30, "li");
            builder.AddAttribute(31, "class", "an-muted");
            builder.AddContent(32, L["NoVersions"].Value);
            builder.CloseElement();
        }
        else
        {
            foreach (var version in versions)
            {
                var item = version;
                // When nothing is selected, null never equals an Id, so every item renders
                // aria-pressed as false.
                var isSelected = selected?.Id == item.Id;

                builder.OpenElement(33, "li");
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "an-history-item");
                builder.AddAttribute(37, "aria-pressed", isSelected ? "true" : "false");
                // The lambda captures this iteration's item, so each button fetches its own
                // version.
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(item.Id)));

                builder.OpenElement(39, "strong");
                // The localized VersionN string is used as a composite format string, with
                // item.Version as argument 0, formatted in the current culture.
                builder.AddContent(40, string.Format(CultureInfo.CurrentCulture, L["VersionN"].Value, item.Version));
                builder.CloseElement();
                builder.AddMarkupContent(41, "\n");

                builder.OpenElement(42, "time");
                // The datetime attribute gets the round-trip "O" form, while the visible text
                // shows local time in the short "g" pattern.
                builder.AddAttribute(43, "datetime", item.CreatedAt.ToString("O"));
                builder.AddContent(44, item.CreatedAt.ToLocalTime().ToString("g"));
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n");

                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "class", "an-muted an-ellipsis");
                builder.AddContent(48, item.Title);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderPreview(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "an-history-preview");

        if (selected is not null)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "an-history-actions");
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "type", "button");
            builder.AddAttribute(56, "class", "an-btn primary");
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreAsync));
            // Bound to busy, so the button is disabled on the render that Blazor does at
            // RestoreAsync's first await.
            builder.AddAttribute(58, "disabled", busy);
            builder.AddContent(59, L["RestoreVersion"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n");

            builder.OpenElement(61, "article");
            builder.AddAttribute(62, "class", "an-md");
            builder.OpenElement(63, "h1");
            builder.AddContent(64, selected.Title);
            builder.CloseElement();
            builder.AddMarkupContent(65, "\n");
            // MarkupString inserts the renderer's HTML as raw markup instead of encoding it as
            // text.
            builder.AddContent(66, new MarkupString(Markdown.ToHtml(selected.Content)));
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // If this call throws, versions stays null, so the list keeps showing Loading and the
            // error appears below it.
            versions = await NotesApi.ListVersionsAsync(NoteId);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private async Task SelectAsync(Guid versionId)
    {
        try
        {
            // On failure, selected keeps the previously shown version, and the preview does not
            // change.
            selected = await NotesApi.GetVersionAsync(NoteId, versionId);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
    }

    private async Task RestoreAsync()
    {
        if (selected is null)
        {
            // Guards a call made without a selection; the button only renders when selected is
            // set.
            return;
        }

        // Setting busy before the first await lets the disabled state render while the request is
        // in flight.
        busy = true;
        try
        {
            var restored = await NotesApi.RestoreVersionAsync(NoteId, selected.Id);
            // The parent receives the note returned by the API. Only an ApiException from either
            // await is caught; any other exception propagates after the finally block runs.
            await OnRestored.InvokeAsync(restored);
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the restore button is enabled again either way.
            busy = false;
        }
    }
}
