/*
 * A Blazor page that shows the audit trail as a filterable table, built by hand in BuildRenderTree
 * rather than from markup. The filter inputs write into the from, to, category and userId fields
 * through binders. ApplyAsync runs on first load and on form submit: it fetches page 0 and
 * replaces the rows and the member list. MoreAsync appends later pages using the query stored in
 * applied, and ExportAsync downloads a CSV through a JavaScript function. All three calls go
 * through RunAsync, which sets busy to disable the buttons and turns an ApiException into the
 * error banner.
 */
using System.Globalization;
using JalraFen.Contracts;
using JalraFen.Contracts.Auditing;
using JalraFen.UI.Components;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace JalraFen.UI.Pages;

/// <summary>The activity and audit trail: who did what, one table with
/// filters for a date range, a category, and a person, a "load more" page down
/// the table, and a CSV export that downloads the whole range.</summary>
[Authorize]
[Route("/activity")]
public class ActivityPage : ComponentBase
{
    /// <summary>Every action category the trail records.</summary>
    private static readonly string[] Categories =
        ["auth", "note", "classification", "workspace", "activity", "account", "billing", "ai", "smtp", "connector", "template"];

    /// <summary>The members that appear in the user filter.</summary>
    private IReadOnlyList<ActivityMemberDto> members = Array.Empty<ActivityMemberDto>();

    /// <summary>The loaded rows, one page plus any "load more" pages.</summary>
    private List<ActivityEntryDto>? entries;

