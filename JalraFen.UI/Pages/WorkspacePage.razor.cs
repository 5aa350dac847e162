/*
 * Renders the workspace page by building its render tree by hand from two loaded values: the
 * active workspace and the user's list of workspaces. Every member or owner action goes through
 * RunAsync, which raises the busy flag, clears the error banner and refills it from an
 * ApiException. After the call, the action either refreshes both values with LoadAsync or, for
 * leaving, creating and switching, hands over to the shell's session reload. A few flags keep the
 * two-step confirmations, the copy label and the last invitation's outcome between renders.
 * Rendering branches first on whether the workspace has loaded, then on personal versus team, then
 * on the owner role.
 */
using JalraFen.Contracts;
using JalraFen.Contracts.Sharing;
using JalraFen.UI.Components;
using JalraFen.UI.Components.Notes;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Globalization;

namespace JalraFen.UI.Pages;

/// <summary>
/// The collaboration surface: the teams the signed-in user belongs to and
/// the single active workspace. The owner administers it — invitations and
/// classification thresholds; a member can leave it.
/// </summary>
[Authorize]
[Route("/workspace")]
public class WorkspacePage : ComponentBase
{
    /// <summary>
    /// Supplies every visible string. Role labels use keys built from the enum name, so the Owner
    /// role reads the key "Role_Owner", and adding or renaming a WorkspaceRoleDto member means
    /// adding a matching key.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    /// <summary>
    /// Used only by CopyAsync, which calls a page script function by name.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Its ReloadSessionAsync runs after leaving, creating or switching, in place of LoadAsync.
    /// </summary>
    [Inject] private IAppShell Shell { get; set; } = null!;
    [Inject] private IWorkspacesApi WorkspacesApi { get; set; } = null!;

    /// <summary>
    /// Feeds the "my workspaces" list. It starts empty so the loop renders no rows before loading,
    /// and it keeps its previous value if ListMineAsync throws.
    /// </summary>
    private IReadOnlyList<WorkspaceSummaryDto> mine = [];
    /// <summary>
    /// Two-way bound to the invite input. It is cleared only after InviteAsync succeeds, so a
    /// failed invitation leaves the address in the box for correction.
    /// </summary>
    private string inviteEmail = string.Empty;
    /// <summary>
    /// Two-way bound to the team name input. It is cleared only after CreateTeamAsync returns, so a
    /// failed create keeps the typed name.
    /// </summary>
    private string teamName = string.Empty;

    /// <summary>
    /// Null until GetCurrentAsync returns. While it is null the page renders only the loading or
    /// load-error paragraph, and IsOwner reads false.
    /// </summary>
    private WorkspaceDto? current;
    /// <summary>
    /// Result of the most recent successful invitation on this page instance. It chooses which
    /// banner follows the invite form, and the next successful invitation replaces it rather than
    /// clearing it.
    /// </summary>
    private InvitationDto? lastInvitation;
    private string? loadError;
    /// <summary>
    /// Shown in the alert banner, which renders only once current is set. RunAsync clears it at the
    /// start of each action, so a stale message disappears as soon as the user tries again.
    /// </summary>
    private string? error;
    /// <summary>
    /// True while an action awaits inside RunAsync. It disables the invite, switch and create
    /// buttons.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Switches the copy button's label. InviteAsync resets it so that each new link starts with
    /// the "copy" label.
    /// </summary>
    private bool copied;
    /// <summary>
    /// The first click on the leave button sets this, which swaps that button for a confirm and
    /// cancel pair.
    /// </summary>
    private bool confirmLeave;
    /// <summary>
    /// Holds the user id of the one member row currently asking for confirmation. Because it is a
    /// single value, clicking the trash icon on another row moves the confirmation there and closes
    /// the first.
    /// </summary>
    private Guid? confirmRemove;

