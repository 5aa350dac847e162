/*
 * Renders one toggle button per supported culture and asks the injected shell to change culture
 * when a button other than the active one is clicked. The active button is found by comparing each
 * entry with the current UI culture's two-letter language code, so only entries written as such
 * codes can ever show as pressed.
 */
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.Threading.Tasks;

namespace JalraFen.UI.Components;

/// <summary>
/// Language selector. The host applies the choice via <see cref="IAppShell"/>.
/// </summary>
public class LanguageSwitcher : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IAppShell Shell { get; set; } = default!;

    // Compare the two-letter ISO codes, so "en-US"/"en-DE" both activate the
    // English button rather than neither.
    private static string Current => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    /// <summary>
    /// Clicking the already active language returns a completed task, so the shell is not asked to
    /// reapply the same culture.
    /// </summary>
    private Task Switch(string culture) =>
        culture == Current ? Task.CompletedTask : Shell.SetCultureAsync(culture);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "an-seg");
        __builder.AddAttribute(2, "role", "group");
        __builder.AddAttribute(3, "aria-label", L["Language"]);

        foreach (var culture in Strings.SupportedCultures)
        {
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "type", "button");
            __builder.AddAttribute(6, "lang", culture);
            __builder.AddAttribute(7, "aria-pressed", Current == culture ? "true" : "false");
            // Each loop iteration captures its own culture variable, so every button switches to
            // the language it displays, shown upper-cased, for example "de" as "DE".
            __builder.AddAttribute(8, "onclick",
                EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Switch(culture)));
            __builder.AddContent(9, culture.ToUpperInvariant());
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
