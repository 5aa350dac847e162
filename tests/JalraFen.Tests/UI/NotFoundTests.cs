/*
 * Renders the not-found page with localization registered and checks that its heading, paragraph
 * and home link each show the matching localized string.
 */
using Bunit;
using JalraFen.UI.Localization;
using JalraFen.UI.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace JalraFen.Tests.UI;

public class NotFoundTests : BunitContext
{
    [Fact]
    public void Shows_the_not_found_text_and_a_way_home()
    {
        Services.AddLocalization();
        // Comparing against localizer lookups rather than literal text keeps the test valid
        // whatever culture or resource values are in effect.
        var l = Services.GetRequiredService<IStringLocalizer<Strings>>();

        var page = Render<NotFound>();

        Assert.Equal(l["NotFoundTitle"].Value, page.Find("h1").TextContent);
        Assert.Equal(l["NotFoundText"].Value, page.Find("p").TextContent);
        // The selector matches only a link pointing exactly at the site root.
        Assert.Equal(l["BackHome"].Value, page.Find("a[href='/']").TextContent);
    }
}
