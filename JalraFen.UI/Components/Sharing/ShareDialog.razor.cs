/*
 * Renders a modal dialog as a hand-built render tree that sends a note to workspace colleagues as
 * shares, by e-mail (through the server's SMTP or the user's own mail application via a mailto
 * link), to Nextcloud or BookStack export connectors, or as a downloaded file. OnInitializedAsync
 * loads the connectors, the mail status, the vendor-line setting and the classification, and for
 * an author of a non-private note also the workspace and its shares. The resolved classification
 * level then decides what each tab's render method shows, and it stamps subjects, mail bodies and
 * file banners. Most user actions go through RunAsync, which sets busy, clears both banners and
 * turns an ApiException into the error banner. Most actions call Flush first so the server reads
 * the editor's latest text. OpenMailAppAsync manages busy itself, because it must start a
 * clipboard copy before its first await.
 */
using System.Globalization;
using System.Net;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using JalraFen.Contracts;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Diffusion;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;
using JalraFen.UI.Localization;
using JalraFen.UI.Hosting;
using JalraFen.UI.Markdown;

namespace JalraFen.UI.Components.Sharing;

/// <summary>
/// How a note travels: to colleagues, by e-mail, to an export connector, or as a file.
/// </summary>
public class ShareDialog : ComponentBase
{
    /// <summary>The kind of target the dialog currently shows.</summary>
    public enum ShareTab
    {
        /// <summary>
        /// Declaration order is the order the tab buttons appear. Colleagues is dropped for anyone
        /// but the author, and each member name also forms a localization key such as
        /// ShareTab_Email.
        /// </summary>
        Colleagues,
        Email,
        Nextcloud,
        BookStack,
        File
    }

