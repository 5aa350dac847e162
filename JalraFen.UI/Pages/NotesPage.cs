/*
 * Renders the notes page as a navigation column, a filtered note list and an editor for the note
 * whose id is in the route, all inside one drag-and-drop scope. The query parameters folder, tag,
 * view, q and status decide which notes are requested. OnParametersSetAsync reloads the list only
 * when their normalized combination changes. Binders, tags and classification settings are loaded
 * at initialization and refreshed after moves, creations, removals or editor changes. The editor's
 * change callback patches the in-memory list instead of reloading it. Every link is rebuilt from
 * the current parameters by ListHref or NoteHref, and search input reaches the list by rewriting q
 * in the URL after a 300 ms debounce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalraFen.Contracts;
using JalraFen.Contracts.Notes;
using JalraFen.UI.Components;
using JalraFen.UI.Components.Notes;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Pages;

/// <summary>
/// The /notes page: the note list on the left, the open note on the right when /notes/{id}
/// is in the route. Binder and tag filters come from query parameters so the page deep-links.
/// </summary>
[Authorize]
[Route("/notes")]
[Route("/notes/{NoteId:guid}")]
public class NotesPage : ComponentBase, System.IDisposable
{
  /// <summary>
  /// Client-side classification filter that is never written to the URL and never causes a reload.
  /// It holds an empty string for all levels, "private", or a level id as text, and VisibleNotes
  /// applies it to the loaded list.
  /// </summary>
  private string classFilter = string.Empty;
  /// <summary>
  /// Set from the route; when it is null, no editor is rendered and the floating new-note button is
  /// shown instead.
  /// </summary>
  [Parameter] public Guid? NoteId { get; set; }

  [SupplyParameterFromQuery(Name = "folder")]
  public Guid? FolderId { get; set; }

  [SupplyParameterFromQuery(Name = "tag")]
  public string? Tag { get; set; }

  /// <summary>
  /// Raw view text from the query; CurrentView parses it, so a missing or unknown value means All.
  /// </summary>
  [SupplyParameterFromQuery(Name = "view")]
  public string? View { get; set; }

  /// <summary>
  /// Search text from the URL. It seeds searchText on every parameter set and is part of the reload
  /// key.
  /// </summary>
  [SupplyParameterFromQuery(Name = "q")]
  public string? Q { get; set; }

  /// <summary>
  /// Raw status text; CurrentStatus parses it and ignores it in the Trash view.
  /// </summary>
  [SupplyParameterFromQuery(Name = "status")]
  public string? Status { get; set; }

  [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
  [Inject] private NavigationManager Navigation { get; set; } = null!;
  [Inject] private ClassificationStore Classifications { get; set; } = null!;
  [Inject] private IFoldersApi FoldersApi { get; set; } = null!;
  [Inject] private INotesApi NotesApi { get; set; } = null!;

  /// <summary>
  /// Null until the first load completes, which the list shows as Loading. OnNoteChanged edits this
  /// list in place.
  /// </summary>
  private List<NoteSummaryDto>? notes;
  private IReadOnlyList<FolderDto> folders = [];
  /// <summary>
  /// Known tags from ListTagsAsync. OnNoteChanged reloads them when a saved note carries a tag not
  /// in this list.
  /// </summary>
  private IReadOnlyList<string> allTags = [];
  /// <summary>
  /// Null until initialization finishes; while it is null, no classification filter or level labels
  /// are rendered.
  /// </summary>
  private ClassificationSettingsDto? classification;
  /// <summary>
  /// Key of the parameters the current notes list was loaded for, compared in OnParametersSetAsync.
  /// </summary>
  private string? loadedQueryKey;
  /// <summary>
  /// True while CreateAsync is awaited. It disables both new-note buttons and is passed to the
  /// dialog as Busy.
  /// </summary>
  private bool creating;
  private bool showNewNote;
  /// <summary>
  /// Text shown in the search box. It runs ahead of Q because the URL is only updated after the
  /// debounce.
  /// </summary>
  private string searchText = string.Empty;
  /// <summary>
  /// Cancels the pending debounced search. It is replaced on each keystroke and cancelled in
  /// Dispose.
  /// </summary>
  private CancellationTokenSource? searchTimer;
  /// <summary>
  /// Captured editor instance, used by DropNoteAsync to flush and update the open note around a
  /// move.
  /// </summary>
  private NoteEditor? editor;
  /// <summary>
  /// Message from the last failed move, shown as an alert banner and cleared when the next drop
  /// starts.
  /// </summary>
  private string? dropError;

  /// <summary>
  /// Sequence numbers mark fixed positions in this render tree for diffing. Inside loops every
  /// iteration reuses the same numbers, so each number must stay tied to a single call site.
  /// </summary>
  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<PageTitle>(0);
    builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
    {
      title.AddContent(2, L["Notes"]);
      title.AddMarkupContent(3, " · ");
      title.AddContent(4, L["AppName"]);
    }));
    builder.CloseComponent();
    builder.AddMarkupContent(5, "\n\n");

    builder.OpenComponent<DragDropScope>(6);
    // The scope's class says whether a note id is in the route, with no-note or has-note.
    builder.AddComponentParameter(7, "Class", "an-notes " + (NoteId is null ? "no-note" : "has-note"));
    // Drops anywhere in the three columns arrive at OnDropAsync, which parses the dragged and
    // target ids.
    builder.AddComponentParameter(8, "OnDrop", EventCallback.Factory.Create<DragDropResult>(this, OnDropAsync));
    builder.AddComponentParameter(9, "ChildContent", (RenderFragment)BuildPageContent);
    builder.CloseComponent();

    // The floating button, marked phone-only, is emitted only while no note is open.
    if (NoteId is null)
    {
      builder.OpenElement(274, "button");
      builder.AddAttribute(275, "type", "button");
      builder.AddAttribute(276, "class", "an-fab an-phone-only");
      builder.AddAttribute(277, "aria-label", L["NewNote"]);
      builder.AddAttribute(278, "title", L["NewNote"]);
      // The click only sets the flag; the dialog appears on the re-render that follows the event.
      builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showNewNote = true));
      builder.AddAttribute(280, "disabled", creating);
      builder.OpenComponent<Icon>(281);
      builder.AddComponentParameter(282, "Name", "plus");
      builder.CloseComponent();
      builder.CloseElement();
    }

    // Either new-note button opens this dialog. It closes through OnClose or after CreateNoteAsync
    // succeeds.
    if (showNewNote)
    {
      builder.OpenComponent<NewNoteDialog>(283);
      builder.AddComponentParameter(284, "Busy", creating);
      // The current binder filter is passed to the dialog, and CreateNoteAsync also files the new
      // note under FolderId.
      builder.AddComponentParameter(285, "FolderId", FolderId);
      builder.AddComponentParameter(286, "OnCreate", EventCallback.Factory.Create<NewNoteChoice>(this, CreateNoteAsync));
      builder.AddComponentParameter(287, "OnClose", EventCallback.Factory.Create(this, () => showNewNote = false));
      builder.CloseComponent();
    }
  }

  /// <summary>
  /// Builds the three columns: navigation, list and editor. It is passed as the drag-drop scope's
  /// child content, so all of them sit inside that scope.
  /// </summary>
  private void BuildPageContent(RenderTreeBuilder builder)
  {
    // Navigation column: new note, quick notes, views, binders and tags.
    builder.OpenElement(10, "aside");
    builder.AddAttribute(11, "class", "an-notes-nav");

    builder.OpenElement(12, "button");
    builder.AddAttribute(13, "type", "button");
    builder.AddAttribute(14, "class", "an-btn primary an-full");
    builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showNewNote = true));
    builder.AddAttribute(16, "disabled", creating);
    builder.OpenComponent<Icon>(17);
    builder.AddComponentParameter(18, "Name", "plus");
    builder.CloseComponent();
    builder.AddContent(19, L["NewNote"]);
    builder.CloseElement();
    builder.AddMarkupContent(20, "\n        ");

    builder.OpenElement(21, "a");
    builder.AddAttribute(22, "class", "an-btn ai an-full");
    builder.AddAttribute(23, "href", "quick-notes");
    builder.OpenComponent<Icon>(24);
    builder.AddComponentParameter(25, "Name", "sparkle");
    builder.CloseComponent();
    builder.AddContent(26, L["QuickNotes"]);
    builder.CloseElement();
    builder.AddMarkupContent(27, "\n\n        ");

    builder.OpenElement(28, "nav");
    builder.AddAttribute(29, "class", "an-views");
    builder.AddAttribute(30, "aria-label", L["Notes"]);

    builder.OpenElement(31, "a");
    // All notes counts as active only when the view is All and neither a binder nor a tag is
    // selected, so it is not highlighted while a binder is open.
    builder.AddAttribute(32, "class", "an-nav sm " + (IsView(NoteListView.All) && FolderId is null && Tag is null ? "active" : null));
    // Passing a view makes this a scope change: ListHref drops the binder, tag and search text and
    // keeps only the status.
    builder.AddAttribute(33, "href", ListHref(view: NoteListView.All));
    // A drop whose target value does not parse as a Guid reaches DropNoteAsync with a null binder,
    // which moves the note out of any binder.
    builder.AddAttribute(34, "data-drop");
    builder.AddAttribute(35, "aria-description", L["DropToNoBinder"]);
    builder.OpenComponent<Icon>(36);
    builder.AddComponentParameter(37, "Name", "notes");
    builder.CloseComponent();
    builder.AddContent(38, L["AllNotes"]);
    builder.CloseElement();
    builder.AddMarkupContent(39, "\n            ");

    builder.OpenElement(40, "a");
    builder.AddAttribute(41, "class", "an-nav sm " + (IsView(NoteListView.Favorites) ? "active" : null));
    builder.AddAttribute(42, "href", ListHref(view: NoteListView.Favorites));
    builder.OpenComponent<Icon>(43);
    builder.AddComponentParameter(44, "Name", "star");
    builder.CloseComponent();
    builder.AddContent(45, L["Favorites"]);
    builder.CloseElement();
    builder.AddMarkupContent(46, "\n            ");

    builder.OpenElement(47, "a");
    builder.AddAttribute(48, "class", "an-nav sm " + (IsView(NoteListView.Shared) ? "active" : null));
    builder.AddAttribute(49, "href", ListHref(view: NoteListView.Shared));
    builder.OpenComponent<Icon>(50);
    builder.AddComponentParameter(51, "Name", "share");
    builder.CloseComponent();
    builder.AddContent(52, L["SharedWithMe"]);
    builder.CloseElement();
    builder.AddMarkupContent(53, "\n            ");

    builder.OpenElement(54, "a");
    builder.AddAttribute(55, "class", "an-nav sm " + (IsView(NoteListView.Trash) ? "active" : null));
    builder.AddAttribute(56, "href", ListHref(view: NoteListView.Trash));
    builder.OpenComponent<Icon>(57);
    builder.AddComponentParameter(58, "Name", "trash");
    builder.CloseComponent();
    builder.AddContent(59, L["Trash"]);
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(60, "\n\n        ");

    // FolderTree links use ListHref with a binder, which clears tag and search. Its OnChanged
    // reloads binders and then notes. Drops are refused in Trash and Shared, following CanDrag.
    builder.OpenComponent<FolderTree>(61);
    builder.AddComponentParameter(62, "Folders", folders);
    builder.AddComponentParameter(63, "SelectedId", FolderId);
    builder.AddComponentParameter(64, "FolderHref", (Func<Guid, string>)(id => ListHref(folderId: id)));
    builder.AddComponentParameter(65, "OnChanged", EventCallback.Factory.Create(this, OnFoldersChangedAsync));
    builder.AddComponentParameter(66, "AcceptNoteDrops", CanDrag);
    builder.CloseComponent();
    builder.AddMarkupContent(67, "\n\n        ");

    builder.OpenElement(68, "div");
    builder.AddAttribute(69, "class", "an-tree");
    builder.OpenElement(70, "div");
    builder.AddAttribute(71, "class", "an-tree-head");
    builder.OpenElement(72, "span");
    builder.AddAttribute(73, "class", "an-label");
    builder.AddContent(74, L["Tags"]);
    builder.CloseElement();
    builder.CloseElement();
    // With no known tags, a hint replaces the tag cloud.
    if (allTags.Count == 0)
    {
      builder.OpenElement(75, "p");
      builder.AddAttribute(76, "class", "an-muted sm");
      builder.AddContent(77, L["NoTags"]);
      builder.CloseElement();
    }
    else
    {
      builder.OpenElement(78, "div");
      builder.AddAttribute(79, "class", "an-tag-cloud");
      foreach (var tag in allTags)
      {
        builder.OpenElement(80, "a");
        // The active chip is chosen by an exact, case-sensitive comparison with the Tag parameter.
        builder.AddAttribute(81, "class", "an-chip " + (tag == Tag ? "active" : null));
        // A tag link clears the binder and the search and resets the view to All, because ListHref
        // treats it as a new scope.
        builder.AddAttribute(82, "href", ListHref(tag: tag));
        builder.AddContent(83, "#");
        builder.AddContent(84, tag);
        builder.CloseElement();
      }
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(85, "\n\n    ");

    // List column: title, search, phone filters, status and classification filters, notes.
    builder.OpenElement(86, "section");
    builder.AddAttribute(87, "class", "an-notes-list");
    builder.AddAttribute(88, "aria-labelledby", "notes-list-title");

    builder.OpenElement(89, "div");
    builder.AddAttribute(90, "class", "an-list-head");
    builder.OpenElement(91, "h1");
    builder.AddAttribute(92, "id", "notes-list-title");
    builder.AddAttribute(93, "class", "an-ellipsis");
    // The heading follows the precedence in ListTitle: view first, then binder name, then tag.
    builder.AddContent(94, ListTitle);
    builder.CloseElement();
    builder.AddMarkupContent(95, "\n            ");
    builder.OpenElement(96, "label");
    builder.AddAttribute(97, "class", "an-search sm");
    builder.OpenComponent<Icon>(98);
    builder.AddComponentParameter(99, "Name", "search");
    builder.CloseComponent();
    builder.AddMarkupContent(100, "\n                ");
    builder.OpenElement(101, "span");
    builder.AddAttribute(102, "class", "visually-hidden");
    builder.AddContent(103, L["SearchNotes"]);
    builder.CloseElement();
    builder.AddMarkupContent(104, "\n                ");
    builder.OpenElement(105, "input");
    builder.AddAttribute(106, "type", "search");
    builder.AddAttribute(107, "placeholder", L["SearchNotes"]);
    builder.AddAttribute(108, "value", searchText);
    // The input's value is only written from searchText; OnSearchInput reads each keystroke and
    // starts the debounce.
    builder.AddAttribute(109, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
    builder.CloseElement();
    builder.CloseElement();
    builder.CloseElement();
    builder.AddMarkupContent(110, "\n        ");

    // Phone-only copies of the view links and binder and tag pickers. Here All is active whenever
    // the view is All, even with a binder or tag selected.
    builder.OpenElement(111, "div");
    builder.AddAttribute(112, "class", "an-phone-only an-phone-filters");
    builder.OpenElement(113, "nav");
    builder.AddAttribute(114, "class", "an-chip-row");
    builder.AddAttribute(115, "aria-label", L["Notes"]);

    builder.OpenElement(116, "a");
    builder.AddAttribute(117, "class", "an-chip lg " + (IsView(NoteListView.All) ? "active" : null));
    builder.AddAttribute(118, "href", ListHref(view: NoteListView.All));
    builder.AddContent(119, L["AllNotes"]);
    builder.CloseElement();
    builder.AddMarkupContent(120, "\n                ");

    builder.OpenElement(121, "a");
    builder.AddAttribute(122, "class", "an-chip lg " + (IsView(NoteListView.Favorites) ? "active" : null));
    builder.AddAttribute(123, "href", ListHref(view: NoteListView.Favorites));
    builder.AddContent(124, L["Favorites"]);
    builder.CloseElement();
    builder.AddMarkupContent(125, "\n                ");

    builder.OpenElement(126, "a");
    builder.AddAttribute(127, "class", "an-chip lg " + (IsView(NoteListView.Shared) ? "active" : null));
    builder.AddAttribute(128, "href", ListHref(view: NoteListView.Shared));
    builder.AddContent(129, L["SharedWithMe"]);
    builder.CloseElement();
    builder.AddMarkupContent(130, "\n                ");

    builder.OpenElement(131, "a");
    builder.AddAttribute(132, "class", "an-chip lg " + (IsView(NoteListView.Trash) ? "active" : null));
    builder.AddAttribute(133, "href", ListHref(view: NoteListView.Trash));
    builder.AddContent(134, L["Trash"]);
    builder.CloseElement();
    builder.CloseElement();

    // The picker row is emitted only if there are binders or tags to choose from.
    if (folders.Count > 0 || allTags.Count > 0)
    {
      builder.OpenElement(135, "div");
      builder.AddAttribute(136, "class", "an-row an-wrap");
      if (folders.Count > 0)
      {
        builder.OpenElement(137, "label");
        builder.AddAttribute(138, "class", "an-inline-field");
        builder.OpenElement(139, "span");
        builder.AddAttribute(140, "class", "visually-hidden");
        builder.AddContent(141, L["Binder"]);
        builder.CloseElement();
        builder.AddMarkupContent(142, "\n                            ");
        builder.OpenElement(143, "select");
        builder.AddAttribute(144, "class", "an-select");
        // An empty value selects the first option when no binder is set; otherwise it selects the
        // option whose value is the binder's Guid text.
        builder.AddAttribute(145, "value", FolderId?.ToString() ?? string.Empty);
        // Any option value that does not parse as a Guid clears the binder in
        // OnPhoneFolderChanged.
        builder.AddAttribute(146, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPhoneFolderChanged));
        builder.OpenElement(147, "option");
        builder.AddAttribute(148, "value");
        builder.AddContent(149, L["AllBinders"]);
        builder.CloseElement();
        foreach (var folder in folders)
        {
          builder.OpenElement(150, "option");
          builder.AddAttribute(151, "value", folder.Id);
          builder.AddContent(152, folder.Name);
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
      }
      if (allTags.Count > 0)
      {
        builder.OpenElement(153, "label");
        builder.AddAttribute(154, "class", "an-inline-field");
        builder.OpenElement(155, "span");
        builder.AddAttribute(156, "class", "visually-hidden");
        builder.AddContent(157, L["Tags"]);
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n                            ");
        builder.OpenElement(159, "select");
        builder.AddAttribute(160, "class", "an-select");
        builder.AddAttribute(161, "value", Tag ?? string.Empty);
        // OnPhoneTagChanged clears the tag for an empty value and otherwise filters by the chosen
        // tag.
        builder.AddAttribute(162, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPhoneTagChanged));
        builder.OpenElement(163, "option");
        builder.AddAttribute(164, "value");
        builder.AddContent(165, L["AllTags"]);
        builder.CloseElement();
        foreach (var tag in allTags)
        {
          builder.OpenElement(166, "option");
          builder.AddAttribute(167, "value", tag);
          builder.AddContent(168, "#");
          builder.AddContent(169, tag);
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();
    }
    builder.CloseElement();

    // Shown only after a move failed with an ApiException in DropNoteAsync.
    if (dropError is not null)
    {
      builder.OpenElement(170, "div");
      builder.AddAttribute(171, "class", "an-banner bad");
      builder.AddAttribute(172, "role", "alert");
      builder.AddContent(173, dropError);
      builder.CloseElement();
    }

    // The Trash view shows a retention hint instead of status chips, because CurrentStatus is
    // always All there.
    if (IsView(NoteListView.Trash))
    {
      builder.OpenElement(174, "p");
      builder.AddAttribute(175, "class", "an-muted sm an-pad");
      builder.AddAttribute(176, "role", "note");
      builder.AddContent(177, L["TrashRetentionHint"]);
      builder.CloseElement();
    }
    else
    {
      builder.OpenElement(178, "div");
      builder.AddAttribute(179, "class", "an-status-filter");
      builder.AddAttribute(180, "role", "group");
      builder.AddAttribute(181, "aria-label", L["StatusFilter"]);
      // One chip is rendered per NoteStatusFilter member. Its label key is "NoteStatus_" plus the
      // member name, for example NoteStatus_Completed.
      foreach (var status in System.Enum.GetValues<NoteStatusFilter>())
      {
        builder.OpenElement(182, "a");
        builder.AddAttribute(183, "class", "an-chip " + (CurrentStatus == status ? "active" : null));
        // ListHref with a status rewrites only the status parameter of the current URL, so the
        // open note, filters and search stay as they are.
        builder.AddAttribute(184, "href", ListHref(status: status));
        builder.AddAttribute(185, "aria-current", CurrentStatus == status ? "true" : null);
        builder.AddContent(186, L["NoteStatus_" + status]);
        builder.CloseElement();
      }
      // The classification picker appears only when levels exist. It offers all levels, each level
      // by id, and private notes.
      if (classification?.Levels is { Count: > 0 })
      {
        builder.OpenElement(187, "label");
        builder.AddAttribute(188, "class", "an-inline-field");
        builder.OpenElement(189, "span");
        builder.AddAttribute(190, "class", "visually-hidden");
        builder.AddContent(191, L["Classification"]);
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n                        ");
        builder.OpenElement(193, "select");
        builder.AddAttribute(194, "class", "an-select sm");
        builder.AddAttribute(195, "title", L["Classification"]);
        builder.AddAttribute(196, "value", BindConverter.FormatValue(classFilter));
        // Two-way binding: a change writes classFilter and re-renders, and VisibleNotes refilters
        // the loaded list without calling the server.
        builder.AddAttribute(197, "onchange", EventCallback.Factory.CreateBinder(this, value => classFilter = value, classFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(198, "option");
        builder.AddAttribute(199, "value");
        builder.AddContent(200, L["AllLevels"]);
        builder.CloseElement();
        foreach (var level in classification.Levels)
        {
          builder.OpenElement(201, "option");
          builder.AddAttribute(202, "value", level.Id);
          builder.AddContent(203, level.Name);
          builder.CloseElement();
        }
        builder.OpenElement(204, "option");
        builder.AddAttribute(205, "value", "private");
        builder.AddContent(206, L["FilterPrivate"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();
    }

    // There are three states: null is still loading, an empty list gets a message, and otherwise
    // rows are rendered.
    if (notes is null)
    {
      builder.OpenElement(207, "p");
      builder.AddAttribute(208, "class", "an-muted an-pad");
      builder.AddContent(209, L["Loading"]);
      builder.CloseElement();
    }
    else if (notes.Count == 0)
    {
      builder.OpenElement(210, "p");
      builder.AddAttribute(211, "class", "an-muted an-pad");
      // NoResults is used only when Q holds non-whitespace text; otherwise the list is plainly
      // empty.
      builder.AddContent(212, string.IsNullOrWhiteSpace(Q) ? L["NoNotes"] : L["NoResults"]);
      builder.CloseElement();
    }
    else
    {
      builder.OpenElement(213, "ul");
      builder.AddAttribute(214, "class", "an-note-list");
      // Rows come from VisibleNotes, so the classification filter can hide rows that notes
      // contains.
      foreach (var note in VisibleNotes)
      {
        // Marks the row whose id matches the route, both visually and with aria-current.
        var isOpen = note.Id == NoteId;
        builder.OpenElement(215, "li");
        builder.OpenElement(216, "a");
        builder.AddAttribute(217, "class", "an-note-item " + (isOpen ? "active" : null));
        builder.AddAttribute(218, "href", NoteHref(note.Id));
        builder.AddAttribute(219, "aria-current", isOpen ? "page" : null);
        // A null value leaves the attribute out, so rows cannot be dragged in the Trash or Shared
        // views.
        builder.AddAttribute(220, "data-drag", CanDrag ? (object)note.Id : null);
        builder.AddAttribute(221, "data-drag-label", note.Title);
        // The drag hint is only given as a tooltip where dragging is allowed.
        builder.AddAttribute(222, "title", CanDrag ? L["DragToBinderHint"].Value : null);

        builder.OpenElement(223, "span");
        builder.AddAttribute(224, "class", "an-note-title");
        if (note.IsFavorite)
        {
          builder.OpenElement(225, "span");
          builder.AddAttribute(226, "class", "an-star");
          builder.AddAttribute(227, "aria-label", L["Favorites"]);
          builder.AddMarkupContent(228, "★");
          builder.CloseElement();
        }
        if (note.IsPrivate)
        {
          builder.OpenElement(229, "span");
          builder.AddAttribute(230, "title", L["PrivateNote"]);
          builder.OpenComponent<Icon>(231);
          builder.AddComponentParameter(232, "Name", "lock");
          builder.CloseComponent();
          builder.CloseElement();
        }
        builder.OpenElement(233, "span");
        builder.AddAttribute(234, "class", "an-ellipsis");
        builder.AddContent(235, note.Title);
        builder.CloseElement();
        if (note.IsCompleted)
        {
          builder.OpenElement(236, "span");
          builder.AddAttribute(237, "class", "an-chip ok xs an-completed-chip");
          builder.AddContent(238, L["CompletedChip"]);
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(239, "\n                            ");

        builder.OpenElement(240, "span");
        builder.AddAttribute(241, "class", "an-note-excerpt");
        builder.AddContent(242, note.Excerpt);
        builder.CloseElement();
        builder.AddMarkupContent(243, "\n                            ");

        builder.OpenElement(244, "span");
        builder.AddAttribute(245, "class", "an-note-meta");
        // Resolve maps the note's classification id to a level; when it returns null, no label is
        // rendered.
        var level = classification?.Resolve(note.ClassificationId);
        if (level is not null)
        {
          builder.OpenElement(246, "span");
          builder.AddAttribute(247, "class", "an-cls-tag " + ClassificationStore.ColorClass(level.Color));
          builder.AddContent(248, level.Name);
          builder.CloseElement();
        }
        builder.OpenElement(249, "time");
        // The datetime attribute holds the ISO 8601 round-trip form, and the visible text is the
        // local time in the current culture's short date and time format.
        builder.AddAttribute(250, "datetime", note.UpdatedAt.ToString("O"));
        builder.AddContent(251, note.UpdatedAt.ToLocalTime().ToString("g"));
        builder.CloseElement();
        // No more than three tags are shown per row.
        foreach (var tag in note.Tags.Take(3))
        {
          builder.OpenElement(252, "span");
          builder.AddAttribute(253, "class", "an-chip xs");
          builder.AddContent(254, "#");
          builder.AddContent(255, tag);
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();
    }
    builder.CloseElement();
    builder.AddMarkupContent(256, "\n\n    ");

    // Editor column.
    builder.OpenElement(257, "section");
    builder.AddAttribute(258, "class", "an-notes-editor");
    // The editor is rendered only when the route carries a note id; otherwise a placeholder asks
    // to select a note.
    if (NoteId is { } openId)
    {
      builder.OpenComponent<NoteEditor>(259);
      builder.AddComponentParameter(260, "NoteId", openId);
      builder.AddComponentParameter(261, "Folders", folders);
      builder.AddComponentParameter(262, "AllTags", allTags);
      // BackHref keeps the current binder, tag, view, search and status, and drops only the note
      // id.
      builder.AddComponentParameter(263, "BackHref", ListHref());
      builder.AddComponentParameter(264, "OnChanged", EventCallback.Factory.Create<NoteDto>(this, OnNoteChanged));
      builder.AddComponentParameter(265, "OnRemoved", EventCallback.Factory.Create(this, OnNoteRemovedAsync));
      // Keying by note id makes Blazor create a new editor when the id changes instead of reusing
      // the old one. The reference capture then points editor at the new instance.
      builder.SetKey(openId);
      builder.AddComponentReferenceCapture(266, value => editor = (NoteEditor)value);
      builder.CloseComponent();
    }
    else
    {
      builder.OpenElement(267, "div");
      builder.AddAttribute(268, "class", "an-editor-empty");
      builder.OpenComponent<Icon>(269);
      builder.AddComponentParameter(270, "Name", "notes");
      builder.CloseComponent();
      builder.AddMarkupContent(271, "\n                ");
      builder.OpenElement(272, "p");
      builder.AddContent(273, L["SelectNote"]);
      builder.CloseElement();
      builder.CloseElement();
    }
    builder.CloseElement();
  }

  /// <summary>
  /// Filters the loaded notes by classFilter. An empty filter shows everything and "private" keeps
  /// private notes. Any other value keeps notes whose classification id text equals it exactly, so
  /// notes with no classification never match a level.
  /// </summary>
  private IEnumerable<NoteSummaryDto> VisibleNotes => classFilter switch
  {
    "" => notes ?? [],
    "private" => (notes ?? []).Where(n => n.IsPrivate),
    _ => (notes ?? []).Where(n => n.ClassificationId?.ToString() == classFilter),
  };

  /// <summary>
  /// Parses View ignoring case, so "favorites" and "Favorites" both give Favorites. Null or
  /// unrecognized text gives All.
  /// </summary>
  private NoteListView CurrentView =>
    System.Enum.TryParse<NoteListView>(View, ignoreCase: true, out var value) ? value : NoteListView.All;

  private bool IsView(NoteListView view) => CurrentView == view;

  /// <summary>
  /// Choosing a binder navigates to that binder with view All. The empty choice navigates to all
  /// notes; either way the tag and search are dropped because passing a view changes scope.
  /// </summary>
  private void OnPhoneFolderChanged(ChangeEventArgs e) =>
    Navigation.NavigateTo(
      System.Guid.TryParse(e.Value?.ToString(), out var id)
        ? ListHref(folderId: id, view: NoteListView.All)
        : ListHref(folderId: null, view: NoteListView.All));

  /// <summary>
  /// Choosing a tag clears the binder and sets the tag with view All. The empty choice clears both,
  /// which also drops the search.
  /// </summary>
  private void OnPhoneTagChanged(ChangeEventArgs e) =>
    Navigation.NavigateTo(string.IsNullOrEmpty(e.Value?.ToString()) ? ListHref(folderId: null, tag: null, view: NoteListView.All) : ListHref(folderId: null, tag: e.Value!.ToString()!, view: NoteListView.All));

  /// <summary>
  /// Dragging notes into binders is offered everywhere except the Trash and Shared views.
  /// </summary>
  private bool CanDrag => !IsView(NoteListView.Trash) && !IsView(NoteListView.Shared);

  /// <summary>
  /// A drag value that is not a Guid is ignored. A target that is not a Guid becomes a null binder,
  /// which DropNoteAsync treats as moving out of every binder.
  /// </summary>
  private Task OnDropAsync(DragDropResult drop) =>
    !System.Guid.TryParse(drop.Drag, out var noteId)
      ? Task.CompletedTask
      : DropNoteAsync(noteId, System.Guid.TryParse(drop.Drop, out var folderId) ? folderId : null);

  /// <summary>
  /// Moves a note into a binder, or out of all binders when folderId is null, and refreshes the
  /// list and the binder tree. Only ApiException is caught and shown; any other exception
  /// propagates to the caller.
  /// </summary>
  private async Task DropNoteAsync(Guid noteId, Guid? folderId)
  {
    // Cleared up front so the banner reflects only this drop.
    dropError = null;
    var note = notes?.FirstOrDefault(n => n.Id == noteId);
    // Dropping a listed note onto the binder it is already in sends no request. A note not in the
    // loaded list always goes through to the server.
    if (note is not null && note.FolderId == folderId)
    {
      return;
    }
    try
    {
      // The open note saves its pending changes first so the move operates on the latest
      // content; the editor then takes over the moved note's version.
      var open = noteId == NoteId ? editor : null;
      if (open is not null)
      {
        await open.FlushPendingAsync();
      }
      // MoveAsync returns the updated note, which is handed to the open editor on the next line.
      var moved = await NotesApi.MoveAsync(noteId, new MoveNoteRequest(folderId));
      open?.ApplyExternalChange(moved);
      // The list is reloaded because under a binder filter the moved note may leave it, and the
      // binder tree is reloaded after it.
      await LoadNotesAsync();
      await LoadFoldersAsync();
    }
    catch (ApiException ex)
    {
      // The server's message is shown in the alert banner above the list.
      dropError = ex.Message;
    }
  }
  /// <summary>
  /// In the Trash view the status is always All. Elsewhere the Status text is parsed ignoring case,
  /// and unknown values also give All.
  /// </summary>
  private NoteStatusFilter CurrentStatus =>
    !IsView(NoteListView.Trash) && System.Enum.TryParse<NoteStatusFilter>(Status, ignoreCase: true, out var value) ? value : NoteStatusFilter.All;

  /// <summary>
  /// All is the default, so it maps to no parameter. Other values are written in lower case, for
  /// example Completed becomes "completed". CurrentStatus parses them back ignoring case.
  /// </summary>
  private static string? StatusParameter(NoteStatusFilter status) =>
    status == NoteStatusFilter.All ? null : status.ToString().ToLowerInvariant();

  /// <summary>
  /// Picks the heading. Trash, Favorites and Shared win over any binder or tag. A binder id missing
  /// from the loaded binders falls back to the generic Binder label. For example, view=trash with a
  /// folder set still reads Trash.
  /// </summary>
  private string ListTitle => CurrentView switch
  {
    NoteListView.Trash => L["Trash"],
    NoteListView.Favorites => L["Favorites"],
    NoteListView.Shared => L["SharedWithMe"],
    _ when FolderId is { } folderId => folders.FirstOrDefault(f => f.Id == folderId)?.Name ?? L["Binder"],
    _ when Tag is not null => "#" + Tag,
    _ => L["AllNotes"],
  };

  /// <summary>
  /// Runs once per page instance and awaits the binders, the tags and then the classification
  /// settings one after another. Blazor awaits this before OnParametersSetAsync, so the first notes
  /// load comes after these.
  /// </summary>
  protected override async Task OnInitializedAsync()
  {
    await LoadFoldersAsync();
    await LoadTagsAsync();
    classification = await Classifications.GetAsync(false);
  }

  protected override async Task OnParametersSetAsync()
  {
    // The URL wins: after the debounced navigation, or after following a link, the box shows
    // whatever Q now holds.
    searchText = Q ?? string.Empty;
    // Reload whenever the query filter changes, but keep the in-memory list when only the note id
    // changes so opening a note does not flicker the list.
    var queryKey = $"{FolderId}|{Tag}|{CurrentView}|{Q}|{CurrentStatus}";
    if (queryKey != loadedQueryKey)
    {
      loadedQueryKey = queryKey;
      await LoadNotesAsync();
    }
  }

  /// <summary>
  /// Replaces the whole list with the server's result for the current binder, tag, search, view and
  /// status.
  /// </summary>
  private async Task LoadNotesAsync() =>
    notes = (await NotesApi.ListAsync(new NoteQuery(FolderId, Tag, Q, CurrentView, CurrentStatus))).ToList();

  private async Task LoadFoldersAsync() => folders = await FoldersApi.ListAsync();

  private async Task LoadTagsAsync() => allTags = await NotesApi.ListTagsAsync();

  /// <summary>
  /// Called after FolderTree reports a change: binders are reloaded first, then the notes under the
  /// current filter.
  /// </summary>
  private async Task OnFoldersChangedAsync()
  {
    await LoadFoldersAsync();
    await LoadNotesAsync();
  }

  /// <summary>
  /// Creates a note in the current binder and opens it. A note without a template gets the
  /// localized Untitled title; with a template the title is left empty. The creating flag is reset
  /// in finally, but a failure propagates and leaves the dialog open.
  /// </summary>
  private async Task CreateNoteAsync(NewNoteChoice choice)
  {
    var template = choice.TemplateId;
    creating = true;
    try
    {
      var created = await NotesApi.CreateAsync(new CreateNoteRequest(
        template is null ? L["Untitled"].Value : string.Empty, string.Empty, FolderId, template,
        System.DateTimeOffset.Now, choice.Preparation));
      showNewNote = false;
      await LoadNotesAsync();
      await LoadFoldersAsync();
      // A new note belongs in the author's own list; follow it out of the Trash if that is the view.
      var openView = CurrentView == NoteListView.Trash ? NoteListView.All : CurrentView;
      // NoteHref keeps the binder, tag, search and status; only the view may be overridden.
      Navigation.NavigateTo(NoteHref(created.Id, openView));
    }
    finally
    {
      creating = false;
    }
  }

  // Updates the list in place without reloading it: the changed note moves to the top.
  private void OnNoteChanged(NoteDto changed)
  {
    // Before the first load there is no list to patch.
    if (notes is null)
    {
      return;
    }
    // FindIndex returns -1 for a note not in the list. Such a note is still inserted at the top
    // below, even if it does not match the current filters.
    var index = notes.FindIndex(n => n.Id == changed.Id);
    // Builds the list row from the full note, deriving the excerpt from its content with
    // NoteExcerpt.From.
    var summary = new NoteSummaryDto(changed.Id, changed.Title, NoteExcerpt.From(changed.Content),
      changed.FolderId, changed.Tags, changed.IsFavorite, changed.UpdatedAt, changed.IsCompleted,
      changed.ClassificationId, changed.IsPrivate);
    if (index >= 0)
    {
      // In a status-filtered list only the matching rows belong here: a note checked off while
      // reading the active list leaves it, unchecked from the completed list leaves it.
      if (notes[index].IsCompleted != changed.IsCompleted && CurrentStatus != NoteStatusFilter.All)
      {
        notes.RemoveAt(index);
        return;
      }
      // A note moved to another binder refreshes the binder tree.
      if (notes[index].FolderId != changed.FolderId)
      {
        // Runs without being awaited; RefreshFoldersAsync requests its own render once the binders
        // arrive.
        _ = RefreshFoldersAsync();
      }
      // The old row is removed so the updated one can be inserted at index 0.
      notes.RemoveAt(index);
    }
    notes.Insert(0, summary);
    // Only tags that are new compared with allTags trigger a reload; removing a tag does not.
    if (changed.Tags.Except(allTags).Any())
    {
      _ = RefreshTagsAsync();
    }
  }

  /// <summary>
  /// Reloads binders outside an event handler, so the render must be requested explicitly through
  /// InvokeAsync.
  /// </summary>
  private async Task RefreshFoldersAsync()
  {
    await LoadFoldersAsync();
    await InvokeAsync(StateHasChanged);
  }

  /// <summary>
  /// Same pattern as RefreshFoldersAsync, applied to the tag list.
  /// </summary>
  private async Task RefreshTagsAsync()
  {
    await LoadTagsAsync();
    await InvokeAsync(StateHasChanged);
  }

  /// <summary>
  /// After the editor removes the open note, notes, binders and tags are reloaded in that order.
  /// The page then leaves the note's URL for the list in the same scope.
  /// </summary>
  private async Task OnNoteRemovedAsync()
  {
    await LoadNotesAsync();
    await LoadFoldersAsync();
    await LoadTagsAsync();
    Navigation.NavigateTo(ListHref());
  }

  /// <summary>Search runs with a short debounce and updates the URL so a search is deep-linkable.</summary>
  /// <param name="e">The event payload.</param>
  private void OnSearchInput(ChangeEventArgs e)
  {
    searchText = e.Value?.ToString() ?? string.Empty;
    searchTimer?.Cancel();
    searchTimer?.Dispose();
    searchTimer = new CancellationTokenSource();
    // Each keystroke cancels and replaces the previous timer, so when typing "abc" quickly only
    // the search started after "c" can finish.
    _ = SearchLaterAsync(searchTimer.Token);
  }

  private async Task SearchLaterAsync(CancellationToken token)
  {
    try
    {
      // A cancelled delay throws OperationCanceledException, which the empty catch below absorbs.
      await Task.Delay(300, token);
      // Rewrites q on the current URL and replaces the history entry instead of adding one per
      // search. Blank text removes q. The parameter change then makes OnParametersSetAsync reload
      // the list.
      Navigation.NavigateTo(Navigation.GetUriWithQueryParameter("q", string.IsNullOrWhiteSpace(searchText) ? null : searchText), replace: true);
    }
    catch (OperationCanceledException)
    {
    }
  }

  /// <summary>Builds a link to the note list; a status alone only changes the status filter.</summary>
  /// <param name="folderId">The binder to show.</param>
  /// <param name="tag">The tag to show.</param>
  /// <param name="view">The view to show.</param>
  /// <param name="status">The status filter to apply to the current list.</param>
  private string ListHref(Guid? folderId = null, string? tag = null, NoteListView? view = null, NoteStatusFilter? status = null)
  {
    // A status-only link edits the current URL, keeping the note id and every other parameter.
    if (status.HasValue)
    {
      return Navigation.GetUriWithQueryParameter("status", StatusParameter(status.Value));
    }

    // Without a new scope the current filters and search stay; a new scope drops the search text.
    var keepsScope = folderId is null && tag is null && view is null;
    // Parameters whose value is null are left out of the resulting URL.
    return Navigation.GetUriWithQueryParameters(
      Navigation.ToAbsoluteUri("notes").ToString(),
      new Dictionary<string, object?>
      {
        ["folder"] = keepsScope ? FolderId : folderId,
        ["tag"] = keepsScope ? Tag : tag,
        ["view"] = (keepsScope ? CurrentView : view ?? NoteListView.All) is var navigationView && navigationView != NoteListView.All ? navigationView.ToString().ToLowerInvariant() : null,
        ["q"] = keepsScope ? Q : null,
        ["status"] = StatusParameter(CurrentStatus),
      });
  }

  /// <summary>
  /// Links to a note under the current filters and search. The view can be overridden, which
  /// CreateNoteAsync uses to leave Trash.
  /// </summary>
  private string NoteHref(Guid id, NoteListView? view = null) =>
    Navigation.GetUriWithQueryParameters(
      Navigation.ToAbsoluteUri("notes/" + id).ToString(),
      new Dictionary<string, object?>
      {
        ["folder"] = FolderId,
        ["tag"] = Tag,
        ["view"] = (view ?? CurrentView) is var openView && openView != NoteListView.All ? openView.ToString().ToLowerInvariant() : null,
        ["q"] = Q,
        ["status"] = StatusParameter(CurrentStatus),
      });

  public void Dispose()
  {
    // Cancelling the pending debounce keeps a search from navigating after the page has gone.
    searchTimer?.Cancel();
    searchTimer?.Dispose();
  }
}
