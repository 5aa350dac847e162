/*
 * Turns typed notes, a live browser recording or an imported audio file into an AI draft, which
 * the user reads, retitles and then saves as a note. A JS recorder module calls OnSegment or
 * OnSilentSegment for each closed chunk, and each chunk becomes a Part in the segments list. Parts
 * are transcribed through a single-slot semaphore, and the Done parts, sorted by index, form the
 * transcript. Stopping, importing or retrying waits until no part is pending, then calls
 * GenerateAsync on its own if nothing failed and something was heard. The component owns the JS
 * module, the .NET reference handed to it and the semaphore, and DisposeAsync releases all three.
 */
#nullable enable

using System.Globalization;
using JalraFen.Contracts;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Templates;
using JalraFen.UI.Components;
using JalraFen.UI.Localization;
using JalraFen.UI.Markdown;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace JalraFen.UI.Pages;

/// <summary>
/// Rough notes become a draft. The draft is generated, not filed: the person reads
/// it, and only then turns it into a note. Anything already saved stays as it is.
/// The same page captures the meeting itself when transcription is available:
/// the browser records in fixed chunks, each chunk is transcribed as it closes,
/// and the joined, timestamped transcript becomes the source alongside any typed
/// notes. An import path takes an existing audio file through the same transcription.
/// </summary>
[Authorize]
[Route("/quick-notes")]
public class QuickNotesPage : ComponentBase, IAsyncDisposable
{
    /// <summary>Length of each recorded chunk, in seconds.</summary>
    private const int SegmentSeconds = 300;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private MarkdownRenderer Markdown { get; set; } = null!;
    [Inject] private INotesApi NotesApi { get; set; } = null!;
    [Inject] private ITemplatesApi TemplatesApi { get; set; } = null!;
    [Inject] private ITranscriptionApi TranscriptionApi { get; set; } = null!;
    [Inject] private IAiApi AiApi { get; set; } = null!;

    /// <summary>
    /// Empty until OnInitializedAsync loads the list, so the template select first renders with
    /// only the no-template option.
    /// </summary>
    private IReadOnlyList<TemplateSummaryDto> templates = Array.Empty<TemplateSummaryDto>();
    private string notes = string.Empty;
    private string draftTitle = string.Empty;
    /// <summary>
    /// Holds one Part per recorded chunk or imported file, in the order the parts arrived. As soon
    /// as it holds any part, the record button, the import control and the language select are
    /// disabled, which limits the page to one capture.
    /// </summary>
    private readonly List<Part> segments = new();
    /// <summary>
    /// A single-slot semaphore, so at most one TranscribeAsync call talks to the transcription API
    /// at a time. The other chunks wait at WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim queue = new(1, 1);
    /// <summary>
    /// Stays null until loaded. CanGenerate reads a null status as configured, and the warning
    /// banner appears only for a loaded status whose Configured is false.
    /// </summary>
    private AiStatusDto? status;
    /// <summary>
    /// Null before loading or after a failed status call. Either null or Available false hides the
    /// whole recording section and skips loading the JS module.
    /// </summary>
    private TranscriptionStatusDto? transcription;
    private Guid? templateId;
    private AiDraftDto? draft;
    private bool busy;
    private bool attachTranscript = true;
    private string? error;
    /// <summary>Transcription language, or empty to let the model decide. Prefilled to the UI culture.</summary>
    private string language = "fr";
    /// <summary>
    /// The imported recorder module, set at most once by OnAfterRenderAsync. Start, pause, resume
    /// and stop all do nothing while it is null.
    /// </summary>
    private IJSObjectReference? recorder;
    /// <summary>
    /// Created on the first start and reused after that. It is handed to the module, which uses it
    /// to call OnSegment and OnSilentSegment, and DisposeAsync disposes it.
    /// </summary>
    private DotNetObjectReference<QuickNotesPage>? selfReference;
    /// <summary>
    /// These references are captured only while the recording panel is shown, that is, when
    /// recording is not Idle. StartRecordingAsync passes them to the module.
    /// </summary>
    private ElementReference clock;
    private ElementReference meter;
    private RecState recording = RecState.Idle;
    private bool recorderSupported;
    /// <summary>
    /// Together with recorderSupported, this limits module loading to one attempt. The record
    /// button stays disabled until support has been confirmed.
    /// </summary>
    private bool recorderChecked;

