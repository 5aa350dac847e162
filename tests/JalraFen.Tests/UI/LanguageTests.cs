using System.Globalization;
using Bunit;
using JalraFen.UI.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.UI;

/// <summary>The Strings resources are found the way the desktop registers them
/// (AddLocalization without a resources path), in French and in English.</summary>
public class LanguageTests : BunitContext
{
    [Theory]
    [InlineData("fr", "Page introuvable")]
    [InlineData("en", "Page not found")]
    public void A_page_speaks_the_current_language(string culture, string title)
    {
        var before = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(culture);
        try
        {
            Services.AddLocalization();

            var page = Render<NotFound>();

            Assert.Equal(title, page.Find("h1").TextContent);
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }
}
