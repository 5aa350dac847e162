// Stand-in for MAUI's WindowHandler on Windows, whose platform view is the WinUI window
// (Microsoft.UI.Xaml.Window, here its stand-in).
using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace JalraFen.StandIns;

/// <summary>Gives a MAUI window its WinUI window.</summary>
public sealed class WinUIWindowHandler() : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>(new PropertyMapper<IWindow, WinUIWindowHandler>())
{
    protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => new();
}
