/*
 * Lets a signed-in user accept a workspace invitation whose token comes from the route. The page
 * shows an intro and a Join button; clicking the button runs AcceptAsync, which sends the token to
 * the workspaces API. On success AcceptAsync stores the result and asks the shell to reload the
 * session. Three private fields drive the render: busy disables the button during the call, error
 * shows an alert with the API message, and a non-null joined replaces the buttons with a
 * confirmation that names the workspace.
 */
using System.Globalization;

using JalraFen.Contracts;
using JalraFen.Contracts.Sharing;
using JalraFen.UI.Components;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Pages;

/// <summary>The screen an invitation link opens, for a person who is already signed in.</summary>
/// <remarks>
/// Visiting it shows the invitation and a button that joins the workspace; once joined, the
/// workspace name is confirmed.
/// </remarks>
[Authorize]
[Route("/invitations/{Token}")]
public class InvitationPage : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IAppShell Shell { get; set; } = null!;
    [Inject] private IWorkspacesApi WorkspacesApi { get; set; } = null!;

    /// <summary>The invitation token from the shared link.</summary>
    [Parameter] public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Set only by a successful accept; once it is non-null, the Join and Cancel buttons are no
    /// longer rendered.
    /// </summary>
    private AcceptInvitationResult? joined;
    private string? error;
    private bool busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title is built as the invitation title, a middle-dot separator, and then the
        // app name.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["InvitationTitle"]);
            title.AddContent(3, " · ");
            title.AddContent(4, L["AppName"]);
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "an-page-narrow");
        builder.OpenElement(7, "section");
        builder.AddAttribute(8, "class", "an-card an-stack");
        builder.AddAttribute(9, "aria-labelledby", "invitation-title");

        builder.OpenElement(10, "h1");
        builder.AddAttribute(11, "id", "invitation-title");
        builder.AddAttribute(12, "class", "an-h2");
        builder.OpenComponent<Icon>(13);
        builder.AddComponentParameter(14, "Name", "users");
        builder.CloseComponent();
        builder.AddContent(15, L["InvitationTitle"]);
        builder.CloseElement();

        builder.OpenElement(16, "p");
        builder.AddContent(17, L["InvitationIntro"]);
        builder.CloseElement();

        // The alert role makes assistive technology announce the failure message as soon as it
        // appears.
        if (error is not null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "an-banner bad");
            builder.AddAttribute(20, "role", "alert");
            builder.AddContent(21, error);
            builder.CloseElement();
        }

        if (joined is not null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "an-banner");
            builder.AddAttribute(24, "role", "status");
            // The localized pattern is formatted with the joined workspace's name as its only
            // argument.
            builder.AddContent(25, string.Format(CultureInfo.CurrentCulture, L["InvitationJoined"], joined.WorkspaceName));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "an-row");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "an-btn primary");
            // Binding the callback to this component makes it rerender when AcceptAsync first
            // awaits and again when it finishes, so the disabled state and then the outcome become
            // visible.
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptAsync));
            // Blazor renders a bool attribute only when it is true, so the button is disabled only
            // while a call is running.
            builder.AddAttribute(32, "disabled", busy);
            builder.AddContent(33, L["JoinWorkspace"]);
            builder.CloseElement();
            builder.OpenElement(34, "a");
            builder.AddAttribute(35, "class", "an-btn");
            // Cancel goes to the notes list without calling the API, so the invitation stays
            // unaccepted.
            builder.AddAttribute(36, "href", "notes");
            builder.AddContent(37, L["Cancel"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task AcceptAsync()
    {
        // Busy is set and the old error cleared before the call, so a retry disables the button
        // and hides the previous failure message.
        busy = true;
        error = null;
        try
        {
            joined = await WorkspacesApi.AcceptInvitationAsync(Token);

            // The caller's membership changed, so the session is reloaded.
            await Shell.ReloadSessionAsync("workspace");
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught, and its message is shown unchanged; after a failed
            // accept joined stays null, so the Join button remains for another try.
            error = ex.Message;
        }
        finally
        {
            // Runs after both success and failure, so the button is never left disabled once the
            // call ends.
            busy = false;
        }
    }
}
