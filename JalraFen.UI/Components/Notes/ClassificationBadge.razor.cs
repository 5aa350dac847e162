/*
 * Renders a note's classification chip and a private chip and, when changing is allowed, a popup
 * menu where the user picks a level or toggles privacy. The result reaches the parent through
 * OnChange as a ClassifyNoteRequest. BuildRenderTree draws the chips and calls BuildMenu only
 * while the menu is open. BuildMenu shows either the level options or, if a request is parked in
 * pending, a reason form. ChooseAsync parks a request when the policy demands a downgrade reason
 * and ClassificationRules reports a downgrade; otherwise it closes the menu and sends the request,
 * and ConfirmAsync later sends a parked request with the trimmed reason attached.
 */
using System;
using System.Threading.Tasks;
using JalraFen.Contracts.Notes;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Components.Notes;

public sealed record NewNoteChoice(Guid? TemplateId, NotePreparation Preparation);

/// <summary>
/// Recognizable mark of a note’s classification + "Private".
/// If it can be changed (<see cref="CanChange"/>), the chip opens a menu: levels, a checkbox
/// "Private" and, if the policy requires it, an inline reason box when it’s a downgrade.
/// Otherwise it’s just a mark.
/// </summary>
public class ClassificationBadge : ComponentBase
{
    /// <summary>
    /// Supplies the level list, the policy and the edit right; while it is null no level resolves
    /// and BuildMenu is never called.
    /// </summary>
    [Parameter] public ClassificationSettingsDto? Settings { get; set; }
    [Parameter] public Guid? ClassificationId { get; set; }
    [Parameter] public bool IsPrivate { get; set; }
    [Parameter] public bool CanChange { get; set; }
    /// <summary>
    /// While true, the option buttons, the private checkbox and the confirm button are rendered
    /// disabled.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Receives the whole desired state: level id, private flag, and either a reason or null.
    /// </summary>
    [Parameter] public EventCallback<ClassifyNoteRequest> OnChange { get; set; }
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// Whether the menu is drawn; changed only by the chip button, the backdrop, ChooseAsync and
    /// ConfirmAsync.
    /// </summary>
    private bool open;
    private string reason = string.Empty;
    /// <summary>
    /// A request held back until a reason is typed; while it is non-null the menu shows the reason
    /// form instead of the options.
    /// </summary>
    private ClassifyNoteRequest? pending;

