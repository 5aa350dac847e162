/*
 * Renders the task page as a hand-built Blazor render tree, showing the tasks returned by
 * ITasksApi as a table, a nested binder tree or a status board with drag-and-drop columns. Filter
 * state (list view, assignee, search text, workspace) lives in fields, and each filter change ends
 * in LoadAsync, which builds a TaskQuery from those fields and replaces the task list. Status
 * moves and field edits go through SetStatusAsync or UpdateAsync, which write through the API and
 * then reload. The chosen layout and folded binders are saved per device through the
 * jalrafen.prefs JavaScript functions and restored after the first render. While a write runs, the
 * busy flag renders row editors disabled, and any failure message goes to the error banner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Sharing;
using JalraFen.Contracts.Tasks;
using JalraFen.UI.Components;
using JalraFen.UI.Components.Notes;
using JalraFen.UI.Components.Tasks;
using JalraFen.UI.Localization;

namespace JalraFen.UI.Pages;

/// <summary>
/// One place for every task: scan, answer, move between columns. Rows carry editable
/// assignee and due date, the way a watcher fills a register in without leaving the page.
/// </summary>
[Authorize]
[Route("/tasks")]
public class TasksPage : ComponentBase, IDisposable
{
    /// <summary>Value of the <c>Workspace</c> query parameter that means «every workspace».</summary>
    private const string AllWorkspacesValue = "all";

    /// <summary>
    /// L supplies every visible label, including keys built from enum names such as "Status_" +
    /// status and "View_" + view, so each enum member needs a matching resource key.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IFoldersApi FoldersApi { get; set; } = null!;
    [Inject] private IWorkspacesApi WorkspacesApi { get; set; } = null!;

    [Inject] private ITasksApi TasksApi { get; set; } = null!;

    /// <summary>
    /// Names offered in the assignee filter select, read once from ListAssigneesAsync in
    /// OnInitializedAsync; they also seed the people suggestions.
    /// </summary>
    private IReadOnlyList<string> assignees { get; set; } = [];
    /// <summary>
    /// Selected assignee filter sent with every query; an empty string is the «Everyone» choice.
    /// </summary>
    private string assignee { get; set; } = string.Empty;
    /// <summary>
    /// Current search text; it is stored on each keystroke but only reaches a query once the
    /// debounce in SearchLaterAsync lets a load run.
    /// </summary>
    private string search { get; set; } = string.Empty;

    /// <summary>Which binders the page shows folded.</summary>
    private readonly FolderTreeState binderState = new();
    /// <summary>
    /// Workspaces the user belongs to. The workspace select is drawn only when there are more than
    /// one, and the entry flagged IsActive supplies the default filter.
    /// </summary>
    private IReadOnlyList<WorkspaceSummaryDto> workspaces { get; set; } = [];
    /// <summary>
    /// Suggestions for the assignee editors' datalist: assignees merged with current workspace
    /// member emails, de-duplicated ignoring case and sorted.
    /// </summary>
    private IReadOnlyList<string> people { get; set; } = [];

    /// <summary>
    /// Workspace dimension of the page. Empty means the current one; <see cref="AllWorkspacesValue"/>
    /// means every joined workspace at once with the source tagged. Kept across reloads
    /// so switching the status view does not throw the scope away.
    /// </summary>
    private string workspaceFilter { get; set; } = string.Empty;

    /// <summary>
    /// Null until a load succeeds, which the render shows as the loading text; each reload replaces
    /// the whole list rather than patching rows.
    /// </summary>
    private IReadOnlyList<TaskDto>? tasks;
    /// <summary>
    /// Status view sent with each query. It starts at the enum's default member and ShowBoardAsync
    /// narrows All to Open when the board opens.
    /// </summary>
    private TaskListView listView;

    /// <summary>
    /// Member names are written to storage under LayoutKey and parsed back by name, so renaming a
    /// member makes an already saved preference fail to parse and fall back to List.
    /// </summary>
    private enum TaskLayout
    {
        List,
        Board,
        Binders,
    }

    /// <summary>
    /// Starts at List, the default value, until OnAfterRenderAsync restores a saved choice.
    /// </summary>
    private TaskLayout layout;

    /// <summary>
    /// Binders show only open tasks by default; this toggle switches an empty binder in and out on
    /// the list page without touching the saved layout, which is a different thing.
    /// </summary>
    private bool showEmptyBinders;

    /// <summary>
    /// Filled lazily by ToggleEmptyBindersAsync the first time empty binders are switched on, then
    /// reused for every later render.
    /// </summary>
    private IReadOnlyList<FolderDto>? folders;

    /// <summary>
    /// True while SetStatusAsync or UpdateAsync is running; checkboxes, editors, status selects and
    /// next-status buttons render disabled meanwhile.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Message shown in the alert banner. Writes clear it when they start; load and folder failures
    /// set it.
    /// </summary>
    private string? error;

    // Stable keys: the page is translated, a key that changes loses the preference on a language switch.
    private const string LayoutKey = "tasks.layout";
    /// <summary>
    /// Holds the serialized FolderTreeState, written after every fold change and read back on first
    /// render.
    /// </summary>
    private const string BindersKey = "tasks.binders.collapsed";

    /// <summary>
    /// Which column the phone scans: phones page through columns. Each column is a complete list,
    /// so whatever is there stays readable the way one register page does.
    /// </summary>
    private TaskStatusDto phoneColumn;

    /// <summary>
    /// Sequence numbers are fixed literals per source position so the diff can match frames between
    /// renders; loops reuse theirs. The helper methods called directly here use their own number
    /// ranges, while RenderFragment helpers start again at 0 because each is added as a separate
    /// content region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["TasksTitle"]);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"]);
        }));
        __builder.CloseComponent();

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "style", "display: flex; flex-direction: column; gap: 16px");
        RenderHeading(__builder);
        RenderFilters(__builder);

        // The banner sits above the content whatever the layout. If the first load fails it shows
        // next to the loading text, because tasks stays null.
        if (error is not null)
        {
            __builder.OpenElement(200, "div");
            __builder.AddAttribute(201, "class", "an-banner bad");
            __builder.AddAttribute(202, "role", "alert");
            __builder.AddContent(203, error);
            __builder.CloseElement();
        }

        // Loading and empty states are checked before the layout, so none of the three layouts
        // ever renders with a null or empty list.
        if (tasks is null)
        {
            __builder.OpenElement(210, "p");
            __builder.AddAttribute(211, "class", "an-muted");
            __builder.AddContent(212, L["Loading"]);
            __builder.CloseElement();
        }
        else if (tasks.Count == 0)
        {
            __builder.OpenElement(213, "p");
            __builder.AddAttribute(214, "class", "an-muted");
            __builder.AddContent(215, L["NoTasks"]);
            __builder.CloseElement();
        }
        else if (layout == TaskLayout.List)
        {
            RenderList(__builder, tasks);
        }
        else if (layout == TaskLayout.Binders)
        {
            RenderBinders(__builder, tasks);
        }
        else
        {
            // Board is the fallback branch: any layout other than List and Binders draws the
            // board.
            RenderBoard(__builder);
        }

        // The id ties this datalist to the list attribute set in RenderAssigneeEditor. It is drawn
        // after the content in every state, so the editors find it whichever layout is shown.
        __builder.OpenElement(700, "datalist");
        __builder.AddAttribute(701, "id", "an-task-people");
        foreach (var person in people)
        {
            __builder.OpenElement(702, "option");
            __builder.AddAttribute(703, "value", person);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Page heading with the intro text and the task syntax hint in a code element.
    /// </summary>
    private void RenderHeading(RenderTreeBuilder b)
    {
        b.OpenElement(20, "div");
        b.OpenElement(21, "h1");
        b.AddAttribute(22, "style", "font-size: 26px");
        b.AddContent(23, L["TasksTitle"]);
        b.CloseElement();
        b.AddMarkupContent(24, " ");
        b.OpenElement(25, "p");
        b.AddAttribute(26, "class", "an-muted");
        b.AddAttribute(27, "style", "margin: 6px 0 0");
        b.AddContent(28, L["TasksIntro"]);
        b.AddContent(29, " ");
        b.OpenElement(30, "code");
        b.AddAttribute(31, "class", "an-code-hint");
        b.AddContent(32, L["TasksSyntaxHelp"]);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Filter bar. Every control's handler writes one field and reloads, except the layout buttons,
    /// which only change how the loaded list is drawn.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder b)
    {
        b.OpenElement(100, "div");
        b.AddAttribute(101, "class", "an-task-filters");

        b.OpenElement(102, "div");
        b.AddAttribute(103, "class", "an-seg");
        b.AddAttribute(104, "role", "group");
        b.AddAttribute(105, "aria-label", L["View"]);
        // One toggle per TaskListView member in enum order, labelled through "View_" + member
        // name; aria-pressed marks the view the current list was loaded with.
        foreach (var view in Enum.GetValues<TaskListView>())
        {
            b.OpenElement(106, "button");
            b.AddAttribute(107, "type", "button");
            b.AddAttribute(108, "aria-pressed", listView == view ? "true" : "false");
            b.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewAsync(view)));
            b.AddContent(110, L["View_" + view]);
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(111, " ");

        b.OpenElement(112, "label");
        b.AddAttribute(113, "class", "an-inline-field");
        b.OpenElement(114, "span");
        b.AddAttribute(115, "class", "an-muted sm");
        b.AddContent(116, L["Assignee"]);
        b.CloseElement();
        b.AddMarkupContent(117, " ");
        // The select shows the current assignee field; the first option stands for no filter and
        // SetAssigneeAsync stores an empty string when no value arrives.
        b.OpenElement(118, "select");
        b.AddAttribute(119, "class", "an-select");
        b.AddAttribute(120, "value", assignee);
        b.AddAttribute(121, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetAssigneeAsync));
        b.OpenElement(122, "option");
        b.AddAttribute(123, "value");
        b.AddContent(124, L["Everyone"]);
        b.CloseElement();
        foreach (var name in assignees)
        {
            b.OpenElement(125, "option");
            b.AddAttribute(126, "value", name);
            b.AddContent(127, name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        // With zero or one workspaces there is nothing to choose, which also covers a failed
        // ListMineAsync leaving the list empty.
        if (workspaces.Count > 1)
        {
            b.OpenElement(130, "label");
            b.AddAttribute(131, "class", "an-inline-field");
            b.OpenElement(132, "span");
            b.AddAttribute(133, "class", "an-muted sm");
            b.AddContent(134, L["Workspace"]);
            b.CloseElement();
            b.AddMarkupContent(135, " ");
            b.OpenElement(136, "select");
            b.AddAttribute(137, "class", "an-select");
            b.AddAttribute(138, "value", workspaceFilter);
            b.AddAttribute(139, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetWorkspaceAsync));
            b.OpenElement(140, "option");
            // The «all» option carries AllWorkspacesValue; each workspace option carries its Id as
            // text, the same form workspaceFilter gets in OnInitializedAsync, so the select
            // reflects the stored choice.
            b.AddAttribute(141, "value", AllWorkspacesValue);
            b.AddContent(142, L["AllWorkspaces"]);
            b.CloseElement();
            foreach (var workspace in workspaces)
            {
                b.OpenElement(143, "option");
                b.AddAttribute(144, "value", workspace.Id);
                b.AddContent(145, workspace.IsPersonal ? L["PersonalWorkspace"] : workspace.Name);
                // Only the active workspace gets the current tag; a null content adds nothing for
                // the others.
                b.AddContent(146, workspace.IsActive ? " · " + L["CurrentWorkspaceTag"] : null);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(150, "label");
        b.AddAttribute(151, "class", "an-search sm");
        b.AddAttribute(152, "style", "max-width: 280px");
        b.OpenComponent<Icon>(153);
        b.AddComponentParameter(154, "Name", "search");
        b.CloseComponent();
        b.AddMarkupContent(155, " ");
        b.OpenElement(156, "span");
        b.AddAttribute(157, "class", "visually-hidden");
        b.AddContent(158, L["SearchTasks"]);
        b.CloseElement();
        b.AddMarkupContent(159, " ");
        b.OpenElement(160, "input");
        b.AddAttribute(161, "type", "search");
        b.AddAttribute(162, "placeholder", L["SearchTasks"]);
        b.AddAttribute(163, "value", search);
        // oninput fires on every keystroke; OnSearchInput defers the reload so a burst of typing
        // ends in one fetch.
        b.AddAttribute(164, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(165, " ");

        b.OpenElement(170, "div");
        b.AddAttribute(171, "class", "an-seg");
        b.AddAttribute(172, "role", "group");
        b.AddAttribute(173, "aria-label", L["View"]);
        b.AddAttribute(174, "style", "margin-left: auto");
        b.OpenElement(175, "button");
        b.AddAttribute(176, "type", "button");
        b.AddAttribute(177, "aria-pressed", layout == TaskLayout.List ? "true" : "false");
        b.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayoutAsync(TaskLayout.List)));
        b.AddContent(179, L["ListView"]);
        b.CloseElement();
        b.AddMarkupContent(180, " ");
        b.OpenElement(181, "button");
        b.AddAttribute(182, "type", "button");
        b.AddAttribute(183, "aria-pressed", layout == TaskLayout.Board ? "true" : "false");
        // Board goes through ShowBoardAsync rather than SetLayoutAsync, so choosing it can also
        // switch the view from All to Open and reload.
        b.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowBoardAsync));
        b.AddContent(185, L["BoardView"]);
        b.CloseElement();
        b.AddMarkupContent(186, " ");
        b.OpenElement(187, "button");
        b.AddAttribute(188, "type", "button");
        b.AddAttribute(189, "aria-pressed", layout == TaskLayout.Binders ? "true" : "false");
        b.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLayoutAsync(TaskLayout.Binders)));
        b.AddContent(191, L["BindersView"]);
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Flat table of every loaded task. The first header is a visually hidden label for the
    /// checkbox column; each row comes from RenderTaskRow.
    /// </summary>
    private void RenderList(RenderTreeBuilder b, IReadOnlyList<TaskDto> rows)
    {
        b.OpenElement(300, "div");
        b.AddAttribute(301, "class", "an-card an-table-wrap");
        b.OpenElement(302, "table");
        b.AddAttribute(303, "class", "an-table an-task-table");
        b.OpenElement(304, "thead");
        b.OpenElement(305, "tr");
        b.OpenElement(306, "th");
        b.AddAttribute(307, "scope", "col");
        b.OpenElement(308, "span");
        b.AddAttribute(309, "class", "visually-hidden");
        b.AddContent(310, L["Status_Done"]);
        b.CloseElement();
        b.CloseElement();
        // These headings must stay in the same order as the cells RenderTaskRow emits after the
        // checkbox.
        foreach (var heading in new[] { "Task", "Sources", "Assignee", "DueDate", "Status" })
        {
            b.OpenElement(311, "th");
            b.AddAttribute(312, "scope", "col");
            b.AddContent(313, L[heading]);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(314, "tbody");
        foreach (var task in rows)
        {
            b.AddContent(315, RenderTaskRow(task));
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderBinders(RenderTreeBuilder b, IReadOnlyList<TaskDto> rows)
    {
        // Under "all" binders are grouped by workspace first. Empty folders are added only for the
        // active workspace, because the cached folder list is that workspace's.
        bool allWorkspaces = workspaceFilter == AllWorkspacesValue;
        // True when the filter equals the active workspace id text, or when both are empty.
        // Example: filter «all» gives allWorkspaces true and activeWorkspace false, so folders are
        // never passed and the empty-binder checkbox is hidden.
        bool activeWorkspace = workspaceFilter == (workspaces.FirstOrDefault(w => w.IsActive)?.Id.ToString() ?? string.Empty);
        // The tree is rebuilt from the loaded rows on every render. The workspace name selector is
        // passed only under «all», and the cached folders only when empty binders are wanted and
        // the scope matches their workspace.
        var roots = TaskBinderTree.Build(
            rows,
            L["NoBinder"].Value,
            allWorkspaces ? (Func<TaskWorkspaceDto, string>)(w => w.IsPersonal ? L["PersonalWorkspace"].Value : w.Name) : null,
            showEmptyBinders && activeWorkspace ? folders : null);

        b.OpenElement(400, "div");
        b.AddAttribute(401, "class", "an-row sm an-binders-tools");
        b.OpenElement(402, "span");
        b.AddAttribute(403, "class", "an-muted sm");
        // The summary adds up the root nodes' open and late counts and formats them into the
        // localized template.
        b.AddContent(404, string.Format(CultureInfo.CurrentCulture, L["BindersSummary"], roots.Sum(r => r.OpenCount), roots.Sum(r => r.LateCount)));
        b.CloseElement();
        b.AddMarkupContent(405, " ");
        b.OpenElement(406, "button");
        b.AddAttribute(407, "type", "button");
        b.AddAttribute(408, "class", "an-link");
        // The lambda captures this render's roots, so Collapse all folds exactly the nodes that
        // are currently drawn.
        b.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CollapseAllBindersAsync(roots)));
        b.AddContent(410, L["CollapseAllBinders"]);
        b.CloseElement();
        b.AddMarkupContent(411, " ");
        b.OpenElement(412, "button");
        b.AddAttribute(413, "type", "button");
        b.AddAttribute(414, "class", "an-link");
        b.AddAttribute(415, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandAllBindersAsync));
        b.AddContent(416, L["ExpandAllBinders"]);
        b.CloseElement();
        // The checkbox is omitted under «all», where RenderBinders never passes folders anyway.
        if (!allWorkspaces)
        {
            b.OpenElement(417, "label");
            b.AddAttribute(418, "class", "an-check");
            b.OpenElement(419, "input");
            b.AddAttribute(420, "type", "checkbox");
            b.AddAttribute(421, "checked", showEmptyBinders);
            b.AddAttribute(422, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleEmptyBindersAsync));
            b.CloseElement();
            b.AddMarkupContent(423, " ");
            b.OpenElement(424, "span");
            b.AddContent(425, L["ShowEmptyBinders"]);
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(426, " ");

        b.OpenElement(427, "div");
        b.AddAttribute(428, "class", "an-binders");
        foreach (var root in roots)
        {
            b.AddContent(429, RenderBinder(root, 0));
        }
        b.CloseElement();
    }

    /// <summary>
    /// Board layout: a drag hint for desktop, a phone-only tab strip choosing the visible column,
    /// and the columns inside a DragDropScope.
    /// </summary>
    private void RenderBoard(RenderTreeBuilder b)
    {
        b.OpenElement(500, "p");
        b.AddAttribute(501, "class", "an-muted sm an-desktop-only");
        b.AddContent(502, L["BoardDragHint"]);
        b.CloseElement();

        b.OpenElement(503, "div");
        b.AddAttribute(504, "class", "an-seg an-phone-only an-phone-tabs");
        b.AddAttribute(505, "role", "tablist");
        b.AddAttribute(506, "aria-label", L["Status"]);
        // One tab per status with its task count. tasks cannot be null here because this branch
        // runs only for a loaded, non-empty list.
        foreach (var status in Enum.GetValues<TaskStatusDto>())
        {
            bool selected = phoneColumn == status;
            b.OpenElement(507, "button");
            b.AddAttribute(508, "type", "button");
            b.AddAttribute(509, "role", "tab");
            b.AddAttribute(510, "aria-selected", selected ? "true" : "false");
            b.AddAttribute(511, "aria-pressed", selected ? "true" : "false");
            // The tab click only sets phoneColumn; the event callback re-renders and
            // RenderBoardColumns hides every other column.
            b.AddAttribute(512, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => phoneColumn = status));
            b.AddContent(513, L["Status_" + status]);
            b.AddMarkupContent(514, " · ");
            b.AddContent(515, tasks!.Count(t => t.Status == status));
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(516, " ");

        // Drops are handed to OnDropAsync, which reads the drag value as a task id and the drop
        // value as a status name.
        b.OpenComponent<DragDropScope>(517);
        b.AddComponentParameter(518, "Class", "an-board");
        b.AddComponentParameter(519, "OnDrop", EventCallback.Factory.Create<DragDropResult>(this, OnDropAsync));
        b.AddAttribute(520, "ChildContent", (RenderFragment)RenderBoardColumns);
        b.CloseComponent();
    }

    /// <summary>
    /// One section per status in enum order, each with the tasks in that status. This runs inside
    /// the drag scope's child content, so the data-drag and data-drop attributes below are what a
    /// drop reports.
    /// </summary>
    private void RenderBoardColumns(RenderTreeBuilder b)
    {
        foreach (var column in Enum.GetValues<TaskStatusDto>())
        {
            var cards = tasks!.Where(t => t.Status == column).ToList();
            string label = L["Status_" + column];

            b.OpenElement(600, "section");
            // The selected phone column gets only the base class (with a trailing space); every
            // other column gets an-phone-hidden, which matters only at phone widths.
            b.AddAttribute(601, "class", "an-board-col " + (phoneColumn == column ? null : "an-phone-hidden"));
            b.AddAttribute(602, "aria-label", label);
            // data-drop carries the status member name and data-drag on each card the task id, the
            // two values OnDropAsync parses.
            b.AddAttribute(603, "data-drop", column);
            b.OpenElement(604, "h2");
            b.AddContent(605, label);
            b.AddContent(606, " ");
            b.OpenElement(607, "span");
            b.AddAttribute(608, "class", "an-chip");
            b.AddContent(609, cards.Count);
            b.CloseElement();
            b.CloseElement();

            foreach (var task in cards)
            {
                b.OpenElement(610, "article");
                b.AddAttribute(611, "class", "an-board-card");
                b.AddAttribute(612, "data-drag", task.Id);
                b.AddAttribute(613, "data-drag-label", task.Text);
                b.OpenElement(614, "div");
                b.AddAttribute(615, "class", "an-task-text");
                b.AddContent(616, task.Text);
                b.CloseElement();
                b.AddContent(617, RenderSources(task));
                b.OpenElement(618, "div");
                b.AddAttribute(619, "class", "an-board-meta");
                b.AddContent(620, RenderAssignee(task));
                b.AddContent(621, " ");
                b.AddContent(622, RenderDue(task));
                b.CloseElement();
                b.OpenElement(623, "div");
                b.AddAttribute(624, "class", "an-desktop-only");
                b.AddContent(625, RenderStatus(task));
                b.CloseElement();
                // Phones cannot drag, so a card moves one column forward with a button instead.
                if (NextStatus(task.Status) is { } next)
                {
                    b.OpenElement(626, "button");
                    b.AddAttribute(627, "type", "button");
                    b.AddAttribute(628, "class", "an-btn sm an-phone-only an-next-status");
                    b.AddAttribute(629, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetStatusAsync(task, next)));
                    b.AddAttribute(630, "disabled", busy);
                    b.AddContent(631, string.Format(CultureInfo.CurrentCulture, L["MoveToStatus"], L["Status_" + next].Value));
                    b.AddMarkupContent(632, " →");
                    b.CloseElement();
                }
                b.CloseElement();
            }
            b.CloseElement();
        }
    }

    private static TaskStatusDto? NextStatus(TaskStatusDto status) => status switch
    {
        TaskStatusDto.Todo => TaskStatusDto.InProgress,
        TaskStatusDto.InProgress => TaskStatusDto.Done,
        _ => null,
    };

    /// <summary>
    /// Stores the raw option value, «all» or a workspace id as text, and reloads; LoadAsync decides
    /// what the value means.
    /// </summary>
    private async Task SetWorkspaceAsync(ChangeEventArgs e)
    {
        workspaceFilter = e.Value?.ToString() ?? string.Empty;
        await LoadAsync();
    }

    /// <summary>
    /// Drops whose values do not parse, whose task is no longer in the loaded list, or that land on
    /// the card's own column end here without a write. Enum.TryParse also accepts numeric text.
    /// </summary>
    private async Task OnDropAsync(DragDropResult drop)
    {
        if (!Guid.TryParse(drop.Drag, out var id) || !Enum.TryParse(drop.Drop, out TaskStatusDto status))
            return;
        if (tasks?.FirstOrDefault(t => t.Id == id) is not { } task)
            return;
        if (task.Status != status)
            await SetStatusAsync(task, status);
    }

    /// <summary>
    /// Tasks load first, so the list can appear even if the assignee or workspace reads fail;
    /// LoadAsync catches its own failures into the banner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
        try
        {
            // A failure to list assignees lands in the catch below too; the member merge then
            // never runs.
            assignees = await TasksApi.ListAssigneesAsync();
            workspaces = await WorkspacesApi.ListMineAsync();
            // This runs after the first LoadAsync, which used the empty filter; later reloads send
            // this active workspace id instead.
            workspaceFilter = workspaces.FirstOrDefault(w => w.IsActive)?.Id.ToString() ?? string.Empty;

            // The datalist names people the tenant has seen, not people who can open tasks: sharing is per
            // note, so typing a guest here would still land the task on your list and be useless.
            // The member list is what the page can actually resolve, so it is merged in; a failed read
            // falls back to the assignee list rather than losing it.
            IEnumerable<string> members = (await WorkspacesApi.GetCurrentAsync()).Members.Select(m => m.Email);
            // Assignees come first, so when two entries differ only in case, Distinct keeps the
            // assignee's spelling; the result is then sorted by current culture ignoring case.
            people = [.. assignees.Concat(members).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.CurrentCultureIgnoreCase)];
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Any failure in the assignee and workspace reads, including ListMineAsync, lands here.
            // The workspace list then keeps whatever it had, which is empty on first load. With one
            // or fewer entries the workspace select is not drawn.
            people = assignees;
        }
    }

    /// <summary>
    /// Maps workspaceFilter into the query: «all» gives (allWorkspaces true, no id), id text gives
    /// (false, that id), and empty or unparseable text gives (false, no id).
    /// </summary>
    private async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var allWorkspaces = workspaceFilter == AllWorkspacesValue;
        var workspace = allWorkspaces ? null : Guid.TryParse(workspaceFilter, out var parsed) ? parsed : (Guid?)null;
        try
        {
            // The token is only non-default for debounced searches. Cancellation exceptions are
            // not in the catch filter, so they propagate to SearchLaterAsync.
            tasks = await TasksApi.ListAsync(new TaskQuery(listView, assignee, search, allWorkspaces, workspace), cancellationToken);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Every load, from a view, a filter or a search, shows its failure in the banner.
            error = ex.Message;
        }
    }

    /// <summary>
    /// Records the chosen view and reloads; the view stays in effect for later filter changes until
    /// changed again.
    /// </summary>
    private async Task SetViewAsync(TaskListView view)
    {
        listView = view;
        await LoadAsync();
    }

    /// <summary>
    /// Preferences are read only after the first render, when JS interop can be used. Folds load
    /// first; a saved Board goes through ShowBoardAsync so its view narrowing and reload apply.
    /// StateHasChanged is needed because these changes happen outside a render cycle. Interop
    /// failures leave the defaults in place.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            binderState.Load(await JS.InvokeAsync<string>("jalrafen.prefs.get", BindersKey));
            if (Enum.TryParse(await JS.InvokeAsync<string>("jalrafen.prefs.get", LayoutKey), out TaskLayout saved) && saved != layout)
            {
                if (saved == TaskLayout.Board) await ShowBoardAsync(); else layout = saved;
            }
            StateHasChanged();
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException) { }
    }

    /// <summary>
    /// Sets the layout and saves its enum name under LayoutKey; the view is not touched, unlike
    /// ShowBoardAsync.
    /// </summary>
    private async Task SetLayoutAsync(TaskLayout value)
    {
        layout = value;
        await SavePrefAsync(LayoutKey, value.ToString());
    }

    /// <summary>
    /// Best-effort write: interop failures are swallowed, so losing a preference never breaks the
    /// page or the action that triggered it.
    /// </summary>
    private async Task SavePrefAsync(string key, string value)
    {
        try { await JS.InvokeVoidAsync("jalrafen.prefs.set", key, value); }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException) { }
    }

    /// <summary>Folds one binder and remembers the fold on this device.</summary>
    private Task ToggleBinderAsync(Guid id)
    {
        // The whole serialized fold state is saved after each toggle, not just the changed id.
        binderState.Toggle(id);
        return SavePrefAsync(BindersKey, binderState.Serialize());
    }

    /// <summary>Folds every binder at once, trimming what is drawn rather than only what is fetched.</summary>
    private Task CollapseAllBindersAsync(IReadOnlyList<TaskBinderNode> roots)
    {
        // Flatten collects every node of the drawn tree, so nested binders fold along with their
        // roots.
        binderState.CollapseAll(TaskBinderTree.Flatten(roots).Select(n => n.Id));
        return SavePrefAsync(BindersKey, binderState.Serialize());
    }

    /// <summary>Undoes <see cref="CollapseAllBindersAsync"/> for every node that could fold.</summary>
    private Task ExpandAllBindersAsync()
    {
        // Clears folds through the state object and saves the now-empty state.
        binderState.ExpandAllIds();
        return SavePrefAsync(BindersKey, binderState.Serialize());
    }

    /// <summary>
    /// Flips the flag; the first time it turns on, the folder list is fetched. If that fetch fails,
    /// the message goes to the banner and the flag is turned back off, so the checkbox never shows
    /// on without folders.
    /// </summary>
    private async Task ToggleEmptyBindersAsync()
    {
        showEmptyBinders = !showEmptyBinders;
        if (showEmptyBinders && folders is null)
        {
            try { folders = await FoldersApi.ListAsync(); }
            catch (Exception ex) when (ex is ApiException or HttpRequestException)
            {
                error = ex.Message;
                showEmptyBinders = false;
            }
        }
    }

    /// <summary>
    /// Saves Board as the layout, then narrows an All view to Open and reloads. Any other view is
    /// kept as chosen.
    /// </summary>
    private async Task ShowBoardAsync()
    {
        layout = TaskLayout.Board;
        await SavePrefAsync(LayoutKey, nameof(TaskLayout.Board));
        if (listView == TaskListView.All)
        {
            // The board is the working view: it shows open work by default and lets you widen it to
            // done, rather than echo the list's default of one day of completions.
            listView = TaskListView.Open;
            await LoadAsync();
        }
    }

    /// <summary>
    /// A missing value becomes the empty string, meaning no assignee filter, and the list reloads.
    /// </summary>
    private async Task SetAssigneeAsync(ChangeEventArgs e)
    {
        assignee = e.Value?.ToString() ?? string.Empty;
        await LoadAsync();
    }

    /// <summary>
    /// A scan series, so what the page contains can change while you look at it: typing reloads it
    /// after a pause rather than on every key.
    /// </summary>
    private void OnSearchInput(ChangeEventArgs e)
    {
        // The field updates at once so the input keeps its text even though the fetch is deferred.
        search = e.Value?.ToString() ?? string.Empty;
        // The previous pending search is cancelled and replaced. Example: typing "a" then "b"
        // within 250 ms cancels the "a" delay, so only one load runs, for "ab", 250 ms after the
        // last key.
        searchTimer?.Cancel();
        searchTimer?.Dispose();
        searchTimer = new CancellationTokenSource();
        // The call is fire-and-forget. Cancellation is swallowed inside SearchLaterAsync and
        // LoadAsync shows a failed fetch in the banner, so neither surfaces as an unobserved fault.
        _ = SearchLaterAsync(searchTimer.Token);
    }

    /// <summary>
    /// Source of the latest pending search's token, replaced on every keystroke and cancelled in
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? searchTimer;

    /// <summary>
    /// Waits 250 ms, then loads with the same token. StateHasChanged goes through InvokeAsync
    /// because this task is not awaited by the event handler, so Blazor would not re-render after
    /// it on its own. Cancellation in the delay or the fetch ends quietly.
    /// </summary>
    private async Task SearchLaterAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(250), token);
            // The token reaches the fetch too, so a newer search drops an older one still in flight.
            await LoadAsync(token);
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Shared by the checkbox, the status select, drops and the phone button: writes the status,
    /// then reloads so every layout redraws from server data.
    /// </summary>
    private async Task SetStatusAsync(TaskDto task, TaskStatusDto status)
    {
        busy = true;
        error = null;
        try
        {
            // The task's own workspace id goes with the write, null when the task carries none, so
            // an «all» list can update tasks outside the current workspace.
            await TasksApi.SetStatusAsync(task.Id, new SetTaskStatusRequest(status, task.Workspace?.Id));
            await LoadAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Each row keeps the workspace its task lives in, so an edit lands in the right one.
    /// </summary>
    private async Task UpdateAsync(TaskDto task, string? assigneeName, DateOnly? dueDate)
    {
        // Both fields are always sent; each caller passes the unchanged one through from the task.
        // The reload afterwards redraws rows with server values.
        busy = true;
        error = null;
        try
        {
            await TasksApi.UpdateAsync(task.Id, new UpdateTaskRequest(assigneeName, dueDate, task.Workspace?.Id));
            await LoadAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>Assignee and due date move on change, which fires on commit.</summary>
    private Task OnAssigneeChangedAsync(TaskDto task, ChangeEventArgs e)
    {
        // Trims before comparing with the current name, treating a null name as empty. Example: "
        // x " against "x" is equal and skips the write; clearing the box sends null to unassign
        // while keeping the due date.
        var value = e.Value?.ToString()?.Trim() ?? string.Empty;
        return string.Equals(value, task.AssigneeName ?? string.Empty, StringComparison.Ordinal)
            ? Task.CompletedTask
            : UpdateAsync(task, value.Length == 0 ? null : value, task.DueDate);
    }

    private Task OnDueChangedAsync(TaskDto task, ChangeEventArgs e)
    {
        // Date inputs report yyyy-MM-dd; empty or unparseable text becomes null, which clears the
        // due date. The write runs only when the parsed value differs from the task's current
        // date.
        DateOnly? value = DateOnly.TryParseExact(e.Value?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
        return value != task.DueDate ? UpdateAsync(task, task.AssigneeName, value) : Task.CompletedTask;
    }

    /// <summary>
    /// Free-text assignee editor with suggestions; a change fires on commit, not per keystroke, so
    /// each edit makes at most one update call.
    /// </summary>
    private RenderFragment RenderAssigneeEditor(TaskDto task) => __builder =>
    {
        __builder.OpenElement(0, "input");
        __builder.AddAttribute(1, "type", "text");
        __builder.AddAttribute(2, "class", "an-input sm an-task-edit " + (task.AssignedToMe ? "me" : null));
        // Refers to the datalist drawn at the end of BuildRenderTree.
        __builder.AddAttribute(3, "list", "an-task-people");
        __builder.AddAttribute(4, "value", task.AssigneeName);
        __builder.AddAttribute(5, "placeholder", L["Unassigned"]);
        __builder.AddAttribute(6, "aria-label", L["Assignee"] + " : " + task.Text);
        __builder.AddAttribute(7, "disabled", busy);
        __builder.AddAttribute(8, "autocomplete", "off");
        __builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnAssigneeChangedAsync(task, e)));
        __builder.CloseElement();
    };

    /// <summary>
    /// Native date editor; the late class and title mirror the task's IsLate flag as reported by
    /// the server.
    /// </summary>
    private RenderFragment RenderDueEditor(TaskDto task) => __builder =>
    {
        __builder.OpenElement(0, "input");
        __builder.AddAttribute(1, "type", "date");
        __builder.AddAttribute(2, "class", "an-input sm an-task-edit " + (task.IsLate ? "bad" : null));
        // The value must be in invariant yyyy-MM-dd for a date input, whatever the display
        // culture.
        __builder.AddAttribute(3, "value", task.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        __builder.AddAttribute(4, "aria-label", L["DueDate"] + " : " + task.Text);
        __builder.AddAttribute(5, "title", task.IsLate ? L["Late"].Value : null);
        __builder.AddAttribute(6, "disabled", busy);
        __builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnDueChangedAsync(task, e)));
        __builder.CloseElement();
    };

    /// <summary>
    /// One table row per task, used both by the flat list and inside each binder's table.
    /// </summary>
    private RenderFragment RenderTaskRow(TaskDto task) => __builder =>
    {
        bool done = task.Status == TaskStatusDto.Done;
        __builder.OpenElement(0, "tr");
        // Keying by task id makes the diff match rows by task rather than position, so a reload
        // that reorders rows does not move input state onto the wrong task.
        __builder.SetKey(task.Id);
        __builder.AddAttribute(1, "class", done ? "done" : null);
        __builder.OpenElement(2, "td");
        __builder.OpenElement(3, "input");
        __builder.AddAttribute(4, "type", "checkbox");
        __builder.AddAttribute(5, "checked", done);
        __builder.AddAttribute(6, "aria-label", (done ? L["MarkTodo"] : L["MarkDone"]) + " : " + task.Text);
        __builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetStatusAsync(task, done ? TaskStatusDto.Todo : TaskStatusDto.Done)));
        __builder.AddAttribute(8, "disabled", busy);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.OpenElement(9, "td");
        __builder.AddAttribute(10, "class", "an-task-text");
        __builder.AddContent(11, task.Text);
        __builder.CloseElement();
        __builder.OpenElement(12, "td");
        __builder.AddContent(13, RenderSources(task));
        __builder.CloseElement();
        __builder.OpenElement(14, "td");
        __builder.AddContent(15, RenderAssigneeEditor(task));
        __builder.CloseElement();
        __builder.OpenElement(16, "td");
        __builder.AddContent(17, RenderDueEditor(task));
        __builder.CloseElement();
        __builder.OpenElement(18, "td");
        __builder.AddContent(19, RenderStatus(task));
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// One board binder: its lane, header and rows, then each child lane nested below. A repeated
    /// RenderFragment rather than a child component, which would need too many parameters.
    /// </summary>
    private RenderFragment RenderBinder(TaskBinderNode node, int depth) => __builder =>
    {
        // Open unless the fold state lists this node's id, so a node never seen before starts
        // open.
        bool open = !binderState.IsCollapsed(node.Id);
        // A workspace outranks its folder, which outranks a tag; a binder with no folder is neither.
        string icon = node.Kind switch
        {
            TaskBinderKind.Workspace => "users",
            TaskBinderKind.NoFolder => "notes",
            _ => "folder",
        };
        __builder.OpenElement(0, "section");
        // Only depth 0 gets the root class; the null branch leaves a trailing space in the class.
        __builder.AddAttribute(1, "class", "an-binder " + (depth == 0 ? "root" : null));
        __builder.OpenElement(2, "button");
        __builder.AddAttribute(3, "type", "button");
        __builder.AddAttribute(4, "class", "an-binder-head " + (open ? null : "collapsed"));
        __builder.AddAttribute(5, "aria-expanded", open ? "true" : "false");
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleBinderAsync(node.Id)));
        // The chevron is the fold affordance, named apart from the leading folder or code icon.
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "an-binder-chev");
        __builder.AddAttribute(9, "aria-hidden", "true");
        __builder.OpenComponent<Icon>(10);
        __builder.AddComponentParameter(11, "Name", "chevron-down");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, " ");
        __builder.OpenComponent<Icon>(13);
        __builder.AddComponentParameter(14, "Name", icon);
        __builder.CloseComponent();
        __builder.AddMarkupContent(15, " ");
        __builder.OpenElement(16, "span");
        __builder.AddAttribute(17, "class", "an-binder-name " + (node.Kind == TaskBinderKind.NoFolder ? "an-muted" : null));
        __builder.AddContent(18, node.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(19, " ");
        // Every count names what it counts: nothing scans as one number with a folder icon.
        __builder.OpenElement(20, "span");
        __builder.AddAttribute(21, "class", "an-binder-counts");
        __builder.OpenElement(22, "span");
        __builder.AddAttribute(23, "class", "an-chip xs");
        __builder.AddContent(24, string.Format(CultureInfo.CurrentCulture, L["BinderOpenCount"], node.OpenCount));
        // The children suffix appears only when some open tasks sit in descendant binders.
        __builder.AddContent(25, node.OpenInChildren > 0 ? " · " + string.Format(CultureInfo.CurrentCulture, L["BinderInChildren"], node.OpenInChildren) : null);
        __builder.CloseElement();
        if (node.LateCount > 0)
        {
            __builder.OpenElement(26, "span");
            __builder.AddAttribute(27, "class", "an-chip xs bad");
            __builder.AddContent(28, string.Format(CultureInfo.CurrentCulture, L["BinderLate"], node.LateCount));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        if (open)
        {
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "an-binder-body");
            // An open binder shows its own rows, the empty note only when it has neither rows nor
            // children, and then its children.
            if (node.Tasks.Count > 0)
            {
                __builder.OpenElement(31, "table");
                __builder.AddAttribute(32, "class", "an-table an-task-table an-binder-table");
                __builder.OpenElement(33, "tbody");
                foreach (var task in node.Tasks)
                {
                    __builder.AddContent(34, RenderTaskRow(task));
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (node.Children.Count == 0)
            {
                __builder.OpenElement(35, "p");
                __builder.AddAttribute(36, "class", "an-muted sm an-binder-empty");
                __builder.AddContent(37, L["BinderEmpty"]);
                __builder.CloseElement();
            }
            foreach (var child in node.Children)
            {
                // Each child renders recursively one level deeper, so folding a parent hides its
                // whole subtree.
                __builder.AddContent(38, RenderBinder(child, depth + 1));
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// Where a task came from, in plain words written by the watcher, not markup. Under scope=all
    /// the workspace is the question that decides which notes are loaded at all, so it leads, in
    /// its own wording because a folder and a workspace are not the same word.
    /// A note left behind in another workspace is still shown — by snapshot only.
    /// </summary>
    private RenderFragment RenderSources(TaskDto task) => __builder =>
    {
        // A workspace chip leads when the task carries a workspace; each source note follows as a
        // chip.
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "an-task-sources");
        if (task.Workspace is { } workspace)
        {
            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "an-chip workspace");
            __builder.AddAttribute(4, "title", L["Workspace"]);
            __builder.OpenComponent<Icon>(5);
            __builder.AddComponentParameter(6, "Name", workspace.IsPersonal ? "user" : "users");
            __builder.CloseComponent();
            __builder.AddContent(7, workspace.IsPersonal ? L["PersonalWorkspace"] : workspace.Name);
            __builder.CloseElement();
        }
        foreach (var source in task.Sources)
        {
            // A note outside the current workspace has nothing to open while it is switched to;
            // its name is kept, as text rather than a broken link.
            if (task.Workspace is { IsCurrent: false })
            {
                __builder.OpenElement(8, "span");
                __builder.AddAttribute(9, "class", "an-chip");
                __builder.AddAttribute(10, "title", L["OtherWorkspaceNote"]);
                __builder.AddContent(11, source.NoteTitle);
                __builder.CloseElement();
            }
            else
            {
                // Taken when the task has no workspace or its workspace is current; the link is
                // relative to the app base.
                __builder.OpenElement(12, "a");
                __builder.AddAttribute(13, "class", "an-chip");
                __builder.AddAttribute(14, "href", "notes/" + source.NoteId);
                __builder.AddAttribute(15, "title", source.NoteTitle);
                __builder.AddContent(16, source.NoteTitle);
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();
    };

    private RenderFragment RenderAssignee(TaskDto task) => __builder =>
    {
        // Nothing renders for an unassigned task; the me class marks tasks assigned to the user.
        if (task.AssigneeName is not null)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "an-chip " + (task.AssignedToMe ? "me" : null));
            __builder.OpenComponent<Icon>(2);
            __builder.AddComponentParameter(3, "Name", "user");
            __builder.CloseComponent();
            __builder.AddContent(4, task.AssigneeName);
            __builder.CloseElement();
        }
    };

    private RenderFragment RenderDue(TaskDto task) => __builder =>
    {
        // Shown in the current culture's short date format, unlike the editor, which needs the
        // invariant yyyy-MM-dd form.
        if (task.DueDate is { } due)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "an-chip " + (task.IsLate ? "bad" : null));
            __builder.AddAttribute(2, "title", task.IsLate ? L["Late"].Value : null);
            __builder.AddContent(3, due.ToString("d", CultureInfo.CurrentCulture));
            __builder.CloseElement();
        }
    };

    private RenderFragment RenderStatus(TaskDto task) => __builder =>
    {
        // The value and every option use the enum member name, so the browser selects the option
        // matching the task's status.
        __builder.OpenElement(0, "select");
        __builder.AddAttribute(1, "class", "an-select sm");
        __builder.AddAttribute(2, "aria-label", L["Status"] + " : " + task.Text);
        __builder.AddAttribute(3, "value", task.Status);
        __builder.AddAttribute(4, "disabled", busy);
        // An unparseable value is ignored; any parsed status, even the current one, is written.
        __builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Enum.TryParse(e.Value?.ToString(), out TaskStatusDto status) ? SetStatusAsync(task, status) : Task.CompletedTask));
        foreach (var option in Enum.GetValues<TaskStatusDto>())
        {
            __builder.OpenElement(6, "option");
            __builder.AddAttribute(7, "value", option);
            __builder.AddContent(8, L["Status_" + option]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// Cancels a pending debounced search so it does not load or re-render after the page is gone,
    /// then releases the token source.
    /// </summary>
    public void Dispose()
    {
        searchTimer?.Cancel();
        searchTimer?.Dispose();
    }
}
