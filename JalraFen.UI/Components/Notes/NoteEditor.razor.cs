/*
 * Edits one note loaded by NoteId. It shows a title field, tag chips, a markdown textarea and an
 * HTML preview, with actions for binders, completion, trash, sharing, history, classification and
 * PDF export. Every edit goes through OnEdited, which marks the editor dirty and restarts two
 * debounce timers: one re-renders the preview after a delay that grows with the last render's
 * cost, the other calls SaveAsync. SaveAsync sends the text with the last known version and
 * handles conflicts, API errors and network failures. A JS module imported on the first attach
 * carries formatting, selection, shortcuts and image picking, and calls back through the
 * JSInvokable methods. Most server actions flush the pending save first, and the access loaded
 * from the sharing API decides whether the note can be edited, commented on or only read.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Templates;
using JalraFen.UI.Components.Ai;
using JalraFen.UI.Components.Sharing;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using JalraFen.UI.Markdown;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalraFen.UI.Components.Notes;

/// <summary>
/// The markdown editor: the raw markdown next to a debounced rendering of the same text
/// and a formatting toolbar. It autosaves with optimistic concurrency.
/// </summary>
public class NoteEditor : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Which panes RenderPanes shows: Edit shows only the textarea, Preview only the rendered HTML,
    /// and Split shows both. Change it through SetMode so the textarea is re-attached and the
    /// preview refreshed.
    /// </summary>
    private enum EditorMode { Edit, Split, Preview }

    /// <summary>How long after the last keystroke the preview is re-rendered.</summary>
    private static readonly TimeSpan MinPreviewDelay = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Upper bound for the adaptive preview delay; the delay is MinPreviewDelay plus four times
    /// lastPreviewCost, capped at this value.
    /// </summary>
    private static readonly TimeSpan MaxPreviewDelay = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Time the last markdown conversion in RenderPreview took, measured with Stopwatch timestamps;
    /// zero until the first conversion.
    /// </summary>
    private TimeSpan lastPreviewCost;

    /// <summary>
    /// The content string that previewHtml was built from; RenderPreview compares against it
    /// ordinally and skips the conversion when the text is unchanged.
    /// </summary>
    private string? renderedContent;

    /// <summary>How long after the last keystroke a save is attempted.</summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// Wait before retrying after a network failure or timeout in SaveAsync; API errors and
    /// conflicts schedule no retry.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Several labels are looked up by composed keys, such as ShareLevel_, Font_ and Diagram_
    /// followed by an enum or kind name. The save status is also stored as a key into this
    /// localizer.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private ClassificationStore Classifications { get; set; } = null!;
    [Inject] private Branding Branding { get; set; } = null!;
    [Inject] private IAppShell Shell { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private MarkdownRenderer Markdown { get; set; } = null!;
    [Inject] private IAttachmentsApi AttachmentsApi { get; set; } = null!;
    [Inject] private ISharingApi SharingApi { get; set; } = null!;
    [Inject] private ITemplatesApi TemplatesApi { get; set; } = null!;
    [Inject] private INotesApi NotesApi { get; set; } = null!;

    /// <summary>
    /// Read once in OnInitializedAsync; nothing here reloads the editor when the parameter changes
    /// later.
    /// </summary>
    [Parameter] [EditorRequired] public Guid NoteId { get; set; }
    /// <summary>
    /// Options for the binder select, which only the author sees; an empty list leaves only the
    /// no-binder option.
    /// </summary>
    [Parameter] public IReadOnlyList<FolderDto> Folders { get; set; } = Array.Empty<FolderDto>();
    /// <summary>
    /// Suggestions for the tag input's datalist; tags the note already has are filtered out when
    /// rendering.
    /// </summary>
    [Parameter] public IReadOnlyList<string> AllTags { get; set; } = Array.Empty<string>();

    /// <summary>When set, the toolbar shows a back arrow to this page on narrow screens
    /// only — wide screens keep their sidebar, narrow ones lose it.</summary>
    [Parameter] public string? BackHref { get; set; }

    /// <summary>
    /// Raised with the updated note after saves, classification, favorite, move, completion and
    /// version restores, so the parent can refresh what it shows.
    /// </summary>
    [Parameter] public EventCallback<NoteDto> OnChanged { get; set; }
    /// <summary>
    /// Raised after trashing, restoring, deleting permanently and moving to another workspace.
    /// </summary>
    [Parameter] public EventCallback OnRemoved { get; set; }

    /// <summary>
    /// The last note taken from the server; null until loaded, and while it is null BuildRenderTree
    /// shows only the loading or error text.
    /// </summary>
    private NoteDto? note;
    private string title = string.Empty;
    private string content = string.Empty;
    private List<string> tags = new();
    private string newTag = string.Empty;
    /// <summary>
    /// Font picked in the toolbar; sent with every save and used in the editor's CSS class.
    /// </summary>
    private NoteFontDto font;
    /// <summary>
    /// Version token sent with each SaveNoteRequest. It is replaced by the version the server
    /// returns after saves, moves, completion changes, reloads and external changes.
    /// </summary>
    private int version;

    private EditorMode mode = EditorMode.Split;
    private string previewHtml = string.Empty;
    /// <summary>
    /// A localizer key, not display text: Saved, Unsaved, Saving or SaveFailed. SetStatus pairs it
    /// with statusClass ok, pending or bad.
    /// </summary>
    private string status = "Saved";
    private string statusClass = "ok";
    /// <summary>
    /// Set only when loading fails with not found; shown in place of the loading text.
    /// </summary>
    private string? loadError;

    /// <summary>
    /// Message of the last failed action, shown as an alert banner. It is cleared at the start of
    /// each RunActionAsync and after a successful save.
    /// </summary>
    private string? actionError;
    private JalraFen.Contracts.Templates.TemplateDto? template;
    /// <summary>
    /// Required template sections not yet found in content; recomputed on load and on every
    /// debounced preview tick.
    /// </summary>
    private IReadOnlyList<string> missingSections = Array.Empty<string>();

    /// <summary>
    /// True while the on-screen title, content, tags or font hold changes not yet accepted by the
    /// server. SaveAsync clears it before sending, so an edit made during the request sets it again
    /// and is detected afterwards.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Prevents overlapping saves; a save requested while one is in flight is rescheduled instead.
    /// </summary>
    private bool saving;
    /// <summary>
    /// Set after a version conflict. SaveAsync does nothing while it is set, so autosave stops
    /// until the user picks reload or overwrite in the conflict banner.
    /// </summary>
    private bool conflict;
    /// <summary>
    /// The first click on Delete forever only sets this, which swaps in a confirm and a cancel
    /// button.
    /// </summary>
    private bool confirmDelete;
    private bool showHistory;
    private bool showAi;
    private bool showComments;
    private bool showShare;
    private bool showMore;
    /// <summary>
    /// The narrow-screen check in OnAfterRenderAsync runs once per component instance, on the first
    /// attach.
    /// </summary>
    private bool narrowChecked;

    /// <summary>
    /// What the current user may do with the note. It is null until SharingApi answers, and the
    /// editor treats the user as the author until then.
    /// </summary>
    private NoteAccessDto? access;
    private ClassificationSettingsDto? classification;
    /// <summary>
    /// Busy flag for ClassifyAsync; a second change while one is pending is ignored.
    /// </summary>
    private bool classifying;
    /// <summary>
    /// Disables the done and reopen buttons while SetCompletedAsync runs.
    /// </summary>
    private bool changingStatus;

    /// <summary>
    /// Captured on each render of the textarea. Its Id is null before the first capture, which is
    /// how OnAfterRenderAsync waits for the element.
    /// </summary>
    private ElementReference textarea;
    /// <summary>
    /// The imported editor.js module. It is null until the first attach, and every formatting
    /// helper does nothing until it exists.
    /// </summary>
    private IJSObjectReference? module;
    /// <summary>
    /// Handle returned by the module's attach call for the current textarea; disposed before each
    /// new attach and on component disposal.
    /// </summary>
    private IJSObjectReference? shortcuts;
    /// <summary>
    /// Lets the JS side call the JSInvokable methods; created once and disposed last in
    /// DisposeAsync.
    /// </summary>
    private DotNetObjectReference<NoteEditor>? selfReference;
    /// <summary>
    /// Id of the textarea the shortcuts are attached to. A mismatch with textarea.Id, or null after
    /// SetMode, triggers a new attach.
    /// </summary>
    private string? attachedTextareaId;
    /// <summary>
    /// Each timer is replaced on every reschedule. Cancelling the old source makes its pending
    /// Task.Delay throw, which ends that attempt silently.
    /// </summary>
    private CancellationTokenSource? saveTimer;
    private CancellationTokenSource? previewTimer;

    private bool showMoveWorkspace;
    private bool movingWorkspace;
    private string? moveWorkspaceError;
    /// <summary>
    /// Blocks a second PDF export while one is running.
    /// </summary>
    private bool exportingPdf;
    /// <summary>
    /// True during an image upload; disables the insert-image button.
    /// </summary>
    private bool uploading;

    /// <summary>The classification level of the note, resolved from the settings.</summary>
    private JalraFen.Contracts.Notes.ClassificationLevelDto? Level => classification?.Resolve(note?.ClassificationId);

    // ── Rendering ───────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Until the note loads, or when it was not found, only one paragraph is rendered. Every
        // other render method can therefore rely on a loaded note, which it receives as shown.
        if (note is null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "an-muted an-editor-empty");
            builder.AddContent(2, loadError ?? L["Loading"].Value);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "an-editor-wrap");
        builder.OpenElement(5, "div");
        // The font enum name, lowercased, completes the an-font- CSS class.
        builder.AddAttribute(6, "class", "an-editor an-font-" + font.ToString().ToLowerInvariant());
        RenderHeader(builder, note);
        RenderBanners(builder, note);
        RenderToolbar(builder);
        RenderPanes(builder);
        builder.CloseElement();
        // Side panels sit inside the wrapper next to the editor column; dialogs are rendered after
        // the wrapper.
        RenderSidePanels(builder, note);
        builder.CloseElement();
        RenderDialogs(builder, note);
    }

    /// <summary>
    /// Sequence numbers are fixed per source line. Frames inside loops reuse the same numbers for
    /// each item.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, NoteDto shown)
    {
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "an-editor-head");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "an-editor-meta");
        // BackHref only decides whether the link exists; the an-only-narrow class hides it on wide
        // screens.
        if (BackHref is not null)
        {
            builder.OpenElement(11, "a");
            builder.AddAttribute(12, "class", "an-icon-btn an-only-narrow");
            builder.AddAttribute(13, "href", BackHref);
            builder.AddAttribute(14, "aria-label", L["Back"].Value);
            builder.OpenComponent<Icon>(15);
            builder.AddComponentParameter(16, "Name", "back");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Authors move the note between binders; other users see who shared the note and at which
        // level.
        if (IsAuthor)
        {
            builder.OpenElement(17, "label");
            builder.AddAttribute(18, "class", "an-inline-field");
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "visually-hidden");
            builder.AddContent(21, L["Binder"].Value);
            builder.CloseElement();
            builder.OpenElement(23, "select");
            builder.AddAttribute(24, "class", "an-select");
            // An empty value stands for no binder: MoveAsync cannot parse it as a Guid and passes
            // null as the folder.
            builder.AddAttribute(25, "value", shown.FolderId?.ToString() ?? string.Empty);
            builder.AddAttribute(26, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, MoveAsync));
            builder.AddAttribute(27, "disabled", shown.IsDeleted);
            builder.OpenElement(28, "option");
            builder.AddAttribute(29, "value");
            builder.AddContent(30, L["NoBinder"].Value);
            builder.CloseElement();
            foreach (var folder in Folders)
            {
                builder.OpenElement(31, "option");
                builder.AddAttribute(32, "value", folder.Id);
                builder.AddContent(33, folder.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (access is not null)
        {
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "an-chip");
            builder.AddAttribute(36, "title", L["SharedBy"].Value + " " + access.AuthorEmail);
            builder.OpenComponent<Icon>(37);
            builder.AddComponentParameter(38, "Name", "share");
            builder.CloseComponent();
            builder.AddContent(39, access.AuthorEmail);
            builder.AddMarkupContent(40, " · ");
            // The label key is built from the share level name, so each ShareLevelDto value needs
            // a ShareLevel_ entry in the strings.
            builder.AddContent(41, L["ShareLevel_" + access.Level].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<ClassificationBadge>(42);
        builder.AddComponentParameter(43, "Settings", classification);
        builder.AddComponentParameter(44, "ClassificationId", shown.ClassificationId);
        builder.AddComponentParameter(45, "IsPrivate", shown.IsPrivate);
        // Only the author can reclassify, and not while the note is in the trash.
        builder.AddComponentParameter(46, "CanChange", IsAuthor && !shown.IsDeleted);
        builder.AddComponentParameter(47, "Busy", classifying);
        builder.AddComponentParameter(48, "OnChange", EventCallback.Factory.Create<ClassifyNoteRequest>(this, ClassifyAsync));
        builder.CloseComponent();

        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", "an-save-status " + statusClass);
        builder.AddAttribute(52, "role", "status");
        builder.AddAttribute(53, "aria-live", "polite");
        // The status text follows a set order: a completed note shows the completed chip, a
        // read-only note the read-only label, and any other note its save status key.
        builder.AddContent(54, shown.IsCompleted && !shown.IsDeleted
            ? L["CompletedChip"].Value
            : ReadOnly && !shown.IsDeleted ? L["ReadOnly"].Value : L[status].Value);
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "an-editor-actions");
        // The done button is offered to editors of an open note; the enter shortcut reaches the
        // same action through OnShortcut.
        if (CanEdit && !shown.IsCompleted)
        {
            builder.OpenElement(58, "button");
            builder.AddAttribute(59, "type", "button");
            builder.AddAttribute(60, "class", "an-btn sm an-done-btn");
            builder.AddAttribute(61, "title", L["MarkDoneHint"].Value);
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompleteAsync));
            builder.AddAttribute(63, "disabled", changingStatus);
            builder.OpenComponent<Icon>(64);
            builder.AddComponentParameter(65, "Name", "check");
            builder.CloseComponent();
            builder.AddContent(66, L["NoteDone"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "type", "button");
        builder.AddAttribute(69, "class", "an-icon-btn " + (showAi ? "on-ai" : null));
        builder.AddAttribute(70, "aria-pressed", showAi ? "true" : "false");
        builder.AddAttribute(71, "aria-label", L["Assistant"].Value);
        builder.AddAttribute(72, "title", L["Assistant"].Value);
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showAi = !showAi; }));
        // RenderSidePanels checks ReadOnly as well, so a panel left open is not rendered once the
        // note becomes read-only.
        builder.AddAttribute(74, "disabled", ReadOnly);
        builder.OpenComponent<Icon>(75);
        builder.AddComponentParameter(76, "Name", "sparkle");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "type", "button");
        builder.AddAttribute(80, "class", "an-icon-btn an-more-toggle");
        builder.AddAttribute(81, "aria-label", L["MoreActions"].Value);
        builder.AddAttribute(82, "title", L["MoreActions"].Value);
        builder.AddAttribute(83, "aria-expanded", showMore ? "true" : "false");
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showMore = !showMore; }));
        builder.OpenComponent<Icon>(85);
        builder.AddComponentParameter(86, "Name", "more-vertical");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "an-more-actions " + (showMore ? "open" : null));
        // A click anywhere inside the overflow menu, including on an action button, bubbles here
        // and closes it after the button's own handler.
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showMore = false; }));

        builder.OpenElement(91, "button");
        builder.AddAttribute(92, "type", "button");
        builder.AddAttribute(93, "class", "an-icon-btn " + (showComments ? "on" : null));
        builder.AddAttribute(94, "aria-pressed", showComments ? "true" : "false");
        builder.AddAttribute(95, "aria-label", L["Comments"].Value);
        builder.AddAttribute(96, "title", L["Comments"].Value);
        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showComments = !showComments; }));
        builder.AddAttribute(98, "disabled", shown.IsDeleted);
        builder.OpenComponent<Icon>(99);
        builder.AddComponentParameter(100, "Name", "comment");
        builder.CloseComponent();
        builder.OpenElement(101, "span");
        builder.AddAttribute(102, "class", "an-more-label");
        builder.AddContent(103, L["Comments"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "type", "button");
        builder.AddAttribute(107, "class", "an-icon-btn");
        builder.AddAttribute(108, "aria-label", L["ShareAndSend"].Value);
        builder.AddAttribute(109, "title", L["ShareAndSend"].Value);
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenShareAsync));
        builder.AddAttribute(111, "disabled", shown.IsDeleted);
        builder.OpenComponent<Icon>(112);
        builder.AddComponentParameter(113, "Name", "share");
        builder.CloseComponent();
        builder.OpenElement(114, "span");
        builder.AddAttribute(115, "class", "an-more-label");
        builder.AddContent(116, L["ShareAndSend"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // The favorite label and pressed state follow the note's IsFavorite; only the author gets
        // the button.
        if (IsAuthor)
        {
            var favoriteLabel = shown.IsFavorite ? L["RemoveFavorite"].Value : L["AddFavorite"].Value;
            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "type", "button");
            builder.AddAttribute(119, "class", "an-icon-btn " + (shown.IsFavorite ? "on" : null));
            builder.AddAttribute(120, "aria-pressed", shown.IsFavorite ? "true" : "false");
            builder.AddAttribute(121, "aria-label", favoriteLabel);
            builder.AddAttribute(122, "title", favoriteLabel);
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavoriteAsync));
            builder.AddAttribute(124, "disabled", shown.IsDeleted);
            builder.OpenComponent<Icon>(125);
            builder.AddComponentParameter(126, "Name", "star");
            builder.CloseComponent();
            builder.OpenElement(127, "span");
            builder.AddAttribute(128, "class", "an-more-label");
            builder.AddContent(129, favoriteLabel);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(130, "button");
        builder.AddAttribute(131, "type", "button");
        builder.AddAttribute(132, "class", "an-icon-btn");
        builder.AddAttribute(133, "aria-label", L["History"].Value);
        builder.AddAttribute(134, "title", L["History"].Value);
        builder.AddAttribute(135, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenHistoryAsync));
        builder.AddAttribute(136, "disabled", shown.IsDeleted);
        builder.OpenComponent<Icon>(137);
        builder.AddComponentParameter(138, "Name", "history");
        builder.CloseComponent();
        builder.OpenElement(139, "span");
        builder.AddAttribute(140, "class", "an-more-label");
        builder.AddContent(141, L["History"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(143, "button");
        builder.AddAttribute(144, "type", "button");
        builder.AddAttribute(145, "class", "an-icon-btn");
        builder.AddAttribute(146, "aria-label", L["SavePdf"].Value);
        builder.AddAttribute(147, "title", L["SavePdfHint"].Value);
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePdfAsync));
        builder.AddAttribute(149, "disabled", exportingPdf);
        builder.OpenComponent<Icon>(150);
        builder.AddComponentParameter(151, "Name", "file");
        builder.CloseComponent();
        builder.OpenElement(152, "span");
        builder.AddAttribute(153, "class", "an-more-label");
        builder.AddContent(154, L["SavePdf"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Moving to another workspace and trashing are author actions, offered only for notes not
        // already in the trash.
        if (IsAuthor && !shown.IsDeleted)
        {
            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "type", "button");
            builder.AddAttribute(157, "class", "an-icon-btn");
            builder.AddAttribute(158, "aria-label", L["MoveToWorkspace"].Value);
            builder.AddAttribute(159, "title", L["MoveToWorkspace"].Value);
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMoveWorkspaceAsync));
            builder.OpenComponent<Icon>(161);
            builder.AddComponentParameter(162, "Name", "users");
            builder.CloseComponent();
            builder.OpenElement(163, "span");
            builder.AddAttribute(164, "class", "an-more-label");
            builder.AddContent(165, L["MoveToWorkspace"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(167, "button");
            builder.AddAttribute(168, "type", "button");
            builder.AddAttribute(169, "class", "an-icon-btn");
            builder.AddAttribute(170, "aria-label", L["MoveToTrash"].Value);
            builder.AddAttribute(171, "title", L["MoveToTrash"].Value);
            builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TrashAsync));
            builder.OpenComponent<Icon>(173);
            builder.AddComponentParameter(174, "Name", "trash");
            builder.CloseComponent();
            builder.OpenElement(175, "span");
            builder.AddAttribute(176, "class", "an-more-label");
            builder.AddContent(177, L["MoveToTrash"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement(); // more actions
        builder.CloseElement(); // actions
        builder.CloseElement(); // meta

        builder.OpenElement(179, "input");
        builder.AddAttribute(180, "class", "an-title-input");
        builder.AddAttribute(181, "aria-label", L["Title"].Value);
        builder.AddAttribute(182, "placeholder", L["NoteTitlePlaceholder"].Value);
        // The 300-character limit comes only from the input element's maxlength attribute.
        builder.AddAttribute(183, "maxlength", "300");
        builder.AddAttribute(184, "readonly", ReadOnly);
        builder.AddAttribute(185, "value", title);
        // Binding on input rather than change makes every keystroke an edit that restarts the
        // debounces. SetUpdatesAttributeName lets the renderer treat the DOM value as already
        // current.
        builder.AddAttribute(186, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            title = value ?? string.Empty;
            OnEdited();
        }, title));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "an-tags");
        builder.AddAttribute(190, "role", "group");
        builder.AddAttribute(191, "aria-label", L["Tags"].Value);
        // Tags render in list order; each remove button captures its own tag string.
        foreach (var tag in tags)
        {
            builder.OpenElement(192, "span");
            builder.AddAttribute(193, "class", "an-chip");
            builder.AddMarkupContent(194, "#");
            builder.AddContent(195, tag);
            if (!ReadOnly)
            {
                builder.OpenElement(196, "button");
                builder.AddAttribute(197, "type", "button");
                builder.AddAttribute(198, "class", "an-chip-remove");
                builder.AddAttribute(199, "aria-label", L["RemoveTag"].Value + " " + tag);
                builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveTag(tag)));
                builder.AddMarkupContent(201, "×");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (!ReadOnly)
        {
            builder.OpenElement(202, "input");
            builder.AddAttribute(203, "class", "an-tag-input");
            builder.AddAttribute(204, "list", "an-tag-suggestions");
            builder.AddAttribute(205, "placeholder", "+ " + L["AddTag"].Value);
            builder.AddAttribute(206, "aria-label", L["AddTag"].Value);
            builder.AddAttribute(207, "maxlength", "40");
            // Enter commits the tag through AddTag; other keys only update newTag through the
            // input binding.
            builder.AddAttribute(208, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnTagKeyDown));
            builder.AddAttribute(209, "value", newTag);
            builder.AddAttribute(210, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) =>
            {
                newTag = value ?? string.Empty;
            }, newTag));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(212, "datalist");
            builder.AddAttribute(213, "id", "an-tag-suggestions");
            // Except drops tags already on the note and also removes duplicate suggestions, since
            // it yields distinct elements.
            foreach (var suggestion in AllTags.Except(tags))
            {
                builder.OpenElement(214, "option");
                builder.AddAttribute(215, "value", suggestion);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement(); // tags
        builder.CloseElement(); // header
    }

    /// <summary>
    /// Banners stack in a fixed order: classification, missing sections, conflict, action error,
    /// completed, trash.
    /// </summary>
    private void RenderBanners(RenderTreeBuilder builder, NoteDto shown)
    {
        // The banner appears when the resolved level has a marking or the note is private. The
        // icon is a shield when there is a marking and a lock otherwise, and the separator appears
        // only when both texts are shown.
        if (Level is { } level && (level.Marking.Length > 0 || shown.IsPrivate))
        {
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "an-cls-banner " + ClassificationStore.ColorClass(level.Color));
            builder.AddAttribute(218, "role", "note");
            builder.OpenComponent<Icon>(219);
            builder.AddComponentParameter(220, "Name", level.Marking.Length > 0 ? "shield" : "lock");
            builder.CloseComponent();
            builder.OpenElement(222, "span");
            builder.AddContent(223, level.Marking.Length > 0 ? level.Marking : null);
            builder.AddContent(224, level.Marking.Length > 0 && shown.IsPrivate ? " · " : null);
            builder.AddContent(225, shown.IsPrivate ? L["PrivateBanner"].Value : null);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Missing sections are a hint for writers, so readers of a read-only note do not see them.
        if (missingSections.Count > 0 && !ReadOnly)
        {
            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "an-required");
            builder.AddAttribute(228, "role", "status");
            builder.OpenElement(229, "span");
            builder.AddContent(230, L["MissingSections"].Value);
            builder.CloseElement();
            foreach (var section in missingSections)
            {
                builder.OpenElement(231, "span");
                builder.AddAttribute(232, "class", "an-chip warn");
                builder.AddContent(233, section);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Reload drops the local changes and takes the server version. Overwrite keeps the local
        // text and saves it on top of the latest server version.
        if (conflict)
        {
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "an-banner warn");
            builder.AddAttribute(236, "role", "alert");
            builder.OpenElement(237, "span");
            builder.AddContent(238, L["ConflictTitle"].Value);
            builder.CloseElement();
            builder.OpenElement(240, "button");
            builder.AddAttribute(241, "type", "button");
            builder.AddAttribute(242, "class", "an-btn sm");
            builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadFromServerAsync));
            builder.AddContent(244, L["ConflictReload"].Value);
            builder.CloseElement();
            builder.OpenElement(246, "button");
            builder.AddAttribute(247, "type", "button");
            builder.AddAttribute(248, "class", "an-btn sm");
            builder.AddAttribute(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OverwriteAsync));
            builder.AddContent(250, L["ConflictOverwrite"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (actionError is not null)
        {
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "an-banner bad");
            builder.AddAttribute(253, "role", "alert");
            builder.AddContent(254, actionError);
            builder.CloseElement();
        }

        if (shown.IsCompleted && !shown.IsDeleted)
        {
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "an-banner ok");
            builder.AddAttribute(257, "role", "status");
            builder.OpenComponent<Icon>(258);
            builder.AddComponentParameter(259, "Name", "check");
            builder.CloseComponent();
            builder.OpenElement(261, "span");
            // CompletedAt is expected to be set whenever IsCompleted is true. It is shown in local
            // time with the current culture's short date pattern.
            builder.AddContent(262, string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                L["CompletedBanner"].Value,
                shown.CompletedAt!.Value.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture)));
            builder.CloseElement();
            if (CanEdit)
            {
                builder.OpenElement(263, "button");
                builder.AddAttribute(264, "type", "button");
                builder.AddAttribute(265, "class", "an-btn sm primary");
                builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReopenAsync));
                builder.AddAttribute(267, "disabled", changingStatus);
                builder.AddContent(268, L["Reopen"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Trash banner: restore, plus a two-step permanent delete driven by confirmDelete.
        if (shown.IsDeleted)
        {
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "an-banner");
            builder.AddAttribute(271, "role", "status");
            builder.OpenElement(272, "span");
            builder.AddContent(273, L["InTrash"].Value);
            builder.CloseElement();
            builder.OpenElement(275, "button");
            builder.AddAttribute(276, "type", "button");
            builder.AddAttribute(277, "class", "an-btn sm");
            builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreAsync));
            builder.AddContent(279, L["RestoreNote"].Value);
            builder.CloseElement();
            if (confirmDelete)
            {
                builder.OpenElement(280, "span");
                builder.AddContent(281, L["DeleteForeverConfirm"].Value);
                builder.CloseElement();
                builder.OpenElement(283, "button");
                builder.AddAttribute(284, "type", "button");
                builder.AddAttribute(285, "class", "an-btn danger sm");
                builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteForeverAsync));
                builder.AddContent(287, L["DeleteForever"].Value);
                builder.CloseElement();
                builder.OpenElement(289, "button");
                builder.AddAttribute(290, "type", "button");
                builder.AddAttribute(291, "class", "an-btn sm");
                builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDelete = false; }));
                builder.AddContent(293, L["Cancel"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(294, "button");
                builder.AddAttribute(295, "type", "button");
                builder.AddAttribute(296, "class", "an-btn danger sm");
                builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmDelete = true; }));
                builder.AddContent(298, L["DeleteForever"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The formatting buttons exist only while a textarea is shown and the note is editable; the
    /// font select and view switcher are always present.
    /// </summary>
    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(299, "div");
        builder.AddAttribute(300, "class", "an-toolbar");
        builder.AddAttribute(301, "role", "toolbar");
        builder.AddAttribute(302, "aria-label", L["Formatting"].Value);

        builder.OpenElement(303, "label");
        builder.AddAttribute(304, "class", "an-inline-field");
        builder.OpenElement(305, "span");
        builder.AddAttribute(306, "class", "visually-hidden");
        builder.AddContent(307, L["Font"].Value);
        builder.CloseElement();
        builder.OpenElement(309, "select");
        builder.AddAttribute(310, "class", "an-select");
        // The select posts the enum name; ChangeFont parses it back.
        builder.AddAttribute(311, "value", font);
        builder.AddAttribute(312, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeFont));
        builder.AddAttribute(313, "disabled", ReadOnly);
        builder.AddAttribute(314, "title", L["Font"].Value);
        // Every NoteFontDto value needs a Font_ string; Enum.GetValues lists the values sorted by
        // their underlying number.
        foreach (var option in Enum.GetValues<NoteFontDto>())
        {
            builder.OpenElement(315, "option");
            builder.AddAttribute(316, "value", option);
            builder.AddContent(317, L["Font_" + option].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (mode != EditorMode.Preview && !ReadOnly)
        {
            builder.AddMarkupContent(318, "<span class=\"an-sep\" aria-hidden=\"true\"></span>");
            // ToolbarButton uses its base sequence through base plus five. The content therefore
            // takes base plus six, and the caller closes the element.
            ToolbarButton(builder, 319, "Bold", BoldAsync);
            builder.AddMarkupContent(325, "<strong>B</strong>");
            builder.CloseElement();
            ToolbarButton(builder, 327, "Italic", ItalicAsync);
            builder.AddMarkupContent(333, "<em>I</em>");
            builder.CloseElement();
            ToolbarButton(builder, 335, "Strike", () => WrapAsync("~~", "~~", "texte"));
            builder.AddMarkupContent(341, "<s>S</s>");
            builder.CloseElement();
            ToolbarButton(builder, 343, "Heading1", () => PrefixAsync("# "));
            builder.AddContent(349, "H1");
            builder.CloseElement();
            ToolbarButton(builder, 351, "Heading2", () => PrefixAsync("## "));
            builder.AddContent(357, "H2");
            builder.CloseElement();
            ToolbarButton(builder, 359, "Heading3", () => PrefixAsync("### "));
            builder.AddContent(365, "H3");
            builder.CloseElement();
            builder.AddMarkupContent(366, "<span class=\"an-sep\" aria-hidden=\"true\"></span>");
            // ToolbarIconButton uses base through base plus seven, so consecutive calls are spaced
            // at least eight apart. The numbered list passes an empty prefix with numbered set.
            ToolbarIconButton(builder, 367, "BulletList", () => PrefixAsync("- "), "list");
            ToolbarIconButton(builder, 376, "NumberedList", () => PrefixAsync("", true), "ol");
            ToolbarIconButton(builder, 385, "TaskList", () => PrefixAsync("- [ ] "), "tasks");
            ToolbarIconButton(builder, 394, "Quote", () => PrefixAsync("> "), "quote");
            builder.AddMarkupContent(402, "<span class=\"an-sep\" aria-hidden=\"true\"></span>");
            ToolbarIconButton(builder, 403, "Link", LinkAsync, "link");
            ToolbarIconButton(builder, 412, "Table", TableAsync, "table");
            ToolbarIconButton(builder, 421, "InlineCode", () => WrapAsync("`", "`", "code"), "code");
            // Offset 4 is the length of the opening fence and its newline, where the empty line
            // between the fences begins.
            ToolbarIconButton(builder, 430, "CodeBlock", () => BlockAsync("```\n\n```", 4), "codeblock");

            // PickImagesAsync hands the choice to the module, which reports back through
            // OnImageAdded or OnImageRejected; the button stays disabled during an upload.
            builder.OpenElement(439, "button");
            builder.AddAttribute(440, "type", "button");
            builder.AddAttribute(441, "class", "an-icon-btn");
            builder.AddAttribute(442, "aria-label", L["InsertImage"].Value);
            builder.AddAttribute(443, "title", L["InsertImageHint"].Value);
            builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickImagesAsync));
            builder.AddAttribute(445, "disabled", uploading);
            builder.OpenComponent<Icon>(446);
            builder.AddComponentParameter(447, "Name", "image");
            builder.CloseComponent();
            builder.CloseElement();

            ToolbarButton(builder, 449, "HorizontalRule", () => BlockAsync("---", -1));
            builder.AddMarkupContent(455, "—");
            builder.CloseElement();

            builder.OpenElement(457, "div");
            builder.AddAttribute(458, "class", "an-menu-wrap");
            builder.OpenElement(459, "button");
            builder.AddAttribute(460, "type", "button");
            builder.AddAttribute(461, "class", "an-icon-btn " + (showDiagramMenu ? "on" : null));
            builder.AddAttribute(462, "aria-label", L["Diagram"].Value);
            builder.AddAttribute(463, "title", L["DiagramHint"].Value);
            builder.AddAttribute(464, "aria-haspopup", "menu");
            builder.AddAttribute(465, "aria-expanded", showDiagramMenu ? "true" : "false");
            builder.AddAttribute(466, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDiagramMenu = !showDiagramMenu; }));
            builder.OpenComponent<Icon>(467);
            builder.AddComponentParameter(468, "Name", "diagram");
            builder.CloseComponent();
            builder.CloseElement();
            // While the menu is open, a backdrop element closes it on click, and Escape closes it
            // through OnDiagramMenuKey.
            if (showDiagramMenu)
            {
                builder.OpenElement(469, "div");
                builder.AddAttribute(470, "class", "an-menu-backdrop");
                builder.AddAttribute(471, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showDiagramMenu = false; }));
                builder.CloseElement();
                builder.OpenElement(473, "div");
                builder.AddAttribute(474, "class", "an-menu");
                builder.AddAttribute(475, "role", "menu");
                builder.AddAttribute(476, "aria-label", L["Diagram"].Value);
                builder.AddAttribute(477, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDiagramMenuKey));
                builder.AddMarkupContent(478, "<div class=\"an-menu-heading\">Mermaid</div>");
                // Each kind needs a Diagram_ label and a matching _Hint string. The foreach
                // variable is captured per iteration, so each item inserts its own kind.
                foreach (var kind in DiagramTemplates.All)
                {
                    builder.OpenElement(479, "button");
                    builder.AddAttribute(480, "type", "button");
                    builder.AddAttribute(481, "role", "menuitem");
                    builder.AddAttribute(482, "class", "an-menu-item");
                    builder.AddAttribute(483, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InsertDiagramAsync(kind)));
                    builder.OpenElement(484, "span");
                    builder.AddAttribute(485, "class", "an-menu-label");
                    builder.AddContent(486, L["Diagram_" + kind].Value);
                    builder.CloseElement();
                    builder.OpenElement(488, "span");
                    builder.AddAttribute(489, "class", "an-menu-hint");
                    builder.AddContent(490, L["Diagram_" + kind + "_Hint"].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The view switcher goes through SetMode, which resets the textarea attachment and renders
        // the preview when it becomes visible.
        builder.OpenElement(491, "div");
        builder.AddAttribute(492, "class", "an-seg");
        builder.AddAttribute(493, "role", "group");
        builder.AddAttribute(494, "aria-label", L["View"].Value);
        builder.OpenElement(495, "button");
        builder.AddAttribute(496, "type", "button");
        builder.AddAttribute(497, "aria-pressed", mode == EditorMode.Edit ? "true" : "false");
        builder.AddAttribute(498, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(EditorMode.Edit)));
        builder.AddContent(499, L["Edit"].Value);
        builder.CloseElement();
        builder.OpenElement(501, "button");
        builder.AddAttribute(502, "type", "button");
        builder.AddAttribute(503, "class", "an-seg-split");
        builder.AddAttribute(504, "aria-pressed", mode == EditorMode.Split ? "true" : "false");
        builder.AddAttribute(505, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(EditorMode.Split)));
        builder.AddContent(506, L["Split"].Value);
        builder.CloseElement();
        builder.OpenElement(508, "button");
        builder.AddAttribute(509, "type", "button");
        builder.AddAttribute(510, "aria-pressed", mode == EditorMode.Preview ? "true" : "false");
        builder.AddAttribute(511, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(EditorMode.Preview)));
        builder.AddContent(512, L["Preview"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement(); // toolbar
    }

    /// <summary>Opens a toolbar button labelled by <paramref name="key"/>; the caller adds
    /// its content and closes it.</summary>
    private void ToolbarButton(RenderTreeBuilder builder, int sequence, string key, Func<Task> onClick)
    {
        // Reserves sequence through sequence plus five. Callers must space their base numbers so
        // these ranges never overlap other frames in the toolbar.
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "class", "an-icon-btn");
        builder.AddAttribute(sequence + 3, "aria-label", L[key].Value);
        builder.AddAttribute(sequence + 4, "title", L[key].Value);
        builder.AddAttribute(sequence + 5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
    }

    private void ToolbarIconButton(RenderTreeBuilder builder, int sequence, string key, Func<Task> onClick, string icon)
    {
        ToolbarButton(builder, sequence, key, onClick);
        // Adds the icon at base plus six and seven, then closes the button itself, unlike
        // ToolbarButton.
        builder.OpenComponent<Icon>(sequence + 6);
        builder.AddComponentParameter(sequence + 7, "Name", icon);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderPanes(RenderTreeBuilder builder)
    {
        // Hidden description of the keyboard shortcuts, linked to the textarea through
        // aria-describedby.
        builder.OpenElement(514, "p");
        builder.AddAttribute(515, "id", "an-editor-keys");
        builder.AddAttribute(516, "class", "visually-hidden");
        builder.AddContent(517, L["EditorKeysHint"].Value);
        builder.CloseElement();

        builder.OpenElement(519, "div");
        // The lowercased mode name becomes the pane class: mode-edit, mode-split or mode-preview.
        builder.AddAttribute(520, "class", "an-panes mode-" + mode.ToString().ToLowerInvariant());
        if (mode != EditorMode.Preview)
        {
            builder.OpenElement(521, "textarea");
            builder.AddAttribute(522, "class", "an-source");
            builder.AddAttribute(523, "aria-label", L["MarkdownEditor"].Value);
            builder.AddAttribute(524, "aria-describedby", "an-editor-keys");
            builder.AddAttribute(525, "placeholder", L["MarkdownPlaceholder"].Value);
            builder.AddAttribute(526, "spellcheck", "true");
            builder.AddAttribute(527, "readonly", ReadOnly);
            builder.AddAttribute(528, "value", content);
            builder.AddAttribute(529, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) =>
            {
                content = value ?? string.Empty;
                OnEdited();
            }, content));
            builder.SetUpdatesAttributeName("value");
            // This reference is what the JS module receives for formatting, selection and shortcut
            // attachment; it changes whenever the textarea is recreated.
            builder.AddElementReferenceCapture(530, reference => textarea = reference);
            builder.CloseElement();
        }
        if (mode != EditorMode.Edit)
        {
            builder.OpenElement(531, "article");
            builder.AddAttribute(532, "class", "an-md an-preview");
            builder.AddAttribute(533, "aria-label", L["Preview"].Value);
            // previewHtml comes from MarkdownRenderer and is inserted as raw markup, with no
            // encoding applied here.
            builder.AddContent(534, new MarkupString(previewHtml));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderSidePanels(RenderTreeBuilder builder, NoteDto shown)
    {
        // The assistant gets FlushAsync as BeforeRequest, so the note is saved before each
        // request. Its inserts, tasks, tags and moves come back through the same edit paths as
        // typing.
        if (showAi && !ReadOnly)
        {
            builder.OpenComponent<AiPanel>(535);
            builder.AddComponentParameter(536, "NoteId", shown.Id);
            builder.AddComponentParameter(537, "NoteTitle", title);
            builder.AddComponentParameter(538, "CurrentTags", tags);
            builder.AddComponentParameter(539, "CurrentFolderId", shown.FolderId);
            builder.AddComponentParameter(540, "BeforeRequest", new Func<Task>(FlushAsync));
            builder.AddComponentParameter(541, "OnInsert", EventCallback.Factory.Create<string>(this, InsertFromAi));
            builder.AddComponentParameter(542, "OnInsertTasks", EventCallback.Factory.Create<IReadOnlyList<string>>(this, InsertTasksFromAi));
            builder.AddComponentParameter(543, "OnAddTag", EventCallback.Factory.Create<string>(this, AddTagFromAi));
            builder.AddComponentParameter(544, "OnMove", EventCallback.Factory.Create<Guid>(this, MoveFromAiAsync));
            builder.AddComponentParameter(545, "OnClose", EventCallback.Factory.Create(this, () => { showAi = false; }));
            builder.CloseComponent();
        }
        // Authors and edit or comment grants may comment; only the author may moderate.
        if (showComments && !shown.IsDeleted)
        {
            builder.OpenComponent<CommentsPanel>(546);
            builder.AddComponentParameter(547, "NoteId", shown.Id);
            builder.AddComponentParameter(548, "CanComment", CanComment);
            builder.AddComponentParameter(549, "CanModerate", IsAuthor);
            builder.AddComponentParameter(550, "OnClose", EventCallback.Factory.Create(this, () => { showComments = false; }));
            builder.CloseComponent();
        }
    }

    private void RenderDialogs(RenderTreeBuilder builder, NoteDto shown)
    {
        // The dialog receives the on-screen title and content and can flush the pending save
        // before sending.
        if (showShare)
        {
            builder.OpenComponent<ShareDialog>(551);
            builder.AddComponentParameter(552, "NoteId", shown.Id);
            builder.AddComponentParameter(553, "NoteTitle", title);
            builder.AddComponentParameter(554, "NoteContent", content);
            builder.AddComponentParameter(555, "IsAuthor", IsAuthor);
            builder.AddComponentParameter(556, "BeforeSend", new Func<Task>(FlushAsync));
            builder.AddComponentParameter(557, "OnClose", EventCallback.Factory.Create(this, () => { showShare = false; }));
            builder.AddComponentParameter(558, "ClassificationId", shown.ClassificationId);
            builder.AddComponentParameter(559, "IsPrivate", shown.IsPrivate);
            builder.CloseComponent();
        }
        // Busy and Error are owned here and passed down, so the dialog shows
        // MoveToWorkspaceAsync's progress and refusal message.
        if (showMoveWorkspace)
        {
            builder.OpenComponent<MoveToWorkspaceDialog>(560);
            builder.AddComponentParameter(561, "Busy", movingWorkspace);
            builder.AddComponentParameter(562, "Error", moveWorkspaceError);
            builder.AddComponentParameter(563, "OnPick", EventCallback.Factory.Create<WorkspaceSummaryDto>(this, MoveToWorkspaceAsync));
            builder.AddComponentParameter(564, "OnClose", EventCallback.Factory.Create(this, () => { showMoveWorkspace = false; }));
            builder.CloseComponent();
        }
        if (showHistory)
        {
            builder.OpenComponent<VersionHistory>(565);
            builder.AddComponentParameter(566, "NoteId", shown.Id);
            // A restored version replaces everything on screen through OnVersionRestoredAsync.
            builder.AddComponentParameter(567, "OnRestored", EventCallback.Factory.Create<NoteDto>(this, OnVersionRestoredAsync));
            builder.AddComponentParameter(568, "OnClose", EventCallback.Factory.Create(this, () => { showHistory = false; }));
            builder.CloseComponent();
        }
    }

    // ── Classification ──────────────────────────────────────────────────────

    /// <summary>Changes the marking and privacy of the note.</summary>
    private async Task ClassifyAsync(JalraFen.Contracts.Notes.ClassifyNoteRequest request)
    {
        // Only the classification fields are patched into the local note, and the version is left
        // as it was. The parent gets the note with the title and content currently on screen.
        if (note is null || classifying)
        {
            return;
        }
        classifying = true;
        actionError = null;
        try
        {
            var updated = await NotesApi.ClassifyAsync(note.Id, request);
            note = note with { ClassificationId = updated.ClassificationId, IsPrivate = updated.IsPrivate };
            await OnChanged.InvokeAsync(note with { Title = title, Content = content });
        }
        catch (ApiException ex)
        {
            actionError = ex.Message;
        }
        finally
        {
            classifying = false;
        }
    }

    private string PrintFoot()
    {
        // L returns a LocalizedString, which string.Format and the concatenation below use through
        // its implicit string conversion. The export time is the local clock in the current
        // culture.
        var when = string.Format(System.Globalization.CultureInfo.CurrentCulture, L["PrintExported"], DateTime.Now);
        return note?.IsPrivate ?? false
            ? when + " · " + L["PrivateNote"]
            : when;
    }

    /// <summary>absent while the grant set is loading: the app's first read of an open
    /// note. Behaving as author is the right default for an open note.</summary>
    private bool IsAuthor => access?.IsAuthor ?? true;
    /// <summary>
    /// Edit rights are never granted for a trashed note. Otherwise the author, an edit grant, or
    /// still-unknown access may edit. ReadOnly adds completion on top of this.
    /// </summary>
    private bool CanEdit => note is not null && !note.IsDeleted && (access is null || access.IsAuthor || access.Level == ShareLevelDto.Edit);
    /// <summary>a completed note is immutable: no edit, and the toolbar stays disabled</summary>
    private bool ReadOnly => !CanEdit || note!.IsCompleted;
    /// <summary>edit grants comment too</summary>
    private bool CanComment => IsAuthor || access?.Level is ShareLevelDto.Edit or ShareLevelDto.Comment;

    /// <summary>The server answered with text other than what was sent: the editor adopts
    /// the server text, and the caret is mapped onto it so that it stays at the same
    /// character rather than the same index.
    ///
    /// The mapping is a forward scan over both texts.</summary>
    private async Task AdoptServerContentAsync(string local, string server)
    {
        // The selection is read before the staleness check below, because this JS call awaits and
        // the user may type during it; the check then catches those keystrokes.
        SelectionState? selection = null;
        if (module is not null && mode != EditorMode.Preview)
        {
            selection = await module.InvokeAsync<SelectionState>("getSelection", textarea);
        }
        // the user typed again while the save was in flight: what is on screen is newer
        // than the server, and adopting the server would throw their keystrokes away
        if (dirty || !string.Equals(content, local, StringComparison.Ordinal))
        {
            return;
        }

        if (selection is not null)
        {
            // map from the text the selection was taken from
            pendingSelection = new SelectionState(
                MapPosition(local, server, selection.Start),
                MapPosition(local, server, selection.End),
                selection.Focused);
        }

        // previewHtml is not rebuilt here. The next RenderPreview call rebuilds it, because
        // content no longer matches renderedContent. After the caller re-renders,
        // OnAfterRenderAsync restores the mapped selection.
        content = server;
    }

    /// <summary>The position in <paramref name="after"/> of the character that stood at
    /// <paramref name="position"/> in <paramref name="before"/>.</summary>
    private static int MapPosition(string before, string after, int position)
    {
        // Walks after with j and advances i in before only on equal characters, so characters
        // inserted in after are stepped over. Example: before "abc", after "aXbc", position 2: a
        // matches at j 0, X is skipped, b matches at j 2, and the loop ends at j 3, which is the c
        // again. The result never exceeds after.Length, and position 0 gives 0.
        int i = 0, j = 0;
        for (; i < position && i < before.Length && j < after.Length; j++)
        {
            if (before[i] == after[j])
            {
                i++;
            }
        }
        return j;
    }

    /// <summary>
    /// Loads in sequence: the note first, then access and classification settings. Access must be
    /// known before the read-only check, which opens shared read-only and completed notes in
    /// preview; trashed notes keep the default split view. Only not-found is caught here, so other
    /// failures propagate out of initialization.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            Load(await NotesApi.GetAsync(NoteId));
            access = await SharingApi.GetAccessAsync(NoteId);
            classification = await Classifications.GetAsync(false);
            if (ReadOnly && !note!.IsDeleted)
            {
                mode = EditorMode.Preview;
            }
        }
        catch (ApiNotFoundException ex)
        {
            loadError = ex.Message;
            return;
        }
        // the section requirements are advisory: a template that can no longer be read
        // still leaves a note that works
        if (note?.TemplateId is Guid templateKey)
        {
            try
            {
                // UpdateMissingSections runs again here because Load ran before the template was
                // known.
                template = await TemplatesApi.GetAsync(templateKey);
                UpdateMissingSections();
            }
            catch (ApiNotFoundException)
            {
                template = null;
            }
        }
    }

    /// <summary>
    /// The list is empty without a template or without required sections; otherwise
    /// TemplateSections compares the current content with the template body.
    /// </summary>
    private void UpdateMissingSections()
    {
        missingSections = template is { RequiredSections.Count: > 0 }
            ? TemplateSections.FindMissing(content, template.Body, template.RequiredSections)
            : Array.Empty<string>();
    }

    /// <summary>
    /// Runs after every render and does two jobs: restores a selection saved by
    /// AdoptServerContentAsync, and attaches the JS shortcut handler when the textarea element has
    /// changed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // restore a selection once the adopted text has been rendered
        if (pendingSelection is { } pending && module is not null && mode != EditorMode.Preview)
        {
            // Cleared before the await so a render during the call does not restore the same
            // selection twice.
            pendingSelection = null;
            await module.InvokeVoidAsync(
                "setSelection", textarea, pending.Start, pending.End, pending.Focused);
        }

        // Attachment is skipped in preview mode, where there is no textarea, before the reference
        // is captured, and when this exact element already has shortcuts attached.
        if (note is null || mode == EditorMode.Preview || textarea.Id is null || textarea.Id == attachedTextareaId)
        {
            return;
        }
        // Claimed before the awaits below, so a render that lands meanwhile does not attach a
        // second shortcut handler to the same textarea.
        attachedTextareaId = textarea.Id;

        // The module is imported once and reused for every later attach; selfReference is likewise
        // created once.
        module ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/JalraFen.UI/js/editor.js");
        selfReference ??= DotNetObjectReference.Create(this);

        if (!narrowChecked)
        {
            narrowChecked = true;
            // on phones and in narrow panels the side-by-side mode is unusable, so the
            // note opens straight in edit mode instead of split
            if (mode == EditorMode.Split && await module.InvokeAsync<bool>("isNarrow"))
            {
                SetMode(EditorMode.Edit);
                StateHasChanged(); // render the textarea so it can be attached
                return;
            }
        }

        // On a re-attach after a mode change or a new textarea element, the previous handler is
        // released on the client first.
        if (shortcuts is not null)
        {
            await shortcuts.InvokeVoidAsync("dispose");
            await shortcuts.DisposeAsync();
        }
        shortcuts = await module.InvokeAsync<IJSObjectReference>(
            "attach", textarea, selfReference);
    }

    /// <summary>
    /// Replaces all editable state with the server's note and marks it clean: dirty and conflict
    /// are cleared and the status reads Saved. Tags are copied into a new list so local edits leave
    /// the DTO's collection alone. The preview is rebuilt immediately, whatever the mode.
    /// </summary>
    private void Load(NoteDto loaded)
    {
        note = loaded;
        title = loaded.Title;
        content = loaded.Content;
        font = loaded.Font;
        tags = loaded.Tags.ToList();
        version = loaded.Version;
        RenderPreview();
        UpdateMissingSections();
        dirty = false;
        conflict = false;
        SetStatus("Saved", "ok");
    }

    /// <summary>
    /// Every edit path ends here: title, content, tags, font and inserts from the assistant. Each
    /// call restarts both debounces, so a steady stream of keystrokes pushes the save back by
    /// SaveDelay every time.
    /// </summary>
    private void OnEdited()
    {
        dirty = true;
        SetStatus("Unsaved", "pending");
        SchedulePreview();
        ScheduleSave(SaveDelay);
    }

    /// <summary>
    /// Skips the conversion when content equals the last rendered text. Otherwise it converts,
    /// remembers the text and records the cost, which sets the next preview delay.
    /// </summary>
    private void RenderPreview()
    {
        if (string.Equals(renderedContent, content, StringComparison.Ordinal))
        {
            return;
        }
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        previewHtml = Markdown.ToHtml(content, true);
        renderedContent = content;
        lastPreviewCost = System.Diagnostics.Stopwatch.GetElapsedTime(started);
    }

    /// <summary>Render fewer times once the preview gets expensive.</summary>
    private TimeSpan PreviewDelay =>
        MinPreviewDelay + lastPreviewCost * 4 < MaxPreviewDelay
            ? MinPreviewDelay + lastPreviewCost * 4
            : MaxPreviewDelay;

    private void SchedulePreview()
    {
        // Cancelling and then disposing the previous source ends the render still waiting for it;
        // the new token belongs only to the latest edit.
        previewTimer?.Cancel();
        previewTimer?.Dispose();
        previewTimer = new CancellationTokenSource();
        _ = RenderPreviewLaterAsync(previewTimer.Token);
    }

    private async Task RenderPreviewLaterAsync(CancellationToken token)
    {
        try
        {
            // Example: a 50 ms render gives 150 + 4 × 50 = 350 ms. Any render above 337.5 ms
            // reaches the 1500 ms cap.
            await Task.Delay(PreviewDelay, token);
            // In edit mode no preview is visible, so the conversion is skipped until SetMode shows
            // it again; missing sections are checked in every mode.
            if (mode != EditorMode.Edit)
            {
                RenderPreview();
            }
            UpdateMissingSections();
            // Blazor re-renders after its own event handlers, not after this detached task, so the
            // render is requested through the dispatcher.
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
            // a newer keystroke arrived
        }
    }

    private void ScheduleSave(TimeSpan delay)
    {
        saveTimer?.Cancel();
        saveTimer?.Dispose();
        saveTimer = new CancellationTokenSource();
        // The task is not awaited. SaveLaterAsync handles its own cancellation, and SaveAsync
        // handles the API and network failures it expects.
        _ = SaveLaterAsync(delay, saveTimer.Token);
    }

    private async Task SaveLaterAsync(TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token);
            await SaveAsync();
        }
        catch (OperationCanceledException)
        {
            // superseded: the next keystroke rescheduled the save
        }
    }

    private async Task SaveAsync()
    {
        // Nothing is sent before load, for a clean editor, during an unresolved conflict, or for a
        // read-only note.
        if (note is null || !dirty || conflict || ReadOnly)
        {
            return;
        }
        if (saving)
        {
            // a save is in flight; try again once it has landed
            ScheduleSave(SaveDelay);
            return;
        }

        // dirty is cleared before the request, so typing during the await sets it again; the
        // checks after the response use this to tell those edits apart from what was sent.
        saving = true;
        dirty = false;
        SetStatus("Saving", "pending");
        // The Saving status is rendered before the server call, since this usually runs from a
        // timer rather than a UI event.
        await InvokeAsync(StateHasChanged);

        try
        {
            // The content at send time; comparing against it after the await shows whether the
            // user typed meanwhile.
            var sent = content;
            var saved = await NotesApi.SaveAsync(
                note.Id,
                new SaveNoteRequest(title, content, font, tags, version));
            // The returned version becomes the base for the next save even when more typing is
            // pending, so that follow-up save builds on this one.
            version = saved.Version;
            // The server may answer with text other than what was sent; when nothing was
            // typed while the save was in flight, that text is adopted.
            if (!dirty && content == sent && !string.Equals(saved.Content, sent, StringComparison.Ordinal))
            {
                await AdoptServerContentAsync(sent, saved.Content);
            }
            note = saved;
            // Server tags replace the local list only when nothing was edited meanwhile; otherwise
            // the local tags wait for the next save.
            tags = dirty ? tags : saved.Tags.ToList();
            SetStatus(dirty ? "Unsaved" : "Saved", dirty ? "pending" : "ok");
            actionError = null;
            await OnChanged.InvokeAsync(saved);
        }
        catch (ApiConflictException)
        {
            // another client saved since we loaded: never overwrite, let the user decide
            conflict = true;
            // dirty stays true so the local text is kept. SaveAsync now returns early until
            // ReloadFromServerAsync or OverwriteAsync clears conflict.
            dirty = true;
            SetStatus("Unsaved", "bad");
        }
        catch (ApiException ex)
        {
            // the editor keeps the user's text instead of pretending it was saved
            dirty = true;
            // Unlike network failures, API errors are not retried automatically; the next edit or
            // flush tries again.
            actionError = ex.Message;
            SetStatus("Unsaved", "bad");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            dirty = true;
            SetStatus("SaveFailed", "bad");
            // Network errors and timeouts reschedule after RetryDelay, and keep doing so for as
            // long as they fail.
            ScheduleSave(RetryDelay);
        }
        finally
        {
            saving = false;
            // saving is cleared before the re-render, so the next scheduled save finds the editor
            // idle.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Flushes a pending save. The parent calls this before navigating away so
    /// a debounced save cannot be lost when the editor is disposed.</summary>
    public Task FlushPendingAsync() => FlushAsync();

    /// <summary>
    /// Adopts a version written by something other than this editor.
    /// </summary>
    public void ApplyExternalChange(NoteDto updated)
    {
        // StateHasChanged is called directly, so callers must invoke this on the component's
        // dispatcher. With unsaved typing, only version and note change, and the next save sends
        // the local text on top of the newer version. Without unsaved typing, Load replaces
        // everything on screen.
        ArgumentNullException.ThrowIfNull(updated);
        // A change for another note is ignored. The text on screen is kept when it holds unsaved
        // typing, which survives and is saved on top of the new version.
        if (note is null || updated.Id != note.Id)
        {
            return;
        }
        // Adopt the version and the note; the visible text too when nothing on screen is unsaved,
        // so the next save does not write the older text over the new version.
        if (!dirty)
        {
            Load(updated);
        }
        version = updated.Version;
        note = updated;
        StateHasChanged();
    }

    /// <summary>
    /// Cancels the debounce and saves at once. When a save is already in flight, SaveAsync only
    /// reschedules, so this returns before that later save runs.
    /// </summary>
    private async Task FlushAsync()
    {
        saveTimer?.Cancel();
        await SaveAsync();
    }

    private void SetStatus(string key, string cssClass)
    {
        status = key;
        statusClass = cssClass;
    }

    /// <summary>
    /// Switching to split or preview rebuilds the preview, which edit-mode ticks skipped.
    /// </summary>
    private void SetMode(EditorMode newMode)
    {
        mode = newMode;
        // the preview swaps the DOM; the textarea must be re-attached when it comes back
        attachedTextareaId = null;
        if (mode != EditorMode.Edit)
        {
            RenderPreview();
        }
    }

    private void ChangeFont(ChangeEventArgs e)
    {
        // A value that does not parse leaves the font unchanged and triggers no save.
        if (Enum.TryParse<NoteFontDto>(e.Value?.ToString(), out var value))
        {
            font = value;
            OnEdited();
        }
    }

    // ── Tags ────────────────────────────────────────────────────────────────

    private void OnTagKeyDown(KeyboardEventArgs e)
    {
        // Only Enter commits; the input binding has already copied the typed text into newTag.
        if (e.Key == "Enter")
        {
            AddTag();
        }
    }

    /// <summary>
    /// Example: "  #Foo Bar, " trims to "#Foo Bar,", loses the leading # and the trailing comma to
    /// give "Foo Bar", then becomes "foo-bar".
    /// </summary>
    private void AddTag()
    {
        // lowercase, no #, spaces become dashes
        var tag = newTag.Trim().TrimStart('#').Trim(',').Trim().ToLowerInvariant().Replace(' ', '-');
        // The input is cleared even when the tag is then rejected.
        newTag = string.Empty;
        // Empty results, duplicates and any tag beyond the twentieth are dropped without a
        // message.
        if (tag.Length == 0 || tags.Contains(tag) || tags.Count >= 20)
        {
            return;
        }
        tags.Add(tag);
        OnEdited();
    }

    private void RemoveTag(string tag)
    {
        // Removing a tag counts as an edit and restarts the save debounce.
        tags.Remove(tag);
        OnEdited();
    }

    // ── Actions ────────────────────────────────────────────────────────────

    private Task MoveAsync(ChangeEventArgs e) =>
        MoveToFolderAsync(Guid.TryParse(e.Value?.ToString(), out var id) ? id : null);

    /// <summary>
    /// A folder suggested by the assistant goes through the same flush-then-move path as the binder
    /// select.
    /// </summary>
    private Task MoveFromAiAsync(Guid folderId) => MoveToFolderAsync(folderId);

    private void InsertFromAi(string markdown)
    {
        // Appends at the end, after trimming both sides, with one blank line before and one
        // newline after. Example: "Text\n\n\n" plus " - item " gives "Text\n\n- item\n".
        content = content.TrimEnd() + "\n\n" + markdown.Trim() + "\n";
        OnEdited();
    }

    /// <summary>Adds the tasks at the end of the note's own action section, or a new
    /// section when it has none.</summary>
    private void InsertTasksFromAi(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }
        // block is used only when a new section is created; an existing section receives the lines
        // one row each.
        var block = string.Join('\n', lines);
        var rows = content.Split('\n').ToList();

        // The first line that starts with # and whose text, without leading # and spaces, equals
        // the localized actions heading (ignoring case) marks the section.
        var heading = rows.FindIndex(r => r.TrimStart('#', ' ').Trim().Equals(L["ActionsHeading"], StringComparison.OrdinalIgnoreCase)
                                          && r.StartsWith('#'));
        if (heading < 0)
        {
            // no action section: add one at the end, like every other insertion here
            content = content.TrimEnd() + "\n\n## " + L["ActionsHeading"] + "\n" + block + "\n";
        }
        else
        {
            // the end of the section: the next heading, or the end of the note
            var end = heading + 1;
            // Example: rows "## Actions", "- a", "", "## Next" with the heading at 0. end walks to
            // 3, the next heading, then backs over the blank row to 2. The lines go right after "-
            // a", and the blank line before "## Next" stays.
            while (end < rows.Count && !rows[end].StartsWith('#'))
            {
                end++;
            }
            // Trailing blank rows are skipped, so the new lines follow the section's last
            // non-blank row, but never go above the row after the heading.
            while (end > heading + 1 && string.IsNullOrWhiteSpace(rows[end - 1]))
            {
                end--;
            }
            rows.InsertRange(end, lines);
            content = string.Join('\n', rows);
        }
        OnEdited();
    }

    private void AddTagFromAi(string tag)
    {
        // Tags from the assistant are added as given, without AddTag's normalization, but with the
        // same duplicate and twenty-tag limits.
        if (!tags.Contains(tag) && tags.Count < 20)
        {
            tags.Add(tag);
            OnEdited();
        }
    }

    private async Task MoveToFolderAsync(Guid? folderId)
    {
        if (note is null)
        {
            return;
        }
        // The pending save goes first, so it lands before the move; the moved note's version then
        // becomes the base for later saves.
        await FlushAsync();
        await RunActionAsync(async () =>
        {
            var moved = await NotesApi.MoveAsync(note.Id, new MoveNoteRequest(folderId));
            version = moved.Version;
            note = moved;
            await OnChanged.InvokeAsync(moved);
        });
    }

    private async Task ToggleFavoriteAsync()
    {
        if (note is null)
        {
            return;
        }
        // The new state is computed before the call and applied only after it succeeds; the
        // version is left unchanged here.
        var favorite = !note.IsFavorite;
        await RunActionAsync(async () =>
        {
            await NotesApi.SetFavoriteAsync(note.Id, favorite);
            note = note with { IsFavorite = favorite };
            await OnChanged.InvokeAsync(note);
        });
    }

    private async Task TrashAsync()
    {
        if (note is null)
        {
            return;
        }
        // Flushed first, so the last keystrokes are saved before the note goes to the trash.
        await FlushAsync();
        await RunActionAsync(async () =>
        {
            await NotesApi.MoveToTrashAsync(note.Id);
            await OnRemoved.InvokeAsync();
        });
    }

    /// <summary>
    /// Restores the note, re-reads it and loads it, which clears dirty and conflict, then raises
    /// OnRemoved. The trash banner that calls this only renders with a loaded note.
    /// </summary>
    private Task RestoreAsync() => RunActionAsync(async () =>
    {
        await NotesApi.RestoreFromTrashAsync(note!.Id);
        var restored = await NotesApi.GetAsync(note.Id);
        Load(restored);
        await OnRemoved.InvokeAsync();
    });

    /// <summary>Locks the note as completed. The preview is what a completed note
    /// shows.</summary>
    private async Task CompleteAsync()
    {
        // These checks repeat the button's visibility rules, because the enter shortcut reaches
        // this method without them.
        if (note is null || !CanEdit || note.IsCompleted)
        {
            return;
        }
        await FlushAsync();
        if (dirty || conflict)
        {
            return; // never lock a note behind unsaved work
        }
        await SetCompletedAsync(true);
        // SetCompletedAsync turns API errors into actionError, so the note is checked again before
        // switching to preview.
        if (note.IsCompleted)
        {
            SetMode(EditorMode.Preview);
        }
        // Ctrl+Enter calls this from JS, outside a UI event: nothing else renders the outcome.
        await InvokeAsync(StateHasChanged);
    }

    private async Task ReopenAsync()
    {
        // Switches back to split only when the server confirms the reopen; an error leaves the
        // completed view in place.
        await SetCompletedAsync(false);
        if (note is { IsCompleted: false })
        {
            SetMode(EditorMode.Split); // there is something to write in again
        }
    }

    /// <summary>
    /// Both directions replace the local note and version with the server's answer and notify the
    /// parent. changingStatus is reset even when something other than an API error escapes.
    /// </summary>
    private async Task SetCompletedAsync(bool completed)
    {
        changingStatus = true;
        try
        {
            await RunActionAsync(async () =>
            {
                var updated = await NotesApi.SetCompletedAsync(note!.Id, completed);
                version = updated.Version;
                note = updated;
                await OnChanged.InvokeAsync(updated);
            });
        }
        finally
        {
            changingStatus = false;
        }
    }

    private Task DeleteForeverAsync() => RunActionAsync(async () =>
    {
        // There is no flush here: this is offered only in the trash banner, where the note is
        // read-only and SaveAsync sends nothing.
        await NotesApi.DeletePermanentlyAsync(note!.Id);
        await OnRemoved.InvokeAsync();
    });

    private async Task OpenShareAsync()
    {
        await FlushAsync();
        // Flushed before the dialog opens, so it starts from the saved text.
        showShare = true;
    }

    private async Task OpenMoveWorkspaceAsync()
    {
        await FlushAsync();
        moveWorkspaceError = null;
        showMoveWorkspace = true;
    }

    private async Task MoveToWorkspaceAsync(WorkspaceSummaryDto workspace)
    {
        if (note is null) return;
        await FlushAsync();
        // The move is refused while changes stay unsaved or conflicted after the flush; the
        // message is shown inside the dialog instead.
        if (dirty || conflict)
        {
            moveWorkspaceError = L["MoveToWorkspaceUnsaved"];
            return;
        }

        movingWorkspace = true;
        try
        {
            // On success the dialog closes and OnRemoved is raised; an API error is shown in the
            // dialog, which stays open.
            await NotesApi.MoveToWorkspaceAsync(note.Id, new MoveToWorkspaceRequest(workspace.Id));
            showMoveWorkspace = false;
            await OnRemoved.InvokeAsync();
        }
        catch (ApiException ex)
        {
            moveWorkspaceError = ex.Message;
        }
        finally
        {
            movingWorkspace = false;
        }
    }

    /// <summary>Exports through the browser's print dialog: the rendered note is handed
    /// to the page's print script together with the marking and footer, and the shell
    /// saves it as a PDF.</summary>
    private async Task SavePdfAsync()
    {
        if (exportingPdf)
        {
            return;
        }
        exportingPdf = true;
        // done starts true, so a JSException thrown before the shell call still runs the cleanup;
        // only a false answer from Shell.SavePdfAsync skips it.
        var done = true;
        // An untitled note is passed under the localized Untitled name; otherwise the trimmed
        // title is used.
        var name = string.IsNullOrWhiteSpace(title) ? L["Untitled"].Value : title.Trim();
        try
        {
            // The branding mention is an anonymous object passed to the print script, or null when
            // Branding.ShowAsync returns false.
            var mention = await Branding.ShowAsync()
                ? new { Text = L["BrandingMention"].Value, Url = Branding.Link("pdf") }
                : null;
            await JS.InvokeVoidAsync(
                "jalrafen.print.prepare", name, Markdown.ToHtml(content), mention,
                ClassificationStore.PrintMarking(Level, PrintFoot()));
            done = await Shell.SavePdfAsync(name);
        }
        catch (JSException)
        {
            // a shell without a facility for this: the portal is cleaned up in the finally
        }
        finally
        {
            if (done)
            {
                await JS.InvokeVoidAsync("jalrafen.print.cleanup");
            }
            exportingPdf = false;
        }
    }

    private async Task OpenHistoryAsync()
    {
        await FlushAsync();
        showHistory = true;
    }

    private async Task OnVersionRestoredAsync(NoteDto restored)
    {
        // History is closed before Load, so the restored text, version and clean status appear in
        // the same render.
        showHistory = false;
        Load(restored);
        await OnChanged.InvokeAsync(restored);
    }

    // ── Conflict recovery ──────────────────────────────────────────────────

    private async Task ReloadFromServerAsync()
    {
        // Drops unsaved local changes: Load overwrites title, content, tags and version and clears
        // conflict.
        if (note is not null)
        {
            await RunActionAsync(async () =>
            {
                var fresh = await NotesApi.GetAsync(note.Id);
                Load(fresh);
            });
        }
    }

    /// <summary>Re-reads the current version and saves the local content over it.</summary>
    private async Task OverwriteAsync()
    {
        // Takes only the fresh version and keeps the local text, then clears conflict and forces
        // dirty so that SaveAsync sends it.
        if (note is null)
        {
            return;
        }
        await RunActionAsync(async () =>
        {
            var fresh = await NotesApi.GetAsync(note.Id);
            version = fresh.Version;
            conflict = false;
            dirty = true;
            await SaveAsync();
        });
    }

    /// <summary>
    /// Only ApiException becomes the error banner; other exceptions escape to the caller. The
    /// previous error is cleared before each attempt.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action)
    {
        try
        {
            actionError = null;
            await action();
        }
        catch (ApiException ex)
        {
            actionError = ex.Message;
        }
    }

    // ── Toolbar formatting ───────────────────────────────────────────────

    private Task BoldAsync() => WrapAsync("**", "**", L["BoldPlaceholder"]);
    private Task ItalicAsync() => WrapAsync("_", "_", L["ItalicPlaceholder"]);
    private Task LinkAsync() => WrapAsync("[", "](https://)", L["LinkTextPlaceholder"]);

    /// <summary>
    /// The localized table template is formatted with "\n" as its {0} argument under the invariant
    /// culture; 2 is the offset passed to the module.
    /// </summary>
    private Task TableAsync() =>
        BlockAsync(string.Format(System.Globalization.CultureInfo.InvariantCulture, L["TableTemplate"], "\n"), 2);

    private async Task WrapAsync(string before, string after, string placeholder)
    {
        // Each formatting helper does nothing until the module is imported on the first attach.
        if (module is not null)
        {
            await module.InvokeVoidAsync("wrap", textarea, before, after, placeholder);
        }
    }

    private async Task PrefixAsync(string prefix, bool numbered = false)
    {
        if (module is not null)
        {
            await module.InvokeVoidAsync("prefixLines", textarea, prefix, numbered);
        }
    }

    // ── Diagrams ─────────────────────────────────────────────────────────
    private bool showDiagramMenu;

    /// <summary>Inserts a Mermaid diagram template at the caret, as its own block.</summary>
    private async Task InsertDiagramAsync(DiagramTemplates.Kind kind)
    {
        // The menu closes first; the template is built for today's date in the current UI culture
        // and inserted as a block.
        showDiagramMenu = false;
        await BlockAsync(DiagramTemplates.For(kind, DateOnly.FromDateTime(DateTime.Today), System.Globalization.CultureInfo.CurrentUICulture), -1);
    }

    private void OnDiagramMenuKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            showDiagramMenu = false;
        }
    }

    /// <summary>
    /// Passes the block and an offset to the module's insertBlock; callers here pass -1, 2 and 4.
    /// </summary>
    private async Task BlockAsync(string block, int cursorOffset)
    {
        if (module is not null)
        {
            await module.InvokeVoidAsync("insertBlock", textarea, block, cursorOffset);
        }
    }

    /// <summary>Lets the user pick images; the client calls back with each one.</summary>
    private async Task PickImagesAsync()
    {
        // The module and selfReference exist only after the first attach, so picking does nothing
        // before it.
        if (module is not null && selfReference is not null)
        {
            await module.InvokeVoidAsync("pickImages", selfReference);
        }
    }

    /// <summary>
    /// Called from JS with the file bytes, and ignored when no note is loaded or the note is
    /// read-only. StateHasChanged goes through InvokeAsync because interop calls arrive outside a
    /// UI event. The markdown the server returns for the attachment is inserted as a block.
    /// </summary>
    [JSInvokable]
    public async Task OnImageAdded(string fileName, byte[] content)
    {
        if (note is null || ReadOnly)
        {
            return;
        }
        uploading = true;
        actionError = null;
        await InvokeAsync(StateHasChanged);
        try
        {
            var attachment = await AttachmentsApi.UploadAsync(note.Id, fileName, content);
            await BlockAsync(attachment.Markdown, -1);
        }
        catch (ApiException ex)
        {
            actionError = ex.Message;
        }
        finally
        {
            uploading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Shows the ImageTooLarge message with the file name the module reports, through the
    /// dispatcher because this is an interop call.
    /// </summary>
    [JSInvokable]
    public async Task OnImageRejected(string fileName)
    {
        actionError = string.Format(
            System.Globalization.CultureInfo.CurrentCulture, L["ImageTooLarge"], fileName);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Matches lowercase key names exactly: b, i and k format, s saves at once and enter completes
    /// the note; any other key does nothing.
    /// </summary>
    [JSInvokable]
    public Task OnShortcut(string key) => key switch
    {
        "b" => BoldAsync(),
        "i" => ItalicAsync(),
        "k" => LinkAsync(),
        "s" => FlushAsync(),
        "enter" => CompleteAsync(),
        _ => Task.CompletedTask,
    };

    /// <summary>
    /// Order matters: the preview timer stops, the pending save is flushed, and only then are the
    /// JS handles released. selfReference goes last, so JS callbacks keep working until the module
    /// is gone.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        previewTimer?.Cancel();
        previewTimer?.Dispose();
        // Save the last keystrokes before the module goes away.
        await FlushAsync();
        saveTimer?.Dispose();

        try
        {
            if (shortcuts is not null)
            {
                await shortcuts.InvokeVoidAsync("dispose");
                await shortcuts.DisposeAsync();
            }
            if (module is not null)
            {
                await module.DisposeAsync();
            }
        }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException)
        {
            // the page was closed; there is nothing left to release on the client
        }
        selfReference?.Dispose();
    }

    /// <summary>A selection to restore after the next render, once text adopted from the
    /// server is in the DOM.</summary>
    private SelectionState? pendingSelection;

    /// <summary>
    /// Caret range from the module's getSelection plus whether the textarea had focus; passed back
    /// to setSelection after the adopted text is rendered.
    /// </summary>
    private sealed record SelectionState(int Start, int End, bool Focused);
}