    /// <summary>
    /// Silent parts count as finished here, so the progress line treats them as done even though
    /// they add no text to Transcript.
    /// </summary>
    private int Done => segments.Count(s => s.Status is PartStatus.Done or PartStatus.Silent);
    private int Pending => segments.Count(s => s.Status == PartStatus.Pending);
    private int Failed => segments.Count(s => s.Status == PartStatus.Failed);
    /// <summary>
    /// Rebuilt on every access. Only Done parts are kept, sorted by Index. For example, if chunks 1
    /// and 0 arrive in that order and chunk 2 is silent, the result is chunk 0's segments followed
    /// by chunk 1's segments.
    /// </summary>
    private List<TranscriptSegmentDto> Transcript =>
        segments
            .OrderBy(s => s.Index)
            .Where(s => s.Status == PartStatus.Done)
            .SelectMany(s => s.Segments)
            .ToList();

    /// <summary>
    /// Adds up every part's Duration, including silent and failed parts. An imported part counts as
    /// 0 until its transcription fills in the duration.
    /// </summary>
    private double TotalSeconds => segments.Sum(s => s.Duration);

    /// <summary>
    /// Generation needs all of these: no work in progress, AI configured (or its status not yet
    /// loaded), recording idle, no pending chunk, and either a transcript or non-blank notes. Typed
    /// notes alone are enough when nothing was recorded.
    /// </summary>
    private bool CanGenerate =>
        !busy && (status?.Configured ?? true) && recording == RecState.Idle && Pending == 0 &&
        (Transcript.Count > 0 || !string.IsNullOrWhiteSpace(notes));

