/*
 * Builds the application shell that wraps every routed page: a top bar with brand, search and
 * account controls, a sidebar for wide screens, a bottom tab bar with a "More" sheet for narrow
 * screens, an optional update banner, and the page body. The layout reads live state from the
 * injected shell service (desktop mode, offline state, pending change count, ready update) and
 * re-renders whenever that service raises Changed. It also tracks the current base-relative URL
 * from navigation events so the web sign-out form can return the user to the page they were on.
 * Event subscriptions are made in OnInitialized and removed in Dispose, so the two must stay
 * paired.
 */
using System.Globalization;
using JalraFen.Contracts.Admin;
using JalraFen.UI.Components;
using JalraFen.UI.Components.Ai;
using JalraFen.UI.Components.Sharing;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Layout;

/// <summary>
/// Disposal is needed here because the layout subscribes to events on the injected shell and
/// navigation manager, and those handlers must be detached when the layout goes away.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Supplies platform-dependent state and actions: IsDesktop, IsOffline, PendingChanges,
    /// UpdateReadyVersion, sync, update, sign-out, the account page and the Changed event that
    /// drives re-rendering.
    /// </summary>
    [Inject] private IAppShell Shell { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Every visible label goes through this localizer, and some entries are format strings filled
    /// in with string.Format further down.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// True while the bottom "More" sheet is shown; any navigation resets it to false, so a link
    /// tapped inside the sheet also dismisses it.
    /// </summary>
    private bool moreOpen;
    /// <summary>
    /// True only while a manual sync is awaiting the shell; it disables the sync button and adds
    /// the "syncing" CSS class so repeated clicks cannot start overlapping syncs.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Base-relative path plus query of the current page, for example "tasks?x=1". It is posted as
    /// ReturnUrl by the web sign-out form.
    /// </summary>
    private string currentUrl = string.Empty;
    /// <summary>
    /// Holds the search box text; it is updated on the input's change event, not on each keystroke,
    /// and is read by Search on submit.
    /// </summary>
    private string searchText = string.Empty;

    /// <summary>
    /// The integer passed to each builder call is a sequence number that Blazor's diffing uses to
    /// match output between renders. Each must stay a fixed constant for its position in this
    /// method, and numbers must not be reused or computed, or diffing mismatches elements.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "an-shell");
        __builder.OpenElement(2, "header");
        __builder.AddAttribute(3, "class", "an-topbar");
        __builder.OpenElement(4, "a");
        __builder.AddAttribute(5, "class", "an-brand");
        __builder.AddAttribute(6, "href");
        __builder.AddMarkupContent(7, "<span class=\"an-logo\" aria-hidden=\"true\">A</span>\r\n            ");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "an-brand-name");
        __builder.AddContent(10, L["AppName"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n        ");
        // Submitting the search form runs Search, and the preventDefault attribute stops the
        // browser from doing a real form post that would reload the page.
        __builder.OpenElement(12, "form");
        __builder.AddAttribute(13, "class", "an-search");
        __builder.AddAttribute(14, "role", "search");
        __builder.AddAttribute(15, "onsubmit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, Search));
        Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventPreventDefaultAttribute(__builder, 16, "onsubmit", true);
        __builder.OpenComponent<JalraFen.UI.Components.Icon>(17);
        __builder.AddComponentParameter(18, "Name", "search");
        __builder.CloseComponent();
        __builder.AddMarkupContent(19, "\r\n            ");
        __builder.OpenElement(20, "label");
        __builder.AddAttribute(21, "class", "visually-hidden");
        __builder.AddAttribute(22, "for", "global-search");
        __builder.AddContent(23, L["Search"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n            ");
        __builder.OpenElement(25, "input");
        __builder.AddAttribute(26, "id", "global-search");
        __builder.AddAttribute(27, "type", "search");
        __builder.AddAttribute(28, "placeholder", L["Search"]);
        __builder.AddAttribute(29, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(searchText));
        // Two-way binding: the input shows searchText, and its change event writes the new value
        // back into the field.
        __builder.AddAttribute(30, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => searchText = __value, searchText, null));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(31, "\r\n        ");
        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "an-topbar-end");
        // The account controls fragment is placed here for wide layouts and again inside the More
        // sheet. While the sheet is open, both copies exist, each with its own child components.
        __builder.AddContent(34, AccountControls);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(35, "\r\n\r\n    ");
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "class", "an-body");
        // Sidebar navigation for wide screens. The bottom tab bar repeats the first four links and
        // moves the rest into the More sheet, so a new destination must be added to both places.
        __builder.OpenElement(38, "nav");
        __builder.AddAttribute(39, "class", "an-sidebar");
        __builder.AddAttribute(40, "aria-label", L["MainNavigation"]);
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(41);
        __builder.AddComponentParameter(42, "class", "an-rail");
        __builder.AddComponentParameter(43, "href", "");
        // Match All makes Home active only on the exact root path. The other links use prefix
        // matching, so a path such as "notes/42" still highlights Notes.
        __builder.AddComponentParameter(44, "Match", NavLinkMatch.All);
        __builder.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(46);
            __builder2.AddComponentParameter(47, "Name", "home");
            __builder2.CloseComponent();
            __builder2.OpenElement(48, "span");
            __builder2.AddContent(49, L["NavHome"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(50, "\r\n            ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(51);
        __builder.AddComponentParameter(52, "class", "an-rail");
        __builder.AddComponentParameter(53, "href", "notes");
        __builder.AddAttribute(54, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(55);
            __builder2.AddComponentParameter(56, "Name", "notes");
            __builder2.CloseComponent();
            __builder2.OpenElement(57, "span");
            __builder2.AddContent(58, L["NavNotes"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(59, "\r\n            ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(60);
        __builder.AddComponentParameter(61, "class", "an-rail");
        __builder.AddComponentParameter(62, "href", "tasks");
        __builder.AddAttribute(63, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(64);
            __builder2.AddComponentParameter(65, "Name", "tasks");
            __builder2.CloseComponent();
            __builder2.OpenElement(66, "span");
            __builder2.AddContent(67, L["NavTasks"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(68, "\r\n            ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(69);
        __builder.AddComponentParameter(70, "class", "an-rail");
        __builder.AddComponentParameter(71, "href", "workspace");
        __builder.AddAttribute(72, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(73);
            __builder2.AddComponentParameter(74, "Name", "users");
            __builder2.CloseComponent();
            __builder2.OpenElement(75, "span");
            __builder2.AddContent(76, L["NavWorkspace"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(77, "\r\n            ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(78);
        __builder.AddComponentParameter(79, "class", "an-rail");
        __builder.AddComponentParameter(80, "href", "templates");
        __builder.AddAttribute(81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(82);
            __builder2.AddComponentParameter(83, "Name", "templates");
            __builder2.CloseComponent();
            __builder2.OpenElement(84, "span");
            __builder2.AddContent(85, L["NavTemplates"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(86, "\r\n            ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(87);
        __builder.AddComponentParameter(88, "class", "an-rail");
        __builder.AddComponentParameter(89, "href", "settings");
        __builder.AddAttribute(90, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(91);
            __builder2.AddComponentParameter(92, "Name", "settings");
            __builder2.CloseComponent();
            __builder2.OpenElement(93, "span");
            __builder2.AddContent(94, L["NavSettings"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(95, "\r\n            ");
        // The admin link is rendered only when the signed-in user is in the platform-admin role.
        // Other users and anonymous users get no markup at all, not a disabled link.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(96);
        __builder.AddComponentParameter(97, "Roles", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AdminRoles.PlatformAdmin));
        // The authentication state parameter is not used; the role check alone decides visibility.
        __builder.AddAttribute(98, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) => {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(99);
            __builder2.AddComponentParameter(100, "class", "an-rail");
            __builder2.AddComponentParameter(101, "href", "admin");
            __builder2.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<JalraFen.UI.Components.Icon>(103);
                __builder3.AddComponentParameter(104, "Name", "shield");
                __builder3.CloseComponent();
                __builder3.OpenElement(105, "span");
                __builder3.AddContent(106, L["NavAdmin"]);
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(107, "\r\n        ");
        __builder.OpenElement(108, "main");
        __builder.AddAttribute(109, "class", "an-main");
        __builder.AddAttribute(110, "id", "main");
        // The property pattern binds updateVersion only when the shell reports a non-null ready
        // version, so the banner is absent until an update has been staged.
        if (Shell.UpdateReadyVersion is { } updateVersion)
        {
            __builder.OpenElement(111, "div");
            __builder.AddAttribute(112, "class", "an-banner ok an-update");
            __builder.AddAttribute(113, "role", "status");
            __builder.OpenComponent<JalraFen.UI.Components.Icon>(114);
            __builder.AddComponentParameter(115, "Name", "download");
            __builder.CloseComponent();
            __builder.AddMarkupContent(116, "\r\n                    ");
            __builder.OpenElement(117, "span");
            // The localized "UpdateReady" text is a format string, and the version fills its first
            // placeholder; for example a version of "2.4" gives the sentence with "2.4" inserted,
            // formatted under the current culture.
            __builder.AddContent(118, string.Format(System.Globalization.CultureInfo.CurrentCulture, L["UpdateReady"], updateVersion));
            __builder.CloseElement();
            __builder.AddMarkupContent(119, "\r\n                    ");
            __builder.OpenElement(120, "button");
            __builder.AddAttribute(121, "type", "button");
            __builder.AddAttribute(122, "class", "an-btn sm primary");
            // Clicking restart hands control to the shell's update routine; this layout does not
            // hide the banner itself.
            __builder.AddAttribute(123, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Shell.ApplyUpdateAsync));
            __builder.AddContent(124, L["RestartToUpdate"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The routed page renders here, below the update banner when one is shown.
        __builder.AddContent(125, Body);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(126, "\r\n\r\n    ");
        // Bottom tab bar for narrow screens. It repeats Home, Notes, Tasks and Workspace, and its
        // last slot is a toggle button instead of a link.
        __builder.OpenElement(127, "nav");
        __builder.AddAttribute(128, "class", "an-tabbar");
        __builder.AddAttribute(129, "aria-label", L["MainNavigation"]);
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(130);
        __builder.AddComponentParameter(131, "class", "an-tab");
        __builder.AddComponentParameter(132, "href", "");
        __builder.AddComponentParameter(133, "Match", NavLinkMatch.All);
        __builder.AddAttribute(134, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(135);
            __builder2.AddComponentParameter(136, "Name", "home");
            __builder2.CloseComponent();
            __builder2.OpenElement(137, "span");
            __builder2.AddContent(138, L["NavHome"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(139, "\r\n        ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(140);
        __builder.AddComponentParameter(141, "class", "an-tab");
        __builder.AddComponentParameter(142, "href", "notes");
        __builder.AddAttribute(143, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(144);
            __builder2.AddComponentParameter(145, "Name", "notes");
            __builder2.CloseComponent();
            __builder2.OpenElement(146, "span");
            __builder2.AddContent(147, L["NavNotes"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(148, "\r\n        ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(149);
        __builder.AddComponentParameter(150, "class", "an-tab");
        __builder.AddComponentParameter(151, "href", "tasks");
        __builder.AddAttribute(152, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(153);
            __builder2.AddComponentParameter(154, "Name", "tasks");
            __builder2.CloseComponent();
            __builder2.OpenElement(155, "span");
            __builder2.AddContent(156, L["NavTasks"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(157, "\r\n        ");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(158);
        __builder.AddComponentParameter(159, "class", "an-tab");
        __builder.AddComponentParameter(160, "href", "workspace");
        __builder.AddAttribute(161, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<JalraFen.UI.Components.Icon>(162);
            __builder2.AddComponentParameter(163, "Name", "users");
            __builder2.CloseComponent();
            __builder2.OpenElement(164, "span");
            __builder2.AddContent(165, L["NavWorkspace"]);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(166, "\r\n        ");
        __builder.OpenElement(167, "button");
        __builder.AddAttribute(168, "type", "button");
        // A closed sheet gives the class "an-tab " with a trailing space and no "active", which
        // browsers ignore. An open sheet gives "an-tab active", so the More tab looks selected.
        __builder.AddAttribute(169, "class", "an-tab " + (moreOpen ? "active" : null));
        // aria-expanded is written as the literal strings "true" or "false", because assistive
        // technology reads the attribute value and not its presence.
        __builder.AddAttribute(170, "aria-expanded", moreOpen ? "true" : "false");
        __builder.AddAttribute(171, "aria-controls", "an-more-sheet");
        // The click handler only flips moreOpen. Blazor re-renders after any event callback bound
        // to this component, which adds or removes the sheet below.
        __builder.AddAttribute(172, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => moreOpen = !moreOpen));
        __builder.OpenComponent<JalraFen.UI.Components.Icon>(173);
        __builder.AddComponentParameter(174, "Name", "more");
        __builder.CloseComponent();
        __builder.OpenElement(175, "span");
        __builder.AddContent(176, L["More"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The sheet exists in the render tree only while moreOpen is true, so its contents,
        // including the second copy of the account controls, are created on opening and removed on
        // closing.
        if (moreOpen)
        {
            __builder.OpenElement(177, "div");
            __builder.AddAttribute(178, "class", "an-sheet-backdrop");
            // Clicking the backdrop outside the sheet closes it, one of three close paths along
            // with the close button and a click on any sheet link.
            __builder.AddAttribute(179, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => moreOpen = false));
            __builder.CloseElement();
            __builder.AddMarkupContent(180, "\r\n        ");
            __builder.OpenElement(181, "section");
            __builder.AddAttribute(182, "id", "an-more-sheet");
            __builder.AddAttribute(183, "class", "an-sheet");
            // Marked as a modal dialog with an accessible name, and linked from the More button
            // through aria-controls "an-more-sheet". The id and that reference must stay in sync.
            __builder.AddAttribute(184, "role", "dialog");
            __builder.AddAttribute(185, "aria-modal", "true");
            __builder.AddAttribute(186, "aria-label", L["More"]);
            __builder.OpenElement(187, "div");
            __builder.AddAttribute(188, "class", "an-sheet-head");
            __builder.AddMarkupContent(189, "<span class=\"an-sheet-grip\" aria-hidden=\"true\"></span>\r\n                ");
            __builder.OpenElement(190, "button");
            __builder.AddAttribute(191, "type", "button");
            __builder.AddAttribute(192, "class", "an-icon-btn");
            __builder.AddAttribute(193, "aria-label", L["Close"]);
            __builder.AddAttribute(194, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => moreOpen = false));
            __builder.OpenComponent<JalraFen.UI.Components.Icon>(195);
            __builder.AddComponentParameter(196, "Name", "close");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(197, "\r\n            ");
            __builder.OpenElement(198, "div");
            __builder.AddAttribute(199, "class", "an-sheet-controls");
            __builder.AddContent(200, AccountControls);
            __builder.CloseElement();
            __builder.AddMarkupContent(201, "\r\n            ");
            __builder.OpenElement(202, "nav");
            __builder.AddAttribute(203, "class", "an-sheet-links");
            __builder.AddAttribute(204, "aria-label", L["More"]);
            // This click handler sits on the nav container, so a click on any link inside,
            // including the admin link, bubbles up and closes the sheet. OnLocationChanged also
            // closes it once navigation completes.
            __builder.AddAttribute(205, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => moreOpen = false));
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(206);
            __builder.AddComponentParameter(207, "class", "an-sheet-link");
            __builder.AddComponentParameter(208, "href", "quick-notes");
            __builder.AddAttribute(209, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<JalraFen.UI.Components.Icon>(210);
                __builder2.AddComponentParameter(211, "Name", "sparkle");
                __builder2.CloseComponent();
                __builder2.AddContent(212, L["QuickNotes"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(213, "\r\n                ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(214);
            __builder.AddComponentParameter(215, "class", "an-sheet-link");
            __builder.AddComponentParameter(216, "href", "templates");
            __builder.AddAttribute(217, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<JalraFen.UI.Components.Icon>(218);
                __builder2.AddComponentParameter(219, "Name", "templates");
                __builder2.CloseComponent();
                __builder2.AddContent(220, L["NavTemplates"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(221, "\r\n                ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(222);
            __builder.AddComponentParameter(223, "class", "an-sheet-link");
            __builder.AddComponentParameter(224, "href", "settings");
            __builder.AddAttribute(225, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<JalraFen.UI.Components.Icon>(226);
                __builder2.AddComponentParameter(227, "Name", "settings");
                __builder2.CloseComponent();
                __builder2.AddContent(228, L["NavSettings"]);
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(229, "\r\n                ");
            // Same role gate as the sidebar admin link, so non-admins see the sheet without the
            // admin entry.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(230);
            __builder.AddComponentParameter(231, "Roles", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AdminRoles.PlatformAdmin));
            __builder.AddAttribute(232, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.NavLink>(233);
                __builder2.AddComponentParameter(234, "class", "an-sheet-link");
                __builder2.AddComponentParameter(235, "href", "admin");
                __builder2.AddAttribute(236, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<JalraFen.UI.Components.Icon>(237);
                    __builder3.AddComponentParameter(238, "Name", "shield");
                    __builder3.CloseComponent();
                    __builder3.AddContent(239, L["NavAdmin"]);
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(240, "\r\n\r\n");
        // Blazor's client script looks for the element with id "blazor-error-ui" when an unhandled
        // error occurs. The reload link points to "." and the dismiss span is handled by that
        // script, not by this component.
        __builder.AddMarkupContent(241, "<div id=\"blazor-error-ui\" role=\"alert\" data-nosnippet>\r\n    Une erreur inattendue s\'est produite. / An unexpected error occurred.\r\n    <a href=\".\" class=\"reload\">↻</a>\r\n    <span class=\"dismiss\">✕</span></div>");
    }

    /// <summary>
    /// Runs a manual sync through the shell. syncing is true for the whole await, and the event
    /// callback re-renders when the task first yields and again when it completes, so the button
    /// shows as disabled and busy only for that span.
    /// </summary>
    private async Task SyncAsync()
    {
        syncing = true;
        try
        {
            await Shell.SyncNowAsync();
        }
        finally
        {
            syncing = false;
        }
    }
    /// <summary>
    /// Reusable fragment shared by the top bar and the More sheet. Because it is added as a
    /// separate region, its sequence numbers form their own space and may overlap the numbers in
    /// BuildRenderTree.
    /// </summary>
    RenderFragment AccountControls => __builder => {
        __builder.OpenComponent<AuthorizeView>(2);
        // Sync status, workspace switcher and AI status chip are shown only to authenticated
        // users; the language and theme switchers further down are shown to everyone.
        __builder.AddAttribute(3, "Authorized", (RenderFragment<AuthenticationState>)(context => __builder2 => {
        // The sync button exists only in desktop mode; web users get no sync control.
        if (Shell.IsDesktop)
        {
        __builder2.OpenElement(4, "button");
        __builder2.AddAttribute(5, "type", "button");
        // The class list is assembled from two optional tokens, for example "an-sync offline
        // syncing" while offline and syncing, or "an-sync  " with spaces only when online and
        // idle.
        __builder2.AddAttribute(6, "class", "an-sync " + (Shell.IsOffline ? "offline" : null) + " " + (syncing ? "syncing" : null));
        __builder2.AddAttribute(7, "role", "status");
        __builder2.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncAsync));
        // A boolean false here makes Blazor omit the disabled attribute entirely, and true renders
        // it, so the button is clickable exactly when no sync is running.
        __builder2.AddAttribute(9, "disabled", syncing);
        // The tooltip explains the offline state while offline, and otherwise invites a manual
        // sync.
        __builder2.AddAttribute(10, "title", (Shell.IsOffline ? L["OfflineHint"] : L["SyncNow"]));
        __builder2.AddMarkupContent(11, "<span class=\"an-sync-dot\" aria-hidden=\"true\"></span>\n                            ");
        __builder2.OpenElement(12, "span");
        __builder2.AddAttribute(13, "class", "an-sync-label");
        __builder2.AddContent(14, (Shell.IsOffline ? L["Offline"] : L["Online"]));
        __builder2.CloseElement();
        // The pending-change badge appears only for a positive count. For example, 3 pending
        // changes shows "3" in the badge, and the same count fills the localized PendingChanges
        // format for the tooltip and the hidden text.
        if (Shell.PendingChanges > 0)
        {
        __builder2.OpenElement(15, "span");
        __builder2.AddAttribute(16, "class", "an-sync-badge");
        __builder2.AddAttribute(17, "title", string.Format(CultureInfo.CurrentCulture, L["PendingChanges"], Shell.PendingChanges));
        __builder2.AddContent(18, Shell.PendingChanges);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(19, "\n                                ");
        // Visually hidden text gives screen readers the full sentence instead of a bare number in
        // the badge.
        __builder2.OpenElement(20, "span");
        __builder2.AddAttribute(21, "class", "visually-hidden");
        __builder2.AddContent(22, string.Format(CultureInfo.CurrentCulture, L["PendingChanges"], Shell.PendingChanges));
        __builder2.CloseElement();
        }
        __builder2.OpenElement(23, "span");
        __builder2.AddAttribute(24, "class", "an-sync-icon");
        __builder2.AddAttribute(25, "aria-hidden", "true");
        __builder2.OpenComponent<Icon>(26);
        __builder2.AddComponentParameter(27, "Name", "sync");
        __builder2.CloseComponent();
        __builder2.CloseElement();
        __builder2.CloseElement();
        }
        __builder2.OpenComponent<WorkspaceSwitcher>(28);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(29, "\r\n                    ");
        __builder2.OpenComponent<AiStatusChip>(30);
        __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(31, "\r\n            ");
        // Language and theme switchers sit outside both authorization views, so anonymous users
        // can change them too.
        __builder.OpenComponent<LanguageSwitcher>(32);
        __builder.CloseComponent();
        __builder.AddMarkupContent(33, "\r\n            ");
        __builder.OpenComponent<ThemeSwitcher>(34);
        __builder.CloseComponent();
        __builder.AddMarkupContent(35, "\r\n            ");
        __builder.OpenComponent<AuthorizeView>(36);
        // Second authorized-only block: the account button plus a sign-out control whose form
        // depends on the platform.
        __builder.AddAttribute(37, "Authorized", (RenderFragment<AuthenticationState>)(context => __builder2 => {
        __builder2.OpenElement(38, "button");
        __builder2.AddAttribute(39, "type", "button");
        __builder2.AddAttribute(40, "class", "an-icon-btn");
        __builder2.AddAttribute(41, "aria-label", L["Account"]);
        // The tooltip shows the signed-in user's name. If the identity is missing, the null value
        // means Blazor leaves the title attribute out.
        __builder2.AddAttribute(42, "title", context.User.Identity?.Name);
        // The account page is opened through the shell, not by direct navigation, passing the
        // relative path "Account/Manage".
        __builder2.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Shell.OpenAccountPageAsync("Account/Manage")));
        __builder2.OpenComponent<Icon>(44);
        __builder2.AddComponentParameter(45, "Name", "shield");
        __builder2.CloseComponent();
        __builder2.CloseElement();
        // On desktop, sign-out is delegated to the shell. On the web, a real POST form is used
        // instead.
        if (Shell.IsDesktop)
        {
        __builder2.OpenElement(46, "button");
        __builder2.AddAttribute(47, "type", "button");
        __builder2.AddAttribute(48, "class", "an-icon-btn");
        __builder2.AddAttribute(49, "aria-label", L["SignOut"]);
        __builder2.AddAttribute(50, "title", L["SignOut"]);
        __builder2.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Shell.SignOutAsync));
        __builder2.OpenComponent<Icon>(52);
        __builder2.AddComponentParameter(53, "Name", "logout");
        __builder2.CloseComponent();
        __builder2.CloseElement();
        }
        else
        {
        // The web sign-out is a plain HTML form post to Account/Logout, so it leaves the Blazor
        // app and is handled on the server. The AntiforgeryToken component adds the token field
        // that the endpoint expects for the post.
        __builder2.OpenElement(54, "form");
        __builder2.AddAttribute(55, "action", "Account/Logout");
        __builder2.AddAttribute(56, "method", "post");
        __builder2.OpenComponent<AntiforgeryToken>(57);
        __builder2.CloseComponent();
        __builder2.AddMarkupContent(58, "\r\n                            ");
        __builder2.OpenElement(59, "input");
        __builder2.AddAttribute(60, "type", "hidden");
        __builder2.AddAttribute(61, "name", "ReturnUrl");
        // Posts the current base-relative location as ReturnUrl, kept up to date by
        // OnLocationChanged, so the user can come back to the same page after signing out.
        __builder2.AddAttribute(62, "value", currentUrl);
        __builder2.CloseElement();
        __builder2.AddMarkupContent(63, "\r\n                            ");
        __builder2.OpenElement(64, "button");
        __builder2.AddAttribute(65, "type", "submit");
        __builder2.AddAttribute(66, "class", "an-icon-btn");
        __builder2.AddAttribute(67, "aria-label", L["SignOut"]);
        __builder2.AddAttribute(68, "title", L["SignOut"]);
        __builder2.OpenComponent<Icon>(69);
        __builder2.AddComponentParameter(70, "Name", "logout");
        __builder2.CloseComponent();
        __builder2.CloseElement();
        __builder2.CloseElement();
        }
        }));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Runs on form submit. Empty or whitespace-only text does nothing; otherwise it opens the
    /// notes page with the trimmed text as the "q" query parameter.
    /// </summary>
    private void Search()
    {
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The relative "notes" path is first made absolute against the app base so that
            // GetUriWithQueryParameters can add the encoded query. For example, "  budget "
            // becomes the base URI plus "notes?q=budget".
            Navigation.NavigateTo(Navigation.GetUriWithQueryParameters(Navigation.ToAbsoluteUri("notes").ToString(),
            new Dictionary<string, object?> { ["q"] = searchText.Trim() }));
        }
    }

    /// <summary>
    /// Captures the starting URL before any navigation event arrives, so ReturnUrl is correct on
    /// the first render. Each subscription here is undone in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        currentUrl = Navigation.ToBaseRelativePath(Navigation.Uri);
        Navigation.LocationChanged += OnLocationChanged;
        Shell.Changed += OnShellChanged;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's context, so Changed may be raised from
    /// any thread. The returned task is discarded on purpose so the shell's event call does not
    /// wait for rendering.
    /// </summary>
    private void OnShellChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Every completed navigation refreshes the return URL, closes the More sheet and requests a
    /// re-render. This keeps the sheet from staying open over a newly loaded page.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        currentUrl = Navigation.ToBaseRelativePath(e.Location);
        moreOpen = false;
        StateHasChanged();
    }

    /// <summary>
    /// Detaches both handlers. Without this, the shell and navigation manager would keep calling
    /// into a layout that is no longer rendered.
    /// </summary>
    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
        Shell.Changed -= OnShellChanged;
    }
}
