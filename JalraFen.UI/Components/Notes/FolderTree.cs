/*
 * Renders a collapsible tree of folders ("binders") from the flat `Folders` list, grouping rows by
 * `ParentId` and recursing through `RenderLevel` from the root level (parent null). Collapse state
 * lives in one `FolderTreeState` object. It is revealed for `SelectedId` on every parameter set,
 * loaded from browser storage through JS interop after the first render, and written back after
 * each toggle or bulk collapse/expand. Inline create, rename and delete share a small set of edit
 * fields, and only one of these editors is open at a time. Their submits go through `RunAsync`,
 * which calls `IFoldersApi`, clears the edit fields and raises `OnChanged` so the parent can
 * supply a fresh `Folders` list. Focus on a newly shown input is deferred until after the render
 * that creates it.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace JalraFen.UI.Components.Notes;

/// <summary>
/// Cryptpad-style binder tree: geneste binders met inklappen/uitklappen en inline aanmaken,
/// hernoemen en verwijderen.
/// </summary>
public class FolderTree : ComponentBase
{
    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private IFoldersApi FoldersApi { get; set; } = null!;

    /// <summary>
    /// A flat list, and the hierarchy comes only from `ParentId`. Rendering starts at folders whose
    /// `ParentId` is null and descends only through rendered folders, so a folder whose parent is
    /// absent from the list is never shown.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<FolderDto> Folders { get; set; } = Array.Empty<FolderDto>();

    /// <summary>
    /// Drives `aria-selected` and the `active` link class for the matching row, and is handed to
    /// `state.Reveal` on every parameter set.
    /// </summary>
    [Parameter]
    public Guid? SelectedId { get; set; }

    /// <summary>
    /// Called once per rendered row to build that folder's link target.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Func<Guid, string> FolderHref { get; set; } = null!;

    /// <summary>
    /// Raised only after a successful create, rename or delete. The component never edits `Folders`
    /// itself, so a change appears only once the parent passes in an updated list.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Markeert de binder-links als drop-doel voor notitie-sleep (`data-drop`-attribuut).
    /// </summary>
    [Parameter]
    public bool AcceptNoteDrops { get; set; }

    /// <summary>
    /// `creating` and `createParent` together decide where the inline create form appears. A null
    /// `createParent` means the root level.
    /// </summary>
    private bool creating;
    private Guid? createParent;
    /// <summary>
    /// When set, that folder's row is replaced by the rename form.
    /// </summary>
    private Guid? renamingId;
    /// <summary>
    /// When set, a delete confirmation is shown under that folder's row.
    /// </summary>
    private Guid? confirmDeleteId;
    /// <summary>
    /// Shared by the create and rename forms. `StartCreate` and `StartRename` both call `Reset`
    /// first, so the text never leaks from one editor into the other.
    /// </summary>
    private string editName = string.Empty;
    /// <summary>
    /// Message of the last `ApiException` from `RunAsync`. It is cleared by `Reset`, including
    /// after any successful action.
    /// </summary>
    private string? error;
    // Persistente UI-state: gecollapste subbinders + auto-expand van het geselecteerde pad,
    // client-side bewaard via `jalrafen.prefs`.
    private readonly FolderTreeState state = new();

    /// <summary>
    /// Runs before each render that follows a parameter update, so a new `SelectedId` or `Folders`
    /// list is revealed immediately. On the first pass the stored state has not been loaded yet,
    /// which is why `OnAfterRenderAsync` calls `Reveal` again after `Load`.
    /// </summary>
    protected override void OnParametersSet() =>
        state.Reveal(SelectedId, Folders);

    /// <summary>
    /// Two separate jobs: a one-time load of persisted collapse state, and a focus request left by
    /// `StartCreate` or `StartRename`.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Laad de opgeslagen state na de eerste render en render opnieuw.
            try
            {
                // The interop call is typed `string?`, so `Load` can receive null when nothing has
                // been stored under `StorageKey`.
                state.Load(await JS.InvokeAsync<string?>("jalrafen.prefs.get", FolderTreeState.StorageKey));
                // Reapplied after `Load` so the stored state cannot hide the currently selected
                // folder's path.
                state.Reveal(SelectedId, Folders);
                // `OnAfterRenderAsync` does not re-render on its own, so the loaded state would
                // otherwise stay invisible until the next event.
                StateHasChanged();
            }
#pragma warning disable CA1031 // weigering/ontbrekende script ⇒ de boom valt terug op default state
            catch (Exception ex) when (
                ex is JSException or InvalidOperationException or TaskCanceledException) { }
#pragma warning restore CA1031
        }

        // The input only exists after the render that follows `StartCreate` or `StartRename`, so
        // focusing has to wait until this point.
        if (focusPending)
        {
            // Cleared before the await so that later renders, for example while typing, do not
            // keep pulling focus back to the input.
            focusPending = false;
            await editInput.FocusAsync();
        }
    }

    /// <summary>
    /// Set by `StartCreate` and `StartRename`, and consumed once in `OnAfterRenderAsync`.
    /// </summary>
    private bool focusPending;
    /// <summary>
    /// Filled by whichever inline form rendered last. Both the rename input and the create input
    /// capture into this one field.
    /// </summary>
    private ElementReference editInput;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site, not per loop iteration, because Blazor's diff
        // matches output by them. New elements need new unique numbers rather than renumbering the
        // existing ones.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "an-tree");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "an-tree-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "an-label");
        builder.AddContent(6, L["Binders"]);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n        ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "an-tree-tools");
        // The collapse-all and expand-all buttons appear only when at least one folder is nested.
        // With only top-level folders there is nothing to collapse.
        if (Folders.Any(f => f.ParentId is not null))
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "an-icon-btn sm");
            builder.AddAttribute(13, "aria-label", L["CollapseAllBinders"].Value);
            builder.AddAttribute(14, "title", L["CollapseAllBinders"].Value);
            builder.AddAttribute<MouseEventArgs>(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollapseAllAsync));
            builder.OpenComponent<Icon>(16);
            builder.AddComponentParameter(17, "Name", "collapse-all");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n                ");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "an-icon-btn sm");
            builder.AddAttribute(22, "aria-label", L["ExpandAllBinders"].Value);
            builder.AddAttribute(23, "title", L["ExpandAllBinders"].Value);
            builder.AddAttribute<MouseEventArgs>(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandAllAsync));
            builder.OpenComponent<Icon>(25);
            builder.AddComponentParameter(26, "Name", "expand-all");
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "an-icon-btn sm");
        builder.AddAttribute(30, "aria-label", L["NewBinder"].Value);
        builder.AddAttribute(31, "title", L["NewBinder"].Value);
        // No argument means `parentId` is null, so the create form opens at the root level.
        builder.AddAttribute<MouseEventArgs>(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCreate()));
        builder.OpenComponent<Icon>(33);
        builder.AddComponentParameter(34, "Name", "plus");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (error is not null)
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "an-error");
            builder.AddAttribute(37, "role", "alert");
            builder.AddContent(38, error);
            builder.CloseElement();
        }
        // The root pass uses parent null and depth 0, which gives it the `tree` role and the
        // `aria-label`.
        builder.AddContent(39, RenderLevel(null, 0));
        builder.CloseElement();
    }

    /// <summary>
    /// Each level filters the whole `Folders` list for its children, and each row scans it again to
    /// compute `hasChildren`.
    /// </summary>
    private RenderFragment RenderLevel(Guid? parentId, int depth)
    {
        return (builder) =>
        {
            var level = Folders.Where(f => f.ParentId == parentId).ToList();
            // An empty level emits no `<ul>` at all, unless the create form targets this parent.
            // For example, starting a subfolder under a leaf gives an empty level with
            // `createParent` equal to `parentId`, so a list containing only the form item is
            // rendered.
            if (level.Count == 0 && (!creating || createParent != parentId))
            {
                return;
            }

            builder.OpenElement(40, "ul");
            builder.AddAttribute(41, "class", "an-tree-list");
            // WCAG-APG tree: expliciete root met `tree`/`aria-label`; geneste niveaus `group`.
            builder.AddAttribute(42, "role", depth == 0 ? "tree" : "group");
            // Null on nested levels, so Blazor omits the attribute there.
            builder.AddAttribute(43, "aria-label", depth == 0 ? L["Binders"].Value : null);
            foreach (var folder in level)
            {
                // Capture per-iteratie (delegate-closures binnen de lus).
                var current = folder;
                // Zichtbaar = niet ingeklapt, of er wordt net een subbinder onder deze rij aangemaakt.
                var hasChildren = Folders.Any(f => f.ParentId == current.Id);
                var visible = !(hasChildren && state.IsCollapsed(current.Id)) ||
                              (creating && createParent == current.Id);
                builder.OpenElement(44, "li");
                builder.AddAttribute(45, "role", "treeitem");
                builder.AddAttribute(46, "aria-selected", current.Id == SelectedId ? "true" : "false");
                // Null for leaves, so `aria-expanded` appears only on rows that can actually
                // expand.
                builder.AddAttribute(47, "aria-expanded", hasChildren ? (visible ? "true" : "false") : null);
                // While renaming, the form replaces the row entirely, including its toggle, link,
                // actions and any delete confirmation for that row.
                if (renamingId == current.Id)
                {
                    builder.OpenElement(48, "form");
                    builder.AddAttribute(49, "class", "an-tree-edit");
                    builder.AddAttribute<EventArgs>(50, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, () => RenameAsync(current.Id)));
                    // Stops the browser's own form submission, so Enter or the check button only
                    // runs `RenameAsync`.
                    builder.AddEventPreventDefaultAttribute(51, "onsubmit", true);
                    builder.OpenElement(52, "input");
                    builder.AddAttribute(53, "class", "an-input sm");
                    builder.AddAttribute(54, "aria-label", L["BinderName"].Value);
                    builder.AddAttribute(55, "maxlength", "120");
                    builder.AddAttribute(56, "value", BindConverter.FormatValue(editName));
                    // Expanded form of a two-way bind: `editName` is updated on the input's
                    // `change` event, not on every keystroke.
                    builder.AddAttribute<ChangeEventArgs>(57, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => editName = __value, editName));
                    builder.SetUpdatesAttributeName("value");
                    builder.AddElementReferenceCapture(58, __value => editInput = __value);
                    builder.CloseElement();
                    builder.AddMarkupContent(59, "\r\n                            ");
                    builder.OpenElement(60, "button");
                    builder.AddAttribute(61, "type", "submit");
                    builder.AddAttribute(62, "class", "an-icon-btn sm");
                    builder.AddAttribute(63, "aria-label", L["Confirm"].Value);
                    builder.OpenComponent<Icon>(64);
                    builder.AddComponentParameter(65, "Name", "check");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(66, "\r\n                            ");
                    builder.OpenElement(67, "button");
                    builder.AddAttribute(68, "type", "button");
                    builder.AddAttribute(69, "class", "an-icon-btn sm");
                    builder.AddAttribute(70, "aria-label", L["Cancel"].Value);
                    builder.AddAttribute<MouseEventArgs>(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reset()));
                    builder.OpenComponent<Icon>(72);
                    builder.AddComponentParameter(73, "Name", "close");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(74, "div");
                    builder.AddAttribute(75, "class", "an-tree-row");
                    // Indents 14 px per depth level. A folder at depth 2 gets `padding-left:
                    // 28px`.
                    builder.AddAttribute(76, "style", "padding-left: " + (depth * 14) + "px");
                    if (hasChildren)
                    {
                        builder.OpenElement(77, "button");
                        builder.AddAttribute(78, "type", "button");
                        // When expanded, the appended part is null, giving `"an-tree-toggle "`.
                        // When collapsed, `collapsed` is added.
                        builder.AddAttribute(79, "class", "an-tree-toggle " + (visible ? null : "collapsed"));
                        builder.AddAttribute(80, "aria-expanded", visible ? "true" : "false");
                        // The `CollapseBinder` and `ExpandBinder` resources are used as format
                        // strings, with the folder name as argument `{0}`.
                        builder.AddAttribute(81, "aria-label", string.Format(System.Globalization.CultureInfo.CurrentCulture,
                            visible ? L["CollapseBinder"].Value : L["ExpandBinder"].Value, current.Name));
                        builder.AddAttribute<MouseEventArgs>(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(current.Id)));
                        builder.OpenComponent<Icon>(83);
                        builder.AddComponentParameter(84, "Name", "chevron-down");
                        builder.CloseComponent();
                        builder.CloseElement();
                    }
                    else
                    {
                        // Takes the toggle's place on leaf rows so their links line up with rows
                        // that do have a toggle.
                        builder.AddMarkupContent(85, "<span class=\"an-tree-toggle-space\" aria-hidden=\"true\"></span>");
                    }

                    builder.OpenElement(86, "a");
                    builder.AddAttribute(87, "class", "an-nav sm " + (current.Id == SelectedId ? "active" : null));
                    builder.AddAttribute(88, "href", FolderHref(current.Id));
                    // A null value drops the attribute, so drop targets exist only when
                    // `AcceptNoteDrops` is true. The value is the folder's Guid as text.
                    builder.AddAttribute(89, "data-drop", AcceptNoteDrops ? current.Id.ToString() : null);
                    builder.OpenComponent<Icon>(90);
                    builder.AddComponentParameter(91, "Name", "folder");
                    builder.CloseComponent();
                    builder.AddMarkupContent(92, "\r\n                                ");
                    builder.OpenElement(93, "span");
                    builder.AddAttribute(94, "class", "an-ellipsis");
                    builder.AddContent(95, current.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(96, "\r\n                                ");
                    builder.OpenElement(97, "span");
                    builder.AddAttribute(98, "class", "an-count");
                    builder.AddContent(99, current.NoteCount);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(100, "\r\n                            ");
                    builder.OpenElement(101, "span");
                    builder.AddAttribute(102, "class", "an-tree-actions");
                    builder.OpenElement(103, "button");
                    builder.AddAttribute(104, "type", "button");
                    builder.AddAttribute(105, "class", "an-icon-btn sm");
                    builder.AddAttribute(106, "aria-label", L["NewSubBinder"].Value);
                    builder.AddAttribute(107, "title", L["NewSubBinder"].Value);
                    // Opens the create form under this folder. `StartCreate` expands it first if
                    // it was collapsed.
                    builder.AddAttribute<MouseEventArgs>(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCreate(current.Id)));
                    builder.OpenComponent<Icon>(109);
                    builder.AddComponentParameter(110, "Name", "plus");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(111, "\r\n                                ");
                    builder.OpenElement(112, "button");
                    builder.AddAttribute(113, "type", "button");
                    builder.AddAttribute(114, "class", "an-icon-btn sm");
                    builder.AddAttribute(115, "aria-label", L["Rename"].Value);
                    builder.AddAttribute(116, "title", L["Rename"].Value);
                    builder.AddAttribute<MouseEventArgs>(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRename(current)));
                    builder.OpenComponent<Icon>(118);
                    builder.AddComponentParameter(119, "Name", "pen");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(120, "\r\n                                ");
                    builder.OpenElement(121, "button");
                    builder.AddAttribute(122, "type", "button");
                    builder.AddAttribute(123, "class", "an-icon-btn sm");
                    builder.AddAttribute(124, "aria-label", L["Delete"].Value);
                    builder.AddAttribute(125, "title", L["Delete"].Value);
                    // Only opens the confirmation below this row. The API is called solely from
                    // the confirm button.
                    builder.AddAttribute<MouseEventArgs>(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmDeleteId = current.Id));
                    builder.OpenComponent<Icon>(127);
                    builder.AddComponentParameter(128, "Name", "trash");
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // This sits in the non-rename branch, so a row being renamed never shows its
                    // delete confirmation at the same time.
                    if (confirmDeleteId == current.Id)
                    {
                        builder.OpenElement(129, "div");
                        builder.AddAttribute(130, "class", "an-confirm");
                        builder.AddAttribute(131, "role", "alertdialog");
                        builder.AddAttribute(132, "aria-label", L["Delete"].Value);
                        builder.OpenElement(133, "p");
                        builder.AddContent(134, L["DeleteBinderConfirm"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(135, "\r\n                                ");
                        builder.OpenElement(136, "button");
                        builder.AddAttribute(137, "type", "button");
                        builder.AddAttribute(138, "class", "an-btn danger sm");
                        builder.AddAttribute<MouseEventArgs>(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(current.Id)));
                        builder.AddContent(140, L["Delete"]);
                        builder.CloseElement();
                        builder.AddMarkupContent(141, "\r\n                                ");
                        builder.OpenElement(142, "button");
                        builder.AddAttribute(143, "type", "button");
                        builder.AddAttribute(144, "class", "an-btn sm");
                        builder.AddAttribute<MouseEventArgs>(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reset()));
                        builder.AddContent(146, L["Cancel"]);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // Children are rendered inside this `<li>`, so each nested `group` list belongs to
                // its `treeitem`. Collapsed rows skip the recursion entirely.
                if (visible)
                {
                    builder.AddContent(147, RenderLevel(current.Id, depth + 1));
                }

                builder.CloseElement();
            }

            // The create form is added after the level's existing folders, so it always appears as
            // the last item of that level.
            if (creating && createParent == parentId)
            {
                builder.OpenElement(148, "li");
                builder.OpenElement(149, "form");
                builder.AddAttribute(150, "class", "an-tree-edit");
                builder.AddAttribute(151, "style", "padding-left: " + (depth * 14) + "px");
                // `CreateAsync` reads `createParent` at submit time, not the value it had when
                // this form was rendered.
                builder.AddAttribute<EventArgs>(152, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateAsync));
                builder.AddEventPreventDefaultAttribute(153, "onsubmit", true);
                builder.OpenElement(154, "input");
                builder.AddAttribute(155, "class", "an-input sm");
                builder.AddAttribute(156, "placeholder", L["BinderName"].Value);
                builder.AddAttribute(157, "aria-label", L["BinderName"].Value);
                builder.AddAttribute(158, "maxlength", "120");
                builder.AddAttribute(159, "value", BindConverter.FormatValue(editName));
                builder.AddAttribute<ChangeEventArgs>(160, "onchange", EventCallback.Factory.CreateBinder<string>(this, __value => editName = __value, editName));
                builder.SetUpdatesAttributeName("value");
                builder.AddElementReferenceCapture(161, __value => editInput = __value);
                builder.CloseElement();
                builder.AddMarkupContent(162, "\r\n                        ");
                builder.OpenElement(163, "button");
                builder.AddAttribute(164, "type", "submit");
                builder.AddAttribute(165, "class", "an-icon-btn sm");
                builder.AddAttribute(166, "aria-label", L["Create"].Value);
                builder.OpenComponent<Icon>(167);
                builder.AddComponentParameter(168, "Name", "check");
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(169, "\r\n                        ");
                builder.OpenElement(170, "button");
                builder.AddAttribute(171, "type", "button");
                builder.AddAttribute(172, "class", "an-icon-btn sm");
                builder.AddAttribute(173, "aria-label", L["Cancel"].Value);
                builder.AddAttribute<MouseEventArgs>(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reset()));
                builder.OpenComponent<Icon>(175);
                builder.AddComponentParameter(176, "Name", "close");
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// Klapt een binder in of uit en bewaart de toestand best-effort client-side.
    /// </summary>
    private Task ToggleAsync(Guid id)
    {
        // No explicit `StateHasChanged` is needed. An `EventCallback` created with `this`
        // re-renders the component after the handler completes.
        state.Toggle(id);
        return SaveAsync();
    }

    private Task CollapseAllAsync()
    {
        // Both bulk actions receive the full `Folders` list, so they cover every folder, including
        // those in collapsed branches.
        state.CollapseAll(Folders);
        return SaveAsync();
    }

    private Task ExpandAllAsync()
    {
        state.ExpandAll(Folders);
        return SaveAsync();
    }

    /// <summary>
    /// Serializes and writes the whole state on every change. The listed failures are swallowed, so
    /// the tree keeps working for the session without being persisted.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("jalrafen.prefs.set", FolderTreeState.StorageKey, state.Serialize());
        }
#pragma warning disable CA1031 // weigering ⇒ state wordt niet bewaard, best-effort
        catch (Exception ex) when (
            ex is JSException or InvalidOperationException or TaskCanceledException) { }
#pragma warning restore CA1031
    }

    private void StartCreate(Guid? parentId = null)
    {
        // Only a real parent that is currently collapsed triggers expansion. A root-level create
        // leaves the collapse state untouched.
        if (parentId is { } parent && state.IsCollapsed(parent))
        {
            // Het invoerveld komt inline onder de ouder te staan — die moet dus uitgeklapt zijn.
            state.Expand(parent);
            // Fire-and-forget save. `SaveAsync` catches its own listed exceptions, so the
            // discarded task does not need awaiting here.
            _ = SaveAsync();
        }

        // Closes any open rename, delete confirmation or error before opening the new form.
        // `Reset` does not touch the collapse state, so the expansion above survives it.
        Reset();
        creating = true;
        createParent = parentId;
        focusPending = true;
    }

    private void StartRename(FolderDto folder)
    {
        Reset();
        renamingId = folder.Id;
        // Prefills the input with the current name, so submitting without edits sends the name
        // unchanged.
        editName = folder.Name;
        focusPending = true;
    }

    /// <summary>
    /// Returns every inline editor to closed and clears the error. It is used by the cancel
    /// buttons, before opening any editor, and after a successful API call.
    /// </summary>
    private void Reset()
    {
        creating = false;
        createParent = null;
        renamingId = null;
        confirmDeleteId = null;
        editName = string.Empty;
        error = null;
    }

    /// <summary>
    /// Sends `editName` exactly as typed, with no trimming or empty check here. If the API throws
    /// `ApiException`, its message is shown and the form stays open.
    /// </summary>
    private Task CreateAsync() =>
        RunAsync(() => FoldersApi.CreateAsync(new CreateFolderRequest(editName, createParent)));

    private Task RenameAsync(Guid id) =>
        RunAsync(() => FoldersApi.RenameAsync(id, new RenameFolderRequest(editName)));

    private Task DeleteAsync(Guid id) =>
        RunAsync(() => FoldersApi.DeleteAsync(id));

    /// <summary>
    /// On success the order is: API call, `Reset`, then `OnChanged`, so the editor is already
    /// closed when the parent re-renders with new data. On `ApiException` the editor and `editName`
    /// stay as they are so the user can retry. Any other exception type is not caught here.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
            Reset();
            await OnChanged.InvokeAsync();
        }
        catch (ApiException ex)
        {
            // Only the message is kept. The tree data is not reloaded after a failure.
            error = ex.Message;
        }
    }
}
