/*
 * Renders one fieldset per value of the connector enum, each bound to a mutable ConnectionForm
 * held in a dictionary keyed by that kind, with a status chip showing the last test result.
 * LoadAsync fills the forms from ExportsApi on first initialisation. The Save, Test and Disconnect
 * buttons all go through RunAsync, which sets the shared busy flag and turns an ApiException into
 * the error banner. After a save or disconnect, only that kind's form is rebuilt from the server
 * list, so edits in other fieldsets survive.
 */
namespace JalraFen.UI.Components.Sharing;

using JalraFen.Contracts;
using JalraFen.Contracts.Diffusion;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

/// <summary>Set up the cloud storage connections: URL, login and secret (password or app token),
/// an optional default folder, and a per-connection test. The secret is write-only from the
/// browser's point of view: a saved one is never rendered back, only "a secret is kept".</summary>
public class ConnectionsCard : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IExportsApi ExportsApi { get; set; } = default!;

    /// <summary>
    /// Every enum value gets an empty form up front, so forms[kind] lookups in rendering and in the
    /// handlers never miss a key.
    /// </summary>
    private readonly Dictionary<ConnectorKindDto, ConnectionForm> forms = Enum.GetValues<ConnectorKindDto>()
        .ToDictionary(k => k, _ => new ConnectionForm());
    /// <summary>
    /// Holds the last test outcome per kind. A missing key means no chip is drawn, and DeleteAsync
    /// removes the key to hide the chip.
    /// </summary>
    private readonly Dictionary<ConnectorKindDto, ConnectionTestDto?> results = [];
    private IReadOnlyList<ConnectionDto> connections = [];
    private bool busy;
    private string? error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "an-card an-stack");
        builder.AddAttribute(2, "aria-labelledby", "connections-title");

        builder.OpenElement(3, "div");
        builder.OpenElement(4, "h2");
        builder.AddAttribute(5, "id", "connections-title");
        builder.AddAttribute(6, "class", "an-h2");
        builder.OpenComponent<Icon>(7);
        builder.AddComponentParameter(8, "Name", "cloud");
        builder.CloseComponent();
        builder.AddContent(9, L["MyConnections"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(10, " ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "an-muted");
        builder.AddAttribute(13, "style", "margin: 6px 0 0");
        builder.AddContent(14, L["ConnectionsIntro"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Each iteration opens a region at sequence 15, so sequence numbers inside restart at 0
        // and can repeat for every kind without confusing the diff. The code after the loop
        // continues at 16.
        foreach (ConnectorKindDto kind in Enum.GetValues<ConnectorKindDto>())
        {
            ConnectionForm form = forms[kind];
            // Only the first listed connection of this kind counts. When there is none, the
            // fieldset shows no Connected chip and offers only Save.
            ConnectionDto? existing = connections.FirstOrDefault(c => c.Kind == kind);

            builder.OpenRegion(15);
            builder.OpenElement(0, "fieldset");
            builder.AddAttribute(1, "class", "an-fieldset an-stack");

            builder.OpenElement(2, "legend");
            builder.AddAttribute(3, "class", "an-label");
            builder.AddContent(4, kind);
            if (existing is not null)
            {
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", "an-chip xs ok");
                builder.AddContent(7, L["Connected"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(8, " ");

            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "an-muted sm");
            // The help, login and secret labels use resource keys built from the enum name; a kind
            // named Nextcloud looks up "ConnectorHelp_Nextcloud".
            builder.AddContent(11, L["ConnectorHelp_" + kind].Value);
            builder.CloseElement();
            builder.AddMarkupContent(12, " ");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "an-form-grid");
            AddField(builder, 15, L["ServerUrl"].Value, new Dictionary<string, object>
            {
                ["class"] = "an-input mono",
                ["type"] = "url",
                ["spellcheck"] = "false",
                ["placeholder"] = "https://…",
            }, form.BaseUrl, value => form.BaseUrl = value);
            builder.AddMarkupContent(16, " ");
            AddField(builder, 17, L["ConnectorLogin_" + kind].Value, new Dictionary<string, object>
            {
                ["class"] = "an-input",
                ["autocomplete"] = "off",
                ["spellcheck"] = "false",
            }, form.Login, value => form.Login = value);
            builder.AddMarkupContent(18, " ");
            AddField(builder, 19, L["ConnectorSecret_" + kind].Value, new Dictionary<string, object>
            {
                ["class"] = "an-input",
                ["type"] = "password",
                ["autocomplete"] = "new-password",
                ["placeholder"] = existing?.HasSecret == true ? L["SecretKept"].Value : "",
            }, form.Secret, value => form.Secret = value);
            // Only Nextcloud shows the folder field. For other kinds, DefaultPath keeps whatever
            // LoadAsync copied, or null on a fresh form.
            if (kind == ConnectorKindDto.Nextcloud)
            {
                AddField(builder, 20, L["NextcloudFolder"].Value, new Dictionary<string, object>
                {
                    ["class"] = "an-input",
                    ["placeholder"] = "JalraFen",
                }, form.DefaultPath, value => form.DefaultPath = value);
            }
            builder.CloseElement();
            builder.AddMarkupContent(21, " ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "an-row");
            AddButton(builder, 24, "an-btn primary sm", L["Save"].Value, () => SaveAsync(kind));
            if (existing is not null)
            {
                AddButton(builder, 25, "an-btn sm", L["TestConnection"].Value, () => TestAsync(kind));
                builder.AddMarkupContent(26, " ");
                AddButton(builder, 27, "an-btn danger sm", L["Disconnect"].Value, () => DeleteAsync(kind));
            }
            // The dictionary's value type is nullable, hence the null-forgiving operator. Entries
            // are only ever written from TestConnectionAsync results.
            if (results.TryGetValue(kind, out ConnectionTestDto? test))
            {
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "an-chip " + (test!.Success ? "ok" : "warn"));
                builder.AddAttribute(30, "role", "status");
                builder.AddContent(31, test.Message);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseRegion();
        }

        // This sits outside the per-kind regions, so it uses the next free outer sequence numbers
        // after the loop's 15.
        if (error != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "an-banner bad");
            builder.AddAttribute(18, "role", "alert");
            builder.AddContent(19, error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the label in its own region, so the fixed sequence numbers 0 to 8 inside never clash
    /// with the caller's numbering. CreateBinder passes the changed input text to setValue, which
    /// writes straight into the ConnectionForm. SetUpdatesAttributeName tells the renderer that
    /// onchange updates the value attribute, so the DOM and the render tree stay in agreement.
    /// </summary>
    private void AddField(RenderTreeBuilder builder, int sequence, string label,
        IReadOnlyDictionary<string, object> attributes, string? value, Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "an-field");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.AddMarkupContent(4, " ");
        builder.OpenElement(5, "input");
        builder.AddMultipleAttributes(6, attributes);
        builder.AddAttribute(7, "value", value);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Binding disabled to busy means that while any RunAsync action is running, every button in
    /// every fieldset renders disabled. Creating the callback with this as receiver makes the
    /// component re-render after the handler finishes.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string cssClass, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(4, "disabled", busy);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// With no kind given, LoadAsync refills the form of every listed connection.
    /// </summary>
    protected override Task OnInitializedAsync() => RunAsync(() => LoadAsync());

    /// <summary>Reloads the connections; only the form of <paramref name="kind"/>, when given, is
    /// refilled, so unsaved edits in the other fieldsets stay.</summary>
    private async Task LoadAsync(ConnectorKindDto? kind = null)
    {
        // The list is replaced as a whole. Forms for kinds absent from the new list are left
        // untouched, so the empty form set by DeleteAsync stays in place.
        connections = await ExportsApi.ListConnectionsAsync();
        foreach (ConnectionDto c in connections.Where(c => kind is null || c.Kind == kind))
        {
            forms[c.Kind] = new ConnectionForm
            {
                BaseUrl = c.BaseUrl,
                Login = c.Login,
                DefaultPath = c.DefaultPath,
            };
        }
    }

    /// <summary>
    /// The steps run in order: store, rebuild this kind's form from the server (which also clears
    /// the typed secret), then test so the chip reflects the saved settings. If any call throws an
    /// ApiException, the remaining steps are skipped and its message is shown.
    /// </summary>
    private Task SaveAsync(ConnectorKindDto kind) => RunAsync(async () =>
    {
        ConnectionForm form = forms[kind];
        await ExportsApi.SaveConnectionAsync(kind, new SaveConnectionRequest(form.BaseUrl, form.Login, form.Secret, form.DefaultPath));
        await LoadAsync(kind);
        results[kind] = await ExportsApi.TestConnectionAsync(kind);
    });

    private Task TestAsync(ConnectorKindDto kind) => RunAsync(async () =>
        results[kind] = await ExportsApi.TestConnectionAsync(kind));

    /// <summary>
    /// The chip is removed and the form reset before reloading. If the server still lists this
    /// kind, LoadAsync refills the form from that entry.
    /// </summary>
    private Task DeleteAsync(ConnectorKindDto kind) => RunAsync(async () =>
    {
        await ExportsApi.DeleteConnectionAsync(kind);
        results.Remove(kind);
        forms[kind] = new ConnectionForm();
        await LoadAsync(kind);
    });

    /// <summary>
    /// The error is cleared first so a stale message disappears once a new action starts. Only
    /// ApiException is turned into a banner; any other exception propagates after the finally block
    /// resets busy.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = null;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            error = ex.Message;
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Holds the unsaved edits for one kind. The strings default to empty so the inputs never
    /// receive null; only DefaultPath may be null.
    /// </summary>
    private sealed class ConnectionForm
    {
        public string BaseUrl { get; set; } = string.Empty;
        public string Login { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;
        public string? DefaultPath { get; set; }
    }
}
