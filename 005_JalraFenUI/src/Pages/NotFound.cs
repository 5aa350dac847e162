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
            __builder2.AddContent(2, (string?)L["NotFoundTitle"]);
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n<section class=\"an-card\" style=\"max-width: 640px\">\n    <h1 style=\"font-size: 22px\">");
        // AddContent encodes the localized text, while the literal markup around it is emitted
        // raw.
        __builder.AddContent(4, (string?)L["NotFoundTitle"]);
        __builder.AddMarkupContent(5, "</h1>\n    <p class=\"an-muted\">");
        __builder.AddContent(6, (string?)L["NotFoundText"]);
        // The root href "/" leads back to the home page.
        __builder.AddMarkupContent(7, "</p>\n    <a class=\"an-btn\" href=\"/\">");
        __builder.AddContent(8, (string?)L["BackHome"]);
        __builder.AddMarkupContent(9, "</a>\n</section>");
    }
}
