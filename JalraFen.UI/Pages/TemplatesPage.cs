/*
 * Renders a Blazor page, built by hand as a render tree, that lists the caller's labeling
 * templates in one column and edits the template named by the route's id in a TemplateEditor in
 * the other. The summaries come from ITemplatesApi.ListAsync when the page initializes. They are
 * fetched again after each create, save, duplicate and delete, because this page holds only
 * summaries. The selection lives in the URL: create, duplicate and delete each end by navigating,
 * which sets TemplateId and rerenders the page. An inline create form replaces the New button
 * while open, and its input is focused in the render after the one that mounts it.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Templates;
using JalraFen.UI.Components;
using JalraFen.UI.Components.Templates;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Pages;

/// <summary>The template library: list the caller's labeling templates and
/// edit the one selected in <see cref="TemplateId"/> in a <c>TemplateEditor</c>
/// (<c>/templates</c>, no selection, and <c>/templates/{id}</c>, the opened one — both
/// deep-linkable, so F5 keeps the selection). The list and editor share one
/// column band.</summary>
[Authorize]
[Route("/templates")]
[Route("/templates/{TemplateId:guid}")]
public class TemplatesPage : ComponentBase
{
    /// <summary>
    /// Null on /templates and a parsed Guid on /templates/{id}; an id that is not a Guid matches
    /// neither route. It drives the wrapper class, the highlighted list row and whether the editor
    /// column shows an editor.
    /// </summary>
    [Parameter]
    public Guid? TemplateId { get; set; }

    [Inject]
    private ITemplatesApi TemplatesApi { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// Null until the first ListAsync returns, which shows the loading text; an empty list shows
    /// the no-templates hint instead.
    /// </summary>
    private IReadOnlyList<TemplateSummaryDto>? templates;
    /// <summary>
    /// Chooses between the inline create form and the New button.
    /// </summary>
    private bool creating;
    private string newName = string.Empty;
    /// <summary>
    /// Captured only while the create form is rendered, so it is valid only after a render in which
    /// creating was true.
    /// </summary>
    private ElementReference nameInput;
    /// <summary>
    /// Set by StartCreate and consumed once in OnAfterRenderAsync, so focus is taken only when the
    /// form opens, not on every rerender.
    /// </summary>
    private bool focusPending;
    /// <summary>
    /// Holds the message of the last failed create; StartCreate and CreateAsync clear it.
    /// </summary>
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are sequence numbers that the renderer uses to match frames
        // between renders; each stays tied to its source position and must not be computed or
        // reused.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["NavTemplates"].Value);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        // Example: on /templates the wrapper gets "an-notes no-note", and on /templates/{id} it
        // gets "an-notes has-note".
        builder.AddAttribute(7, "class", "an-notes " + (TemplateId.HasValue ? "has-note" : "no-note"));

        // The list column.
        builder.OpenElement(8, "section");
        builder.AddAttribute(9, "class", "an-notes-list wide");
        builder.AddAttribute(10, "aria-labelledby", "templates-title");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "an-list-head");
        builder.OpenElement(13, "h1");
        builder.AddAttribute(14, "id", "templates-title");
        builder.AddContent(15, L["NavTemplates"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n            ");
        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "class", "an-muted sm");
        builder.AddAttribute(19, "style", "margin: 0");
        builder.AddContent(20, L["SharedTemplatesHint"].Value);
        builder.CloseElement();

        if (creating)
        {
            builder.OpenElement(21, "form");
            builder.AddAttribute(22, "class", "an-tree-edit");
            // The submit goes to CreateAsync, and the next line stops the browser's own form
            // submission, which would otherwise post and reload the page.
            builder.AddAttribute(23, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateAsync));
            builder.AddEventPreventDefaultAttribute(24, "onsubmit", true);

            builder.OpenElement(25, "input");
            builder.AddAttribute(26, "class", "an-input sm");
            builder.AddAttribute(27, "placeholder", L["TemplateName"].Value);
            builder.AddAttribute(28, "aria-label", L["TemplateName"].Value);
            builder.AddAttribute(29, "maxlength", "100");
            // A hand-written two-way binding: the value is formatted from newName, the change
            // binder writes it back, and SetUpdatesAttributeName tells the renderer the event
            // updates the DOM value.
            builder.AddAttribute(30, "value", BindConverter.FormatValue(newName));
            builder.AddAttribute(31, "onchange",
                EventCallback.Factory.CreateBinder(this, value => newName = value, newName));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(32, reference => nameInput = reference);
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                    ");

            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "submit");
            builder.AddAttribute(36, "class", "an-icon-btn sm");
            builder.AddAttribute(37, "aria-label", L["Create"].Value);
            builder.OpenComponent<Icon>(38);
            builder.AddComponentParameter(39, "Name", "check");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n                    ");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "an-icon-btn sm");
            builder.AddAttribute(44, "aria-label", L["Cancel"].Value);
            // Cancel only hides the form; the typed name stays in newName until StartCreate clears
            // it.
            builder.AddAttribute(45, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => creating = false));
            builder.OpenComponent<Icon>(46);
            builder.AddComponentParameter(47, "Name", "close");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "an-btn primary an-full");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCreate));
            builder.OpenComponent<Icon>(52);
            builder.AddComponentParameter(53, "Name", "plus");
            builder.CloseComponent();
            builder.AddContent(54, L["NewTemplate"].Value);
            builder.CloseElement();
        }

        if (error != null)
        {
            builder.OpenElement(55, "p");
            builder.AddAttribute(56, "class", "an-error");
            builder.AddAttribute(57, "role", "alert");
            builder.AddContent(58, error);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (templates == null)
        {
            builder.OpenElement(59, "p");
            builder.AddAttribute(60, "class", "an-muted an-pad");
            builder.AddContent(61, L["Loading"].Value);
            builder.CloseElement();
        }
        else if (templates.Count == 0)
        {
            builder.OpenElement(62, "p");
            builder.AddAttribute(63, "class", "an-muted an-pad");
            builder.AddContent(64, L["NoTemplates"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(65, "ul");
            builder.AddAttribute(66, "class", "an-note-list");
            foreach (var template in templates)
            {
                // Example: if the route id equals this template's Id, the row gets the "active"
                // class and aria-current="page"; on /templates no row is active.
                var isActive = TemplateId.HasValue && template.Id == TemplateId.Value;

                builder.OpenElement(67, "li");
                builder.OpenElement(68, "a");
                // For inactive rows, concatenating null leaves just "an-note-item " with a
                // trailing space.
                builder.AddAttribute(69, "class", "an-note-item " + (isActive ? "active" : null));
                // A relative href, resolved against the app's base path; the Guid's default string
                // form matches the guid route constraint.
                builder.AddAttribute(70, "href", "templates/" + template.Id);
                // A null value makes Blazor leave the attribute out entirely.
                builder.AddAttribute(71, "aria-current", isActive ? "page" : null);

                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "an-note-title");
                builder.OpenComponent<Icon>(74);
                builder.AddComponentParameter(75, "Name", "templates");
                builder.CloseComponent();
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "an-ellipsis");
                builder.AddContent(78, template.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(79, "\r\n                            ");

                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "an-note-excerpt");
                builder.AddContent(82, template.Description);
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n\r\n    ");

        // The editor column.
        builder.OpenElement(84, "section");
        builder.AddAttribute(85, "class", "an-notes-editor");
        if (TemplateId is Guid selectedId)
        {
            builder.OpenComponent<TemplateEditor>(86);
            builder.AddComponentParameter(87, "TemplateId", selectedId);
            builder.AddComponentParameter(88, "BackHref", "templates");
            builder.AddComponentParameter(89, "OnSaved",
                EventCallback.Factory.Create<TemplateDto>(this, OnSavedAsync));
            builder.AddComponentParameter(90, "OnDuplicated",
                EventCallback.Factory.Create<TemplateDto>(this, OnDuplicatedAsync));
            builder.AddComponentParameter(91, "OnDeleted",
                EventCallback.Factory.Create(this, OnDeletedAsync));
            // Keying by id makes a switch to another template dispose the editor and mount a new
            // one, instead of handing the old instance a new TemplateId with its loaded state
            // still in place.
            builder.SetKey(selectedId);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "an-editor-empty");
            builder.OpenComponent<Icon>(94);
            builder.AddComponentParameter(95, "Name", "templates");
            builder.CloseComponent();
            builder.AddMarkupContent(96, "\r\n                ");
            builder.OpenElement(97, "p");
            builder.AddContent(98, L["SelectTemplate"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance; moving between the two routes keeps this instance, so the
    /// list is not fetched again on a plain selection change.
    /// </summary>
    protected override async Task OnInitializedAsync() =>
        await LoadAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the just-mounted add-name input.
        if (focusPending)
        {
            focusPending = false;
            // FocusAsync needs the element to exist in the DOM, which holds only after the render
            // that mounted the input.
            await nameInput.FocusAsync();
        }
    }

    /// <summary>
    /// Replaces the whole list reference; the page rerenders when the awaiting event handler
    /// completes.
    /// </summary>
    private async Task LoadAsync() =>
        templates = await TemplatesApi.ListAsync();

    private void StartCreate()
    {
        creating = true;
        focusPending = true;
        // Cleared on every open, so a name typed and then cancelled, or the error of a failed
        // create, does not come back the next time.
        newName = string.Empty;
        error = null;
    }

    /// <summary>
    /// The steps run in order: create, close the form, refresh the list, then navigate to the new
    /// template, so the list already contains it when its row becomes active.
    /// </summary>
    private async Task CreateAsync()
    {
        error = null;
        try
        {
            // The name is sent as typed, even if empty; besides the input's 100-character
            // maxlength, this page does no check of its own.
            var created = await TemplatesApi.CreateAsync(
                new CreateTemplateRequest(newName));
            creating = false;
            await LoadAsync();
            // Navigating sets TemplateId, so the editor column mounts a keyed editor for the new
            // id.
            Navigation.NavigateTo($"templates/{created.Id}"); // straight into editing it
        }
        catch (ApiException ex)
        {
            // Only ApiException is shown in the form; any other failure escapes to the framework.
            // The error is cleared when the next create starts.
            error = ex.Message;
        }
    }

    // The editor reports a save (e.g. a rename): the wrapper only holds the
    // summaries, so it refreshes them here.
    private async Task OnSavedAsync(TemplateDto saved) => await LoadAsync();

    /// <summary>
    /// Called with the copy the editor made; the list is refreshed first so the copy's row exists
    /// before it is selected.
    /// </summary>
    private async Task OnDuplicatedAsync(TemplateDto copy)
    {
        await LoadAsync();
        // Opens the copy, leaving the source template unselected.
        Navigation.NavigateTo($"templates/{copy.Id}"); // open the copy
    }

    // Deleted: back to "no selection", the list without it.
    private async Task OnDeletedAsync()
    {
        await LoadAsync();
        // Navigating to the bare route clears TemplateId, so the editor column falls back to the
        // select-a-template placeholder.
        Navigation.NavigateTo("templates");
    }
}