    /// <summary>
    /// Strings are looked up by key on every render. Several keys are built by concatenating a
    /// prefix with an enum member name, so renaming an enum member needs a matching resource key.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private ClassificationStore Classifications { get; set; } = default!;
    [Inject] private Branding Branding { get; set; } = default!;
    [Inject] private MarkdownRenderer Markdown { get; set; } = default!;
    [Inject] private IAppShell Shell { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// API clients for the actions; an ApiException raised during an action is caught by RunAsync
    /// or OpenMailAppAsync and shown in the error banner.
    /// </summary>
    [Inject] private IAiApi AiApi { get; set; } = default!;
    [Inject] private IExportsApi ExportsApi { get; set; } = default!;
    [Inject] private IMailApi MailApi { get; set; } = default!;
    [Inject] private IWorkspacesApi WorkspacesApi { get; set; } = default!;
    [Inject] private ISharingApi SharingApi { get; set; } = default!;

    /// <summary>Note being shared.</summary>
    [Parameter, EditorRequired] public Guid NoteId { get; set; }
    /// <summary>Title used as the mail subject and export name.</summary>
    [Parameter] public string NoteTitle { get; set; } = string.Empty;
    /// <summary>Markdown content (saved or not) used for exports.</summary>
    [Parameter] public string NoteContent { get; set; } = string.Empty;
    /// <summary>Whether the current user owns the note. Only an owner manages its shares.</summary>
    [Parameter] public bool IsAuthor { get; set; }
    /// <summary>Flushes unsaved changes before an action, so it reads the server's data.</summary>
    [Parameter] public Func<Task>? BeforeSend { get; set; }
    /// <summary>Raised when the dialog is dismissed.</summary>
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>Sensitivity applied to the note, or null. Stamps shares and gates the sinks.</summary>
    [Parameter] public Guid? ClassificationId { get; set; }
    /// <summary>The note is private: it is never shared, and nothing sensitive leaves the workspace.</summary>
    [Parameter] public bool IsPrivate { get; set; }

    /// <summary>
    /// Level resolved from ClassificationId at initialization. When it is null (no classification,
    /// or none resolved), no mail or export gate, recipient check or marking applies.
    /// </summary>
    private ClassificationLevelDto? level;
    /// <summary>
    /// Organization classification settings. Its policy decides whether mails are labelled and
    /// supplies the domains for recipient checks; null leaves Marking null and the domain list
    /// empty.
    /// </summary>
    private ClassificationSettingsDto? classification;

    /// <summary>The classification stamped on outgoing mails, or null when none applies.</summary>
    private string? Marking => level is null || classification?.Policy?.LabelEmails != true
        ? null
        : level.Marking.Length > 0 ? level.Marking : level.Name.ToUpperInvariant();

    /// <summary>The organization's e-mail domains, for checking recipients.</summary>
    private IReadOnlyList<string> OrganizationDomains
        => classification?.Policy?.EffectiveDomains ?? Array.Empty<string>();

    /// <summary>The addresses typed in the recipient field.</summary>
    private IEnumerable<string> Recipients
        => to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Tab currently shown: Colleagues for the author and Email otherwise at start, changed
    /// afterwards only by SelectTabAsync.
    /// </summary>
    private ShareTab tab;
    /// <summary>
    /// Stays null for non-authors, for private notes and after a failed load; in that last case the
    /// Colleagues tab keeps showing its loading text.
    /// </summary>
    private WorkspaceDto? workspace;
    /// <summary>
    /// Current shares of the note, matched to members by RecipientId. After any change the whole
    /// list is replaced by a fresh server list rather than edited in place.
    /// </summary>
    private List<ShareDto> shares = new();
    /// <summary>
    /// Connectors the user configured. Connection picks the first one of each kind.
    /// </summary>
    private IReadOnlyList<ConnectionDto> connections = Array.Empty<ConnectionDto>();
    /// <summary>
    /// Null until loaded or when loading failed; RenderEmail then treats SMTP as not configured and
    /// offers only the mail-app button.
    /// </summary>
    private MailStatusDto? mailStatus;
    /// <summary>
    /// An empty list makes SelectTabAsync fetch books again on every visit to the BookStack tab, so
    /// a user with no books triggers a request each time.
    /// </summary>
    private IReadOnlyList<BookDto> books = Array.Empty<BookDto>();
    private IReadOnlyList<ChapterDto> chapters = Array.Empty<ChapterDto>();

    /// <summary>
    /// Zero means no book chosen. It disables both the chapter list and the export button; a
    /// chapterId of zero is sent as no chapter.
    /// </summary>
    private int bookId;
    private int chapterId;
    /// <summary>
    /// Raw recipient text, split on commas and semicolons both by Recipients and by MailtoHref.
    /// </summary>
    private string to = string.Empty;
    private string subject = string.Empty;
    /// <summary>
    /// Mail body text, typed in or filled by SummarizeAsync. A blank value is sent to the server as
    /// null.
    /// </summary>
    private string summary = string.Empty;
    /// <summary>
    /// Summary copies a rendered preview to the clipboard, Markdown puts the note into the mailto
    /// body, and File downloads the note for attaching by hand.
    /// </summary>
    private NoteEmailFormatDto format = NoteEmailFormatDto.Summary;
    /// <summary>
    /// Nextcloud target folder; a blank value is sent as null, and the input's placeholder shows
    /// the connection's default path.
    /// </summary>
    private string folder = string.Empty;
    /// <summary>
    /// Set while an action runs. It disables buttons and selects, and it makes OpenMailAppAsync
    /// ignore repeated clicks.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Text of the alert banner; cleared at the start of every action and on each tab change.
    /// </summary>
    private string? error;
    /// <summary>
    /// Text of the status banner; it is cleared at the same points as error.
    /// </summary>
    private string? message;

    /// <summary>Whether the note is saved as a PDF to attach to the mail.</summary>
    private bool attachPdf;

    /// <summary>File format for the note sent to Nextcloud.</summary>
    private NoteFileFormatDto fileFormat;

    /// <summary>Whether outgoing files and mails carry the vendor line, as set in the settings.</summary>
    private bool showMention;

    /// <summary>Tabs offered to the viewer: colleague management is reserved to the owner.</summary>
    private IEnumerable<ShareTab> Tabs =>
        Enum.GetValues<ShareTab>().Where(t => IsAuthor || t != ShareTab.Colleagues);

    /// <summary>
    /// Null when no connection of this kind is configured, which makes the Nextcloud and BookStack
    /// tabs show a link to the settings instead of a form.
    /// </summary>
    private ConnectionDto? Connection(ConnectorKindDto kind)
        => connections.FirstOrDefault(c => c.Kind == kind);

    /// <summary>
    /// The vendor line Branding asks to carry onto an outgoing file, or null when it is switched
    /// off in the settings.
    /// </summary>
    private object? Mention(string source)
        => showMention ? new { Text = L["BrandingMention"].Value, Url = Branding.Link(source) } : null;

    /// <summary>Whether the Markdown embeds images, which a plain Markdown file cannot carry.</summary>
    private bool HasImages
        => NoteContent.Contains(AttachmentLinks.Prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Name given to the note in files and previews: its title, or the untitled label.</summary>
    private string NoteName => string.IsNullOrWhiteSpace(NoteTitle) ? L["Untitled"].Value : NoteTitle.Trim();

    /// <summary>
    /// Sequence numbers identify fixed positions in this code for the renderer's diffing, so each
    /// call site keeps its own constant number. The helpers reserve ranges, and callers skip
    /// numbers accordingly.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The backdrop closes the dialog on any click that reaches it.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "an-overlay");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "an-dialog");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "share-title");
        // Stops clicks inside the dialog from bubbling up to the backdrop; without it, every click
        // in a form would close the dialog.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "an-dialog-head");
        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "id", "share-title");
        builder.AddContent(13, L["ShareAndSend"].Value);
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "an-icon-btn");
        builder.AddAttribute(18, "aria-label", L["Close"].Value);
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        // RenderIcon consumes 20 and 21, so the next number in use is 23.
        RenderIcon(builder, 20, "close");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "an-dialog-body an-stack");
        // The tab list uses numbers 25 to 35, which is why the banners below start at 36.
        RenderTabList(builder);

        // Both banners sit above every tab's content. Actions clear them before they run, and a
        // tab change clears them too.
        if (error is not null)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "an-banner bad");
            builder.AddAttribute(38, "role", "alert");
            builder.AddContent(39, error);
            builder.CloseElement();
        }

        if (message is not null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "an-banner");
            builder.AddAttribute(42, "role", "status");
            builder.AddContent(43, message);
            builder.CloseElement();
        }

        // Only the selected tab's body is rendered. Typed values survive tab switches only because
        // they live in fields, not in the markup.
        switch (tab)
        {
            case ShareTab.Colleagues:
                RenderColleagues(builder);
                break;
            case ShareTab.Email:
                RenderEmail(builder);
                break;
            case ShareTab.Nextcloud:
                RenderNextcloud(builder);
                break;
            case ShareTab.BookStack:
                RenderBookStack(builder);
                break;
            case ShareTab.File:
                RenderFile(builder);
                break;
        }

        // Closes the body, the dialog section and the backdrop, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTabList(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "an-seg an-wrap");
        builder.AddAttribute(27, "role", "tablist");
        builder.AddAttribute(28, "aria-label", L["ShareAndSend"].Value);
        // One button for each tab in Tabs. Each foreach iteration has its own current, so each
        // click handler selects its own tab.
        foreach (var current in Tabs)
        {
            var selected = tab == current ? "true" : "false";
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "type", "button");
            builder.AddAttribute(31, "role", "tab");
            builder.AddAttribute(32, "aria-selected", selected);
            builder.AddAttribute(33, "aria-pressed", selected);
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTabAsync(current)));
            // Label key is ShareTab_ followed by the enum name, for example ShareTab_BookStack.
            builder.AddContent(35, L["ShareTab_" + current].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderColleagues(RenderTreeBuilder builder)
    {
        // Order of checks matters: a private note shows its notice first, because its workspace is
        // never loaded and would otherwise read as still loading.
        if (IsPrivate)
        {
            RenderNotice(builder, 44, "lock", L["PrivateNoShare"].Value);
        }
        else if (workspace is null)
        {
            // Also shown when loading the workspace failed, since workspace then stays null.
            builder.OpenElement(51, "p");
            builder.AddAttribute(52, "class", "an-muted");
            builder.AddContent(53, L["Loading"].Value);
            builder.CloseElement();
        }
        else if (workspace.IsPersonal)
        {
            // A personal workspace has no colleagues to share with, so it offers a link to the
            // workspace page instead.
            RenderMutedLink(builder, 54, "ShareNeedsTeam", "workspace", "Workspace");
        }
        else
        {
            builder.OpenElement(61, "ul");
            builder.AddAttribute(62, "class", "an-list");
            // The current user is left out. Every other member gets a row, whether or not the note
            // is shared with them.
            foreach (var member in workspace.Members.Where(m => !m.IsMe))
            {
                // Null when this member has no share.
                var share = shares.FirstOrDefault(s => s.RecipientId == member.UserId);
                builder.OpenElement(63, "li");
                builder.OpenElement(64, "span");
                builder.AddAttribute(65, "class", "an-ellipsis");
                builder.AddContent(66, member.Email);
                builder.CloseElement();

                builder.OpenElement(68, "label");
                builder.AddAttribute(69, "class", "an-inline-field");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "visually-hidden");
                builder.AddContent(72, L["ShareLevel"].Value);
                builder.AddContent(73, " ");
                builder.AddContent(74, member.Email);
                builder.CloseElement();

                builder.OpenElement(76, "select");
                builder.AddAttribute(77, "class", "an-select");
                // An empty value selects the Not shared option below; otherwise the level's name
                // selects the matching option.
                builder.AddAttribute(78, "value", share?.Level.ToString() ?? string.Empty);
                // Each change goes straight to the server; there is no save button collecting
                // changes.
                builder.AddAttribute(79, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetShareAsync(member.UserId, e)));
                builder.AddAttribute(80, "disabled", busy);
                builder.OpenElement(81, "option");
                builder.AddAttribute(82, "value");
                builder.AddContent(83, L["NotShared"].Value);
                builder.CloseElement();
                // One option for each ShareLevelDto member, listed after the empty Not shared
                // option.
                foreach (var shareLevel in Enum.GetValues<ShareLevelDto>())
                {
                    builder.OpenElement(84, "option");
                    builder.AddAttribute(85, "value", shareLevel);
                    builder.AddContent(86, L["ShareLevel_" + shareLevel].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The count includes the current user, so a single member means nobody else is there
            // to share with, and an invitation link is offered.
            if (workspace.Members.Count <= 1)
            {
                RenderMutedLink(builder, 87, "NoOtherMembers", "workspace", "InviteColleague");
            }
        }
    }

    private void RenderEmail(RenderTreeBuilder builder)
    {
        // A level that forbids e-mail replaces the whole form with a notice, so nothing can be
        // sent or opened from this tab.
        if (level is not null && level.EmailPolicy == ClassificationEmailPolicyDto.Forbidden)
        {
            RenderNotice(builder, 94, "shield",
                string.Format(CultureInfo.CurrentCulture, L["EmailForbiddenByLevel"], level.Name));
            return;
        }

        builder.OpenElement(101, "form");
        builder.AddAttribute(102, "class", "an-stack");
        builder.AddAttribute(103, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendAsync));
        builder.AddEventPreventDefaultAttribute(104, "onsubmit", true);

        // Shows the allowed domains as a hint; the check against them runs in OpenMailAppAsync.
        if (level is not null && level.EmailPolicy == ClassificationEmailPolicyDto.OrganizationOnly)
        {
            builder.OpenElement(105, "p");
            builder.AddAttribute(106, "class", "an-muted sm");
            builder.AddAttribute(107, "role", "note");
            RenderIcon(builder, 108, "shield");
            builder.AddContent(110, " ");
            builder.AddContent(111, string.Format(CultureInfo.CurrentCulture,
                L["EmailOrganizationOnly"], level.Name, string.Join(", ", OrganizationDomains)));
            builder.CloseElement();
        }

        builder.OpenElement(112, "label");
        builder.AddAttribute(113, "class", "an-field");
        builder.OpenElement(114, "span");
        builder.AddContent(115, L["Recipients"].Value);
        builder.CloseElement();
        // Takes comma- or semicolon-separated addresses. The required attribute gates only the
        // submit button; the mail-app button is type button and skips browser validation.
        builder.OpenElement(117, "input");
        builder.AddAttribute(118, "class", "an-input");
        builder.AddAttribute(119, "type", "text");
        builder.AddAttribute(120, "required");
        builder.AddAttribute(121, "placeholder", "prenom.nom@organisation.example, …");
        builder.AddAttribute(122, "value", BindConverter.FormatValue(to));
        // Two-way binding written out by hand: the field is formatted into the input and the
        // binder writes changes back. SetUpdatesAttributeName names the attribute the browser
        // edits.
        builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => to = value, to));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(125, "label");
        builder.AddAttribute(126, "class", "an-field");
        builder.OpenElement(127, "span");
        builder.AddContent(128, L["Subject"].Value);
        builder.CloseElement();
        builder.OpenElement(130, "input");
        builder.AddAttribute(131, "class", "an-input");
        builder.AddAttribute(132, "required");
        // Pre-filled from the title at initialization, and prefixed with the level when mails are
        // labelled.
        builder.AddAttribute(133, "maxlength", "200");
        builder.AddAttribute(134, "value", BindConverter.FormatValue(subject));
        builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => subject = value, subject));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(137, "label");
        builder.AddAttribute(138, "class", "an-field");
        builder.OpenElement(139, "span");
        builder.AddAttribute(140, "class", "an-row");
        builder.AddContent(141, L["EmailBody"].Value);
        builder.OpenElement(143, "button");
        builder.AddAttribute(144, "type", "button");
        builder.AddAttribute(145, "class", "an-btn ai sm");
        // Replaces whatever body was typed with the server's summary of the saved note.
        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SummarizeAsync));
        builder.AddAttribute(147, "disabled", busy);
        RenderIcon(builder, 148, "sparkle");
        builder.AddContent(150, L["UseAiSummary"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(152, "textarea");
        builder.AddAttribute(153, "class", "an-input");
        builder.AddAttribute(154, "rows", "6");
        builder.AddAttribute(155, "placeholder", L["EmailBodyPlaceholder"].Value);
        builder.AddAttribute(156, "value", BindConverter.FormatValue(summary));
        builder.AddAttribute(157, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => summary = value, summary));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // Without a mail server, only the sender's own mail application can send.
        var smtp = mailStatus?.SmtpConfigured ?? false;
        if (!smtp)
        {
            builder.OpenElement(158, "p");
            builder.AddAttribute(159, "class", "an-muted sm");
            builder.AddContent(160, L["SmtpNotConfigured"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(161, "fieldset");
        builder.AddAttribute(162, "class", "an-fieldset an-stack");
        builder.OpenElement(163, "legend");
        builder.AddAttribute(164, "class", "an-label");
        builder.AddContent(165, L["EmailFormat"].Value);
        builder.CloseElement();
        // One radio per format. The hint key is EmailFormatHint_ or MailtoHint_ plus the format
        // name, depending on whether the server can send.
        foreach (var current in Enum.GetValues<NoteEmailFormatDto>())
        {
            builder.OpenElement(166, "label");
            builder.AddAttribute(167, "class", "an-choice " + (format == current ? "selected" : null));
            builder.OpenElement(168, "input");
            builder.AddAttribute(169, "type", "radio");
            builder.AddAttribute(170, "name", "email-format");
            builder.AddAttribute(171, "checked", format == current);
            // Only the field changes; the next render re-checks the matching radio.
            builder.AddAttribute(172, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { format = current; }));
            builder.CloseElement();
            builder.OpenElement(174, "span");
            builder.OpenElement(175, "strong");
            builder.AddContent(176, L["EmailFormat_" + current].Value);
            builder.CloseElement();
            builder.OpenElement(178, "span");
            builder.AddAttribute(179, "class", "an-muted sm");
            builder.AddContent(180, L[(smtp ? "EmailFormatHint_" : "MailtoHint_") + current].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(182, "label");
        builder.AddAttribute(183, "class", "an-check");
        builder.OpenElement(184, "input");
        builder.AddAttribute(185, "type", "checkbox");
        // Checkbox binding formats and updates the checked attribute rather than value.
        builder.AddAttribute(186, "checked", BindConverter.FormatValue(attachPdf));
        builder.AddAttribute(187, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => attachPdf = value, attachPdf));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(189, "span");
        builder.OpenElement(190, "strong");
        builder.AddContent(191, L["MailAttachPdfOption"].Value);
        builder.CloseElement();
        builder.OpenElement(193, "span");
        builder.AddAttribute(194, "class", "an-muted sm");
        builder.AddAttribute(195, "style", "display: block");
        builder.AddContent(196, L[smtp ? "MailAttachPdfHintSmtp" : "MailAttachPdfHint"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "an-row");
        // The server Send button exists only when SMTP is configured.
        if (smtp)
        {
            builder.OpenElement(200, "button");
            builder.AddAttribute(201, "type", "submit");
            builder.AddAttribute(202, "class", "an-btn primary");
            // Disabled while a PDF is requested, because only OpenMailAppAsync saves the PDF and
            // SendAsync does not; the title explains this to the user.
            builder.AddAttribute(203, "disabled", busy || attachPdf);
            builder.AddAttribute(204, "title", attachPdf ? L["MailAttachPdfHintSmtp"].Value : null);
            RenderIcon(builder, 205, "mail");
            builder.AddContent(207, L["Send"].Value);
            builder.CloseElement();
        }
        builder.OpenElement(208, "button");
        builder.AddAttribute(209, "type", "button");
        // The mail-app button becomes the primary action whenever Send is missing or disabled by
        // the PDF option.
        builder.AddAttribute(210, "class", "an-btn " + (smtp && !attachPdf ? null : "primary"));
        builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMailAppAsync));
        builder.AddAttribute(212, "disabled", busy);
        RenderIcon(builder, 213, "mail");
        builder.AddContent(215, L["OpenMailApp"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderNextcloud(RenderTreeBuilder builder)
    {
        // A level without exports hides the form behind a notice. This check runs before the
        // connector check, so a forbidden level hides even the settings link.
        if (level is not null && !level.AllowExports)
        {
            RenderNotice(builder, 216, "shield",
                string.Format(CultureInfo.CurrentCulture, L["ExportForbiddenByLevel"], level.Name));
            return;
        }

        var connection = Connection(ConnectorKindDto.Nextcloud);
        if (connection is null)
        {
            RenderMutedLink(builder, 223, "ConnectorMissing", "settings", "MyConnections");
            return;
        }

        builder.OpenElement(230, "form");
        builder.AddAttribute(231, "class", "an-stack");
        builder.AddAttribute(232, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ExportNextcloudAsync));
        builder.AddEventPreventDefaultAttribute(233, "onsubmit", true);

        builder.OpenElement(234, "label");
        builder.AddAttribute(235, "class", "an-field");
        builder.OpenElement(236, "span");
        builder.AddContent(237, L["NextcloudFolder"].Value);
        builder.CloseElement();
        builder.OpenElement(239, "input");
        builder.AddAttribute(240, "class", "an-input");
        builder.AddAttribute(241, "maxlength", "300");
        // Placeholder only; ExportNextcloudAsync sends a blank folder as null.
        builder.AddAttribute(242, "placeholder", connection.DefaultPath ?? "JalraFen");
        builder.AddAttribute(243, "value", BindConverter.FormatValue(folder));
        builder.AddAttribute(244, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => folder = value, folder));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(246, "fieldset");
        builder.AddAttribute(247, "class", "an-fieldset an-stack");
        builder.OpenElement(248, "legend");
        builder.AddAttribute(249, "class", "an-label");
        builder.AddContent(250, L["NextcloudFormat"].Value);
        builder.CloseElement();
        // Radio group over NoteFileFormatDto. Markdown lets the server write the file, while the
        // other formats are rendered in the browser first.
        foreach (var current in Enum.GetValues<NoteFileFormatDto>())
        {
            builder.OpenElement(251, "label");
            builder.AddAttribute(252, "class", "an-choice " + (fileFormat == current ? "selected" : null));
            builder.OpenElement(253, "input");
            builder.AddAttribute(254, "type", "radio");
            builder.AddAttribute(255, "name", "nextcloud-format");
            builder.AddAttribute(256, "checked", fileFormat == current);
            builder.AddAttribute(257, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { fileFormat = current; }));
            builder.CloseElement();
            builder.OpenElement(259, "span");
            builder.OpenElement(260, "strong");
            builder.AddContent(261, L["NoteFileFormat_" + current].Value);
            builder.CloseElement();
            builder.OpenElement(263, "span");
            builder.AddAttribute(264, "class", "an-muted sm");
            builder.AddContent(265, L["NoteFileFormatHint_" + current].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(267, "div");
        builder.AddAttribute(268, "class", "an-row");
        builder.OpenElement(269, "button");
        builder.AddAttribute(270, "type", "submit");
        builder.AddAttribute(271, "class", "an-btn primary");
        builder.AddAttribute(272, "disabled", busy);
        RenderIcon(builder, 273, "cloud");
        // While busy with a non-Markdown format, the label reads as preparing, because the file is
        // being rendered in the browser before upload.
        builder.AddContent(275, busy && fileFormat != NoteFileFormatDto.Markdown
            ? L["PreparingFile"].Value
            : L["ExportTo"].Value + " Nextcloud");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderBookStack(RenderTreeBuilder builder)
    {
        // Same export gate as the Nextcloud tab, checked ahead of the connector.
        if (level is not null && !level.AllowExports)
        {
            RenderNotice(builder, 276, "shield",
                string.Format(CultureInfo.CurrentCulture, L["ExportForbiddenByLevel"], level.Name));
            return;
        }

        if (Connection(ConnectorKindDto.BookStack) is null)
        {
            RenderMutedLink(builder, 283, "ConnectorMissing", "settings", "MyConnections");
            return;
        }

        builder.OpenElement(290, "form");
        builder.AddAttribute(291, "class", "an-stack");
        builder.AddAttribute(292, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ExportBookStackAsync));
        builder.AddEventPreventDefaultAttribute(293, "onsubmit", true);

        builder.OpenElement(294, "div");
        builder.AddAttribute(295, "class", "an-form-grid");

        builder.OpenElement(296, "label");
        builder.AddAttribute(297, "class", "an-field");
        builder.OpenElement(298, "span");
        builder.AddContent(299, L["Book"].Value);
        builder.CloseElement();
        builder.OpenElement(301, "select");
        builder.AddAttribute(302, "class", "an-select");
        // Not bound with a binder, because SelectBookAsync also resets the chapter and loads that
        // book's chapters.
        builder.AddAttribute(303, "value", bookId);
        builder.AddAttribute(304, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectBookAsync));
        builder.OpenElement(305, "option");
        builder.AddAttribute(306, "value", "0");
        builder.AddMarkupContent(307, "—");
        builder.CloseElement();
        foreach (var book in books)
        {
            builder.OpenElement(308, "option");
            builder.AddAttribute(309, "value", book.Id);
            builder.AddContent(310, book.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(312, "label");
        builder.AddAttribute(313, "class", "an-field");
        builder.OpenElement(314, "span");
        builder.AddContent(315, L["Chapter"].Value);
        builder.CloseElement();
        builder.OpenElement(317, "select");
        builder.AddAttribute(318, "class", "an-select");
        // Chapters belong to a book, so the list stays disabled while no book is chosen.
        builder.AddAttribute(319, "disabled", bookId == 0);
        builder.AddAttribute(320, "value", BindConverter.FormatValue(chapterId));
        builder.AddAttribute(321, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => chapterId = value, chapterId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(322, "option");
        // Zero is the No chapter choice; ExportBookStackAsync sends it as null.
        builder.AddAttribute(323, "value", "0");
        builder.AddContent(324, L["NoChapter"].Value);
        builder.CloseElement();
        foreach (var chapter in chapters)
        {
            builder.OpenElement(325, "option");
            builder.AddAttribute(326, "value", chapter.Id);
            builder.AddContent(327, chapter.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(329, "div");
        builder.AddAttribute(330, "class", "an-row");
        builder.OpenElement(331, "button");
        builder.AddAttribute(332, "type", "submit");
        builder.AddAttribute(333, "class", "an-btn primary");
        // Export requires a book; the chapter is optional.
        builder.AddAttribute(334, "disabled", busy || bookId == 0);
        RenderIcon(builder, 335, "cloud");
        builder.AddContent(337, L["ExportTo"].Value);
        builder.AddContent(338, " BookStack");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFile(RenderTreeBuilder builder)
    {
        builder.OpenElement(339, "p");
        builder.AddAttribute(340, "class", "an-muted");
        builder.AddContent(341, L["DownloadMarkdownIntro"].Value);
        builder.CloseElement();
        builder.OpenElement(343, "div");
        builder.AddAttribute(344, "class", "an-row");
        builder.OpenElement(345, "button");
        builder.AddAttribute(346, "type", "button");
        builder.AddAttribute(347, "class", "an-btn primary");
        builder.AddAttribute(348, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
        builder.AddAttribute(349, "disabled", busy);
        RenderIcon(builder, 350, "download");
        builder.AddContent(352, L["DownloadMarkdown"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // The archive option appears only when the Markdown contains the attachment link prefix,
        // compared without regard to case.
        if (HasImages)
        {
            builder.OpenElement(353, "p");
            builder.AddAttribute(354, "class", "an-muted");
            builder.AddContent(355, L["DownloadArchiveIntro"].Value);
            builder.CloseElement();
            builder.OpenElement(357, "div");
            builder.AddAttribute(358, "class", "an-row");
            builder.OpenElement(359, "button");
            builder.AddAttribute(360, "type", "button");
            builder.AddAttribute(361, "class", "an-btn");
            builder.AddAttribute(362, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadArchiveAsync));
            builder.AddAttribute(363, "disabled", busy);
            RenderIcon(builder, 364, "download");
            builder.AddContent(366, L["DownloadArchive"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>An icon component; takes two sequence numbers.</summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        // Uses sequence and sequence + 1, so callers leave a gap after the number they pass.
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    /// <summary>A banner explaining why a target is unavailable; takes seven sequence numbers.</summary>
    private static void RenderNotice(RenderTreeBuilder builder, int sequence, string icon, string text)
    {
        // Uses sequence through sequence + 6; the icon inside takes + 3 and + 4.
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "an-banner");
        builder.AddAttribute(sequence + 2, "role", "note");
        RenderIcon(builder, sequence + 3, icon);
        builder.OpenElement(sequence + 5, "span");
        builder.AddContent(sequence + 6, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>A muted paragraph followed by a link to the page that fixes it; takes seven sequence numbers.</summary>
    private void RenderMutedLink(RenderTreeBuilder builder, int sequence, string textKey, string href, string linkKey)
    {
        // Uses sequence through sequence + 6. The href is a relative path such as settings,
        // resolved by the browser against the app's base address.
        builder.OpenElement(sequence, "p");
        builder.AddAttribute(sequence + 1, "class", "an-muted");
        builder.AddContent(sequence + 2, L[textKey].Value);
        builder.AddContent(sequence + 3, " ");
        builder.OpenElement(sequence + 4, "a");
        builder.AddAttribute(sequence + 5, "href", href);
        builder.AddContent(sequence + 6, L[linkKey].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A <c>mailto:</c> link carrying the prepared message, for the desktop client.
    /// </summary>
    private string MailtoHref(bool withNote)
    {
        // The trimmed summary starts the body; a blank summary leaves only the note, the
        // attachment intro, or nothing.
        var body = summary.Trim();
        if (withNote)
        {
            // Anchors are stripped as in OpenMailAppAsync. A summary and the note are separated by
            // a rule: Hi and X give Hi, a blank line, ---, a blank line, then X.
            var note = TaskMarkdown.StripAnchors(NoteContent);
            body = body.Length == 0 ? note : body + "\n\n---\n\n" + note;
        }
        else if (body.Length == 0 && format == NoteEmailFormatDto.File)
        {
            // For the File format with no typed text, a line naming the note tells the recipient
            // that a file is attached.
            body = string.Format(CultureInfo.CurrentCulture, L["MailtoAttachmentIntro"], NoteName);
        }

        // A mailto: link carries no more than fits in a URL: longer bodies are cut.
        if (body.Length > 1500)
        {
            // Example: a 1600-character body becomes its first 1500 characters plus a newline and
            // an ellipsis. The marking and the mention are added after the cut, so the final body
            // can be longer than 1500.
            body = body[..1500] + "\n…";
        }

        // Marking is null unless a level is set and the policy labels mails. A level with an empty
        // Marking named Internal yields INTERNAL.
        var marking = Marking;
        // In Summary mode the copied preview already carries the marking, so the link body gets
        // the marking only when it carries the note or a file is attached.
        if (marking is not null && (withNote || format == NoteEmailFormatDto.File))
        {
            body = marking + "\n\n" + body;
        }

        if (showMention && (withNote || format == NoteEmailFormatDto.File))
        {
            // A line holding two dashes and a space is the usual plain-text signature separator.
            body = body + "\n\n-- \n" + L["BrandingMention"].Value + " : " + Branding.Link("email");
        }

        var recipients = string.Join(',',
            to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
              .Select(Uri.EscapeDataString));
        // Subject and body are percent-encoded, so newlines travel as %0A.
        return $"mailto:{recipients}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
    }

    /// <summary>
    /// Opens the sender's mail application with the message ready to send. Files to attach are
    /// saved beside it, since a mail link cannot carry them.
    /// </summary>
    private async Task OpenMailAppAsync()
    {
        // Guards against a second click while a previous run is still awaiting, since this method
        // does not go through RunAsync.
        if (busy)
        {
            return;
        }
        error = null;
        message = null;
        // Status lines are collected along the way and joined into one message at the end.
        var notices = new List<string>();

        // Task anchors are stripped from the note before it is copied or sent.
        var cleaned = TaskMarkdown.StripAnchors(NoteContent);

        // A level that declares recipient domains confines the outgoing mail to them.
        if (level is not null)
        {
            // Rejection happens before busy is set and before anything is copied, downloaded or
            // opened. The error names the level and each rejected address.
            var rejected = ClassificationRules.RejectedRecipients(Recipients, level, OrganizationDomains);
            if (rejected.Count > 0)
            {
                error = string.Format(CultureInfo.CurrentCulture,
                    L["RecipientsRejected"], level.Name, string.Join(", ", rejected));
                return;
            }
        }

        // Only the Summary format copies. The task starts here, within the click, and is awaited
        // later. The HTML part starts with a bold, HTML-encoded marking paragraph and the plain
        // part with a marking line, each followed by the stripped note.
        var copy = format == NoteEmailFormatDto.Summary
            ? JS.InvokeAsync<bool>("jalrafen.mail.copyPreview",
                NoteName,
                (Marking is { } marking ? "<p><strong>" + WebUtility.HtmlEncode(marking) + "</strong></p>" : string.Empty)
                    + Markdown.ToHtml(cleaned),
                (Marking is { } mark ? mark + "\n\n" : string.Empty) + cleaned,
                Mention("email")).AsTask()
            : null;

        // Every await below interrupts this method, and a second click on the button would start a
        // second copy while the first is still preparing — two mail drafts, two sets of note
        // attachments.
        busy = true;
        try
        {
            // The copy was started before the first await: the clipboard belongs to the user
            // gesture that produced the click.
            var withNote = format == NoteEmailFormatDto.Markdown;
            // copy is null for the Markdown and File formats, which skip the clipboard.
            if (copy is not null)
            {
                if (await copy)
                {
                    notices.Add(L["MailPreviewCopied"]);
                }
                else
                {
                    // The client blocked the write. Say so, and carry the note in the link below instead.
                    withNote = true;
                    notices.Add(L["MailCopyFailed"]);
                }
            }

            // File format: pending edits are saved, then the note is downloaded from the server,
            // as a ZIP when it holds images, for the user to attach by hand.
            if (format == NoteEmailFormatDto.File)
            {
                await Flush();
                await DownloadFileAsync(HasImages);
                notices.Add(L["MailAttachFile"]);
            }

            // A failed PDF save adds no notice, and the mail still opens.
            if (attachPdf && await SavePdfAsync())
            {
                notices.Add(L["MailAttachPdf"]);
            }

            // Opened last, so the link reflects withNote after a failed copy and every download
            // has already started.
            await JS.InvokeVoidAsync("jalrafen.mail.open", MailtoHref(withNote));
            // Notices are joined with spaces; when there are none, the status banner is left
            // empty.
            message = notices.Count == 0 ? null : string.Join(' ', notices);
        }
        catch (ApiException ex)
        {
            // An ApiException raised on the way ends the run before the mail application opens.
            error = ex.Message;
        }
        catch (JSException)
        {
            // The mail client could not be opened.
            error = L["MailOpenFailed"];
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Saves the note as a PDF to attach, through the same prepared page Print uses, so the file
    /// carries the level banner, images and rendering of the note itself. The prepared page is
    /// removed once the shell reports the file saved.
    /// </summary>
    private async Task<bool> SavePdfAsync()
    {
        // Starts true, so a failure during prepare still runs the cleanup in finally. Only a false
        // answer from the shell skips it.
        var done = true;
        try
        {
            // Hands the rendered note, the optional vendor line and the level banner to the print
            // script. The banner holds the localized export stamp with the current time, plus a
            // private-note tag when IsPrivate is set.
            await JS.InvokeVoidAsync("jalrafen.print.prepare", NoteName, Markdown.ToHtml(NoteContent),
                Mention("pdf"),
                Hosting.ClassificationStore.PrintMarking(
                    level, string.Format(CultureInfo.CurrentCulture, L["PrintExported"], DateTime.Now)
                        + (IsPrivate ? " · " + L["PrivateNote"] : string.Empty)));
            // The shell's answer decides only whether cleanup runs here; the method returns true
            // either way.
            done = await Shell.SavePdfAsync(NoteName);
            return true;
        }
        catch (JSException)
        {
            // A pop-up blocker, or a shell with nothing that prints — the mail still goes.
            return false;
        }
        finally
        {
            if (done)
            {
                await JS.InvokeVoidAsync("jalrafen.print.cleanup");
            }
        }
    }

    /// <summary>
    /// Runs once per component instance. Its loads run one after another inside RunAsync, so the
    /// first ApiException skips the remaining loads and shows the error.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subject and tab are set before any await, so the first render already shows them.
        subject = NoteTitle;
        tab = IsAuthor ? ShareTab.Colleagues : ShareTab.Email;

        await RunAsync(async () =>
        {
            connections = await ExportsApi.ListConnectionsAsync();
            mailStatus = await MailApi.GetStatusAsync();
            showMention = await Branding.ShowAsync();
            classification = await Classifications.GetAsync(refresh: false);
            // Resolve maps the note's id to a level. The result drives every gate and marking in
            // the dialog.
            level = classification?.Resolve(ClassificationId);

            // A mail stamped with its level names the level in the subject too — the mark alone
            // stays inside the body, where a list of messages cannot show it.
            if (level is not null && classification?.Policy?.LabelEmails == true)
            {
                // Prefixing happens only here, so a subject the user edits afterwards is sent
                // exactly as typed.
                subject = ClassificationRules.WithPrefix(subject, level);
            }

            // Members are loaded only when the Colleagues tab can show them. Otherwise workspace
            // stays null, and a private note shows its own notice first.
            if (IsAuthor && !IsPrivate)
            {
                await LoadColleaguesAsync();
            }
        });
    }

    private async Task LoadColleaguesAsync()
    {
        // A personal workspace skips the share request and keeps an empty list.
        workspace = await WorkspacesApi.GetCurrentAsync();
        shares = workspace.IsPersonal
            ? new List<ShareDto>()
            : (await SharingApi.ListSharesAsync(NoteId)).ToList();
    }

    /// <summary>
    /// Switching tabs clears both banners, so a result from one target never shows on another.
    /// </summary>
    private Task SelectTabAsync(ShareTab selected)
    {
        tab = selected;
        message = null;
        error = null;

        // BookStack's books are fetched when its tab first opens.
        return selected == ShareTab.BookStack && Connection(ConnectorKindDto.BookStack) is not null && books.Count == 0
            ? RunAsync(async () => books = await ExportsApi.ListBooksAsync())
            : Task.CompletedTask;
    }

    /// <summary>
    /// The level variable here is the parsed share level, not the classification field of the same
    /// name. The empty Not shared value fails to parse, which removes the share.
    /// </summary>
    private Task SetShareAsync(Guid recipientId, ChangeEventArgs e) => RunAsync(async () =>
    {
        if (Enum.TryParse<ShareLevelDto>(e.Value?.ToString(), out var level))
        {
            await SharingApi.ShareAsync(NoteId, new ShareRequest(recipientId, level));
        }
        else
        {
            await SharingApi.UnshareAsync(NoteId, recipientId);
        }

        // The list is reloaded from the server after each change, so the select shows the stored
        // state.
        shares = (await SharingApi.ListSharesAsync(NoteId)).ToList();
        message = L["ShareUpdated"];
    });

    /// <summary>Asks the API for a short abstract of the saved note.</summary>
    private Task SummarizeAsync() => RunAsync(async () =>
    {
        // Flushes first, because the server summarizes its stored copy, not the editor's text.
        await Flush();
        var result = await AiApi.SummarizeAsync(NoteId);
        // The result overwrites the body shown in the textarea.
        summary = result.Summary;
    });

    private Task SendAsync() => RunAsync(async () =>
    {
        // The server mails its stored note, so unsaved edits are saved first.
        await Flush();
        // Recipients are copied into a new collection; a blank body goes as null, together with
        // the chosen format.
        await MailApi.SendNoteAsync(NoteId, new SendNoteEmailRequest([.. Recipients], subject,
            string.IsNullOrWhiteSpace(summary) ? null : summary, false, format));
        message = L["EmailSent"];
    });

    private Task ExportNextcloudAsync() => RunAsync(async () =>
    {
        // Flush runs even for formats rendered in the browser.
        await Flush();

        // A PDF or HTML rendering is produced here and travels as the file; Markdown makes the
        // server write the note from its own stored copy.
        byte[]? file = null;
        if (fileFormat != NoteFileFormatDto.Markdown)
        {
            // Task anchors are stripped and the level banner is built the same way as for the PDF
            // mail attachment.
            var cleaned = TaskMarkdown.StripAnchors(NoteContent);
            var banner = Hosting.ClassificationStore.PrintMarking(level,
                string.Format(CultureInfo.CurrentCulture, L["PrintExported"], DateTime.Now)
                    + (IsPrivate ? " · " + L["PrivateNote"] : string.Empty));
            try
            {
                // HTML comes back as a string and is encoded to UTF-8 bytes; PDF comes back as
                // bytes directly.
                file = fileFormat == NoteFileFormatDto.Html
                    ? System.Text.Encoding.UTF8.GetBytes(await JS.InvokeAsync<string>(
                        "jalrafen.noteFile.html", NoteName, Markdown.ToHtml(cleaned), Mention("pdf"), banner))
                    : await JS.InvokeAsync<byte[]>(
                        "jalrafen.noteFile.pdf", NoteName, Markdown.ToHtml(cleaned), Mention("pdf"), banner);
            }
            catch (JSException)
            {
                // A rendering failure stops before any upload, and RunAsync's finally still clears
                // busy.
                error = L["NoteFileFailed"];
                return;
            }
        }

        // For Markdown, file stays null, and only the folder and format are sent.
        var result = await ExportsApi.ExportToNextcloudAsync(NoteId,
            new NextcloudExportRequest(string.IsNullOrWhiteSpace(folder) ? null : folder, fileFormat, file));
        // Whether the target was created or updated chooses the message, and the returned location
        // is inserted into it.
        message = string.Format(CultureInfo.CurrentCulture,
            result.Updated ? L["ExportUpdated"] : L["ExportCreated"], result.Location);
    });

    private async Task SelectBookAsync(ChangeEventArgs e)
    {
        // A non-numeric value, or the dash option, gives zero.
        bookId = int.TryParse(e.Value?.ToString(), out var id) ? id : 0;
        chapterId = 0;
        // Chapters are cleared before loading, so a failed load leaves only the No chapter option.
        chapters = Array.Empty<ChapterDto>();
        if (bookId > 0)
        {
            await RunAsync(async () => chapters = await ExportsApi.ListChaptersAsync(bookId));
        }
    }

    private Task ExportBookStackAsync() => RunAsync(async () =>
    {
        await Flush();
        // A chapterId of zero is sent as null, which places the page in the book without a
        // chapter.
        var result = await ExportsApi.ExportToBookStackAsync(NoteId,
            new BookStackExportRequest(bookId, chapterId == 0 ? null : chapterId));
        message = string.Format(CultureInfo.CurrentCulture,
            result.Updated ? L["ExportUpdated"] : L["ExportCreated"], result.Location);
    });

    /// <summary>Downloads the note (saved version) as a single Markdown file.</summary>
    private Task DownloadAsync() => RunAsync(async () =>
    {
        // Downloads come from the server, so pending edits are saved first.
        await Flush();
        await DownloadFileAsync(false);
    });

    /// <summary>Downloads the note with its images, as a ZIP archive.</summary>
    private Task DownloadArchiveAsync() => RunAsync(async () =>
    {
        await Flush();
        await DownloadFileAsync(true);
    });

    private async Task DownloadFileAsync(bool archive)
    {
        // The archive path is used by the archive button and by the mail File format when the note
        // holds images.
        if (archive)
        {
            var zip = await ExportsApi.GetArchiveAsync(NoteId);
            // Archive content travels as bytes with the ZIP media type; the Markdown path passes
            // its content to a separate script function.
            await JS.InvokeVoidAsync("jalrafen.downloadBytes", zip.FileName, zip.Content, "application/zip");
        }
        else
        {
            var file = await ExportsApi.GetMarkdownAsync(NoteId);
            await JS.InvokeVoidAsync("jalrafen.download", file.FileName, file.Content);
        }
    }

    /// <summary>Persists pending editor changes before acting on them.</summary>
    private Task Flush() => BeforeSend?.Invoke() ?? Task.CompletedTask;

    /// <summary>Runs a remote action with a busy flag and uniform error reporting.</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Both banners are cleared before the action, so each result replaces the previous one.
        busy = true;
        error = null;
        message = null;
        try
        {
            // Exceptions other than ApiException reach the caller after finally has cleared busy.
            await action();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Cleared on every path, including early returns inside the action.
            busy = false;
        }
    }
}
