/*
 * Shows each entry of the caller's `Items` list as a chip with a remove button, plus a text box
 * with a suggestion list while there is room for more entries. Pressing Enter cleans the typed
 * text with `Normalize` and adds it if it is new, and a remove button takes its chip out. Both
 * change `Items` in place and then raise `OnChanged`, so the parent sees the change through its
 * own list. Suggestions already chosen are left out of the list, ignoring case.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace JalraFen.UI.Components;

/// <summary>
/// Removable chips with a free-text input. The datalist suggests known values that are not
/// chosen yet, while any new value can still be typed.
/// </summary>
public class ChipInput : ComponentBase
{
    /// <summary>
    /// Eight hex characters from a new GUID give each instance its own datalist id, so the input's
    /// `list` attribute points only at this component's suggestions.
    /// </summary>
    private readonly string listId = "chips-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Text typed so far, kept up to date by the `oninput` binder and cleared on every Enter.
    /// </summary>
    private string text = string.Empty;

    [Parameter]
    [EditorRequired]
    public List<string> Items { get; set; } = new();

    [Parameter]
    public IEnumerable<string> Suggestions { get; set; } = Array.Empty<string>();

    [Parameter]
    public EventCallback OnChanged { get; set; }

    [Parameter]
    public string Label { get; set; } = string.Empty;

    [Parameter]
    public string Placeholder { get; set; } = string.Empty;

    [Parameter]
    public string RemoveLabel { get; set; } = string.Empty;

    [Parameter]
    public string Prefix { get; set; } = string.Empty;

    [Parameter]
    public int MaxItems { get; set; } = 20;

    [Parameter]
    public int MaxLength { get; set; } = 100;

    /// <summary>
    /// Runs before the empty and duplicate checks, so with the default "  tag " is stored as "tag"
    /// and is then refused if "Tag" is already present.
    /// </summary>
    [Parameter]
    public Func<string, string> Normalize { get; set; } = value => value.Trim();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "an-tags");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", this.Label);
        foreach (var item in this.Items)
        {
            // The remove lambda captures this chip's own value, so each button removes only its
            // own entry.
            var current = item;
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "an-chip");
            builder.AddContent(6, this.Prefix);
            builder.AddContent(7, current);
            builder.AddMarkupContent(8, " ");
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "an-chip-remove");
            builder.AddAttribute(12, "aria-label", this.RemoveLabel + " " + current);
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.Remove(current)));
            builder.AddMarkupContent(14, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        // With the default limit of 20, the box and datalist disappear at 20 chips and come back
        // once a chip is removed.
        if (this.Items.Count < this.MaxItems)
        {
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "class", "an-tag-input");
            builder.AddAttribute(17, "list", this.listId);
            builder.AddAttribute(18, "placeholder", "+ " + this.Placeholder);
            builder.AddAttribute(19, "aria-label", this.Placeholder);
            builder.AddAttribute(20, "maxlength", this.MaxLength);
            builder.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, this.OnKeyDown));
            // The value, the `oninput` binder and `SetUpdatesAttributeName` together form a
            // two-way binding, so `text` follows what the user types.
            builder.AddAttribute(22, "value", BindConverter.FormatValue(this.text));
            builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => this.text = value!, this.text));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(24, " ");
            builder.OpenElement(25, "datalist");
            builder.AddAttribute(26, "id", this.listId);
            // `Except` also drops repeated suggestions, because it returns distinct values.
            foreach (var suggestion in this.Suggestions.Except(this.Items, StringComparer.OrdinalIgnoreCase))
            {
                builder.OpenElement(27, "option");
                builder.AddAttribute(28, "value", suggestion);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key != "Enter")
        {
            return;
        }
        var value = this.Normalize(this.text);
        // The box is cleared before the checks, so a refused entry is removed from the box as
        // well.
        this.text = string.Empty;
        // The count check still applies here even though the box is hidden at the limit.
        if (value.Length == 0
            || this.Items.Contains(value, StringComparer.OrdinalIgnoreCase)
            || this.Items.Count >= this.MaxItems)
        {
            return;
        }
        this.Items.Add(value);
        await this.OnChanged.InvokeAsync();
    }

    private async Task Remove(string value)
    {
        // Uses the list's default comparison, which matches exactly because `value` came from
        // `Items`.
        this.Items.Remove(value);
        await this.OnChanged.InvokeAsync();
    }
}
