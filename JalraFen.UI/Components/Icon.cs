/*
 * Renders a single 24-by-24 SVG icon whose child shapes are picked by the Name parameter from a
 * fixed set of inline markup snippets. BuildRenderTree always emits the same outer svg element
 * with its class, view box and accessibility attributes, then appends at most one snippet chosen
 * by an exact, case-sensitive string match, and closes the element. The component holds no state
 * besides Name, so each re-render rebuilds the icon from the current parameter value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace JalraFen.UI.Components;

/// <summary>
/// Inline stroked SVG icons, selected by <see cref="Name"/>.
/// </summary>
public class Icon : ComponentBase
{
    /// <summary>
    /// Matched case-sensitively against the switch labels below, so "Search" or " search" draws
    /// nothing. EditorRequired only raises a design-time warning when the attribute is omitted; the
    /// value then stays empty and the icon renders as an empty svg. A null value also reaches the
    /// switch and simply matches no case.
    /// </summary>
    [Parameter, EditorRequired] public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Blazor's diff relies on each sequence number being a fixed constant tied to one place in
    /// this method, which is why every case below uses its own number: when Name changes, a
    /// different number tells the renderer the old markup must be replaced rather than patched.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        // The shapes carry no fill or stroke attributes of their own, so how lines and areas are
        // painted comes from styles reaching the element through this class or inherited from the
        // page.
        __builder.AddAttribute(1, "class", "an-i");
        // Every snippet uses coordinates between 0 and 24, matching this view box, so the drawing
        // scales to whatever size the svg is given; for example a 16-pixel icon shrinks each unit
        // to two-thirds of a pixel.
        __builder.AddAttribute(2, "viewBox", "0 0 24 24");
        // Together with focusable=false this keeps the decorative icon out of the accessibility
        // tree and out of keyboard focus, so any accessible label has to come from the surrounding
        // element, such as a button's text.
        __builder.AddAttribute(3, "aria-hidden", "true");
        __builder.AddAttribute(4, "focusable", "false");
        // All attributes must be added before this point, because the render tree builder only
        // accepts attributes directly after OpenElement and before any child content. There is no
        // default branch: an unknown name leaves the svg with no children.
        switch (Name)
        {
            case "search":
                // AddMarkupContent inserts the string as raw markup without escaping, which is how
                // the SVG child elements reach the DOM; because every snippet is a constant
                // literal, each icon's content is fixed at compile time.
                __builder.AddMarkupContent(5, "<circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m20 20-3.5-3.5\"></path>");
                break;
            case "home":
                __builder.AddMarkupContent(6, "<path d=\"M3 11 12 4l9 7v9a1 1 0 0 1-1 1h-5v-6H9v6H4a1 1 0 0 1-1-1z\"></path>");
                break;
            case "notes":
                __builder.AddMarkupContent(7, "<path d=\"M14 3H6a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V9z\"></path><path d=\"M14 3v6h6\"></path>");
                break;
            case "tasks":
                // Shares the rounded 18-unit square with the templates case; only the inner path
                // differs, so edits to one frame should be mirrored in the other to keep the two
                // icons the same size.
                __builder.AddMarkupContent(8, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"3\"></rect><path d=\"m8 12 3 3 5-6\"></path>");
                break;
            case "templates":
                __builder.AddMarkupContent(9, "<rect x=\"3\" y=\"3\" width=\"18\" height=\"18\" rx=\"3\"></rect><path d=\"M3 9h18M9 9v12\"></path>");
                break;
            case "settings":
                __builder.AddMarkupContent(10, "<circle cx=\"12\" cy=\"12\" r=\"3\"></circle><path d=\"M12 2v3M12 19v3M2 12h3M19 12h3M4.9 4.9 7 7M17 17l2.1 2.1M4.9 19.1 7 17M17 7l2.1-2.1\"></path>");
                break;
            case "lock":
                __builder.AddMarkupContent(11, "<rect x=\"5\" y=\"11\" width=\"14\" height=\"10\" rx=\"2\"></rect><path d=\"M8 11V8a4 4 0 0 1 8 0v3\"></path>");
                break;
            case "shield":
                __builder.AddMarkupContent(12, "<path d=\"M12 3 4 6v6c0 4.5 3.4 8.3 8 9 4.6-.7 8-4.5 8-9V6z\"></path>");
                break;
            case "logout":
                __builder.AddMarkupContent(13, "<path d=\"M15 4h4a1 1 0 0 1 1 1v14a1 1 0 0 1-1 1h-4M10 17l-5-5 5-5M5 12h12\"></path>");
                break;
            case "plus":
                __builder.AddMarkupContent(14, "<path d=\"M12 5v14M5 12h14\"></path>");
                break;
            case "check":
                __builder.AddMarkupContent(15, "<path d=\"m5 12 5 5 9-10\"></path>");
                break;
            case "close":
                __builder.AddMarkupContent(16, "<path d=\"M6 6l12 12M18 6 6 18\"></path>");
                break;
            case "pen":
                __builder.AddMarkupContent(17, "<path d=\"M4 20l4-1 11-11-3-3L5 16z\"></path><path d=\"M14 6l3 3\"></path>");
                break;
            case "trash":
                __builder.AddMarkupContent(18, "<path d=\"M4 7h16M10 11v6M14 11v6M6 7l1 13h10l1-13M9 7V4h6v3\"></path>");
                break;
            case "folder":
                __builder.AddMarkupContent(19, "<path d=\"M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z\"></path>");
                break;
            case "star":
                __builder.AddMarkupContent(20, "<path d=\"m12 3 2.7 5.6 6.1.9-4.4 4.3 1 6.1L12 17l-5.4 2.9 1-6.1-4.4-4.3 6.1-.9z\"></path>");
                break;
            case "history":
                __builder.AddMarkupContent(21, "<path d=\"M3 12a9 9 0 1 0 3-6.7L3 8\"></path><path d=\"M3 3v5h5M12 7v5l3 2\"></path>");
                break;
            case "chevron-down":
                __builder.AddMarkupContent(22, "<path d=\"m6 9 6 6 6-6\"></path>");
                break;
            case "collapse-all":
                // collapse-all and expand-all draw the same two chevrons mirrored vertically: here
                // each path rises to an apex at y=6 and y=13, while expand-all's paths dip down to
                // y=11 and y=18.
                __builder.AddMarkupContent(23, "<path d=\"m7 11 5-5 5 5M7 18l5-5 5 5\"></path>");
                break;
            case "expand-all":
                __builder.AddMarkupContent(24, "<path d=\"m7 6 5 5 5-5M7 13l5 5 5-5\"></path>");
                break;
            case "back":
                __builder.AddMarkupContent(25, "<path d=\"m15 6-6 6 6 6\"></path>");
                break;
            case "list":
                __builder.AddMarkupContent(26, "<path d=\"M9 6h11M9 12h11M9 18h11\"></path><circle cx=\"4.5\" cy=\"6\" r=\"1\"></circle><circle cx=\"4.5\" cy=\"12\" r=\"1\"></circle><circle cx=\"4.5\" cy=\"18\" r=\"1\"></circle>");
                break;
            case "ol":
                __builder.AddMarkupContent(27, "<path d=\"M10 6h10M10 12h10M10 18h10M4 5h1v4M4 15h2l-2 3h2\"></path>");
                break;
            case "quote":
                __builder.AddMarkupContent(28, "<path d=\"M7 7H4v6h3l-1 4M17 7h-3v6h3l-1 4\"></path>");
                break;
            case "link":
                __builder.AddMarkupContent(29, "<path d=\"M10 14a4 4 0 0 0 5.7 0l3-3a4 4 0 0 0-5.7-5.7l-1 1\"></path><path d=\"M14 10a4 4 0 0 0-5.7 0l-3 3a4 4 0 0 0 5.7 5.7l1-1\"></path>");
                break;
            case "table":
                __builder.AddMarkupContent(30, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\"></rect><path d=\"M3 10h18M3 15h18M9 4v16M15 4v16\"></path>");
                break;
            case "code":
                __builder.AddMarkupContent(31, "<path d=\"m8 8-4 4 4 4M16 8l4 4-4 4\"></path>");
                break;
            case "codeblock":
                __builder.AddMarkupContent(32, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\"></rect><path d=\"m9 10-2 2 2 2M15 10l2 2-2 2\"></path>");
                break;
            case "user":
                __builder.AddMarkupContent(33, "<circle cx=\"12\" cy=\"8\" r=\"4\"></circle><path d=\"M4 21a8 8 0 0 1 16 0\"></path>");
                break;
            case "sparkle":
                __builder.AddMarkupContent(34, "<path d=\"M12 3l1.8 4.7 4.7 1.8-4.7 1.8L12 16l-1.8-4.7L5.5 9.5l4.7-1.8z\"></path>");
                break;
            case "share":
                __builder.AddMarkupContent(35, "<circle cx=\"18\" cy=\"5\" r=\"3\"></circle><circle cx=\"6\" cy=\"12\" r=\"3\"></circle><circle cx=\"18\" cy=\"19\" r=\"3\"></circle><path d=\"m8.6 13.5 6.8 4M15.4 6.5l-6.8 4\"></path>");
                break;
            case "mail":
                __builder.AddMarkupContent(36, "<rect x=\"3\" y=\"5\" width=\"18\" height=\"14\" rx=\"2\"></rect><path d=\"m3 7 9 6 9-6\"></path>");
                break;
            case "users":
                __builder.AddMarkupContent(37, "<circle cx=\"9\" cy=\"8\" r=\"3.5\"></circle><path d=\"M2.5 20a6.5 6.5 0 0 1 13 0\"></path><path d=\"M16 4.5a3.5 3.5 0 0 1 0 7M18 14.5a6.5 6.5 0 0 1 3.5 5.5\"></path>");
                break;
            case "comment":
                __builder.AddMarkupContent(38, "<path d=\"M21 12a8 8 0 0 1-11.6 7.1L4 20l1-4.6A8 8 0 1 1 21 12z\"></path>");
                break;
            case "image":
                __builder.AddMarkupContent(39, "<rect x=\"3\" y=\"4\" width=\"18\" height=\"16\" rx=\"2\"></rect><circle cx=\"9\" cy=\"10\" r=\"2\"></circle><path d=\"m21 17-5-5-9 8\"></path>");
                break;
            case "windows":
                __builder.AddMarkupContent(40, "<rect x=\"3\" y=\"3\" width=\"8\" height=\"8\" rx=\"1\"></rect><rect x=\"13\" y=\"3\" width=\"8\" height=\"8\" rx=\"1\"></rect><rect x=\"3\" y=\"13\" width=\"8\" height=\"8\" rx=\"1\"></rect><rect x=\"13\" y=\"13\" width=\"8\" height=\"8\" rx=\"1\"></rect>");
                break;
            case "mic":
                __builder.AddMarkupContent(41, "<rect x=\"9\" y=\"3\" width=\"6\" height=\"11\" rx=\"3\"></rect><path d=\"M5 11a7 7 0 0 0 14 0M12 18v3\"></path>");
                break;
            case "diagram":
                __builder.AddMarkupContent(42, "<rect x=\"3\" y=\"3\" width=\"7\" height=\"5\" rx=\"1\"></rect><rect x=\"14\" y=\"3\" width=\"7\" height=\"5\" rx=\"1\"></rect><rect x=\"14\" y=\"16\" width=\"7\" height=\"5\" rx=\"1\"></rect><path d=\"M10 5.5h4M17.5 8v8\"></path>");
                break;
            case "file":
                __builder.AddMarkupContent(43, "<path d=\"M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z\"></path><path d=\"M14 3v5h5M9 13h6M9 17h6\"></path>");
                break;
            case "download":
                __builder.AddMarkupContent(44, "<path d=\"M12 4v11m-5-5 5 5 5-5M5 20h14\"></path>");
                break;
            case "cloud":
                __builder.AddMarkupContent(45, "<path d=\"M7 18a5 5 0 1 1 1.1-9.9A6 6 0 0 1 19.5 10 4 4 0 0 1 18 18z\"></path>");
                break;
            case "more":
                // Three circles of radius 1.4 spaced seven units apart along y=12; more-vertical
                // uses the same circles along x=12 instead, so changing the dot size means editing
                // both cases.
                __builder.AddMarkupContent(46, "<circle cx=\"5\" cy=\"12\" r=\"1.4\"></circle><circle cx=\"12\" cy=\"12\" r=\"1.4\"></circle><circle cx=\"19\" cy=\"12\" r=\"1.4\"></circle>");
                break;
            case "more-vertical":
                __builder.AddMarkupContent(47, "<circle cx=\"12\" cy=\"5\" r=\"1.4\"></circle><circle cx=\"12\" cy=\"12\" r=\"1.4\"></circle><circle cx=\"12\" cy=\"19\" r=\"1.4\"></circle>");
                break;
            case "sync":
                __builder.AddMarkupContent(48, "<path d=\"M20 12a8 8 0 0 1-14.3 4.9M4 12a8 8 0 0 1 14.3-4.9\"></path><path d=\"M18 3v4.5h-4.5M6 21v-4.5h4.5\"></path>");
                break;
        }
        // Closes the svg opened at the top on every path through the switch, including when no
        // case matched, keeping the render tree balanced for whatever the parent renders next.
        __builder.CloseElement();
    }
}
