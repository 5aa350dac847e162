using Bunit;
using Microsoft.AspNetCore.Components;

namespace JalraFen.Tests.Jobs;

internal static class Events
{
    /// <summary>
    /// Waits for <paramref name="selector"/>, then finds and acts on it on the renderer's dispatcher, so that a
    /// render still running from an earlier call cannot replace its handlers in between (bunit's advice).
    /// </summary>
    public static Task On<T>(this IRenderedComponent<T> cut, string selector, Action<AngleSharp.Dom.IElement> action, Index? at = null)
        where T : IComponent
    {
        cut.WaitForElement(selector);
        return cut.InvokeAsync(() => action(cut.FindAll(selector)[at ?? 0]));
    }

    /// <summary>The same, for an event whose handler is awaited (ClickAsync…).</summary>
    public static Task On<T>(this IRenderedComponent<T> cut, string selector, Func<AngleSharp.Dom.IElement, Task> action, Index? at = null)
        where T : IComponent
    {
        cut.WaitForElement(selector);
        return cut.InvokeAsync(() => action(cut.FindAll(selector)[at ?? 0]));
    }
}
