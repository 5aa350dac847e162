/*
 * Renders the signed-in user's settings page, most of which edits the workspace's AI provider
 * configuration. On initialization it reads the user's workspace role, the AI status and the saved
 * settings, then either copies the saved values into the form fields or fills them from the first
 * preset. The render tree binds those fields to inputs. The test and save buttons both go through
 * RunAsync, which shares the busy, error and message state between them. Saving refreshes the
 * status and calls the notifier; the rest of the page hosts separate cards, a plan link and an
 * account button.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using JalraFen.Contracts;
using JalraFen.Contracts.Ai;
using JalraFen.Contracts.Sharing;
using JalraFen.UI.Components;
using JalraFen.UI.Components.Account;
using JalraFen.UI.Components.Ai;
using JalraFen.UI.Components.Sharing;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;

namespace JalraFen.UI.Pages;

/// <summary>
/// Requires an authenticated user before the router will render this component at the settings
/// route.
/// </summary>
[Authorize]
[Route("/settings")]
public class SettingsPage : ComponentBase
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    /// <summary>
    /// Called after a successful save, so that whatever listens to it can react to the changed AI
    /// configuration.
    /// </summary>
    [Inject] private AiStatusNotifier Notifier { get; set; } = null!;
    [Inject] private IWorkspacesApi WorkspacesApi { get; set; } = null!;
    [Inject] private IAppShell Shell { get; set; } = null!;
    [Inject] private IAiApi AiApi { get; set; } = null!;

    /// <summary>Fournisseurs préconfigurés : l'endpoint exact varie selon le projet Azure, d'où
    /// « custom », où l'administrateur colle l'URL complète de sa ressource.</summary>
    private static readonly Preset[] Presets = [
        new("scaleway", "Scaleway", "https://api.scaleway.ai/v1", "llama-3.3-70b-instruct"),
        new("mistral", "Mistral AI", "https://api.mistral.ai/v1", "mistral-small-latest"),
        new("openai", "OpenAI", "https://api.openai.com/v1", ""),
        new("azure", "Azure OpenAI", "https://<ressource>.openai.azure.com/openai/v1", ""),
        new("ollama", "Ollama", "http://localhost:11434/v1", ""),
        new("custom", "", "", "")];

    /// <summary>
    /// Null until OnInitializedAsync has loaded it, so the "not configured" banner stays hidden
    /// during the first render.
    /// </summary>
    private AiStatusDto? status;
    /// <summary>
    /// Starts false, so a render that happens while the role lookup is still awaited shows the
    /// owner-only banner and a disabled form.
    /// </summary>
    private bool isOwner;
    /// <summary>
    /// The last settings returned by the server, or null when none are saved; only HasApiKey and
    /// ApiKeyHint are read after loading, for the key placeholder.
    /// </summary>
    private AiSettingsDto? settings;
    /// <summary>
    /// The default equals the first preset's id, so the matching button is highlighted even before
    /// ApplyPreset runs.
    /// </summary>
    private string provider = "scaleway";
    private string baseUrl = string.Empty;
    private string model = string.Empty;
    /// <summary>
    /// Never filled from the server; it holds only what the user types, and SaveAsync clears it
    /// after a successful save.
    /// </summary>
    private string apiKey = string.Empty;
    private bool maskPersonalData = true;
    /// <summary>
    /// busy disables both action buttons while a RunAsync call is in flight; testing only switches
    /// the test button's label.
    /// </summary>
    private bool busy, testing;
    private AiTestResultDto? testResult;
    /// <summary>
    /// Both are cleared at the start of every RunAsync call, so a chip or banner only reflects the
    /// most recent action.
    /// </summary>
    private string? message, error;

    /// <summary>
    /// Sequence numbers are fixed literals in source order, from 0 to 173, so the diffing algorithm
    /// can match each frame across renders; the loop reuses its numbers on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title to the localized page name, a middle dot, then the
        // application name.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["NavSettings"]);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display: flex; flex-direction: column; gap: 18px; max-width: 860px");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "style", "font-size: 26px");
        builder.AddContent(10, L["NavSettings"]);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n\n    ");

        builder.OpenElement(12, "a");
        builder.AddAttribute(13, "class", "an-card an-plan-link");
        // The relative href resolves against the app's base URI rather than the current settings
        // path.
        builder.AddAttribute(14, "href", "settings/plan");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "an-pick-icon");
        builder.OpenComponent<Icon>(17);
        builder.AddComponentParameter(18, "Name", "star");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n        ");
        builder.OpenElement(20, "span");
        builder.OpenElement(21, "strong");
        builder.AddContent(22, L["PlanTitle"]);
        builder.CloseElement();
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "an-muted sm");
        builder.AddContent(25, L["PlanLinkHint"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n        ");
        builder.OpenComponent<Icon>(27);
        builder.AddComponentParameter(28, "Name", "back");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n\n    ");

        builder.OpenElement(30, "section");
        builder.AddAttribute(31, "class", "an-card");
        builder.AddAttribute(32, "aria-labelledby", "ai-title");
        builder.AddAttribute(33, "style", "display: flex; flex-direction: column; gap: 14px");
        builder.OpenElement(34, "div");
        builder.OpenElement(35, "h2");
        builder.AddAttribute(36, "id", "ai-title");
        builder.AddAttribute(37, "style", "font-size: 18px; display: flex; gap: 8px; align-items: center");
        builder.OpenComponent<Icon>(38);
        builder.AddComponentParameter(39, "Name", "sparkle");
        builder.CloseComponent();
        builder.AddContent(40, L["AiSettingsTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n            ");
        builder.OpenElement(42, "p");
        builder.AddAttribute(43, "class", "an-muted");
        builder.AddAttribute(44, "style", "margin: 6px 0 0");
        builder.AddContent(45, L["AiSettingsIntro"]);
        builder.CloseElement();
        builder.CloseElement();

        // The warning appears only once status has loaded and reports the AI as not configured; a
        // null status shows nothing.
        if (status is not null && !status.Configured)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "an-banner warn");
            builder.AddAttribute(48, "role", "status");
            builder.AddContent(49, L["AiRequiredNotice"]);
            builder.CloseElement();
        }

        if (!isOwner)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "an-banner");
            builder.AddAttribute(52, "role", "status");
            builder.AddContent(53, L["OwnerOnlySettings"]);
            builder.CloseElement();
        }

        // The fieldset wraps the provider buttons, all inputs and both action buttons, so
        // disabling it locks the whole form for non-owners.
        builder.OpenElement(54, "fieldset");
        builder.AddAttribute(55, "class", "an-fieldset an-stack");
        // A false boolean makes the renderer omit the disabled attribute entirely, so owners get
        // an enabled fieldset.
        builder.AddAttribute(56, "disabled", !isOwner);

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "an-field");
        builder.OpenElement(59, "span");
        builder.AddContent(60, L["AiProvider"]);
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n            ");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "an-tag-cloud");
        builder.AddAttribute(64, "role", "group");
        builder.AddAttribute(65, "aria-label", L["AiProvider"]);
        builder.AddAttribute(66, "style", "padding: 0");
        // Emits one toggle button per preset; aria-pressed and the accent style both mark the
        // button whose id equals the current provider.
        foreach (var preset in Presets)
        {
            // The click lambda captures this per-iteration variable, so each button applies its
            // own preset.
            var current = preset;
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            builder.AddAttribute(69, "class", "an-btn sm");
            builder.AddAttribute(70, "aria-pressed", provider == current.Id ? "true" : "false");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplyPreset(current)));
            // A null style value makes the renderer leave the attribute off unselected buttons.
            builder.AddAttribute(72, "style", provider == current.Id ? "border-color: var(--accent); color: var(--accent)" : null);
            // The custom entry has an empty display name, so its label comes from the localizer
            // instead.
            builder.AddContent(73, current.Id == "custom" ? L["AiCustom"] : current.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        // The extra hint appears only while the provider whose preset points at localhost is
        // selected.
        if (provider == "ollama")
        {
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "an-muted sm");
            builder.AddContent(76, L["AiOllamaHint"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n\n        ");

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "an-form-grid");

        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "an-field");
        builder.OpenElement(82, "span");
        builder.AddContent(83, L["AiBaseUrl"]);
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n                ");
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "class", "an-input mono");
        builder.AddAttribute(87, "type", "url");
        builder.AddAttribute(88, "placeholder", "https://…/v1");
        builder.AddAttribute(89, "spellcheck", "false");
        builder.AddAttribute(90, "value", BindConverter.FormatValue(baseUrl));
        // The binder writes every keystroke into baseUrl, and SetUpdatesAttributeName tells the
        // renderer that the browser already changes value, so the next diff does not reset the
        // caret.
        builder.AddAttribute(91, "oninput", EventCallback.Factory.CreateBinder(this, value => baseUrl = value, baseUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n            ");

        builder.OpenElement(93, "label");
        builder.AddAttribute(94, "class", "an-field");
        builder.OpenElement(95, "span");
        builder.AddContent(96, L["AiModel"]);
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n                ");
        builder.OpenElement(98, "input");
        builder.AddAttribute(99, "class", "an-input");
        builder.AddAttribute(100, "spellcheck", "false");
        builder.AddAttribute(101, "value", BindConverter.FormatValue(model));
        builder.AddAttribute(102, "oninput", EventCallback.Factory.CreateBinder(this, value => model = value, model));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(103, "\n            ");

        builder.OpenElement(104, "label");
        builder.AddAttribute(105, "class", "an-field wide");
        builder.OpenElement(106, "span");
        builder.AddContent(107, L["AiApiKey"]);
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                ");
        builder.OpenElement(109, "input");
        builder.AddAttribute(110, "class", "an-input");
        builder.AddAttribute(111, "type", "password");
        builder.AddAttribute(112, "autocomplete", "new-password");
        // With a saved key the placeholder is the localized format filled with ApiKeyHint, where a
        // null hint becomes an empty string; without a saved key it stays blank.
        builder.AddAttribute(113, "placeholder", settings?.HasApiKey == true
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, L["AiApiKeyKeep"], settings.ApiKeyHint ?? "")
            : "");
        builder.AddAttribute(114, "value", BindConverter.FormatValue(apiKey));
        builder.AddAttribute(115, "oninput", EventCallback.Factory.CreateBinder(this, value => apiKey = value, apiKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n            ");

        builder.OpenElement(117, "label");
        builder.AddAttribute(118, "class", "an-check wide");
        builder.OpenElement(119, "input");
        builder.AddAttribute(120, "type", "checkbox");
        builder.AddAttribute(121, "checked", BindConverter.FormatValue(maskPersonalData));
        // Unlike the text inputs this binds on change, which for a checkbox fires on each toggle.
        builder.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder(this, value => maskPersonalData = value, maskPersonalData));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n                ");
        builder.OpenElement(124, "span");
        builder.AddContent(125, L["AiMask"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n\n        ");

        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "style", "display: flex; gap: 10px; align-items: center; flex-wrap: wrap");
        builder.OpenElement(129, "button");
        builder.AddAttribute(130, "type", "button");
        builder.AddAttribute(131, "class", "an-btn");
        builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
        // Both buttons share busy, so a save cannot start while a test is running, and the
        // reverse.
        builder.AddAttribute(133, "disabled", busy);
        builder.AddContent(134, testing ? L["AiTesting"] : L["AiTest"]);
        builder.CloseElement();
        builder.AddMarkupContent(135, "\n            ");
        builder.OpenElement(136, "button");
        builder.AddAttribute(137, "type", "button");
        builder.AddAttribute(138, "class", "an-btn primary");
        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(140, "disabled", busy);
        builder.AddContent(141, L["Save"]);
        builder.CloseElement();
        // testResult is not cleared by RunAsync, so the last test outcome stays visible after
        // later saves until another test replaces it.
        if (testResult is not null)
        {
            builder.OpenElement(142, "span");
            builder.AddAttribute(143, "class", "an-chip " + (testResult.Success ? "ok" : "warn"));
            builder.AddAttribute(144, "role", "status");
            builder.AddContent(145, testResult.Message);
            builder.AddMarkupContent(146, " · ");
            // The latency is rendered as a number followed by " ms", for example 412 ms.
            builder.AddContent(147, testResult.LatencyMs);
            builder.AddContent(148, " ms");
            builder.CloseElement();
        }
        if (message is not null)
        {
            builder.OpenElement(149, "span");
            builder.AddAttribute(150, "class", "an-chip ok");
            builder.AddAttribute(151, "role", "status");
            builder.AddContent(152, message);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (error is not null)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "an-banner bad");
            builder.AddAttribute(155, "role", "alert");
            builder.AddContent(156, error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(157, "\n\n    ");

        // Only the SMTP card receives the ownership flag; the other cards get no parameters from
        // this page.
        builder.OpenComponent<SmtpSettingsCard>(158);
        builder.AddComponentParameter(159, "IsOwner", isOwner);
        builder.CloseComponent();
        builder.AddMarkupContent(160, "\n    ");
        builder.OpenComponent<ConnectionsCard>(161);
        builder.CloseComponent();
        builder.AddMarkupContent(162, "\n    ");
        builder.OpenComponent<DesktopDownloadCard>(163);
        builder.CloseComponent();
        builder.AddMarkupContent(164, "\n    ");
        builder.OpenComponent<AccountDataCard>(165);
        builder.CloseComponent();
        builder.AddMarkupContent(166, "\n\n    ");

        builder.OpenElement(167, "section");
        builder.AddAttribute(168, "class", "an-card");
        builder.OpenElement(169, "button");
        builder.AddAttribute(170, "type", "button");
        builder.AddAttribute(171, "class", "an-btn");
        // Account management is opened through the app shell rather than an href, with the
        // relative path passed as a string.
        builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Shell.OpenAccountPageAsync("Account/Manage")));
        builder.AddContent(173, L["AccountSecurityLink"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The three calls run one after another, so the role, status and settings are all known before
    /// the awaited work finishes; any exception from them is not caught here.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        isOwner = (await WorkspacesApi.GetCurrentAsync()).MyRole == WorkspaceRoleDto.Owner;
        status = await AiApi.GetStatusAsync();
        settings = await AiApi.GetSettingsAsync();
        if (settings is null)
        {
            // With nothing saved, the form starts from the first preset's URL and model.
            ApplyPreset(Presets[0]);
        }
        else
        {
            // Saved values replace the form fields as they are, even if they match no preset; the
            // API key field stays empty.
            provider = settings.Provider;
            baseUrl = settings.BaseUrl;
            model = settings.Model;
            maskPersonalData = settings.MaskPersonalData;
        }
    }

    /// <summary>
    /// Choosing a regular preset overwrites both URL and model, for example emptying the model for
    /// presets whose model is blank. Choosing custom only changes provider, so the URL and model
    /// already in the form stay editable.
    /// </summary>
    private void ApplyPreset(Preset preset)
    {
        provider = preset.Id;
        if (preset.Id != "custom")
        {
            baseUrl = preset.BaseUrl;
            model = preset.Model;
        }
    }

    /// <summary>
    /// Builds the request from the current form fields on each call, so test and save send exactly
    /// what is on screen, including an empty apiKey when nothing was typed.
    /// </summary>
    private SaveAiSettingsRequest Request() =>
        new(provider, baseUrl, model, apiKey, maskPersonalData);

    private async Task TestAsync()
    {
        // Set before RunAsync so the button label changes in the render that happens at the first
        // await.
        testing = true;
        await RunAsync(async () =>
        {
            testResult = await AiApi.TestAsync(Request());
        });
        testing = false;
    }

    /// <summary>
    /// Order matters: the key field is cleared only after the save succeeds, the status is
    /// refreshed so the warning banner updates, and listeners are notified before the success
    /// message is set. An ApiException at any step skips the later ones.
    /// </summary>
    private Task SaveAsync() => RunAsync(async () =>
    {
        settings = await AiApi.SaveSettingsAsync(Request());
        apiKey = string.Empty;
        status = await AiApi.GetStatusAsync();
        await Notifier.NotifyAsync();
        message = L["AiSaved"];
    });

    /// <summary>
    /// Wraps test and save. It clears old feedback, marks the page busy, turns an ApiException into
    /// the error banner text, and always resets busy in finally. Other exception types still
    /// propagate to the caller.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        busy = true;
        error = null;
        message = null;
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

    /// <summary>Une ligne du catalogue des fournisseurs proposés.</summary>
    private sealed record Preset(string Id, string Name, string BaseUrl, string Model);
}
