/*
 * Wraps child content in a div and, after the first render, loads `js/dragdrop.js` and attaches it
 * to that div along with a .NET reference. The script reports each drop by calling `Drop`, which
 * passes both ids on to `OnDrop`. On disposal, the script's handle is disposed first, then the
 * handle and the module are released, and the .NET reference is freed last.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace JalraFen.UI.Components;

public sealed record DragDropResult(string Drag, string Drop);

/// <summary>
/// Wraps content in a scope wired to js/dragdrop.js; each drop is reported back with the
/// dragged item id and its drop target.
/// </summary>
public class DragDropScope : ComponentBase, IAsyncDisposable
{
    private ElementReference root;
    private IJSObjectReference? module;
    private IJSObjectReference? handle;
    private DotNetObjectReference<DragDropScope>? self;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Class { get; set; }

    /// <summary>Raised with the dragged item id and its drop target.</summary>
    [Parameter]
    public EventCallback<DragDropResult> OnDrop { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", this.Class);
        // The reference is filled in during rendering and is only usable after it, which is why
        // attaching waits for `OnAfterRenderAsync`.
        builder.AddElementReferenceCapture(2, element => this.root = element);
        builder.AddContent(3, this.ChildContent);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module is imported and attached only once for each component instance.
        if (!firstRender)
        {
            return;
        }

        this.self = DotNetObjectReference.Create(this);
        this.module = await this.JS.InvokeAsync<IJSObjectReference>("import", "./_content/JalraFen.UI/js/dragdrop.js");
        this.handle = await this.module.InvokeAsync<IJSObjectReference>("attach", this.root, this.self);
    }

    /// <summary>
    /// The script calls this method by the name `Drop` through the reference passed to `attach`.
    /// </summary>
    [JSInvokable]
    public Task Drop(string drag, string drop) => this.OnDrop.InvokeAsync(new DragDropResult(drag, drop));

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (this.handle is not null)
            {
                // The script-side `dispose` runs first, while the handle is still valid, and the
                // handle is released after it.
                await this.handle.InvokeVoidAsync("dispose");
                await this.handle.DisposeAsync();
            }
            if (this.module is not null)
            {
                await this.module.DisposeAsync();
            }
        }
        catch (Exception exc) when (exc is JSDisconnectedException or JSException)
        {
            // Circuit already gone.
        }
        // This sits outside the try, so the .NET reference is freed even when the calls to the
        // script fail.
        this.self?.Dispose();
    }
}