    /// <summary>
    /// Reads false both while current is null and for any non-owner role.
    /// </summary>
    private bool IsOwner => current?.MyRole == WorkspaceRoleDto.Owner;

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, because Blazor's diff
    /// compares them between renders. Rows emitted in a loop reuse the same numbers. New markup
    /// needs its own new literal numbers, never computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Workspace"].Value);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"].Value);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "an-page-narrow");
        // Loading branch: before GetCurrentAsync completes, or after it failed, nothing else is
        // rendered.
        if (current is null)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "an-muted");
            // Shows the load error message if initialization failed; otherwise it shows the
            // localized loading text.
            builder.AddContent(10, loadError ?? L["Loading"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "header");
            builder.AddAttribute(12, "class", "an-page-head");
            builder.OpenElement(13, "h1");
            // Personal workspaces show a localized label instead of their stored Name.
            builder.AddContent(14, current.IsPersonal ? L["PersonalWorkspace"].Value : current.Name);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\n            ");
            builder.OpenElement(16, "span");
            // An owner gets class "an-chip me". Any other role gets "an-chip " with a trailing
            // space, because null concatenates as empty.
            builder.AddAttribute(17, "class", "an-chip " + (IsOwner ? "me" : null));
            builder.AddContent(18, L["Role_" + current.MyRole.ToString()].Value);
            builder.CloseElement();
            builder.CloseElement();

            if (error != null)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "an-banner bad");
                builder.AddAttribute(21, "role", "alert");
                builder.AddContent(22, error);
                builder.CloseElement();
            }

            // A personal workspace skips the members, invitations and leave sections. The activity
            // card, the classification card and the workspace list below still render.
            if (current.IsPersonal)
            {
                builder.OpenElement(23, "section");
                builder.AddAttribute(24, "class", "an-card");
                builder.OpenElement(25, "p");
                builder.AddAttribute(26, "class", "an-muted");
                builder.AddContent(27, L["PersonalWorkspaceIntro"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Members
                builder.OpenElement(28, "section");
                builder.AddAttribute(29, "class", "an-card an-stack");
                builder.AddAttribute(30, "aria-labelledby", "members-title");
                builder.OpenElement(31, "h2");
                builder.AddAttribute(32, "id", "members-title");
                builder.AddAttribute(33, "class", "an-h2");
                builder.OpenComponent<Icon>(34);
                builder.AddComponentParameter(35, "Name", "users");
                builder.CloseComponent();
                builder.AddContent(36, L["Members"].Value);
                builder.AddContent(37, " (");
                // The heading reads like "Members (3)", counting every member including the
                // current user.
                builder.AddContent(38, current.Members.Count);
                builder.AddContent(39, ")");
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n                ");
                builder.OpenElement(41, "ul");
                builder.AddAttribute(42, "class", "an-list");
                // Each iteration's lambdas below capture their own m, so every button acts on the
                // member of its own row.
                foreach (var m in current.Members)
                {
                    builder.OpenElement(43, "li");
                    builder.OpenElement(44, "span");
                    builder.AddAttribute(45, "class", "an-ellipsis");
                    builder.AddContent(46, m.Email);
                    if (m.IsMe)
                    {
                        builder.OpenElement(47, "span");
                        builder.AddAttribute(48, "class", "an-chip xs me");
                        builder.AddContent(49, L["You"].Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(50, "\n                            ");
                    builder.OpenElement(51, "span");
                    builder.AddAttribute(52, "class", "an-row");
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", "an-chip xs");
                    builder.AddContent(55, L["Role_" + m.Role.ToString()].Value);
                    builder.CloseElement();
                    // Removal controls appear only on other members' rows and only for an owner,
                    // so an owner is never offered removal of themselves here.
                    if (IsOwner && !m.IsMe)
                    {
                        if (confirmRemove == m.UserId)
                        {
                            builder.OpenElement(56, "button");
                            builder.AddAttribute(57, "type", "button");
                            builder.AddAttribute(58, "class", "an-btn danger sm");
                            // RemoveAsync clears confirmRemove before calling the API, so the row
                            // returns to its trash icon even when the call fails.
                            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(m.UserId)));
                            builder.AddContent(60, L["RemoveMember"].Value);
                            builder.CloseElement();
                            builder.AddMarkupContent(61, "\n                                        ");
                            builder.OpenElement(62, "button");
                            builder.AddAttribute(63, "type", "button");
                            builder.AddAttribute(64, "class", "an-btn sm");
                            // Cancel only resets the flag; the event callback then triggers a
                            // re-render that restores the trash icon.
                            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmRemove = null; }));
                            builder.AddContent(66, L["Cancel"].Value);
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(67, "button");
                            builder.AddAttribute(68, "type", "button");
                            builder.AddAttribute(69, "class", "an-icon-btn sm");
                            builder.AddAttribute(70, "aria-label", L["RemoveMember"].Value + " " + m.Email);
                            builder.AddAttribute(71, "title", L["RemoveMember"].Value);
                            // First step of removal: it only marks this row, and no API call
                            // happens until the danger button is clicked.
                            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmRemove = m.UserId; }));
                            builder.OpenComponent<Icon>(73);
                            builder.AddComponentParameter(74, "Name", "trash");
                            builder.CloseComponent();
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Invitations
                if (IsOwner)
                {
                    builder.OpenElement(75, "section");
                    builder.AddAttribute(76, "class", "an-card an-stack");
                    builder.AddAttribute(77, "aria-labelledby", "invite-title");
                    builder.OpenElement(78, "h2");
                    builder.AddAttribute(79, "id", "invite-title");
                    builder.AddAttribute(80, "class", "an-h2");
                    builder.OpenComponent<Icon>(81);
                    builder.AddComponentParameter(82, "Name", "mail");
                    builder.CloseComponent();
                    builder.AddContent(83, L["InviteColleague"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(84, "\n                    ");
                    builder.OpenElement(85, "form");
                    builder.AddAttribute(86, "class", "an-row");
                    // The submit runs InviteAsync, and the prevent-default attribute keeps the
                    // browser from performing its own form submission or navigation.
                    builder.AddAttribute(87, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, InviteAsync));
                    builder.AddEventPreventDefaultAttribute(88, "onsubmit", true);
                    builder.OpenElement(89, "label");
                    builder.AddAttribute(90, "class", "visually-hidden");
                    builder.AddAttribute(91, "for", "invite-email");
                    builder.AddContent(92, L["Email"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\n                        ");
                    builder.OpenElement(94, "input");
                    builder.AddAttribute(95, "id", "invite-email");
                    builder.AddAttribute(96, "class", "an-input an-grow");
                    builder.AddAttribute(97, "type", "email");
                    // With type email and required, browser constraint validation blocks the
                    // submit event for an empty or malformed address, so InviteAsync is not
                    // reached from the form in those cases.
                    builder.AddAttribute(98, "required");
                    builder.AddAttribute(99, "maxlength", "256");
                    builder.AddAttribute(100, "placeholder", "collegue@exemple.fr");
                    builder.AddAttribute(101, "value", BindConverter.FormatValue(inviteEmail, culture: null));
                    // Value, onchange binder and SetUpdatesAttributeName together form a two-way
                    // binding. inviteEmail updates when the input's change event fires, not on
                    // each keystroke.
                    builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, value => { inviteEmail = value; }, inviteEmail, culture: null));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.AddMarkupContent(103, "\n                        ");
                    builder.OpenElement(104, "button");
                    builder.AddAttribute(105, "type", "submit");
                    builder.AddAttribute(106, "class", "an-btn primary");
                    builder.AddAttribute(107, "disabled", busy);
                    builder.AddContent(108, L["Invite"].Value);
                    builder.CloseElement();
                    builder.CloseElement();

                    // Banner choice: a sent email gives a confirmation, otherwise a returned link
                    // is shown with a copy button. With neither, no banner appears.
                    if (lastInvitation != null)
                    {
                        if (lastInvitation.EmailSent)
                        {
                            builder.OpenElement(109, "div");
                            builder.AddAttribute(110, "class", "an-banner");
                            builder.AddAttribute(111, "role", "status");
                            // The localized text is used as a composite format string with the
                            // invited address as argument {0}, formatted in the current culture.
                            builder.AddContent(112, string.Format(CultureInfo.CurrentCulture, L["InvitationSent"].Value, lastInvitation.Email));
                            builder.CloseElement();
                        }
                        else if (lastInvitation.Link is { } link)
                        {
                            builder.OpenElement(113, "div");
                            builder.AddAttribute(114, "class", "an-banner warn an-stack");
                            builder.AddAttribute(115, "role", "status");
                            builder.OpenElement(116, "span");
                            builder.AddContent(117, L["InvitationLinkIntro"].Value);
                            builder.CloseElement();
                            builder.AddMarkupContent(118, "\n                                ");
                            builder.OpenElement(119, "code");
                            builder.AddAttribute(120, "class", "an-break");
                            builder.AddContent(121, link);
                            builder.CloseElement();
                            builder.AddMarkupContent(122, "\n                                ");
                            builder.OpenElement(123, "button");
                            builder.AddAttribute(124, "type", "button");
                            builder.AddAttribute(125, "class", "an-btn sm");
                            builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(link)));
                            builder.AddContent(127, copied ? L["Copied"].Value : L["CopyLink"].Value);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }

                    // The heading and list are omitted entirely when there are no pending
                    // invitations.
                    if (current.PendingInvitations.Count > 0)
                    {
                        builder.OpenElement(128, "h3");
                        builder.AddAttribute(129, "class", "an-label");
                        builder.AddContent(130, L["PendingInvitations"].Value);
                        builder.CloseElement();
                        builder.AddMarkupContent(131, "\n                        ");
                        builder.OpenElement(132, "ul");
                        builder.AddAttribute(133, "class", "an-list");
                        foreach (var i in current.PendingInvitations)
                        {
                            builder.OpenElement(134, "li");
                            builder.OpenElement(135, "span");
                            builder.AddAttribute(136, "class", "an-ellipsis");
                            builder.AddContent(137, i.Email);
                            builder.AddContent(138, " ");
                            builder.OpenElement(139, "span");
                            builder.AddAttribute(140, "class", "an-muted sm");
                            builder.AddMarkupContent(141, "· ");
                            builder.AddContent(142, L["ExpiresOn"].Value);
                            builder.AddContent(143, " ");
                            // The expiry is converted to the runtime's local time zone, then
                            // printed with the current culture's short date pattern.
                            builder.AddContent(144, i.ExpiresAt.ToLocalTime().ToString("d"));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(145, "\n                                    ");
                            builder.OpenElement(146, "button");
                            builder.AddAttribute(147, "type", "button");
                            builder.AddAttribute(148, "class", "an-btn sm");
                            // Revoking has no confirmation step. RevokeAsync calls the API and
                            // reloads, so the row disappears on success.
                            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RevokeAsync(i.Id)));
                            builder.AddContent(150, L["Revoke"].Value);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                // Leave
                builder.OpenElement(151, "section");
                builder.AddAttribute(152, "class", "an-card an-row");
                builder.OpenElement(153, "span");
                builder.AddAttribute(154, "class", "an-muted an-grow");
                builder.AddContent(155, L["LeaveWorkspaceIntro"].Value);
                builder.CloseElement();
                // Two-step leave: the first button only sets confirmLeave, and LeaveAsync runs
                // from the danger button shown afterwards.
                if (confirmLeave)
                {
                    builder.OpenElement(156, "button");
                    builder.AddAttribute(157, "type", "button");
                    builder.AddAttribute(158, "class", "an-btn danger sm");
                    builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LeaveAsync));
                    builder.AddContent(160, L["LeaveWorkspace"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(161, "\n                    ");
                    builder.OpenElement(162, "button");
                    builder.AddAttribute(163, "type", "button");
                    builder.AddAttribute(164, "class", "an-btn sm");
                    builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmLeave = false; }));
                    builder.AddContent(166, L["Cancel"].Value);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(167, "button");
                    builder.AddAttribute(168, "type", "button");
                    builder.AddAttribute(169, "class", "an-btn sm");
                    builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { confirmLeave = true; }));
                    builder.AddContent(171, L["LeaveWorkspace"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Activity log
            if (IsOwner)
            {
                builder.OpenElement(172, "section");
                builder.AddAttribute(173, "class", "an-card an-row");
                builder.AddAttribute(174, "aria-labelledby", "activity-title");
                builder.OpenElement(175, "span");
                builder.AddAttribute(176, "class", "an-grow");
                builder.OpenElement(177, "strong");
                builder.AddAttribute(178, "id", "activity-title");
                builder.AddContent(179, L["ActivityTitle"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(180, "<br>");
                builder.OpenElement(181, "span");
                builder.AddAttribute(182, "class", "an-muted sm");
                builder.AddContent(183, L["ActivityCardIntro"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(184, "\n                ");
                builder.OpenElement(185, "a");
                builder.AddAttribute(186, "class", "an-btn sm");
                // A relative href, resolved against the document's base address.
                builder.AddAttribute(187, "href", "activity");
                builder.OpenComponent<Icon>(188);
                builder.AddComponentParameter(189, "Name", "history");
                builder.CloseComponent();
                builder.AddContent(190, L["ActivityOpen"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Rendered for every loaded workspace. The card receives the owner flag and decides
            // itself what a non-owner may do.
            builder.OpenComponent<ClassificationSettingsCard>(191);
            builder.AddComponentParameter(192, "IsOwner", IsOwner);
            builder.CloseComponent();

            // My workspaces
            builder.OpenElement(193, "section");
            builder.AddAttribute(194, "class", "an-card an-stack");
            builder.AddAttribute(195, "aria-labelledby", "mine-title");
            builder.OpenElement(196, "h2");
            builder.AddAttribute(197, "id", "mine-title");
            builder.AddAttribute(198, "class", "an-h2");
            builder.AddContent(199, L["MyWorkspaces"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(200, "\n            ");
            builder.OpenElement(201, "ul");
            builder.AddAttribute(202, "class", "an-list");
            // Each row's switch lambda captures its own w. The active workspace shows a chip
            // instead of a button, so it cannot be switched to again.
            foreach (var w in mine)
            {
                builder.OpenElement(203, "li");
                builder.OpenElement(204, "span");
                builder.AddAttribute(205, "class", "an-ellipsis");
                builder.AddContent(206, w.IsPersonal ? L["PersonalWorkspace"].Value : w.Name);
                builder.AddContent(207, " ");
                builder.OpenElement(208, "span");
                builder.AddAttribute(209, "class", "an-chip xs");
                builder.AddContent(210, L["Role_" + w.Role.ToString()].Value);
                builder.CloseElement();
                builder.CloseElement();
                if (w.IsActive)
                {
                    builder.OpenElement(211, "span");
                    builder.AddAttribute(212, "class", "an-chip xs ok");
                    builder.AddContent(213, L["ActiveWorkspace"].Value);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(214, "button");
                    builder.AddAttribute(215, "type", "button");
                    builder.AddAttribute(216, "class", "an-btn sm");
                    builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchAsync(w.Id)));
                    builder.AddAttribute(218, "disabled", busy);
                    builder.AddContent(219, L["SwitchTo"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(220, "\n            ");
            builder.OpenElement(221, "form");
            builder.AddAttribute(222, "class", "an-row");
            // Same submit pattern as the invite form. The required attribute keeps an empty team
            // name from reaching CreateAsync through the form.
            builder.AddAttribute(223, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CreateAsync));
            builder.AddEventPreventDefaultAttribute(224, "onsubmit", true);
            builder.OpenElement(225, "label");
            builder.AddAttribute(226, "class", "visually-hidden");
            builder.AddAttribute(227, "for", "team-name");
            builder.AddContent(228, L["TeamName"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(229, "\n                ");
            builder.OpenElement(230, "input");
            builder.AddAttribute(231, "id", "team-name");
            builder.AddAttribute(232, "class", "an-input an-grow");
            builder.AddAttribute(233, "required");
            builder.AddAttribute(234, "maxlength", "120");
            builder.AddAttribute(235, "placeholder", L["TeamName"].Value);
            builder.AddAttribute(236, "value", BindConverter.FormatValue(teamName, culture: null));
            builder.AddAttribute(237, "onchange", EventCallback.Factory.CreateBinder(this, value => { teamName = value; }, teamName, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(238, "\n                ");
            builder.OpenElement(239, "button");
            builder.AddAttribute(240, "type", "submit");
            builder.AddAttribute(241, "class", "an-btn");
            builder.AddAttribute(242, "disabled", busy);
            builder.OpenComponent<Icon>(243);
            builder.AddComponentParameter(244, "Name", "plus");
            builder.CloseComponent();
            builder.AddContent(245, L["CreateTeam"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Load failures go to `loadError`, because while `current` is null the page renders only the
    /// loading paragraph and never the alert banner; and to `error`, which that banner shows when
    /// `current` loaded and the list of workspaces failed.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only ApiException is caught here; any other exception from LoadAsync leaves this
            // method.
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            loadError = error = ex.Message;
        }
    }

    /// <summary>
    /// The two calls run one after the other. If the list call throws, current already holds the
    /// new workspace and the page renders with the earlier list.
    /// </summary>
    private async Task LoadAsync()
    {
        // When the workspace loads successfully, the page leaves its loading state on the next
        // render, whatever happens to the list call that follows.
        current = await WorkspacesApi.GetCurrentAsync();
        mine = await WorkspacesApi.ListMineAsync();
    }

    /// <summary>
    /// copied is reset before the call, so even a failed invitation turns an earlier link's label
    /// back to "copy". LoadAsync afterwards refreshes the pending invitations shown below the form.
    /// </summary>
    private Task InviteAsync() => RunAsync(async () =>
    {
        copied = false;
        lastInvitation = await WorkspacesApi.InviteAsync(new InviteRequest(inviteEmail));
        inviteEmail = string.Empty;
        await LoadAsync();
    });

    /// <summary>
    /// Reloads both values so the revoked invitation leaves the pending list; if the API throws, no
    /// reload happens and the banner shows the message.
    /// </summary>
    private Task RevokeAsync(Guid id) => RunAsync(async () =>
    {
        await WorkspacesApi.RevokeInvitationAsync(id);
        await LoadAsync();
    });

    /// <summary>
    /// Clears confirmRemove before the call, as noted where the confirm button is built, and
    /// reloads the members on success.
    /// </summary>
    private Task RemoveAsync(Guid userId) => RunAsync(async () =>
    {
        confirmRemove = null;
        await WorkspacesApi.RemoveMemberAsync(userId);
        await LoadAsync();
    });

    /// <summary>
    /// After leaving, the page does not reload its own data; what the user sees next depends on the
    /// shell's session reload.
    /// </summary>
    private Task LeaveAsync() => RunAsync(async () =>
    {
        await WorkspacesApi.LeaveAsync();
        await Shell.ReloadSessionAsync("workspace");
    });

    /// <summary>
    /// Three steps in order: create, switch to the new team, then reload the session. If the switch
    /// throws, the team already exists, the name box is already cleared, and the error banner shows
    /// the message.
    /// </summary>
    private Task CreateAsync() => RunAsync(async () =>
    {
        var team = await WorkspacesApi.CreateTeamAsync(new CreateWorkspaceRequest(teamName));
        teamName = string.Empty;
        await WorkspacesApi.SwitchAsync(team.Id);
        await Shell.ReloadSessionAsync("workspace");
    });

    /// <summary>
    /// A failed switch stops before the session reload, leaving the page and its data as they were,
    /// with the error in the banner.
    /// </summary>
    private Task SwitchAsync(Guid id) => RunAsync(async () =>
    {
        await WorkspacesApi.SwitchAsync(id);
        await Shell.ReloadSessionAsync("workspace");
    });

    /// <summary>
    /// Runs outside RunAsync, so busy and error are untouched. copied becomes true only after the
    /// script call completes, and the event callback then re-renders the button with the "copied"
    /// label.
    /// </summary>
    private async Task CopyAsync(string link)
    {
        await JS.InvokeVoidAsync("jalrafen.copy", link);
        copied = true;
    }

    /// <summary>
    /// Shared wrapper for the API actions. Because ComponentBase re-renders when an async handler
    /// first yields, the disabled buttons appear while the call is pending. An ApiException becomes
    /// the banner message; any other exception leaves the method after finally has reset busy.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Set before the first await, so the first render during the action already shows the
        // affected buttons disabled.
        busy = true;
        error = null;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            // Reset in finally, so the buttons re-enable after success, an ApiException and any
            // other exception alike.
            busy = false;
        }
    }
}