    /// <summary>
    /// Recomputed on every access from ClassificationId, so it follows parameter changes; it is
    /// null whenever Settings is null.
    /// </summary>
    private ClassificationLevelDto? Level => Settings?.Resolve(ClassificationId);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no resolved level and no private flag nothing is rendered, so there is no button
        // that could open the menu.
        if (Level is null && !IsPrivate)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "an-cls");

        if (Level is { } level)
        {
            var chipClass = "an-cls-chip " + ClassificationStore.ColorClass(level.Color);
            // Only a changeable badge becomes a button that toggles the menu; otherwise the same
            // chip is an inert span.
            if (CanChange)
            {
                builder.OpenElement(2, "button");
                builder.AddAttribute(3, "type", "button");
                builder.AddAttribute(4, "class", chipClass);
                builder.AddAttribute(5, "aria-haspopup", "menu");
                builder.AddAttribute(6, "aria-expanded", open ? "true" : "false");
                builder.AddAttribute(7, "title", L["ClassificationChange"].Value);
                // Toggling drops a downgrade still waiting for its reason, so a reopened menu
                // starts from the note's current level and flag.
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { open = !open; pending = null; }));
                builder.OpenComponent<Icon>(9);
                builder.AddComponentParameter(10, "Name", "shield");
                builder.CloseComponent();
                builder.AddContent(11, level.Name);
                builder.AddMarkupContent(12, "<span class=\"an-cls-caret\" aria-hidden=\"true\">▾</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", chipClass);
                builder.AddAttribute(15, "title", L["Classification"].Value);
                builder.OpenComponent<Icon>(16);
                builder.AddComponentParameter(17, "Name", "shield");
                builder.CloseComponent();
                builder.AddContent(18, level.Name);
                builder.CloseElement();
            }
        }

        // Drawn independently of the level, so a note can show both chips, or only this one when
        // no level resolves, in which case no menu button exists.
        if (IsPrivate)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "an-cls-chip private");
            builder.AddAttribute(21, "title", L["PrivateHint"].Value);
            builder.OpenComponent<Icon>(22);
            builder.AddComponentParameter(23, "Name", "lock");
            builder.CloseComponent();
            builder.AddContent(24, L["PrivateNote"].Value);
            builder.CloseElement();
        }

        // All three conditions are rechecked on each render, so if CanChange turns false while
        // open is still true the menu just disappears.
        if (open && CanChange && Settings is { } settings)
        {
            BuildMenu(builder, settings);
        }

        builder.CloseElement();
    }

    private void BuildMenu(RenderTreeBuilder builder, ClassificationSettingsDto settings)
    {
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "an-cls-backdrop");
        // Clicking outside closes the menu and discards a parked downgrade, exactly like toggling
        // the chip.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { open = false; pending = null; }));
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "an-cls-menu");
        builder.AddAttribute(31, "role", "menu");
        builder.AddAttribute(32, "aria-label", L["Classification"].Value);

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "an-cls-menu-title");
        builder.AddContent(35, L["Classification"].Value);
        builder.CloseElement();

        // The reason form replaces the option list for as long as a downgrade waits for its
        // reason.
        if (pending is not null)
        {
            BuildReasonForm(builder);
        }
        else
        {
            BuildOptions(builder, settings);
        }

        // The management link needs the CanEdit right and is hidden while the reason form is
        // showing.
        if (settings.CanEdit && pending is null)
        {
            // Sequence numbers 111 to 115 continue past those used in BuildReasonForm and
            // BuildOptions, so every frame keeps its own fixed number.
            builder.AddMarkupContent(111, "<div class=\"an-cls-sep\"></div>\n");
            builder.OpenElement(112, "a");
            builder.AddAttribute(113, "class", "an-cls-link");
            builder.AddAttribute(114, "href", "workspace#classification");
            builder.AddContent(115, L["ClassificationManage"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildReasonForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(36, "form");
        builder.AddAttribute(37, "class", "an-cls-reason");
        builder.AddAttribute(38, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, ConfirmAsync));
        // Suppressing the browser's default submit keeps the page from navigating; the submit is
        // handled only by ConfirmAsync.
        builder.AddEventPreventDefaultAttribute(39, "onsubmit", true);

        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "class", "an-field");
        builder.OpenElement(42, "span");
        builder.AddContent(43, L["DowngradeReason"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");
        builder.OpenElement(45, "textarea");
        builder.AddAttribute(46, "class", "an-input");
        builder.AddAttribute(47, "rows", "3");
        builder.AddAttribute(48, "maxlength", "300");
        builder.AddAttribute(49, "placeholder", L["DowngradeReasonPlaceholder"].Value);
        builder.AddAttribute(50, "value", BindConverter.FormatValue(reason));
        // Updates reason on every keystroke, so the confirm button's disabled state is
        // re-evaluated while typing; a null value becomes an empty string.
        builder.AddAttribute(51, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => reason = value ?? string.Empty, reason));
        // Marks value as the attribute this binder keeps in sync, so edits made in the browser are
        // treated as updates to it.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n");

        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "an-muted sm");
        builder.AddContent(55, L["DowngradeReasonHint"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "an-row");
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "type", "submit");
        builder.AddAttribute(61, "class", "an-btn primary sm");
        // Confirm stays disabled until the trimmed reason has at least 5 characters: "  ok  "
        // trims to 2 and stays disabled, "fixed typo" has 10 and enables it.
        builder.AddAttribute(62, "disabled", Busy || reason.Trim().Length < 5);
        builder.AddContent(63, L["Confirm"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "class", "an-btn sm");
        // Cancel drops only the parked request; open stays true, so the menu goes back to the
        // option list.
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pending = null));
        builder.AddContent(69, L["Cancel"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildOptions(RenderTreeBuilder builder, ClassificationSettingsDto settings)
    {
        foreach (var option in settings.Levels)
        {
            // Compared against the currently resolved level; when Level is null no option is
            // marked selected.
            var selected = option.Id == Level?.Id;

            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "role", "menuitemradio");
            builder.AddAttribute(73, "aria-checked", selected ? "true" : "false");
            // An unselected option gets the class "an-cls-option " with a trailing space, because
            // concatenating null adds nothing.
            builder.AddAttribute(74, "class", "an-cls-option " + (selected ? "selected" : null));
            // Picking a level keeps the current private flag, so only the level can change through
            // this button.
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(option, IsPrivate)));
            builder.AddAttribute(76, "disabled", Busy);

            builder.OpenElement(77, "span");
            builder.AddAttribute(78, "class", "an-cls-dot " + ClassificationStore.ColorClass(option.Color));
            builder.AddAttribute(79, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n");

            builder.OpenElement(81, "span");
            builder.AddAttribute(82, "class", "an-cls-text");
            builder.OpenElement(83, "strong");
            builder.AddContent(84, option.Name);
            if (option.IsDefault)
            {
                builder.OpenElement(85, "span");
                builder.AddAttribute(86, "class", "an-muted");
                builder.AddMarkupContent(87, " · ");
                builder.AddContent(88, L["ClassificationDefault"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (!string.IsNullOrEmpty(option.Description))
            {
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "an-muted");
                builder.AddContent(91, option.Description);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (selected)
            {
                builder.OpenComponent<Icon>(92);
                builder.AddComponentParameter(93, "Name", "check");
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(94, "<div class=\"an-cls-sep\"></div>\n");

        builder.OpenElement(95, "label");
        builder.AddAttribute(96, "class", "an-cls-option");
        builder.OpenElement(97, "input");
        builder.AddAttribute(98, "type", "checkbox");
        builder.AddAttribute(99, "checked", IsPrivate);
        // The checkbox keeps the current level and changes only the flag; an event value that is
        // not a bool counts as unchecked, and with no resolved level the request carries a null
        // ClassificationId.
        builder.AddAttribute(100, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChooseAsync(Level, e.Value is bool isChecked && isChecked)));
        builder.AddAttribute(101, "disabled", Busy);
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n");

        builder.OpenElement(103, "span");
        builder.AddAttribute(104, "class", "an-cls-text");
        builder.OpenElement(105, "strong");
        builder.AddContent(106, L["PrivateNote"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n");
        builder.OpenElement(108, "span");
        builder.AddAttribute(109, "class", "an-muted");
        builder.AddContent(110, L["PrivateHint"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task ChooseAsync(ClassificationLevelDto? level, bool isPrivate)
    {
        // The reason starts as null here and is filled in only by ConfirmAsync for a parked
        // request.
        var request = new ClassifyNoteRequest(level?.Id, isPrivate, null);
        // The downgrade check runs only when the policy exists and requires a reason; if
        // IsDowngrade is then true, nothing is sent, reason is cleared and the still-open menu
        // re-renders with the form.
        if (Settings?.Policy is { RequireDowngradeReason: true } &&
            ClassificationRules.IsDowngrade(Settings, ClassificationId, IsPrivate, request.ClassificationId, request.IsPrivate))
        {
            // A downgrade needs a reason: ask for it before applying the change.
            pending = request;
            reason = string.Empty;
            return;
        }
        // Closed before the parent is notified, so the menu is gone once this handler's render
        // happens.
        open = false;
        await OnChange.InvokeAsync(request);
    }

    private async Task ConfirmAsync()
    {
        // Without a parked request a submit does nothing.
        if (pending is null)
        {
            return;
        }
        // The record copy keeps the parked level and flag and replaces only Reason with the
        // trimmed text; pending and open are cleared before notifying, so the menu closes.
        var request = pending with { Reason = reason.Trim() };
        pending = null;
        open = false;
        await OnChange.InvokeAsync(request);
    }
}
