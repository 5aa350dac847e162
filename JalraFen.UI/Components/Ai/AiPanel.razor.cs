/*
 * Runs the assistant's requests for one note and turns their results into text that the parent
 * receives through callbacks. The summarize, metadata, support and action requests all go through
 * RunAsync. RunAsync marks which request is busy, clears the previous error, awaits BeforeRequest,
 * and then makes the call. Results land in fields that the markup renders. Detected actions become
 * checkbox lines that can be deselected before InsertActionsAsync hands the selected lines on and
 * clears the list. A summary can be copied through a JavaScript helper or shared as a
 * length-capped mailto link.
 */
using System.Globalization;
using JalraFen.Contracts;
using JalraFen.Contracts.Ai;
using JalraFen.UI.Localization;
using JalraFen.UI.Markdown;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Ai;

/// <summary>
/// Side panel offering the note assistant: summarize, suggest metadata, find support and detect
/// actions. Shows a hint linking to Settings when AI is not configured.
/// </summary>
public partial class AiPanel
{
    /// <summary>
    /// Caps the summary characters put into the mailto body, before URL escaping.
    /// </summary>
    private const int MailtoMaxChars = 1500;

    private AiStatusDto? status;
    /// <summary>
    /// Holds the name of the request in flight ("summary", "metadata", "support" or "actions"), or
    /// null; only RunAsync sets and clears it.
    /// </summary>
    private string? busy;
    private string? error;
    private string? summary;
    /// <summary>
    /// Set by CopyAsync and reset whenever a new summary arrives, so the copied state never refers
    /// to an older summary.
    /// </summary>
    private bool copied;
    private AiMetadataDto? metadata;
    private AiSupportDto? support;
    private List<ActionChoice>? actions;

    [Parameter, EditorRequired] public Guid NoteId { get; set; }
    [Parameter] public string NoteTitle { get; set; } = string.Empty;
    [Parameter] public IReadOnlyList<string> CurrentTags { get; set; } = Array.Empty<string>();
    [Parameter] public Guid? CurrentFolderId { get; set; }
    [Parameter] public Func<Task>? BeforeRequest { get; set; }
    [Parameter] public EventCallback<string> OnInsert { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> OnInsertTasks { get; set; }
    [Parameter] public EventCallback<string> OnAddTag { get; set; }
    [Parameter] public EventCallback<Guid> OnMove { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    private Task DetectActionsAsync() => RunAsync("actions", async () =>
    {
        var result = await AiApi.DetectActionsAsync(NoteId);
        // Every detected action starts out selected.
        actions = result.Actions.Select(a => new ActionChoice(TaskLine(a))).ToList();
    });

    private async Task InsertActionsAsync()
    {
        if (actions is null)
        {
            return;
        }

        // Passes only the selected lines, which can be an empty list; the list is cleared only
        // after the callback has completed.
        await OnInsertTasks.InvokeAsync(actions.Where(a => a.Selected).Select(a => a.Line).ToList());
        actions = null;
    }

    /// <summary>One detected action with its in-panel selection.</summary>
    private sealed class ActionChoice(string line)
    {
        public string Line { get; } = line;
        public bool Selected { get; set; } = true;
    }

    /// <summary>A checkbox line for an action, ready to append to the note.</summary>
    private static string TaskLine(AiActionDto action)
    {
        var owner = action.Owner is null ? string.Empty : $" @{action.Owner}";
        // The invariant yyyy-MM-dd format keeps the due date independent of the user's culture;
        // for example, Text "Send draft" with Owner "ops" and no date gives "- [ ] Send draft
        // @ops".
        var due = action.Due is { } date ? $" due:{date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" : string.Empty;
        return $"- [ ] {action.Text}{owner}{due}";
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            status = await AiApi.GetStatusAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // On failure the status stays null and the message is shown instead.
            error = ex.Message;
        }
    }

    private Task SummarizeAsync() => RunAsync("summary", async () =>
    {
        var result = await AiApi.SummarizeAsync(NoteId);
        summary = result.Summary;
        copied = false;
    });

    private Task SuggestAsync() => RunAsync("metadata", async () =>
    {
        metadata = await AiApi.SuggestMetadataAsync(NoteId);
    });

    private Task SupportAsync() => RunAsync("support", async () =>
    {
        support = await AiApi.SupportAsync(NoteId);
    });

    private async Task RunAsync(string name, Func<Task> action)
    {
        busy = name;
        error = null;
        try
        {
            if (BeforeRequest is not null)
            {
                // Awaited before the API call; an ApiException thrown here is reported like a
                // failed request, and the action never runs.
                await BeforeRequest();
            }

            await action();
        }
        catch (ApiUnavailableException ex)
        {
            error = ex.Message;
            // The configuration changed on the server — refresh the status chip too.
            await Notifier.NotifyAsync();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Runs even when an exception that neither catch handles propagates, so the busy
            // marker is always cleared.
            busy = null;
        }
    }

    private string SummaryBlock() => $"## {L["SummaryTitle"]}\n\n{summary}";

    /// <summary>A line for the note: the claim plus its verifiable reference, when there is one.</summary>
    private static string SupportLine(AiSupportItemDto item)
        => item.Reference is null ? $"- {item.Text}" : $"- {item.Text} ([source]({item.Reference}))";

    /// <summary>Whether the reference is an absolute http(s) address that can be opened as a link.</summary>
    private static bool IsWebReference(AiSupportItemDto item)
        => Uri.TryCreate(item.Reference, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private async Task CopyAsync()
    {
        await JS.InvokeVoidAsync("jalrafen.copy", summary ?? string.Empty);
        copied = true;
    }

    private string MailtoHref()
    {
        var body = summary ?? string.Empty;
        if (body.Length > MailtoMaxChars)
        {
            // For example, a 2000-character summary becomes its first 1500 characters plus "…",
            // 1501 characters in all.
            body = body[..MailtoMaxChars] + "…";
        }

        // Escaping keeps an & or a space in the title or body from breaking the query string.
        return "mailto:?subject=" + Uri.EscapeDataString(NoteTitle) + "&body=" + Uri.EscapeDataString(body);
    }
}