    /// <summary>
    /// The sequence numbers are fixed per source position and are not counted per element. Each
    /// template option in the loop reuses 179 to 181, which lets the renderer match elements
    /// between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["QuickNotes"].Value);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display: flex; flex-direction: column; gap: 16px");

        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "style", "font-size: 26px; display: flex; gap: 10px; align-items: center");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "sparkle");
        builder.CloseComponent();
        builder.AddContent(13, L["QuickNotes"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "an-muted");
        builder.AddAttribute(17, "style", "margin: 6px 0 0");
        builder.AddContent(18, L["QuickNotesIntro"].Value);
        builder.CloseElement();
        builder.CloseElement();

        if (status is { Configured: false })
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "an-banner warn");
            builder.AddAttribute(21, "role", "status");
            builder.OpenElement(22, "span");
            builder.AddContent(23, L["AiNotConfiguredHelp"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n");
            builder.OpenElement(25, "a");
            builder.AddAttribute(26, "class", "an-btn sm");
            builder.AddAttribute(27, "href", "settings");
            builder.AddContent(28, L["ConfigureAi"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "an-quick");

        builder.OpenElement(31, "section");
        builder.AddAttribute(32, "class", "an-card sm an-quick-input");

        if (transcription is { Available: true })
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "an-rec");
            builder.AddAttribute(35, "role", "group");
            builder.AddAttribute(36, "aria-label", L["AudioLabel"].Value);

            // While idle, the section offers record, import and language choice. During recording,
            // pause and finishing, it shows the live status, clock, meter and controls instead.
            if (recording == RecState.Idle)
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "an-rec-row");

                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "type", "button");
                builder.AddAttribute(41, "class", "an-btn primary");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRecordingAsync));
                // Disabled while busy, before the module has confirmed support, or once any part
                // exists.
                builder.AddAttribute(43, "disabled", busy || !recorderSupported || segments.Count > 0);
                builder.OpenComponent<Icon>(44);
                builder.AddComponentParameter(45, "Name", "mic");
                builder.CloseComponent();
                builder.AddContent(46, L["RecordMeeting"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(47, "\n");

                builder.OpenElement(48, "label");
                // The "disabled" class on the label only changes how it looks. The InputFile
                // itself is disabled further down under the same conditions.
                builder.AddAttribute(49, "class", "an-btn an-rec-import " + (busy || segments.Count > 0 ? "disabled" : null));
                builder.OpenComponent<Icon>(50);
                builder.AddComponentParameter(51, "Name", "download");
                builder.CloseComponent();
                builder.AddContent(52, L["ImportAudio"].Value);
                builder.AddMarkupContent(53, "\n");
                builder.OpenComponent<InputFile>(54);
                builder.AddComponentParameter(55, "class", "visually-hidden");
                builder.AddComponentParameter(56, "accept", "audio/*,.m4a,.mp3,.wav,.webm,.ogg,.flac");
                builder.AddComponentParameter(57, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportAsync));
                builder.AddComponentParameter(58, "disabled", busy || segments.Count > 0);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n");

                builder.OpenElement(60, "label");
                builder.AddAttribute(61, "class", "an-field an-rec-lang");
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "visually-hidden");
                builder.AddContent(64, L["SpokenLanguage"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n");
                builder.OpenElement(66, "select");
                builder.AddAttribute(67, "class", "an-select");
                builder.AddAttribute(68, "title", L["SpokenLanguage"].Value);
                // Locked once any part exists, so every chunk of one capture is sent with the same
                // language setting.
                builder.AddAttribute(69, "disabled", segments.Count > 0);
                builder.AddAttribute(70, "value", BindConverter.FormatValue(language));
                builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => language = value, language));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(72, "option");
                builder.AddAttribute(73, "value", "fr");
                builder.AddContent(74, L["LangFrench"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n");
                builder.OpenElement(76, "option");
                builder.AddAttribute(77, "value", "en");
                builder.AddContent(78, L["LangEnglish"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(79, "\n");
                builder.OpenElement(80, "option");
                // The empty value sets language to an empty string, which TranscribeAsync sends as
                // null so the model detects the language.
                builder.AddAttribute(81, "value");
                builder.AddContent(82, L["LangAuto"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(83, "\n");
                builder.OpenElement(84, "p");
                builder.AddAttribute(85, "class", "an-muted an-rec-hint");
                builder.AddContent(86, L["ImportAudioHint"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "an-rec-row an-rec-status");
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "an-rec-dot " + (recording == RecState.Paused ? "paused" : null));
                builder.AddAttribute(91, "aria-hidden", "true");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n");
                builder.OpenElement(93, "strong");
                builder.AddContent(94, (recording == RecState.Paused ? L["RecordingPaused"] : L["RecordingNow"]).Value);
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n");
                builder.OpenElement(96, "span");
                builder.AddAttribute(97, "class", "an-rec-clock");
                builder.AddAttribute(98, "role", "timer");
                builder.AddElementReferenceCapture(99, value => clock = value);
                // This is placeholder text until recording starts; the clock element captured here
                // is passed to the module in StartRecordingAsync.
                builder.AddContent(100, "00:00:00");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n");

                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "an-rec-meter");
                builder.AddAttribute(104, "aria-hidden", "true");
                builder.OpenElement(105, "span");
                builder.AddElementReferenceCapture(106, value => meter = value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n");

                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "an-rec-row");
                if (recording == RecState.Paused)
                {
                    builder.OpenElement(110, "button");
                    builder.AddAttribute(111, "type", "button");
                    builder.AddAttribute(112, "class", "an-btn");
                    builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResumeAsync));
                    builder.AddContent(114, L["ResumeRecording"].Value);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(115, "button");
                    builder.AddAttribute(116, "type", "button");
                    builder.AddAttribute(117, "class", "an-btn");
                    builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PauseAsync));
                    // In Finishing, both pause and stop are disabled, so stop cannot be sent a
                    // second time while the first stop call is still running.
                    builder.AddAttribute(119, "disabled", recording == RecState.Finishing);
                    builder.AddContent(120, L["PauseRecording"].Value);
                    builder.CloseElement();
                }

                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "class", "an-btn primary an-rec-stop");
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopRecordingAsync));
                builder.AddAttribute(125, "disabled", recording == RecState.Finishing);
                builder.AddContent(126, L["StopAndDraft"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (segments.Count > 0)
            {
                builder.OpenElement(127, "p");
                builder.AddAttribute(128, "class", "an-rec-progress");
                builder.AddAttribute(129, "role", "status");
                if (Pending > 0)
                {
                    builder.OpenElement(130, "span");
                    builder.AddContent(131, L["Transcribing"].Value);
                    builder.CloseElement();
                }

                builder.OpenElement(132, "span");
                // Done includes silent parts. For example, with three parts where one is silent,
                // one is done and one is pending, the values passed are 2 and 3.
                builder.AddContent(133, string.Format(CultureInfo.CurrentCulture, L["TranscribedParts"].Value, Done, segments.Count));
                builder.CloseElement();

                if (Failed > 0)
                {
                    builder.OpenElement(134, "span");
                    builder.AddAttribute(135, "class", "an-rec-failed");
                    builder.AddContent(136, string.Format(CultureInfo.CurrentCulture, L["FailedParts"].Value, Failed));
                    builder.CloseElement();
                    builder.AddMarkupContent(137, "\n");
                    builder.OpenElement(138, "button");
                    builder.AddAttribute(139, "type", "button");
                    builder.AddAttribute(140, "class", "an-btn sm");
                    builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryFailedAsync));
                    builder.AddContent(142, L["RetryFailed"].Value);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(143, "p");
            builder.AddAttribute(144, "class", "an-muted an-rec-hint");
            // Both quota values are shown in Duration's format, for example "1 h 15" for 4500
            // seconds.
            builder.AddContent(145, string.Format(CultureInfo.CurrentCulture, L["TranscriptionQuota"].Value,
                Duration(transcription.SecondsUsed), Duration(transcription.SecondsLimit)));
            builder.CloseElement();
            builder.AddMarkupContent(146, "\n");
            builder.OpenElement(147, "p");
            builder.AddAttribute(148, "class", "an-rec-consent");
            builder.AddAttribute(149, "role", "note");
            builder.AddContent(150, L["RecordConsent"].Value);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(151, "label");
        builder.AddAttribute(152, "class", "an-field");
        builder.AddAttribute(153, "style", "flex: 1");
        builder.OpenElement(154, "span");
        // When transcription is available, the label marks the typed notes as optional, because a
        // recording can be the source by itself.
        builder.AddContent(155, (transcription is { Available: true } ? L["NotesOptional"] : L["QuickNotesLabel"]).Value);
        builder.CloseElement();
        builder.AddMarkupContent(156, "\n");
        builder.OpenElement(157, "textarea");
        builder.AddAttribute(158, "class", "an-input mono");
        builder.AddAttribute(159, "rows", "14");
        builder.AddAttribute(160, "maxlength", "30000");
        builder.AddAttribute(161, "spellcheck", "true");
        builder.AddAttribute(162, "value", BindConverter.FormatValue(notes));
        builder.AddAttribute(163, "oninput", EventCallback.Factory.CreateBinder(this, value => notes = value, notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(164, "\n");

        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "an-quick-options");
        builder.OpenElement(167, "label");
        builder.AddAttribute(168, "class", "an-field");
        builder.OpenElement(169, "span");
        builder.AddContent(170, L["FromTemplate"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(171, "\n");
        builder.OpenElement(172, "select");
        builder.AddAttribute(173, "class", "an-select");
        builder.AddAttribute(174, "value", BindConverter.FormatValue(templateId));
        // The empty first option binds to null, which means the draft is generated without a
        // template.
        builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, value => templateId = value, templateId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(176, "option");
        builder.AddAttribute(177, "value");
        builder.AddContent(178, L["NoTemplate"].Value);
        builder.CloseElement();
        foreach (var template in templates)
        {
            builder.OpenElement(179, "option");
            builder.AddAttribute(180, "value", template.Id);
            builder.AddContent(181, template.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(182, "\n");
        builder.OpenElement(183, "button");
        builder.AddAttribute(184, "type", "button");
        builder.AddAttribute(185, "class", "an-btn ai");
        builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateAsync));
        builder.AddAttribute(187, "disabled", !CanGenerate);
        builder.OpenComponent<Icon>(188);
        builder.AddComponentParameter(189, "Name", "sparkle");
        builder.CloseComponent();
        builder.AddContent(190, (busy ? L["AiWorking"] : L["Generate"]).Value);
        builder.CloseElement();
        builder.CloseElement();

        if (error is not null)
        {
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "an-banner bad");
            builder.AddAttribute(193, "role", "alert");
            builder.AddContent(194, error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(195, "\n\n");

        builder.OpenElement(196, "section");
        builder.AddAttribute(197, "class", "an-card sm an-quick-result");
        builder.AddAttribute(198, "aria-live", "polite");
        builder.OpenElement(199, "h2");
        builder.AddContent(200, L["Result"].Value);
        builder.CloseElement();

        if (draft is not null)
        {
            builder.OpenElement(201, "label");
            builder.AddAttribute(202, "class", "an-field");
            builder.OpenElement(203, "span");
            builder.AddContent(204, L["Title"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(205, "\n");
            builder.OpenElement(206, "input");
            builder.AddAttribute(207, "class", "an-input");
            builder.AddAttribute(208, "maxlength", "300");
            builder.AddAttribute(209, "value", BindConverter.FormatValue(draftTitle));
            builder.AddAttribute(210, "onchange", EventCallback.Factory.CreateBinder(this, value => draftTitle = value, draftTitle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(211, "\n");

            builder.OpenElement(212, "article");
            builder.AddAttribute(213, "class", "an-md an-preview bordered");
            // MarkdownRenderer turns the draft content into HTML, and the result is inserted as
            // raw markup.
            builder.AddContent(214, (MarkupString)Markdown.ToHtml(draft.Content));
            builder.CloseElement();

            // The checkbox is shown only when there is a transcript to attach. CreateNoteAsync
            // checks the same two conditions before appending it.
            if (Transcript.Count > 0)
            {
                builder.OpenElement(215, "label");
                builder.AddAttribute(216, "class", "an-check");
                builder.OpenElement(217, "input");
                builder.AddAttribute(218, "type", "checkbox");
                builder.AddAttribute(219, "checked", BindConverter.FormatValue(attachTranscript));
                builder.AddAttribute(220, "onchange", EventCallback.Factory.CreateBinder(this, value => attachTranscript = value, attachTranscript));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(221, "\n");
                builder.OpenElement(222, "span");
                builder.AddContent(223, L["AttachTranscript"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(224, "button");
            builder.AddAttribute(225, "type", "button");
            builder.AddAttribute(226, "class", "an-btn primary");
            builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNoteAsync));
            builder.AddAttribute(228, "disabled", busy);
            builder.AddContent(229, L["CreateNote"].Value);
            builder.CloseElement();
        }

        if (Transcript.Count > 0)
        {
            builder.OpenElement(230, "details");
            builder.AddAttribute(231, "class", "an-transcript");
            // The transcript starts expanded until a draft exists, and starts collapsed once the
            // draft is shown above it.
            builder.AddAttribute(232, "open", draft is null);
            builder.OpenElement(233, "summary");
            builder.AddContent(234, L["TranscriptTitle"].Value);
            builder.AddMarkupContent(235, " · ");
            builder.AddContent(236, Duration(TotalSeconds));
            builder.CloseElement();
            builder.AddMarkupContent(237, "\n");
            builder.OpenElement(238, "ol");
            foreach (var segment in Transcript)
            {
                builder.OpenElement(239, "li");
                builder.OpenElement(240, "time");
                builder.AddContent(241, TranscriptFormat.Timestamp(segment.Start));
                builder.CloseElement();
                builder.AddContent(242, " ");
                builder.AddContent(243, segment.Text);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Any UI culture other than English maps to "fr". For example, de-DE gives "fr" and en-GB
        // gives "en".
        language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "fr";
        status = await AiApi.GetStatusAsync();
        templates = await TemplatesApi.ListAsync();
        // Preselects the first template named exactly "Réunion" or "Meeting". If there is none,
        // templateId stays null.
        templateId = templates.FirstOrDefault(t => t.Name is "Réunion" or "Meeting")?.Id;

        // A failed transcription status call leaves the page usable for typed notes only, because
        // a null status hides the recorder.
        try
        {
            transcription = await TranscriptionApi.GetStatusAsync();
        }
        catch (ApiException)
        {
            transcription = null;
        }
    }

    /// <summary>
    /// Runs after every render but does work only once, and only after a transcription status with
    /// Available true has been loaded.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (recorderChecked || transcription is not { Available: true })
        {
            return;
        }

        // One attempt either way: a module that fails to load is not tried
        // again on every later render.
        recorderChecked = true;

        try
        {
            recorder = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/JalraFen.UI/js/recorder.js");
            recorderSupported = await recorder.InvokeAsync<bool>("supported");
            // Needed because recorderSupported changes after a render has already happened, and
            // the record button's disabled state depends on it.
            StateHasChanged();
        }
        catch (JSException)
        {
            recorderSupported = false;
        }
    }

    private async Task StartRecordingAsync()
    {
        if (recorder is null)
        {
            return;
        }

        // Clears any earlier error before a new attempt, so a stale message does not stay above a
        // recording that has started.
        error = null;
        selfReference ??= DotNetObjectReference.Create(this);
        // Switching to Recording and rendering before the JS call makes the clock and meter
        // elements exist. Task.Yield lets that render run, so the element references are captured
        // before they are passed to the module.
        recording = RecState.Recording;
        StateHasChanged();
        await Task.Yield();

        try
        {
            // Passes the callback reference, the two display elements and the chunk length in
            // seconds. The module closes a chunk every SegmentSeconds, which is 300.
            await recorder.InvokeAsync<string>("start", selfReference, meter, clock, SegmentSeconds);
        }
        catch (JSException e)
        {
            recording = RecState.Idle;
            // The exception message decides the error text: "NotAllowedError" or any "Permission"
            // maps to MicDenied, "NotFoundError" maps to MicMissing, and anything else maps to
            // RecorderUnsupported. The state goes back to Idle so the start controls reappear.
            error = e.Message.Contains("NotAllowedError", StringComparison.Ordinal) ||
                    e.Message.Contains("Permission", StringComparison.OrdinalIgnoreCase)
                ? L["MicDenied"]
                : e.Message.Contains("NotFoundError", StringComparison.Ordinal)
                    ? L["MicMissing"]
                    : L["RecorderUnsupported"];
        }
    }

    /// <summary>
    /// The state changes only after the module call returns. If the call throws, the exception
    /// propagates and the displayed state is left as it was.
    /// </summary>
    private async Task PauseAsync()
    {
        if (recorder is not null)
        {
            await recorder.InvokeVoidAsync("pause");
            recording = RecState.Paused;
        }
    }

    private async Task ResumeAsync()
    {
        if (recorder is not null)
        {
            await recorder.InvokeVoidAsync("resume");
            recording = RecState.Recording;
        }
    }

    private async Task StopRecordingAsync()
    {
        if (recorder is null)
        {
            return;
        }

        // Finishing disables pause and stop while the module closes the last chunk.
        recording = RecState.Finishing;

        await recorder.InvokeVoidAsync("stop");
        recording = RecState.Idle;

        // The draft is attempted only after every pending chunk is resolved. DraftWhenReadyAsync
        // then decides whether a draft can be made automatically.
        await WhenTranscribedAsync();
        await DraftWhenReadyAsync();
    }

    /// <summary>Called by the recorder module for every closed chunk.</summary>
    [JSInvokable]
    public Task OnSegment(int index, double offset, double duration, string contentType, byte[] audio)
    {
        // A recorded chunk arrives with its duration already known, so TranscribeAsync only has to
        // fill in its segments.
        var part = new Part { Index = index, Offset = offset, Duration = duration, ContentType = contentType, Audio = audio, Status = PartStatus.Pending };
        segments.Add(part);
        // Not awaited, so the module's callback returns without waiting for transcription.
        // TranscribeAsync catches API errors itself and marks the part Failed.
        _ = TranscribeAsync(part);
        // InvokeAsync runs the re-render on the component's dispatcher, because this method is
        // entered from JS interop.
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>Called by the recorder module for a chunk with nothing to transcribe.</summary>
    [JSInvokable]
    public Task OnSilentSegment(int index, double offset, double duration)
    {
        // A silent chunk carries no audio and is never sent for transcription. It counts toward
        // Done and TotalSeconds but adds no text to Transcript.
        segments.Add(new Part { Index = index, Offset = offset, Duration = duration, Status = PartStatus.Silent });
        return InvokeAsync(StateHasChanged);
    }

    private async Task ImportAsync(InputFileChangeEventArgs e)
    {
        error = null;
        var file = e.File;

        // The size is checked before any bytes are read. Here transcription is non-null, because
        // the import control is rendered only inside the Available block.
        if (file.Size > transcription!.MaxFileBytes)
        {
            error = L["AudioTooLarge"];
            return;
        }

        busy = true;

        try
        {
            using var buffer = new MemoryStream();
            // The same limit is passed to OpenReadStream, so a stream larger than MaxFileBytes is
            // not read past the limit.
            await using (var source = file.OpenReadStream(transcription.MaxFileBytes))
            {
                await source.CopyToAsync(buffer);
            }

            // Duration is left at 0 because the file's length is not known here. TranscribeAsync
            // derives it from the API result.
            var part = new Part
            {
                Index = 0,
                Offset = 0d,
                ContentType = string.IsNullOrEmpty(file.ContentType) ? GuessType(file.Name) : file.ContentType,
                Audio = buffer.ToArray(),
                Status = PartStatus.Pending,
            };
            segments.Add(part);
            StateHasChanged();
            // Unlike recorded chunks, an import is awaited, so busy stays true for the whole
            // upload and transcription.
            await TranscribeAsync(part);
        }
        finally
        {
            busy = false;
        }

        // Runs after busy is cleared, because GenerateAsync sets busy again. A failed import stops
        // here, because DraftWhenReadyAsync returns while any part is Failed.
        await DraftWhenReadyAsync();
    }

    private async Task TranscribeAsync(Part part)
    {
        await queue.WaitAsync();

        try
        {
            // The upload is named from the part index. An empty language is sent as null, and the
            // offset is passed along with the audio.
            var result = await TranscriptionApi.TranscribeAsync(
                $"part-{part.Index}", part.ContentType, part.Audio!,
                string.IsNullOrEmpty(language) ? null : language, part.Offset);

            part.Segments = result.Segments;
            part.Status = PartStatus.Done;
            // Audio is dropped only on success. A failed part keeps its bytes so RetryFailedAsync
            // can send them again.
            part.Audio = null;

            // For imports, Duration comes from the result. For example, Offset 0 and
            // DurationSeconds 1830.5 give 1830.5, and Math.Max keeps the value at or above 0.
            if (part.Duration <= 0d)
            {
                part.Duration = Math.Max(0d, result.DurationSeconds - part.Offset);
            }
        }
        catch (ApiException e)
        {
            // Only the failing span is lost; recording carries on beside it.
            part.Status = PartStatus.Failed;
            // Each failure replaces the error text, so only the last failure's message is shown.
            error = e.Message;
        }
        finally
        {
            // The slot is released before rendering, so the next waiting chunk can start while the
            // progress line updates.
            queue.Release();
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Takes a snapshot with ToList, because TranscribeAsync changes each part's status while the
    /// loop runs. Failed parts are retried one after another, and only those that still hold audio
    /// are sent.
    /// </summary>
    private async Task RetryFailedAsync()
    {
        error = null;

        foreach (var part in segments.Where(s => s.Status == PartStatus.Failed && s.Audio is not null).ToList())
        {
            part.Status = PartStatus.Pending;
            await TranscribeAsync(part);
        }

        await DraftWhenReadyAsync();
    }

    /// <summary>Waits until no part is still being transcribed.</summary>
    private async Task WhenTranscribedAsync()
    {
        // Task.Delay takes milliseconds, so this checks every 300 ms. It returns only once Pending
        // reaches zero and has no time limit.
        while (Pending > 0)
        {
            await Task.Delay(SegmentSeconds);
        }
    }

    private async Task DraftWhenReadyAsync()
    {
        // Does nothing while any part is pending or failed, or when nothing was captured. After a
        // failure, the user retries, or uses Generate once no part is pending.
        if (Pending > 0 || Failed > 0 || segments.Count == 0)
        {
            return;
        }

        // Reached when every part is silent or returned no segments. In that case no draft is
        // requested and NothingHeard is shown.
        if (Transcript.Count == 0)
        {
            error = L["NothingHeard"];
            return;
        }

        await GenerateAsync();
    }

    private async Task GenerateAsync()
    {
        busy = true;
        error = null;

        try
        {
            // A transcript takes priority: it is sent as text together with the typed notes. Only
            // when there is no transcript are the notes sent alone.
            draft = Transcript.Count > 0
                ? await AiApi.DraftFromTranscriptAsync(new TranscriptDraftRequest(TranscriptFormat.ToText(Transcript), notes, templateId))
                : await AiApi.DraftFromQuickNotesAsync(new QuickNotesRequest(notes, templateId));
            // The title is copied so the user can edit it without changing the draft, and
            // CreateNoteAsync uses the edited copy.
            draftTitle = draft.Title;
        }
        catch (ApiException e)
        {
            error = e.Message;
        }
        finally
        {
            busy = false;
        }

        // Refresh the transcription quota shown on the page.
        if (transcription is { Available: true } && Transcript.Count > 0)
        {
            try
            {
                transcription = await TranscriptionApi.GetStatusAsync();
            }
            catch (ApiException)
            {
                // Quota accounting is advisory here; the draft is already made.
            }
        }
    }

    private async Task CreateNoteAsync()
    {
        if (draft is null)
        {
            return;
        }

        busy = true;

        try
        {
            var content = draft.Content;
            // The transcript is appended as a Markdown section with one line per segment and its
            // timestamp in bold, for example "**00:05:12** text".
            if (attachTranscript && Transcript.Count > 0)
            {
                content += $"\n\n## {L["TranscriptTitle"]}\n\n" +
                           string.Join("\n", Transcript.Select(s => $"**{TranscriptFormat.Timestamp(s.Start)}** {s.Text}"));
            }

            var note = await NotesApi.CreateAsync(
                new CreateNoteRequest(draftTitle, content, null, templateId, DateTimeOffset.Now, null));
            // On success, busy is never reset, so the buttons stay disabled while the page
            // navigates to the new note.
            Navigation.NavigateTo($"notes/{note.Id}");
        }
        catch (ApiException e)
        {
            error = e.Message;
            // Only the failure path clears busy, which re-enables Create note so the user can try
            // again.
            busy = false;
        }
    }

    private static string Duration(double seconds)
    {
        var value = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        // For example, 4500 s gives 1 h 15 min and shows "1 h 15", 3600 s shows "1 h 00", and 90 s
        // rounds 1.5 minutes to "2 min". Negative input is clamped to 0 and shows "0 min".
        return value.TotalHours >= 1d
            ? $"{(int)value.TotalHours} h {value.Minutes:00}"
            : $"{Math.Max(0, (int)Math.Round(value.TotalMinutes))} min";
    }

    private static string GuessType(string name)
    {
        // Used only when the browser gave no content type. The extension is lower-cased, so
        // "Talk.MP3" gives "audio/mpeg", and any unlisted extension falls back to "audio/webm".
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".m4a" => "audio/mp4",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".flac" => "audio/flac",
            ".mp4" => "video/mp4",
            _ => "audio/webm",
        };
    }

    public async ValueTask DisposeAsync()
    {
        if (recorder is not null)
        {
            try
            {
                // An active, paused or finishing recording is cancelled before the module is
                // released.
                if (recording != RecState.Idle)
                {
                    await recorder.InvokeVoidAsync("cancel");
                }

                await recorder.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The circuit is already gone; the module was discarded with it.
            }
        }

        // Both are disposed whether or not a module was ever loaded.
        selfReference?.Dispose();
        queue.Dispose();
    }

    /// <summary>
    /// Holds one recorded chunk or imported file while it moves from Pending to Done, Silent or
    /// Failed. TranscribeAsync changes its status, duration, audio and segments in place.
    /// </summary>
    private sealed class Part
    {
        public int Index { get; init; }
        /// <summary>
        /// Seconds from the start of the recording to the start of this chunk. TranscribeAsync
        /// passes it to the transcription call, and an imported file uses 0.
        /// </summary>
        public double Offset { get; init; }
        /// <summary>
        /// Known on arrival for recorded chunks. It stays 0 for an import until TranscribeAsync
        /// sets it from the result.
        /// </summary>
        public double Duration { get; set; }
        public string ContentType { get; init; } = string.Empty;
        /// <summary>
        /// Set to null once transcription succeeds. RetryFailedAsync resends only parts that still
        /// hold audio.
        /// </summary>
        public byte[]? Audio { get; set; }
        public PartStatus Status { get; set; }
        public IReadOnlyList<TranscriptSegmentDto> Segments { get; set; } = Array.Empty<TranscriptSegmentDto>();
    }

    /// <summary>
    /// Finishing covers the time between pressing stop and the module's stop call returning.
    /// </summary>
    private enum RecState
    {
        Idle,
        Recording,
        Paused,
        Finishing,
    }

    /// <summary>
    /// Pending parts block drafting and Failed parts block the automatic draft. Silent and Done
    /// both count as finished, but only Done parts add segments to Transcript.
    /// </summary>
    private enum PartStatus
    {
        Pending,
        Done,
        Silent,
        Failed,
    }
}
