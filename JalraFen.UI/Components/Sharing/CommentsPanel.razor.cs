/*
 * Renders a side panel that loads one note's comments through the sharing API at startup, lists
 * them with a delete button where allowed, and posts new comments typed into a text area. Loading,
 * adding and deleting all go through RunAsync, which shares the busy flag and the error text with
 * the render code. After the first load, the list is changed in place from each API result and is
 * not fetched again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalraFen.Contracts;
using JalraFen.Contracts.Sharing;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Sharing;

/// <summary>
/// Right-hand comments panel. Lists the note's comments, offers a
/// composer when the caller may comment and a delete button on the
/// comments the caller may remove.
/// </summary>
public class CommentsPanel : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private ISharingApi SharingApi { get; set; } = null!;

    [Parameter, EditorRequired] public Guid NoteId { get; set; }

    /// <summary>True when the caller may also leave a comment, not just
    /// read the thread.</summary>
    [Parameter] public bool CanComment { get; set; }

    /// <summary>True when the caller may DELETE other people's comments.
    /// Authors can always delete their own comments regardless of this
    /// flag.</summary>
    [Parameter] public bool CanModerate { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Null means no successful load yet, and the render shows the loading text. An empty list
    /// means the note has no comments.
    /// </summary>
    private List<CommentDto>? comments;
    /// <summary>
    /// Set to the message of the last failed API call and cleared when the next call starts. While
    /// it is set, an alert banner shows above the list.
    /// </summary>
    private string? error;
    private bool busy;
    /// <summary>
    /// Draft comment text, bound to the textarea on every keystroke.
    /// </summary>
    private string text = string.Empty;

    /// <summary>
    /// Builds the markup by hand. Each sequence number must stay fixed to its place in the code so
    /// the renderer can diff renders. Renumbering or reusing a number elsewhere changes how updates
    /// are matched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "an-side-panel");
        builder.AddAttribute(2, "aria-labelledby", "comments-title");

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "an-side-head");
        builder.OpenElement(5, "h2");
        builder.AddAttribute(6, "id", "comments-title");
        builder.AddAttribute(7, "class", "an-h2");
        builder.OpenComponent<Icon>(8);
        builder.AddComponentParameter(9, "Name", "comment");
        builder.CloseComponent();
        builder.AddContent(10, L["Comments"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n        ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "type", "button");
        builder.AddAttribute(14, "class", "an-icon-btn");
        builder.AddAttribute(15, "aria-label", L["Close"].Value);
        // Clicking the close button only raises OnClose. The panel does not hide itself.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", "close");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        if (error != null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "an-banner bad");
            builder.AddAttribute(21, "role", "alert");
            builder.AddContent(22, error);
            builder.CloseElement();
        }

        // If the first load fails, comments stays null, so the loading text remains below the
        // error banner.
        if (comments == null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "an-muted");
            builder.AddContent(25, L["Loading"].Value);
            builder.CloseElement();
        }
        else if (comments.Count == 0)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "an-muted");
            builder.AddContent(28, L["NoComments"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(29, "ul");
            builder.AddAttribute(30, "class", "an-comments");
            // The same sequence numbers are reused for every item. That is valid because each
            // item's markup comes from the same code positions.
            foreach (CommentDto c in comments)
            {
                builder.OpenElement(31, "li");
                builder.AddAttribute(32, "class", "an-comment");

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "an-comment-head");
                builder.OpenElement(35, "strong");
                builder.AddAttribute(36, "class", "an-ellipsis");
                builder.AddContent(37, c.AuthorEmail);
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n                        ");
                builder.OpenElement(39, "time");
                builder.AddAttribute(40, "class", "an-muted sm");
                // The datetime attribute gets a round-trip ISO 8601 value, while the visible text
                // uses the short general date/time pattern in local time.
                builder.AddAttribute(41, "datetime", c.CreatedAt.ToString("O"));
                builder.AddContent(42, c.CreatedAt.ToLocalTime().ToString("g"));
                builder.CloseElement();
                // A delete button appears on the caller's own comments, and on every comment when
                // CanModerate is set.
                if (c.IsMine || CanModerate)
                {
                    builder.OpenElement(43, "button");
                    builder.AddAttribute(44, "type", "button");
                    builder.AddAttribute(45, "class", "an-icon-btn sm");
                    builder.AddAttribute(46, "aria-label", L["Delete"].Value);
                    builder.AddAttribute(47, "title", L["Delete"].Value);
                    // The lambda captures this iteration's comment, so each button deletes its own
                    // comment id.
                    builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(c.Id)));
                    builder.OpenComponent<Icon>(49);
                    builder.AddComponentParameter(50, "Name", "trash");
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(51, "\r\n                    ");
                builder.OpenElement(52, "p");
                builder.AddAttribute(53, "class", "an-comment-text");
                builder.AddContent(54, c.Text);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        if (CanComment)
        {
            builder.OpenElement(55, "form");
            builder.AddAttribute(56, "class", "an-stack");
            builder.AddAttribute(57, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddAsync));
            // Stops the browser's native form submit, so pressing Publish only runs AddAsync.
            builder.AddEventPreventDefaultAttribute(58, "onsubmit", true);

            builder.OpenElement(59, "label");
            builder.AddAttribute(60, "class", "visually-hidden");
            builder.AddAttribute(61, "for", "new-comment");
            builder.AddContent(62, L["AddComment"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n            ");

            builder.OpenElement(64, "textarea");
            builder.AddAttribute(65, "id", "new-comment");
            builder.AddAttribute(66, "class", "an-input");
            builder.AddAttribute(67, "rows", "3");
            builder.AddAttribute(68, "maxlength", "4000");
            builder.AddAttribute(69, "placeholder", L["AddComment"].Value);
            builder.AddAttribute(70, "value", BindConverter.FormatValue(text));
            // Updating text on each input, not on change, lets the Publish button's disabled state
            // follow the typing.
            builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, value => text = value, text));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n            ");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "an-row");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "type", "submit");
            builder.AddAttribute(77, "class", "an-btn primary sm");
            // Whitespace-only text cannot be published, and Publish stays disabled while any call
            // is running.
            builder.AddAttribute(78, "disabled", busy || string.IsNullOrWhiteSpace(text));
            builder.AddContent(79, L["Publish"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(80, "p");
            builder.AddAttribute(81, "class", "an-muted sm");
            builder.AddContent(82, L["ReadOnlyNoComment"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The panel renders once before this await completes, which is why the loading state exists.
    /// </summary>
    protected override Task OnInitializedAsync() => RunAsync(async () =>
    {
        comments = (await SharingApi.ListCommentsAsync(NoteId)).ToList();
    });

    private Task AddAsync() => RunAsync(async () =>
    {
        CommentDto created = await SharingApi.AddCommentAsync(NoteId, new AddCommentRequest(text));
        (comments ??= []).Add(created);
        // Cleared only after the post succeeds. On an ApiException the draft is kept for a retry.
        text = string.Empty;
    });

    private Task DeleteAsync(Guid id) => RunAsync(async () =>
    {
        await SharingApi.DeleteCommentAsync(NoteId, id);
        // The local copy is changed only after the server call returns. RemoveAll drops every
        // entry with that id.
        comments?.RemoveAll(c => c.Id == id);
    });

    /// <summary>
    /// Runs one API action and turns an ApiException into the error banner text. Exceptions of any
    /// other type are not caught and propagate to the caller after busy is reset.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = null;
        try
        {
            await action();
        }
        catch (ApiException e)
        {
            error = e.Message;
        }
        finally
        {
            // Reset in finally, so Publish cannot stay disabled after a failure.
            busy = false;
        }
    }
}
