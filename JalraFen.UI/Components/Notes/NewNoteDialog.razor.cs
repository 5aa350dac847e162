/*
 * Builds a two-step Blazor dialog for starting a note. In the first step the user picks a blank
 * note or a template. In the second step the user chooses how to reuse the folder's previous note
 * and which open tasks to carry over. OnInitializedAsync starts the folder-context and AI-status
 * requests and awaits the template list. PickAsync then waits for the context and either raises
 * OnCreate at once or moves to the Prepare step with tasks preselected. CreateAsync turns the
 * shared state (templateId, previousMode, selected, context) into a NewNoteChoice, and the parent
 * receives it through OnCreate.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Templates;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Globalization;

namespace JalraFen.UI.Components.Notes;

/// <summary>
/// Markup is produced directly in BuildRenderTree. Each sequence number is a fixed constant so
/// Blazor's diff can match frames between renders. Any new element needs its own unused number, and
/// existing numbers should not be shifted.
/// </summary>
public class NewNoteDialog : ComponentBase
{
    /// <summary>
    /// Every visible string is read through this localizer's Value, and some of those strings are
    /// also used as composite format patterns.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IAiApi AiApi { get; set; } = default!;
    [Inject] private INotesApi NotesApi { get; set; } = default!;
    [Inject] private ITemplatesApi TemplatesApi { get; set; } = default!;
    /// <summary>
    /// Set by the parent. It disables the dialog's buttons and, for the AI modes, switches the
    /// footer status text to the summarizing message.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// When null, the context is NewNoteContextDto.Empty and AI is taken as unavailable without
    /// calling the AI API.
    /// </summary>
    [Parameter] public Guid? FolderId { get; set; }
    /// <summary>
    /// Receives the chosen template id (null for a blank note) and the preparation, which is null
    /// when nothing is to be carried over.
    /// </summary>
    [Parameter] public EventCallback<NewNoteChoice> OnCreate { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Null until the template list arrives. While it is null, the list shows a Loading row after
    /// the blank-note entry.
    /// </summary>
    private IReadOnlyList<TemplateSummaryDto>? templates;
    /// <summary>
    /// Assigned in OnInitializedAsync but not awaited there, so picking waits on it in PickAsync.
    /// PickAsync still treats null as an empty context.
    /// </summary>
    private Task<NewNoteContextDto> contextLoad = null!;
    /// <summary>
    /// Filled on the first pick whose context has content and kept afterwards. Going Back and
    /// picking again therefore keeps the same context, mode and task selection.
    /// </summary>
    private NewNoteContextDto? context;
    private Step step = Step.Template;
    /// <summary>
    /// The template from the last pick. It survives Back and is sent by both Skip and Create.
    /// </summary>
    private Guid? templateId;
    /// <summary>
    /// True while PickAsync waits for the context, so the pick buttons stay disabled and a second
    /// pick cannot start meanwhile.
    /// </summary>
    private bool waiting;
    /// <summary>
    /// Starts at None; the radio buttons change it through their onchange callbacks.
    /// </summary>
    private PreviousNoteMode previousMode = PreviousNoteMode.None;
    /// <summary>
    /// Ids of open tasks to carry over. It is filled only from context.OpenTasks, so it can never
    /// hold more ids than there are tasks.
    /// </summary>
    private readonly HashSet<Guid> selected = [];
    /// <summary>
    /// Stays false until the status check finishes, and it gates both summarize options.
    /// </summary>
    private bool aiAvailable;

    /// <summary>
    /// Template is the picker list and Prepare is the carry-over form. The dialog's CSS class and
    /// its heading both depend on this value.
    /// </summary>
    private enum Step
    {
        Template = 0,
        Prepare = 1,
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The current culture formats every date here with the short pattern "d" and fills the
        // localized format strings.
        var culture = CultureInfo.CurrentCulture;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "an-overlay");
        // Clicking the dimmed overlay closes the dialog by raising OnClose.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenElement(3, "section");
        // When the step is not Prepare the null concatenates to nothing, which leaves the class as
        // "an-dialog " with a trailing space.
        builder.AddAttribute(4, "class", "an-dialog " + (step == Step.Prepare ? "an-prepare" : null));
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "new-note-title");
        // Stops clicks inside the dialog from bubbling up to the overlay's onclick, which would
        // otherwise close it.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "an-dialog-head");
        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "id", "new-note-title");
        // The id set just below matches the section's aria-labelledby, so the heading names the
        // dialog for assistive technology.
        builder.AddContent(13, step == Step.Prepare ? L["PrepareNote"].Value : L["ChooseTemplate"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n            ");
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

        // Template step: one blank-note entry first, then one entry per template.
        if (step == Step.Template)
        {
            builder.OpenElement(22, "ul");
            builder.AddAttribute(23, "class", "an-pick-list");
            builder.OpenElement(24, "li");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "an-pick");
            // The blank note passes a null template id to PickAsync.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(null)));
            // Disabled while the parent is busy or while a pick is still waiting for the context.
            builder.AddAttribute(29, "disabled", Busy || waiting);
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "an-pick-icon");
            builder.OpenComponent<Icon>(32);
            builder.AddComponentParameter(33, "Name", "notes");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                        ");
            builder.OpenElement(35, "span");
            builder.OpenElement(36, "strong");
            builder.AddContent(37, L["BlankNote"].Value);
            builder.CloseElement();
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "an-muted");
            builder.AddContent(40, L["BlankNoteDesc"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (templates is null)
            {
                builder.OpenElement(41, "li");
                builder.AddAttribute(42, "class", "an-muted an-pad");
                builder.AddContent(43, L["Loading"].Value);
                builder.CloseElement();
            }
            else
            {
                foreach (var template in templates)
                {
                    builder.OpenElement(44, "li");
                    builder.OpenElement(45, "button");
                    builder.AddAttribute(46, "type", "button");
                    builder.AddAttribute(47, "class", "an-pick");
                    // The foreach variable is fresh on each iteration, so each button's lambda
                    // captures the id of its own template.
                    builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(template.Id)));
                    builder.AddAttribute(49, "disabled", Busy || waiting);
                    builder.OpenElement(50, "span");
                    builder.AddAttribute(51, "class", "an-pick-icon");
                    builder.OpenComponent<Icon>(52);
                    builder.AddComponentParameter(53, "Name", "templates");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(54, "\n                                ");
                    builder.OpenElement(55, "span");
                    builder.OpenElement(56, "strong");
                    builder.AddContent(57, template.Name);
                    builder.CloseElement();
                    builder.OpenElement(58, "span");
                    builder.AddAttribute(59, "class", "an-muted");
                    builder.AddContent(60, template.Description);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(61, "\n            ");
            builder.OpenElement(62, "footer");
            builder.AddAttribute(63, "class", "an-dialog-foot");
            builder.OpenElement(64, "a");
            // A relative href, resolved against the app's base address.
            builder.AddAttribute(65, "href", "templates");
            builder.AddContent(66, L["ManageTemplates"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (context is not null)
        {
            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "an-dialog-body an-stack");

            // The block for reusing the previous note appears only when the context reports a
            // previous note.
            var previous = context.Previous;
            if (previous is not null)
            {
                builder.OpenElement(69, "fieldset");
                builder.AddAttribute(70, "class", "an-prepare-block");
                builder.OpenElement(71, "legend");
                builder.AddContent(72, L["PreparePrevious"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(73, "\n                        ");
                builder.OpenElement(74, "p");
                builder.AddAttribute(75, "class", "an-muted sm");
                // The format arguments are the title, the creation date in local time in short
                // date form, and PreviousCount, in that order.
                builder.AddContent(76, string.Format(culture, L["PrepareLastNote"].Value, previous.Title,
                    previous.CreatedAt.ToLocalTime().ToString("d", culture), context.PreviousCount));
                builder.CloseElement();
                builder.AddMarkupContent(77, "\n                        ");
                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "an-prepare-choices");

                builder.OpenElement(80, "label");
                builder.AddAttribute(81, "class", "an-prepare-choice");
                builder.OpenElement(82, "input");
                builder.AddAttribute(83, "type", "radio");
                builder.AddAttribute(84, "name", "prepare-previous");
                builder.AddAttribute(85, "checked", previousMode == PreviousNoteMode.None);
                // Each radio's onchange only sets previousMode. The EventCallback re-render then
                // refreshes every checked state from that value.
                builder.AddAttribute(86, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => previousMode = PreviousNoteMode.None));
                builder.CloseElement();
                builder.AddMarkupContent(87, "\n                                ");
                builder.OpenElement(88, "span");
                builder.OpenElement(89, "strong");
                builder.AddContent(90, L["PrepareNothing"].Value);
                builder.CloseElement();
                builder.OpenElement(91, "small");
                builder.AddContent(92, L["PrepareNothingDesc"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(93, "\n                            ");

                builder.OpenElement(94, "label");
                builder.AddAttribute(95, "class", "an-prepare-choice");
                builder.OpenElement(96, "input");
                builder.AddAttribute(97, "type", "radio");
                builder.AddAttribute(98, "name", "prepare-previous");
                builder.AddAttribute(99, "checked", previousMode == PreviousNoteMode.CopyText);
                builder.AddAttribute(100, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => previousMode = PreviousNoteMode.CopyText));
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n                                ");
                builder.OpenElement(102, "span");
                builder.OpenElement(103, "strong");
                builder.AddContent(104, L["PrepareCopyText"].Value);
                builder.CloseElement();
                builder.OpenElement(105, "small");
                builder.AddContent(106, L["PrepareCopyTextDesc"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n                            ");

                builder.OpenElement(108, "label");
                // When AI is unavailable the label gets a "disabled" class as well as the input
                // being disabled.
                builder.AddAttribute(109, "class", "an-prepare-choice " + (aiAvailable ? null : "disabled"));
                builder.OpenElement(110, "input");
                builder.AddAttribute(111, "type", "radio");
                builder.AddAttribute(112, "name", "prepare-previous");
                builder.AddAttribute(113, "checked", previousMode == PreviousNoteMode.Summarize);
                // Disabled inputs cannot fire onchange, so Summarize cannot be picked while AI is
                // unavailable.
                builder.AddAttribute(114, "disabled", !aiAvailable);
                builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => previousMode = PreviousNoteMode.Summarize));
                builder.CloseElement();
                builder.AddMarkupContent(116, "\n                                ");
                builder.OpenElement(117, "span");
                builder.OpenElement(118, "strong");
                builder.AddContent(119, L["PrepareSummarize"].Value);
                builder.OpenElement(120, "span");
                builder.AddAttribute(121, "class", "an-ai-badge");
                builder.AddContent(122, L["AiShort"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(123, "small");
                builder.AddContent(124, L["PrepareSummarizeDesc"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n                            ");

                builder.OpenElement(126, "label");
                builder.AddAttribute(127, "class", "an-prepare-choice " + (aiAvailable ? null : "disabled"));
                builder.OpenElement(128, "input");
                builder.AddAttribute(129, "type", "radio");
                builder.AddAttribute(130, "name", "prepare-previous");
                builder.AddAttribute(131, "checked", previousMode == PreviousNoteMode.SummarizeAll);
                builder.AddAttribute(132, "disabled", !aiAvailable);
                builder.AddAttribute(133, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => previousMode = PreviousNoteMode.SummarizeAll));
                builder.CloseElement();
                builder.AddMarkupContent(134, "\n                                ");
                builder.OpenElement(135, "span");
                builder.OpenElement(136, "strong");
                builder.AddContent(137, L["PrepareSummarizeAll"].Value);
                builder.OpenElement(138, "span");
                builder.AddAttribute(139, "class", "an-ai-badge");
                builder.AddContent(140, L["AiShort"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(141, "small");
                // Caps the shown count at MaxHistoryNotes. For example, a PreviousCount of 20
                // shows 12, while a PreviousCount of 5 shows 5.
                builder.AddContent(142, string.Format(culture, L["PrepareSummarizeAllDesc"].Value, Math.Min(context.PreviousCount, MaxHistoryNotes)));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Explains why the two AI options are greyed out.
                if (!aiAvailable)
                {
                    builder.OpenElement(143, "p");
                    builder.AddAttribute(144, "class", "an-muted sm");
                    builder.AddContent(145, L["PrepareAiUnavailable"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The task block appears only when the context has at least one open task.
            if (context.OpenTasks.Count > 0)
            {
                builder.OpenElement(146, "fieldset");
                builder.AddAttribute(147, "class", "an-prepare-block");
                builder.OpenElement(148, "legend");
                builder.AddContent(149, L["PrepareOpenTasks"].Value);
                builder.AddContent(150, " ");
                builder.OpenElement(151, "span");
                builder.AddAttribute(152, "class", "an-muted");
                builder.AddMarkupContent(153, "· ");
                // Shows how many tasks are selected out of the total, for example "3" and "7",
                // both read live on each render.
                builder.AddContent(154, string.Format(culture, L["PrepareSelectedCount"].Value, selected.Count, context.OpenTasks.Count));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(155, "\n                        ");
                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "class", "an-row sm");
                builder.OpenElement(158, "button");
                builder.AddAttribute(159, "type", "button");
                builder.AddAttribute(160, "class", "an-link");
                builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAll));
                builder.AddContent(162, L["SelectAll"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(163, "\n                            ");
                builder.OpenElement(164, "button");
                builder.AddAttribute(165, "type", "button");
                builder.AddAttribute(166, "class", "an-link");
                // Select none just empties the set, and the re-render clears every checkbox.
                builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selected.Clear()));
                builder.AddContent(168, L["SelectNone"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(169, "\n                        ");
                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "class", "an-carry");

                // Groups tasks by their source note. LINQ GroupBy keeps the order in which each
                // key first appears. For example, tasks A(n1), B(n2), C(n1) render as n1 with A
                // and C, then n2 with B.
                foreach (var group in context.OpenTasks.GroupBy(t => t.NoteId))
                {
                    // The note header reads its title, date and folder fields from the first task
                    // of the group.
                    var note = group.First();
                    builder.OpenElement(172, "div");
                    builder.AddAttribute(173, "class", "an-carry-note");
                    builder.OpenElement(174, "span");
                    builder.AddContent(175, note.NoteTitle);
                    builder.AddMarkupContent(176, " · ");
                    builder.AddContent(177, note.NoteCreatedAt.ToLocalTime().ToString("d", culture));
                    builder.CloseElement();
                    // Subfolder tasks get a folder chip. They are also the tasks PickAsync leaves
                    // unselected at first.
                    if (note.InSubfolder)
                    {
                        builder.OpenElement(178, "span");
                        builder.AddAttribute(179, "class", "an-chip xs");
                        builder.OpenComponent<Icon>(180);
                        builder.AddComponentParameter(181, "Name", "folder");
                        builder.CloseComponent();
                        builder.AddContent(182, note.FolderName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    foreach (var task in group)
                    {
                        builder.OpenElement(183, "label");
                        builder.AddAttribute(184, "class", "an-carry-task");
                        builder.OpenElement(185, "input");
                        builder.AddAttribute(186, "type", "checkbox");
                        builder.AddAttribute(187, "checked", selected.Contains(task.TaskId));
                        // The checkbox's change event reaches Toggle with the new checked value in
                        // e.Value.
                        builder.AddAttribute(188, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Toggle(task.TaskId, e)));
                        builder.CloseElement();
                        builder.AddMarkupContent(189, "\n                                        ");
                        builder.OpenElement(190, "span");
                        builder.AddAttribute(191, "class", "an-carry-text");
                        builder.AddContent(192, task.Text);
                        builder.CloseElement();
                        if (task.AssigneeName is not null)
                        {
                            builder.OpenElement(193, "span");
                            builder.AddAttribute(194, "class", "an-chip xs");
                            builder.AddContent(195, task.AssigneeName);
                            builder.CloseElement();
                        }
                        if (task.InProgress)
                        {
                            builder.OpenElement(196, "span");
                            builder.AddAttribute(197, "class", "an-chip xs warn");
                            builder.AddContent(198, L["Status_InProgress"].Value);
                            builder.CloseElement();
                        }
                        // The pattern binds the due date only when one is present, so undated
                        // tasks get no date chip.
                        if (task.DueDate is { } due)
                        {
                            builder.OpenElement(199, "span");
                            // Late tasks get the "bad" class and a tooltip. Otherwise the class
                            // ends in a trailing space and the title attribute is null.
                            builder.AddAttribute(200, "class", "an-chip xs " + (task.IsLate ? "bad" : null));
                            builder.AddAttribute(201, "title", task.IsLate ? L["Late"].Value : null);
                            builder.AddContent(202, due.ToString("d", culture));
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(203, "\n                        ");
                builder.OpenElement(204, "p");
                builder.AddAttribute(205, "class", "an-muted sm");
                builder.AddContent(206, L["PrepareTasksHint"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(207, "\n            ");
            builder.OpenElement(208, "footer");
            builder.AddAttribute(209, "class", "an-dialog-foot an-row an-prepare-foot");
            builder.OpenElement(210, "button");
            builder.AddAttribute(211, "type", "button");
            builder.AddAttribute(212, "class", "an-btn");
            // Back only switches the step. Context, mode and task selection are kept for the next
            // pick.
            builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => step = Step.Template));
            builder.AddAttribute(214, "disabled", Busy);
            builder.AddContent(215, L["Back"].Value);
            builder.CloseElement();
            // The cost notice, or the summarizing message while Busy, is shown only when an AI
            // mode is selected.
            if (previousMode is PreviousNoteMode.Summarize or PreviousNoteMode.SummarizeAll)
            {
                builder.OpenElement(216, "span");
                builder.AddAttribute(217, "class", "an-muted sm");
                builder.AddAttribute(218, "role", "status");
                builder.AddContent(219, Busy ? L["PrepareSummarizing"].Value : L["PrepareAiCost"].Value);
                builder.CloseElement();
            }
            builder.OpenElement(220, "span");
            builder.AddAttribute(221, "class", "an-row");
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "type", "button");
            builder.AddAttribute(224, "class", "an-btn");
            // Skip creates the note with the picked template and no preparation, whatever is
            // selected.
            builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateAsync(false)));
            builder.AddAttribute(226, "disabled", Busy);
            builder.AddContent(227, L["PrepareSkip"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(228, "\n                    ");
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "type", "button");
            builder.AddAttribute(231, "class", "an-btn primary");
            // Create sends the chosen mode and the selected tasks, unless nothing is chosen at
            // all.
            builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateAsync(true)));
            builder.AddAttribute(233, "disabled", Busy);
            builder.AddContent(234, L["CreateNote"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The context and AI-status requests are started before the template list is awaited, so all
    /// three run at the same time. Blazor renders when this method first yields and again when it
    /// completes. Because of that, the template list replaces the Loading row only after the AI
    /// status has also arrived.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // With no folder there is no context request; an already completed task holding the empty
        // context stands in for it.
        contextLoad = FolderId is { } folderId ? LoadContextAsync(folderId) : Task.FromResult(NewNoteContextDto.Empty);
        var status = FolderId is null ? Task.FromResult(false) : LoadAiAvailableAsync();
        templates = await TemplatesApi.ListAsync();
        aiAvailable = await status;
    }

    /// <summary>
    /// Returns false for API, HTTP and authorization failures, so an unreachable AI service only
    /// disables the summarize options. Other exceptions still propagate.
    /// </summary>
    private async Task<bool> LoadAiAvailableAsync()
    {
        try
        {
            var status = await AiApi.GetStatusAsync();
            return status.Available;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// API and HTTP failures fall back to the empty context, so picking still works and goes
    /// through the direct-create path for an empty context. Other exceptions surface when PickAsync
    /// awaits this task.
    /// </summary>
    private async Task<NewNoteContextDto> LoadContextAsync(Guid folderId)
    {
        try
        {
            return await NotesApi.GetNewNoteContextAsync(folderId);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            return NewNoteContextDto.Empty;
        }
    }

    /// <summary>
    /// Records the pick and waits for the context. If the context has nothing to offer, OnCreate is
    /// raised at once and the Prepare step is never shown. Otherwise the first such pick stores the
    /// context and preselects tasks, and every pick then moves to Prepare.
    /// </summary>
    private async Task PickAsync(Guid? template)
    {
        templateId = template;
        waiting = true;
        try
        {
            var ctx = await (contextLoad ?? Task.FromResult(NewNoteContextDto.Empty));
            // With no content, the preparation is null and the current templateId is sent straight
            // to the parent.
            if (!ctx.HasContent)
            {
                await OnCreate.InvokeAsync(new NewNoteChoice(templateId, null));
                return;
            }
            // Only the first pick with content stores the context and the default selection. Later
            // picks after Back keep what the user changed.
            if (context is null)
            {
                context = ctx;
                // Preselects only the tasks from the folder itself. For example, t1 in the folder
                // and t2 in a subfolder start as {t1}.
                selected.UnionWith(ctx.OpenTasks.Where(t => !t.InSubfolder).Select(t => t.TaskId));
            }
            step = Step.Prepare;
        }
        finally
        {
            // Runs even if the await or OnCreate throws, so the pick buttons never stay disabled.
            waiting = false;
        }
    }

    /// <summary>
    /// UnionWith adds every task id, and ids already in the set stay as they are. When context is
    /// null, an empty sequence leaves the set unchanged.
    /// </summary>
    private void SelectAll() => selected.UnionWith(context?.OpenTasks.Select(t => t.TaskId) ?? []);

    private void Toggle(Guid taskId, ChangeEventArgs e)
    {
        // A checked box gives true. Any other value, including false, removes the id, and Remove
        // does nothing for an id that is absent.
        if (e.Value is true) selected.Add(taskId);
        else selected.Remove(taskId);
    }

    private Task CreateAsync(bool prepare)
    {
        // The && binds tighter than ||, so preparation is null when prepare is false, or when the
        // mode is None and no task is selected. For example, CopyText with no tasks still gives a
        // preparation with an empty list.
        NotePreparation? preparation = !prepare || previousMode == PreviousNoteMode.None && selected.Count == 0
            ? null
            : new NotePreparation(previousMode,
                [.. context!.OpenTasks.Where(t => selected.Contains(t.TaskId)).Select(t => t.TaskId)]);
        return OnCreate.InvokeAsync(new NewNoteChoice(templateId, preparation));
    }

    /// <summary>
    /// Used only to cap the previous-note count shown in the summarize-all description.
    /// </summary>
    private const int MaxHistoryNotes = 12;
}
