/*
 * Renders the signed-in home dashboard from four API results: recent notes, the account profile,
 * recent activity and open tasks. OnInitializedAsync fills the four persisted properties and calls
 * an API only for a property that is still null, so values already restored through
 * [PersistentState] are not fetched again. BuildRenderTree shows a loading line until Recent is
 * set. After that it shows a grid in which the notes card always appears and the account, tasks
 * and activity cards appear only once their property is non-null. The lower-case read-only
 * properties give the render code empty-list fallbacks, so counts and loops need no null checks.
 */
using System.Globalization;
using System.Linq;

using JalraFen.Contracts;
using JalraFen.Contracts.Account;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Tasks;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Pages;

/// <summary>The first screen after login — a live dashboard over the API.</summary>
[Authorize]
[Route("/")]
public class Home : ComponentBase
{
    /// <summary>
    /// Every visible label is looked up by key at render time, so the text follows the current
    /// culture on each render.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private ITasksApi TasksApi { get; set; } = default!;
    [Inject] private INotesApi NotesApi { get; set; } = default!;
    /// <summary>
    /// Used only by the Security button, to open the account area's two-factor page.
    /// </summary>
    [Inject] private IAppShell Shell { get; set; } = default!;
    [Inject] private IAccountApi AccountApi { get; set; } = default!;

    /// <summary>
    /// Each of the four properties starts null, and null means "not loaded". BuildRenderTree uses
    /// that to hide a card, and OnInitializedAsync uses it to decide whether to call the API.
    /// [PersistentState] carries the values from prerendering into the interactive render.
    /// </summary>
    [PersistentState] public UserProfileDto? Profile { get; set; }
    [PersistentState] public List<ActivityDto>? Activity { get; set; }
    [PersistentState] public List<NoteSummaryDto>? Recent { get; set; }
    [PersistentState] public List<TaskDto>? OpenTasks { get; set; }

    /// <summary>
    /// The empty fallback lets Count, Take and the foreach run before tasks load or after the call
    /// was skipped; whether the card shows is still decided from OpenTasks itself.
    /// </summary>
    private IReadOnlyList<TaskDto> openTasks =>
        OpenTasks ?? new List<TaskDto>();

    /// <summary>
    /// Recounted on each read; with 7 open tasks of which 2 are late it returns 2, which switches
    /// the summary line to the error class.
    /// </summary>
    private int lateTasks => openTasks.Count(t => t.IsLate);

    private UserProfileDto? profile => Profile;

    private IReadOnlyList<ActivityDto> activity =>
        Activity ?? new List<ActivityDto>();

    private IReadOnlyList<NoteSummaryDto> recent =>
        Recent ?? new List<NoteSummaryDto>();

    /// <summary>
    /// Each Open/Add call passes a literal sequence number that Blazor's diff uses to match frames
    /// between renders. The same number repeating for every item inside a loop is expected, but a
    /// number must not be computed or shared by two different source positions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title is a separate render fragment with its own builder, so its sequence number 2
        // belongs to that fragment and not to the outer tree.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["AppName"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "display: flex; flex-direction: column; gap: 20px; max-width: 1100px");

