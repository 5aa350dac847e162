using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using JalraFen.UI.Layout;
using JalraFen.UI.Localization;

namespace JalraFen.UI.Pages;

/// <summary>
/// Routable at /not-found and rendered inside MainLayout, so the card gets the app's normal shell.
/// </summary>
[Route("/not-found")]
[Layout(typeof(MainLayout))]
public class NotFound : ComponentBase
{
    [Inject]
    IStringLocalizer<Strings> L { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // The title and the heading both read NotFoundTitle, so the tab and the page always
            // match.
            __builder2.AddContent(2, L["NotFoundTitle"]);
        }));
        __builder.CloseComponent();
        // Each element is opened and closed in the render tree: a markup frame is parsed on its own
        // by the browser renderer, so an element cannot open in one frame and close in another.
        __builder.OpenElement(3, "section");
        __builder.AddAttribute(4, "class", "an-card");
        __builder.AddAttribute(5, "style", "max-width: 640px");
        __builder.OpenElement(6, "h1");
        __builder.AddAttribute(7, "style", "font-size: 22px");
        // AddContent encodes the localized text.
        __builder.AddContent(8, L["NotFoundTitle"]);
        __builder.CloseElement();
        __builder.OpenElement(9, "p");
        __builder.AddAttribute(10, "class", "an-muted");
        __builder.AddContent(11, L["NotFoundText"]);
        __builder.CloseElement();
        // The root href "/" leads back to the home page.
        __builder.OpenElement(12, "a");
        __builder.AddAttribute(13, "class", "an-btn");
        __builder.AddAttribute(14, "href", "/");
        __builder.AddContent(15, L["BackHome"]);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
