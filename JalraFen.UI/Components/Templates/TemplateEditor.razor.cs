/*
 * Edits one template in a Blazor component. OnInitializedAsync fetches the template by TemplateId
 * through ITemplatesApi, and Load copies it into per-field state. The rendered inputs bind to that
 * state, and MarkDirty flags it as changed. Save, duplicate, delete and reload all run through
 * RunAsync, which holds the busy flag that disables the action buttons and turns API failures into
 * either the conflict banner or an error message. Save sends the loaded version back and reloads
 * the form from the reply, so later saves carry the newer version. A JavaScript module, imported
 * on the first variable insertion and disposed with the component, puts placeholder tokens into
 * the body textarea.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.Contracts.Templates;
using JalraFen.UI.Localization;
using JalraFen.UI.Markdown;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace JalraFen.UI.Components.Templates;

public class TemplateEditor : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Each name becomes a clickable token in the Variables panel, for example "date" becomes
    /// {{date}}, and the list order is the button order.
    /// </summary>
    private static readonly string[] _variableNames = ["date", "heure", "dateheure", "utilisateur", "titre"];

    /// <summary>
    /// The framework sets injected properties before OnInitializedAsync runs, which is why they
    /// start as null! here.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private MarkdownRenderer Markdown { get; set; } = null!;
    [Inject] private ITemplatesApi TemplatesApi { get; set; } = null!;

    /// <summary>
    /// Read once in OnInitializedAsync and again by ReloadAsync. The class has no OnParametersSet
    /// override, so changing this parameter on a live component leaves the loaded template in
    /// place.
    /// </summary>
    [Parameter, EditorRequired] public Guid TemplateId { get; set; }
    [Parameter] public string? BackHref { get; set; }
    /// <summary>
    /// Raised after a successful save with the server's reply, after the form has already been
    /// reloaded from it.
    /// </summary>
    [Parameter] public EventCallback<TemplateDto> OnSaved { get; set; }
    /// <summary>
    /// Raised with the copy returned by DuplicateAsync; this editor keeps showing the original.
    /// </summary>
    [Parameter] public EventCallback<TemplateDto> OnDuplicated { get; set; }
    [Parameter] public EventCallback OnDeleted { get; set; }

    /// <summary>
    /// Null until the first load succeeds. While it is null the render method shows only a loading
    /// or not-found message, and the action methods dereference it with ! because their buttons
    /// exist only once it is set.
    /// </summary>
    private TemplateDto? template;
    /// <summary>
    /// Editable copies of the template's fields. The inputs write here, and SaveAsync sends these
    /// values rather than the DTO's.
    /// </summary>
    private string name = string.Empty;
    private string description = string.Empty;
    private string body = string.Empty;
    private string aiInstructions = string.Empty;
    private NoteFontDto font;
    private List<string> tags = [];
    private List<string> sections = [];
    /// <summary>
    /// dirty drives the save status text and enables Save. busy disables the action buttons while
    /// RunAsync awaits. conflict shows the reload banner and is cleared only by Load.
    /// </summary>
    private bool dirty;
    private bool busy;
    private bool conflict;
    private bool confirmDelete;
    /// <summary>
    /// previewHtml is rendered once, when the preview opens. While the preview shows, the textarea
    /// is not rendered, so the body cannot change under it.
    /// </summary>
    private bool showPreview;
    private string previewHtml = string.Empty;
    private string? error;
    /// <summary>
    /// Set only when the initial fetch reports not found. It replaces the loading text because
    /// template stays null.
    /// </summary>
    private string? loadError;
    /// <summary>
    /// Captured from the body textarea on render and passed to the JavaScript module. While the
    /// preview replaces the textarea it has no element to target, which is why the variable buttons
    /// are disabled then.
    /// </summary>
    private ElementReference textarea;
    /// <summary>
    /// Imported lazily by InsertAsync, reused on later calls and disposed in DisposeAsync.
    /// </summary>
    private IJSObjectReference? module;

    protected override async Task OnInitializedAsync()
    {
        // Only a not-found answer is caught here; any other failure from GetAsync propagates to
        // the framework and leaves template null.
        try
        {
            Load(await TemplatesApi.GetAsync(TemplateId));
        }
        catch (ApiNotFoundException ex)
        {
            loadError = ex.Message;
        }
    }

    /// <summary>
    /// Replaces all editable state from a DTO and clears dirty, conflict and error, discarding any
    /// local edits. The tag and section lists are copied into new lists, so editing them does not
    /// change the DTO's own collections. confirmDelete and showPreview are left as they were.
    /// </summary>
    private void Load(TemplateDto loaded)
    {
        template = loaded;
        name = loaded.Name;
        description = loaded.Description;
        body = loaded.Body;
        aiInstructions = loaded.AiInstructions;
        font = loaded.Font;
        tags = [.. loaded.DefaultTags];
        sections = [.. loaded.RequiredSections];
        dirty = false;
        conflict = false;
        error = null;
    }

    /// <summary>
    /// Called after every keystroke in the bound inputs and from both chip inputs' OnChanged. Only
    /// Load sets dirty back to false.
    /// </summary>
    private void MarkDirty() => dirty = true;

    /// <summary>
    /// A null or unparseable value leaves both font and dirty untouched. A value naming a
    /// NoteFontDto member, as the options render it, parses to that member and marks the form
    /// dirty.
    /// </summary>
    private void ChangeFont(ChangeEventArgs e)
    {
        if (Enum.TryParse<NoteFontDto>(e.Value?.ToString(), out var parsed))
        {
            font = parsed;
            dirty = true;
        }
    }

    /// <summary>
    /// Worked example: "  #My Tag " trims to "#My Tag", loses the '#' to give "My Tag", then lowers
    /// and hyphenates to "my-tag". Inner whitespace after several hashes is trimmed again, so "##
    /// Foo" becomes "foo".
    /// </summary>
    private static string NormalizeTag(string value) =>
        value.Trim().TrimStart('#').Trim().ToLowerInvariant().Replace(' ', '-');

    /// <summary>
    /// Renders the current body through MarkdownRenderer at the moment of switching. The result is
    /// stored rather than recomputed on each render.
    /// </summary>
    private void ShowPreview()
    {
        previewHtml = Markdown.ToHtml(body);
        showPreview = true;
    }

    private async Task InsertAsync(string token)
    {
        // The import runs only on the first call, and the reference is cached in module for later
        // insertions and for DisposeAsync.
        module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/JalraFen.UI/js/editor.js");
        // Passes the captured textarea, the token and two empty strings to the module's wrap
        // function.
        await module.InvokeVoidAsync("wrap", textarea, token, string.Empty, string.Empty);
    }

    /// <summary>
    /// Sends the edited fields with the version taken from the loaded template. On success Load
    /// takes the reply, so dirty clears and the next save carries the reply's version. A conflict
    /// instead leaves every edit in the fields and shows the reload banner.
    /// </summary>
    private Task SaveAsync() => RunAsync(async () =>
    {
        var saved = await TemplatesApi.SaveAsync(template!.Id,
            new SaveTemplateRequest(name, description, body, font, tags, sections, aiInstructions, template.Version));
        Load(saved);
        await OnSaved.InvokeAsync(saved);
    });

    /// <summary>
    /// Only the id is sent, so the copy is made from the stored template, not from unsaved edits.
    /// </summary>
    private Task DuplicateAsync() => RunAsync(async () =>
    {
        var copy = await TemplatesApi.DuplicateAsync(template!.Id);
        await OnDuplicated.InvokeAsync(copy);
    });

    /// <summary>
    /// The component's own state, including confirmDelete, is not reset here; what happens after
    /// deletion is left to the OnDeleted handler.
    /// </summary>
    private Task DeleteAsync() => RunAsync(async () =>
    {
        await TemplatesApi.DeleteAsync(template!.Id);
        await OnDeleted.InvokeAsync();
    });

    /// <summary>
    /// Refetches by TemplateId and loads the result, discarding local edits and clearing the
    /// conflict banner. This is the way out of a conflict.
    /// </summary>
    private Task ReloadAsync() => RunAsync(async () =>
    {
        Load(await TemplatesApi.GetAsync(TemplateId));
    });

    /// <summary>
    /// Wraps every API action. busy is set before the await so the buttons render disabled, and the
    /// finally block clears it even when the action throws. The error text is cleared at the start,
    /// so an old message disappears when the user retries.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = null;
        try
        {
            await action();
        }
        catch (ApiConflictException)
        {
            conflict = true;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// module is null if no variable was ever inserted. A disconnected circuit or a JavaScript-side
    /// failure during disposal is ignored, since the component is going away either way.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (module is not null)
            {
                await module.DisposeAsync();
            }
        }
        catch (Exception ex) when (ex is JSDisconnectedException or JSException)
        {
        }
    }

    /// <summary>
    /// Builds the whole editor from the fields above on each render. Event handlers only change
    /// fields, and the next render reflects those changes.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // While template is null only a single message renders: the not-found text if loading
        // failed, otherwise the localized loading text.
        if (template is null)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "class", "an-muted an-editor-empty");
            __builder.AddContent(2, loadError ?? L["Loading"].Value);
            __builder.CloseElement();
            return;
        }
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "an-template-editor");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "an-editor-meta");
        // The back link appears only when the parent supplies BackHref.
        if (BackHref is not null)
        {
        __builder.OpenElement(7, "a");
        __builder.AddAttribute(8, "class", "an-icon-btn an-only-narrow");
        __builder.AddAttribute(9, "href", BackHref);
        __builder.AddAttribute(10, "aria-label", L["Back"]);
        __builder.OpenComponent<JalraFen.UI.Components.Icon>(11);
        __builder.AddComponentParameter(12, "Name", "back");
        __builder.CloseComponent();
        __builder.CloseElement();
        }
        __builder.OpenElement(13, "span");
        // The class and the text of the status span both switch on dirty. Role status with polite
        // aria-live lets screen readers announce the change.
        __builder.AddAttribute(14, "class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(("an-save-status " + ((dirty)
                    ? "pending"
                    : "ok"))));
        __builder.AddAttribute(15, "role", "status");
        __builder.AddAttribute(16, "aria-live", "polite");
        __builder.AddContent(17, ((dirty) ? L["Unsaved"] : L["Saved"]));
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\n            ");
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "an-editor-actions");
        __builder.OpenElement(21, "button");
        __builder.AddAttribute(22, "type", "button");
        __builder.AddAttribute(23, "class", "an-btn sm");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(24, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DuplicateAsync));
        __builder.AddAttribute(25, "disabled", busy);
        __builder.AddContent(26, L["Duplicate"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n                ");
        __builder.OpenElement(28, "button");
        __builder.AddAttribute(29, "type", "button");
        __builder.AddAttribute(30, "class", "an-btn danger sm");
        // Delete only opens the confirmation block; DeleteAsync runs from the button inside it.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(31, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => confirmDelete = true
        ));
        __builder.AddAttribute(32, "disabled", busy);
        __builder.AddContent(33, L["Delete"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(34, "\n                ");
        __builder.OpenElement(35, "button");
        __builder.AddAttribute(36, "type", "button");
        __builder.AddAttribute(37, "class", "an-btn primary sm");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(38, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAsync));
        // Save stays disabled until something has changed, and also while any action is running.
        __builder.AddAttribute(39, "disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(busy || !dirty));
        __builder.AddContent(40, L["Save"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The banner offers Reload, which discards local edits; the edits stay visible until the
        // user chooses it.
        if (conflict)
        {
        __builder.OpenElement(41, "div");
        __builder.AddAttribute(42, "class", "an-banner warn");
        __builder.AddAttribute(43, "role", "alert");
        __builder.OpenElement(44, "span");
        __builder.AddContent(45, L["TemplateConflict"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(46, "\n                ");
        __builder.OpenElement(47, "button");
        __builder.AddAttribute(48, "type", "button");
        __builder.AddAttribute(49, "class", "an-btn sm");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(50, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ReloadAsync));
        __builder.AddAttribute(50, "disabled", busy);
        __builder.AddContent(51, L["Reload"]);
        __builder.CloseElement();
        __builder.CloseElement();
        }
        if (error is not null)
        {
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "an-banner bad");
        __builder.AddAttribute(54, "role", "alert");
        __builder.AddContent(55, error);
        __builder.CloseElement();
        }
        // The confirmation renders inline below the actions. Cancel only clears the flag and makes
        // no API call.
        if ((confirmDelete) != false)
        {
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "an-confirm");
        __builder.AddAttribute(58, "role", "alertdialog");
        __builder.AddAttribute(59, "aria-label", L["Delete"]);
        __builder.OpenElement(60, "p");
        __builder.AddContent(61, L["DeleteTemplateConfirm"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(62, "\n                ");
        __builder.OpenElement(63, "button");
        __builder.AddAttribute(64, "type", "button");
        __builder.AddAttribute(65, "class", "an-btn danger sm");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(66, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DeleteAsync));
        // Disabled while a call runs, like the actions above, so a double click deletes once.
        __builder.AddAttribute(66, "disabled", busy);
        __builder.AddContent(67, L["Delete"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(68, "\n                ");
        __builder.OpenElement(69, "button");
        __builder.AddAttribute(70, "type", "button");
        __builder.AddAttribute(71, "class", "an-btn sm");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => confirmDelete = false
        ));
        __builder.AddContent(73, L["Cancel"]);
        __builder.CloseElement();
        __builder.CloseElement();
        }
        __builder.OpenElement(74, "div");
        __builder.AddAttribute(75, "class", "an-form-grid");
        __builder.OpenElement(76, "label");
        __builder.AddAttribute(77, "class", "an-field");
        __builder.OpenElement(78, "span");
        __builder.AddContent(79, L["TemplateName"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(80, "\n                ");
        __builder.OpenElement(81, "input");
        __builder.AddAttribute(82, "class", "an-input");
        __builder.AddAttribute(83, "maxlength", "100");
        __builder.AddAttribute(84, "required");
        __builder.AddAttribute(85, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(name));
        // Bound on oninput, so name and dirty update on every keystroke rather than on blur. The
        // description, body and AI instruction fields use the same pattern.
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(86, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { name = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: MarkDirty); }, value: name), name));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(87, "\n            ");
        __builder.OpenElement(88, "label");
        __builder.AddAttribute(89, "class", "an-field");
        __builder.OpenElement(90, "span");
        __builder.AddContent(91, L["DefaultFont"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(92, "\n                ");
        __builder.OpenElement(93, "select");
        __builder.AddAttribute(94, "class", "an-select");
        // The select shows the current font, and ChangeFont parses the chosen option back to the
        // enum.
        __builder.AddAttribute(95, "value", font);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(96, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ChangeFont));
        foreach (var fontOption in Enum.GetValues<NoteFontDto>())
        {
        __builder.OpenElement(97, "option");
        __builder.AddAttribute(98, "value", fontOption);
        // Option labels are looked up under the key "Font_" plus the member name, for example
        // "Font_" + fontOption.
        __builder.AddContent(99, L["Font_" + fontOption]);
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(100, "\n            ");
        __builder.OpenElement(101, "label");
        __builder.AddAttribute(102, "class", "an-field wide");
        __builder.OpenElement(103, "span");
        __builder.AddContent(104, L["Description"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(105, "\n                ");
        __builder.OpenElement(106, "input");
        __builder.AddAttribute(107, "class", "an-input");
        __builder.AddAttribute(108, "maxlength", "300");
        __builder.AddAttribute(109, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(description));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(110, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { description = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: MarkDirty); }, value: description), description));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(111, "\n            ");
        __builder.OpenElement(112, "div");
        __builder.AddAttribute(113, "class", "an-field wide");
        __builder.OpenElement(114, "span");
        __builder.AddContent(115, L["DefaultTags"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(116, "\n                ");
        __builder.OpenComponent<JalraFen.UI.Components.ChipInput>(117);
        // ChipInput is handed the tags list object itself, not a copy, together with NormalizeTag
        // as its Normalize function and a 40-character limit. Its OnChanged marks the form dirty.
        __builder.AddComponentParameter(118, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(tags));
        __builder.AddComponentParameter(119, "Prefix", "#");
        __builder.AddComponentParameter(120, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["DefaultTags"]));
        __builder.AddComponentParameter(121, "Placeholder", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["AddTag"]));
        __builder.AddComponentParameter(122, "RemoveLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["RemoveTag"]));
        __builder.AddComponentParameter(123, "MaxLength", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(40));
        __builder.AddComponentParameter(124, "Normalize", (System.Func<string, string>)(NormalizeTag));
        __builder.AddComponentParameter(125, "OnChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, MarkDirty)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(126, "\n\n        ");
        __builder.OpenElement(127, "div");
        __builder.AddAttribute(128, "class", "an-template-body");
        __builder.OpenElement(129, "div");
        __builder.AddAttribute(130, "class", "an-template-source");
        __builder.OpenElement(131, "div");
        __builder.AddAttribute(132, "class", "an-template-head");
        __builder.OpenElement(133, "span");
        __builder.AddAttribute(134, "class", "an-label");
        __builder.AddContent(135, L["TemplateBody"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(136, "\n                    ");
        __builder.OpenElement(137, "div");
        __builder.AddAttribute(138, "class", "an-seg");
        __builder.AddAttribute(139, "role", "group");
        __builder.AddAttribute(140, "aria-label", L["View"]);
        __builder.OpenElement(141, "button");
        __builder.AddAttribute(142, "type", "button");
        __builder.AddAttribute(143, "aria-pressed", (!showPreview) ? "true" : "false");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(144, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
            () => showPreview = false
        ));
        __builder.AddContent(145, L["Edit"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(146, "\n                        ");
        __builder.OpenElement(147, "button");
        __builder.AddAttribute(148, "type", "button");
        __builder.AddAttribute(149, "aria-pressed", showPreview ? "true" : "false");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(150, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowPreview));
        __builder.AddContent(151, L["Preview"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The preview and the textarea are exclusive. The article inserts previewHtml as markup
        // rather than encoded text.
        if ((showPreview) != false)
        {
        __builder.OpenElement(152, "article");
        __builder.AddAttribute(153, "class", "an-md an-preview bordered");
        __builder.AddContent(154, (Microsoft.AspNetCore.Components.MarkupString)(previewHtml));
        __builder.CloseElement();
        }
        else
        {
        __builder.OpenElement(155, "textarea");
        __builder.AddAttribute(156, "class", "an-source bordered");
        __builder.AddAttribute(157, "aria-label", L["TemplateBodyLabel"]);
        __builder.AddAttribute(158, "spellcheck", "true");
        __builder.AddAttribute(159, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(body));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(160, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { body = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: MarkDirty); }, value: body), body));
        __builder.SetUpdatesAttributeName("value");
        // Re-captured each time the textarea is rendered again after leaving the preview, so
        // InsertAsync always gets the current element.
        __builder.AddElementReferenceCapture(161, __value => textarea = __value);
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(162, "\n\n            ");
        __builder.OpenElement(163, "aside");
        __builder.AddAttribute(164, "class", "an-template-side");
        __builder.OpenElement(165, "section");
        __builder.AddAttribute(166, "class", "an-card sm");
        __builder.OpenElement(167, "h2");
        __builder.AddContent(168, L["Variables"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(169, "\n                    ");
        __builder.OpenElement(170, "p");
        __builder.AddAttribute(171, "class", "an-muted sm");
        __builder.AddContent(172, L["VariablesHelp"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(173, "\n                    ");
        __builder.OpenElement(174, "div");
        __builder.AddAttribute(175, "class", "an-tag-cloud");
        // Inside this loop the variable name hides the name field. token is declared inside the
        // loop, so each button's handler captures its own value.
        foreach (var name in _variableNames)
        {
            var token = "{{" + (name) + "}}";
        __builder.OpenElement(176, "button");
        __builder.AddAttribute(177, "type", "button");
        __builder.AddAttribute(178, "class", "an-chip mono");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(179, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                () => InsertAsync(token)
            ));
        // Insertion is disabled during preview because the textarea it targets is not rendered
        // then.
        __builder.AddAttribute(180, "disabled", showPreview);
        __builder.AddContent(181, token);
        __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(182, "\n                ");
        __builder.OpenElement(183, "section");
        __builder.AddAttribute(184, "class", "an-card sm");
        __builder.OpenElement(185, "h2");
        __builder.AddContent(186, L["RequiredSections"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(187, "\n                    ");
        __builder.OpenElement(188, "p");
        __builder.AddAttribute(189, "class", "an-muted sm");
        __builder.AddContent(190, L["RequiredSectionsHelp"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(191, "\n                    ");
        __builder.OpenComponent<JalraFen.UI.Components.ChipInput>(192);
        __builder.AddComponentParameter(193, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(sections));
        // Suggestions come from TemplateSections.Headings over the current body and are recomputed
        // on every render, so headings typed into the body appear as they are added.
        __builder.AddComponentParameter(194, "Suggestions", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<string>>(TemplateSections.Headings(body)));
        __builder.AddComponentParameter(195, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["RequiredSections"]));
        __builder.AddComponentParameter(196, "Placeholder", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["AddSection"]));
        __builder.AddComponentParameter(197, "RemoveLabel", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["RemoveSection"]));
        __builder.AddComponentParameter(198, "OnChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, MarkDirty)));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(199, "\n                ");
        __builder.OpenElement(200, "section");
        __builder.AddAttribute(201, "class", "an-card sm");
        __builder.OpenElement(202, "label");
        __builder.AddAttribute(203, "class", "an-field");
        __builder.OpenElement(204, "span");
        __builder.OpenComponent<JalraFen.UI.Components.Icon>(205);
        __builder.AddComponentParameter(206, "Name", "sparkle");
        __builder.CloseComponent();
        __builder.AddContent(207, " ");
        __builder.AddContent(208, L["AiInstructions"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(209, "\n                        ");
        __builder.OpenElement(210, "textarea");
        __builder.AddAttribute(211, "class", "an-input");
        __builder.AddAttribute(212, "rows", "5");
        // The browser-side maxlength values here (4000), and on the name (100), description (300)
        // and tags (40), are the only length limits this component applies.
        __builder.AddAttribute(213, "maxlength", "4000");
        __builder.AddAttribute(214, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(aiInstructions));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(215, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { aiInstructions = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: MarkDirty); }, value: aiInstructions), aiInstructions));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(216, "\n                    ");
        __builder.OpenElement(217, "p");
        __builder.AddAttribute(218, "class", "an-muted sm");
        __builder.AddContent(219, L["AiInstructionsHelp"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
