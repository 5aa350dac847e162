/*
 * Renders the theme switcher against stubbed JS interop, waits for the stored theme to show as
 * pressed, then clicks another option and checks it is stored and pressed instead.
 */
using Bunit;
using JalraFen.UI.Components;
using Microsoft.Extensions.DependencyInjection;

namespace JalraFen.Tests.UI;

public class ThemeSwitcherTests : BunitContext
{
    [Fact]
    public void Shows_the_stored_theme_and_stores_the_chosen_one()
    {
        Services.AddLocalization();
        JSInterop.Setup<string>("jalrafen.theme.get").SetResult("dark");
        // The set call is stubbed only for "light", so the click below must store exactly that
        // value.
        JSInterop.SetupVoid("jalrafen.theme.set", "light").SetVoidResult();

        var switcher = Render<ThemeSwitcher>();
        // buttons in order: light, dark, system
        switcher.WaitForAssertion(() => Assert.Equal("true", switcher.FindAll("button")[1].GetAttribute("aria-pressed")));

        switcher.FindAll("button")[0].Click();

        // The pressed state moves at once after the click, with no need to wait.
        Assert.Equal("light", JSInterop.VerifyInvoke("jalrafen.theme.set").Arguments[0]);
        Assert.Equal("true", switcher.FindAll("button")[0].GetAttribute("aria-pressed"));
        Assert.Equal("false", switcher.FindAll("button")[1].GetAttribute("aria-pressed"));
    }
}
