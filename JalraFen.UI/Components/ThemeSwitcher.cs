/*
 * Shows one button per theme mode with its label looked up from a localization key, marks the
 * current mode as pressed, and reads and writes that mode through two JS interop functions. The
 * field starts as system, is replaced by the stored value after the first render, and is updated
 * locally before each save.
 */
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace JalraFen.UI.Components;

/// <summary>
/// Three-way color theme selector (Light / Dark / System). The choice is read
/// and stored through JS interop (default: system).
/// </summary>
public class ThemeSwitcher : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private static readonly (string Mode, string Key)[] Modes =
    {
        ("light", "ThemeLight"),
        ("dark", "ThemeDark"),
        ("system", "ThemeSystem"),
    };

    private string current = "system";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Interop waits for the first render because JS calls are unavailable while
            // prerendering; a returned string other than light, dark or system leaves every button
            // unpressed.
            current = await JS.InvokeAsync<string>("jalrafen.theme.get");
            // OnAfterRenderAsync does not re-render by itself, so without this call the value just
            // read would not show until some later render.
            StateHasChanged();
        }
    }

    private async Task SetAsync(string mode)
    {
        // Updating the field before awaiting the interop call lets the event callback's re-render
        // mark the new button at once, before the JS side finishes.
        current = mode;
        await JS.InvokeVoidAsync("jalrafen.theme.set", mode);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "an-seg");
        __builder.AddAttribute(2, "role", "group");
        __builder.AddAttribute(3, "aria-label", L["Theme"]);

        foreach (var (mode, key) in Modes)
        {
            __builder.OpenElement(4, "button");
            __builder.AddAttribute(5, "type", "button");
            __builder.AddAttribute(6, "aria-pressed", current == mode ? "true" : "false");
            __builder.AddAttribute(7, "onclick",
                EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetAsync(mode)));
            __builder.AddContent(8, L[key]);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