    /// <summary>
    /// Filter dates from the two date inputs, with null meaning no bound. Query treats both days as
    /// inclusive.
    /// </summary>
    private DateOnly? from;
    private DateOnly? to;
    /// <summary>
    /// An empty string means "All", because the first option of each select has an empty value.
    /// Query sends null in that case.
    /// </summary>
    private string category = string.Empty;
    private string userId = string.Empty;
    /// <summary>
    /// Index of the last page appended to entries. ApplyAsync resets it to 0 and MoreAsync raises
    /// it by one after each successful fetch.
    /// </summary>
    private int page;
    /// <summary>
    /// The query behind the rows on screen. Paging builds on this rather than on the live inputs,
    /// so filters edited but not yet applied don't mix into "load more".
    /// </summary>
    private ActivityQuery applied = new();
    private bool hasMore;
    /// <summary>
    /// Set by RunAsync for the length of each API call. The Apply, Export and "load more" buttons
    /// render as disabled while it is true.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Message of the last failed call, shown in an alert banner. RunAsync clears it at the start
    /// of every call.
    /// </summary>
    private string? error;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IActivityApi ActivityApi { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The browser tab title reads the localized page title, a middle dot, then the app name.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["ActivityTitle"]);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"]);
        }));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "an-page-wide");

        builder.OpenElement(12, "header");
        builder.AddAttribute(13, "class", "an-page-head");
        builder.OpenElement(14, "h1");
        builder.AddContent(15, L["ActivityTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(16, " ");
        builder.OpenElement(17, "a");
        builder.AddAttribute(18, "class", "an-btn sm");
        builder.AddAttribute(19, "href", "workspace");
        builder.OpenComponent<Icon>(20);
        builder.AddComponentParameter(21, "Name", "back");
        builder.CloseComponent();
        builder.AddContent(22, L["Workspace"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(23, " ");
        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "an-muted");
        builder.AddContent(26, L["ActivityIntro"]);
        builder.CloseElement();

        if (error != null)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "an-banner bad");
            builder.AddAttribute(32, "role", "alert");
            builder.AddContent(33, error);
            builder.CloseElement();
        }

        builder.OpenElement(40, "form");
        builder.AddAttribute(41, "class", "an-card an-activity-filters");
        // The submit handler and the default-prevention below work as a pair. Applying runs in the
        // component, and the browser doesn't post or reload the page, including when Enter is
        // pressed in a field.
        builder.AddAttribute(42, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ApplyAsync));
        builder.AddEventPreventDefaultAttribute(43, "onsubmit", true);

        builder.OpenElement(44, "label");
        builder.AddAttribute(45, "class", "an-field");
        builder.OpenElement(46, "span");
        builder.AddContent(47, L["ActivityFrom"]);
        builder.CloseElement();
        builder.AddMarkupContent(48, " ");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "class", "an-input");
        builder.AddAttribute(51, "type", "date");
        // HTML date inputs use the yyyy-MM-dd form whatever the user's locale, so the value is
        // formatted invariantly. The binder parses it back with the same format.
        builder.AddAttribute(52, "value", BindConverter.FormatValue(from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(
            this, value => from = value, from, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Marks value as an attribute the browser itself changes, so the renderer keeps the DOM
        // value in step with the field.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(54, " ");
        builder.OpenElement(55, "label");
        builder.AddAttribute(56, "class", "an-field");
        builder.OpenElement(57, "span");
        builder.AddContent(58, L["ActivityTo"]);
        builder.CloseElement();
        builder.AddMarkupContent(59, " ");
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "class", "an-input");
        builder.AddAttribute(62, "type", "date");
        builder.AddAttribute(63, "value", BindConverter.FormatValue(to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(
            this, value => to = value, to, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(65, " ");
        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "class", "an-field");
        builder.OpenElement(68, "span");
        builder.AddContent(69, L["ActivityCategory"]);
        builder.CloseElement();
        builder.AddMarkupContent(70, " ");
        builder.OpenElement(71, "select");
        builder.AddAttribute(72, "class", "an-select");
        builder.AddAttribute(73, "value", BindConverter.FormatValue(category, (CultureInfo?)null));
        builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(
            this, value => category = value, category, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(75, "option");
        // An option with an empty value stands for all categories, and the binder stores it as an
        // empty string.
        builder.AddAttribute(76, "value");
        builder.AddContent(77, L["ActivityAll"]);
        builder.CloseElement();
        foreach (var c in Categories)
        {
            builder.OpenElement(78, "option");
            builder.AddAttribute(79, "value", c);
            // Each option label comes from the key "ActivityCategory_" plus the code, e.g.
            // "ActivityCategory_billing". The option value stays the raw code sent to the server.
            builder.AddContent(80, L["ActivityCategory_" + c]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(81, " ");
        builder.OpenElement(82, "label");
        builder.AddAttribute(83, "class", "an-field");
        builder.OpenElement(84, "span");
        builder.AddContent(85, L["ActivityUser"]);
        builder.CloseElement();
        builder.AddMarkupContent(86, " ");
        builder.OpenElement(87, "select");
        builder.AddAttribute(88, "class", "an-select");
        builder.AddAttribute(89, "value", BindConverter.FormatValue(userId, (CultureInfo?)null));
        builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(
            this, value => userId = value, userId, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(91, "option");
        builder.AddAttribute(92, "value");
        builder.AddContent(93, L["ActivityAll"]);
        builder.CloseElement();
        // Members come from the last ApplyAsync response. Each option value is a UserId, which
        // Query must be able to parse as a Guid.
        foreach (var member in members)
        {
            builder.OpenElement(94, "option");
            builder.AddAttribute(95, "value", member.UserId);
            builder.AddContent(96, member.Email);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(97, " ");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "an-row an-activity-actions");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "submit");
        builder.AddAttribute(102, "class", "an-btn primary");
        builder.AddAttribute(103, "disabled", busy);
        builder.AddContent(104, L["ActivityApply"]);
        builder.CloseElement();
        builder.AddMarkupContent(105, " ");
        builder.OpenElement(106, "button");
        // A plain button rather than submit, so exporting doesn't also trigger the form's apply
        // handler.
        builder.AddAttribute(107, "type", "button");
        builder.AddAttribute(108, "class", "an-btn");
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        builder.AddAttribute(110, "disabled", busy);
        builder.OpenComponent<Icon>(111);
        builder.AddComponentParameter(112, "Name", "download");
        builder.CloseComponent();
        builder.AddContent(113, L["ActivityExport"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Entries is null until the first load succeeds. If that load failed, this paragraph
        // renders empty and the error banner above explains why.
        if (entries == null)
        {
            builder.OpenElement(120, "p");
            builder.AddAttribute(121, "class", "an-muted");
            // .Value turns the localized string into a string, so both branches of the conditional
            // share one type with null.
            builder.AddContent(122, error == null ? L["Loading"].Value : null);
            builder.CloseElement();
        }
        else if (entries.Count == 0)
        {
            builder.OpenElement(123, "p");
            builder.AddAttribute(124, "class", "an-muted");
            builder.AddContent(125, L["ActivityEmpty"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "an-card an-table-wrap");
            builder.OpenElement(132, "table");
            builder.AddAttribute(133, "class", "an-table an-activity-table");
            builder.OpenElement(134, "thead");
            builder.OpenElement(135, "tr");
            builder.OpenElement(136, "th");
            builder.AddAttribute(137, "scope", "col");
            builder.AddContent(138, L["ActivityDate"]);
            builder.CloseElement();
            builder.OpenElement(139, "th");
            builder.AddAttribute(140, "scope", "col");
            builder.AddContent(141, L["ActivityUser"]);
            builder.CloseElement();
            builder.OpenElement(142, "th");
            builder.AddAttribute(143, "scope", "col");
            builder.AddContent(144, L["ActivityAction"]);
            builder.CloseElement();
            builder.OpenElement(145, "th");
            builder.AddAttribute(146, "scope", "col");
            builder.AddContent(147, L["ActivityTarget"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(148, " ");
            builder.OpenElement(149, "tbody");
            foreach (var entry in entries)
            {
                builder.OpenElement(150, "tr");
                builder.OpenElement(151, "td");
                builder.OpenElement(152, "time");
                // The machine-readable attribute keeps the round-trip "O" form of the stored time.
                // The visible text converts it to local time in the short "g" pattern of the
                // current culture.
                builder.AddAttribute(153, "datetime", entry.At.ToString("O"));
                builder.AddContent(154, entry.At.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(155, " ");
                builder.OpenElement(156, "td");
                builder.AddAttribute(157, "class", "an-ellipsis");
                // Rows with no user email show a dash instead of a blank cell.
                builder.AddContent(158, entry.UserEmail ?? "—");
                builder.CloseElement();
                builder.AddMarkupContent(159, " ");
                builder.OpenElement(160, "td");
                // The raw action code goes in the tooltip, so it stays readable even when Label
                // shows a translation.
                builder.AddAttribute(161, "title", entry.Action);
                builder.AddContent(162, Label(entry.Action));
                builder.CloseElement();
                builder.AddMarkupContent(163, " ");
                builder.OpenElement(164, "td");
                builder.AddAttribute(165, "class", "an-activity-target");
                builder.AddContent(166, entry.Target);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The "load more" button shows only when the last response reported further rows.
            if (hasMore)
            {
                builder.OpenElement(170, "div");
                builder.AddAttribute(171, "class", "an-row");
                builder.OpenElement(172, "button");
                builder.AddAttribute(173, "type", "button");
                builder.AddAttribute(174, "class", "an-btn");
                builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MoreAsync));
                builder.AddAttribute(176, "disabled", busy);
                builder.AddContent(177, L["ActivityMore"]);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override Task OnInitializedAsync() => ApplyAsync();

    /// <summary>
    /// Looks up a translated name for an action, replacing dots with underscores in the key. For
    /// example, the action "a.b" uses the key "Activity_a_b". If no resource exists under that key,
    /// it returns the raw action code.
    /// </summary>
    private string Label(string action)
    {
        var name = L["Activity_" + action.Replace('.', '_')];
        return name.ResourceNotFound ? action : name.Value;
    }

    /// <summary>
    /// Builds a query from the current input fields. From becomes local midnight at the start of
    /// its day. To becomes local midnight of the following day, so a To of the 5th gives the start
    /// of the 6th and the whole 5th falls before that bound. An empty category becomes null. A
    /// userId that doesn't parse as a Guid, including the empty "All" value, also becomes null.
    /// </summary>
    private ActivityQuery Query(int pageIndex) => new(
        from?.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local),
        to?.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local),
        string.IsNullOrEmpty(category) ? null : category,
        Guid.TryParse(userId, out var id) ? id : null,
        pageIndex);

    private Task ApplyAsync() => RunAsync(async () =>
    {
        // Reads the live inputs, so submitting picks up any filters edited since the last apply.
        var query = Query(0);
        var loaded = await ActivityApi.ListAsync(query);
        // Taken only once the rows are replaced, so "load more" goes on from the filters they show.
        page = 0;
        applied = query;
        // Copies the rows into a new list owned by the page, which MoreAsync then appends to.
        entries = [.. loaded.Entries];
        members = loaded.Members;
        hasMore = loaded.HasMore;
    });

    /// <summary>
    /// Asks for the page after the last one loaded, with the filters last applied, and appends it
    /// to the loaded rows. The page counter moves only after the call succeeds, so a failed request
    /// leaves it where it was and the next click asks for the same page again. The button only
    /// renders once entries is non-null and hasMore is set.
    /// </summary>
    private Task MoreAsync() => RunAsync(async () =>
    {
        var loaded = await ActivityApi.ListAsync(applied with { Page = page + 1 });
        page++;
        entries!.AddRange(loaded.Entries);
        // Taken from the latest page only, so the button disappears once the server reports no
        // further rows.
        hasMore = loaded.HasMore;
    });

    private Task ExportAsync() => RunAsync(async () =>
    {
        // Export reads the live inputs at page 0 rather than applied, so it follows whatever the
        // form currently shows even if it hasn't been applied yet.
        var export = await ActivityApi.ExportAsync(Query(0));
        // The CSV text is encoded as UTF-8 bytes and passed with the file name and the text/csv
        // type to a JavaScript function on the page, which triggers the download.
        await JS.InvokeVoidAsync(
            "jalrafen.downloadBytes", export.FileName, System.Text.Encoding.UTF8.GetBytes(export.Content), "text/csv");
    });

    /// <summary>
    /// Wraps every API call: it sets busy and clears the old error, then runs the action. Only an
    /// ApiException is caught, and its message goes into error. Any other exception propagates to
    /// the caller. Busy is reset in finally whatever the outcome, so the buttons become usable
    /// again after a failure.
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
            busy = false;
        }
    }
}