        builder.OpenElement(5, "div");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "style", "font-size: 28px");
        builder.AddContent(8, L["Welcome"]);
        builder.CloseElement();
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "an-muted");
        builder.AddAttribute(11, "style", "margin: 6px 0 0");
        builder.AddContent(12, L["WelcomeText"]);
        builder.CloseElement();
        builder.CloseElement();

        // Recent gates the whole grid because it is the first value loaded; until notes arrive
        // only this loading line shows, even if profile, tasks or activity were already restored.
        if (Recent is null)
        {
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class", "an-muted");
            builder.AddContent(15, L["Loading"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "an-grid");

            // Account card
            if (profile is not null)
            {
                builder.OpenElement(18, "section");
                builder.AddAttribute(19, "class", "an-card");
                builder.AddAttribute(20, "aria-labelledby", "account-title");
                builder.OpenElement(21, "h2");
                builder.AddAttribute(22, "id", "account-title");
                builder.AddAttribute(23, "style", "font-size: 16px; margin-bottom: 12px");
                builder.AddContent(24, L["Account"]);
                builder.CloseElement();

                builder.OpenElement(25, "ul");
                builder.AddAttribute(26, "class", "an-list");

                builder.OpenElement(27, "li");
                // AddMarkupContent inserts this string as raw HTML instead of encoding it as text.
                builder.AddMarkupContent(28, "<span class=\"an-muted\">Email</span>");
                builder.OpenElement(29, "span");
                builder.AddContent(30, profile.Email);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(31, "li");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "an-muted");
                builder.AddContent(34, L["Workspace"]);
                builder.CloseElement();
                builder.OpenElement(35, "span");
                builder.AddContent(36, profile.TenantName);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(37, "li");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "an-muted");
                builder.AddContent(40, L["TwoFactor"]);
                builder.CloseElement();
                // The profile flag picks both the chip style and its label: "ok" with Enabled, or
                // "warn" with Disabled.
                if (profile.TwoFactorEnabled)
                {
                    builder.OpenElement(41, "span");
                    builder.AddAttribute(42, "class", "an-chip ok");
                    builder.AddContent(43, L["Enabled"]);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "an-chip warn");
                    builder.AddContent(46, L["Disabled"]);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "type", "button");
                builder.AddAttribute(49, "class", "an-btn");
                builder.AddAttribute(50, "style", "margin-top: 16px");
                // The lambda returns the shell's task, so the callback awaits the navigation call
                // before the component rerenders.
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Shell.OpenAccountPageAsync("Account/Manage/TwoFactorAuthentication")));
                builder.AddContent(52, L["Security"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Tasks card
            if (OpenTasks is not null)
            {
                builder.OpenElement(53, "section");
                builder.AddAttribute(54, "class", "an-card");
                builder.AddAttribute(55, "aria-labelledby", "tasks-title");
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 12px");
                builder.OpenElement(58, "h2");
                builder.AddAttribute(59, "id", "tasks-title");
                builder.AddAttribute(60, "style", "font-size: 16px");
                builder.AddContent(61, L["MyTasks"]);
                builder.CloseElement();
                builder.OpenElement(62, "a");
                builder.AddAttribute(63, "class", "an-btn sm");
                builder.AddAttribute(64, "href", "tasks");
                builder.AddContent(65, L["TasksTitle"]);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(66, "p");
                builder.AddAttribute(67, "style", "margin: 0 0 10px");
                // With 7 open and 2 late tasks the paragraph gets "an-error" and the format
                // receives 7 then 2; with no late tasks it gets "an-muted".
                builder.AddAttribute(68, "class", lateTasks > 0 ? "an-error" : "an-muted");
                builder.AddContent(69, string.Format(CultureInfo.CurrentCulture, L["OpenTasksCount"], openTasks.Count, lateTasks));
                builder.CloseElement();

                builder.OpenElement(70, "ul");
                builder.AddAttribute(71, "class", "an-list");
                // Only the first five tasks, in the order the API returned them, are listed; the
                // summary line above still counts all of them.
                foreach (var task in openTasks.Take(5))
                {
                    builder.OpenElement(72, "li");
                    builder.OpenElement(73, "a");
                    builder.AddAttribute(74, "class", "an-ellipsis");
                    // Each task links to the note recorded as its first source, so clicking the
                    // task text opens that note.
                    builder.AddAttribute(75, "href", "notes/" + task.Sources[0].NoteId.ToString());
                    builder.AddContent(76, task.Text);
                    builder.CloseElement();
                    // The property pattern binds the value only when a due date is set; tasks
                    // without one get no date chip.
                    if (task.DueDate is { } due)
                    {
                        builder.OpenElement(77, "span");
                        // Concatenating null gives "an-chip " for tasks that are not late, so only
                        // late tasks add the "bad" style.
                        builder.AddAttribute(78, "class", "an-chip " + (task.IsLate ? "bad" : null));
                        builder.AddContent(79, due.ToString("d", CultureInfo.CurrentCulture));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Recent notes card
            builder.OpenElement(80, "section");
            // No null check is needed here, because this branch runs only once Recent is set; an
            // empty list shows the NoNotes line instead of a list.
            builder.AddAttribute(81, "class", "an-card");
            builder.AddAttribute(82, "aria-labelledby", "recent-title");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 12px");
            builder.OpenElement(85, "h2");
            builder.AddAttribute(86, "id", "recent-title");
            builder.AddAttribute(87, "style", "font-size: 16px");
            builder.AddContent(88, L["RecentNotes"]);
            builder.CloseElement();
            builder.OpenElement(89, "a");
            builder.AddAttribute(90, "class", "an-btn sm");
            builder.AddAttribute(91, "href", "notes");
            builder.AddContent(92, L["AllNotes"]);
            builder.CloseElement();
            builder.CloseElement();

            if (recent.Count == 0)
            {
                builder.OpenElement(93, "p");
                builder.AddAttribute(94, "class", "an-muted");
                builder.AddAttribute(95, "style", "margin: 0");
                builder.AddContent(96, L["NoNotes"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(97, "ul");
                builder.AddAttribute(98, "class", "an-list");
                foreach (var note in recent)
                {
                    builder.OpenElement(99, "li");
                    builder.OpenElement(100, "a");
                    builder.AddAttribute(101, "class", "an-ellipsis");
                    // The list holds at most five notes, because OnInitializedAsync kept only the
                    // first five the API returned.
                    builder.AddAttribute(102, "href", "notes/" + note.Id.ToString());
                    builder.AddContent(103, note.Title);
                    builder.CloseElement();
                    builder.OpenElement(104, "time");
                    builder.AddAttribute(105, "class", "an-muted");
                    // The datetime attribute keeps the stored value in round-trip "O" form, while
                    // the visible text is converted to local time and shown in the current
                    // culture's short date-and-time "g" pattern.
                    builder.AddAttribute(106, "datetime", note.UpdatedAt.ToString("O"));
                    builder.AddContent(107, note.UpdatedAt.ToLocalTime().ToString("g"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Activity card
            if (Activity is not null)
            {
                // Shown only after the activity call succeeded; like the tasks card, it stays
                // hidden when a 503 stopped the loading first.
                builder.OpenElement(108, "section");
                builder.AddAttribute(109, "class", "an-card");
                builder.AddAttribute(110, "aria-labelledby", "activity-title");
                builder.OpenElement(111, "h2");
                builder.AddAttribute(112, "id", "activity-title");
                builder.AddAttribute(113, "style", "font-size: 16px; margin-bottom: 12px");
                builder.AddContent(114, L["RecentActivity"]);
                builder.CloseElement();

                if (activity.Count == 0)
                {
                    builder.OpenElement(115, "p");
                    builder.AddAttribute(116, "class", "an-muted");
                    builder.AddAttribute(117, "style", "margin: 0");
                    builder.AddContent(118, L["NoActivity"]);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(119, "ul");
                    builder.AddAttribute(120, "class", "an-list");
                    foreach (var entry in activity)
                    {
                        builder.OpenElement(121, "li");
                        builder.OpenElement(122, "span");
                        // The resource key is built from the action value, so an action X is
                        // looked up as "Action_X" and each action needs its own entry.
                        builder.AddContent(123, L["Action_" + entry.Action]);
                        builder.CloseElement();
                        builder.OpenElement(124, "time");
                        builder.AddAttribute(125, "class", "an-muted");
                        builder.AddAttribute(126, "datetime", entry.OccurredAt.ToString("O"));
                        builder.AddContent(127, entry.OccurredAt.ToLocalTime().ToString("g"));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Every assignment is guarded, either by an if or by ??=, so a restored value keeps its place
    /// and its API call is skipped. The notes call sits outside the try, so any exception from it
    /// propagates. The other three calls run one after another, so a 503 from the profile call also
    /// skips the activity and tasks calls for this load. Any other exception is not caught.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Notes load first: a failed profile or task call must not keep them from showing.
        if (Recent is null)
        {
            // A default query is sent, and only the first five results are kept in the order the
            // API returns them.
            var result = await NotesApi.ListAsync(new NoteQuery());
            Recent = result.Take(5).ToList();
        }

        // The remaining calls are best-effort; an unavailable service should not hide the notes.
        try
        {
            Profile ??= await AccountApi.GetProfileAsync();
            // The collection expression spreads the awaited sequence into a new List, which
            // matches the persisted property's type.
            Activity ??= [.. await AccountApi.GetRecentActivityAsync()];
            OpenTasks ??= [.. await TasksApi.ListAsync(new TaskQuery())];
        }
        catch (ApiException ex) when (ex.StatusCode == 503)
        {
            // The page still renders with whatever loaded.
        }
    }
}
