/*
 * Renders the workspace plan settings page by building a Blazor render tree by hand from one
 * PlanStatusDto fetched through IBillingApi: a tier heading, banners, usage meters, a card for
 * managing a paid subscription, an offer picker and an invoice table. On first load it confirms a
 * returning payment when the query carries one, then loads the status. Every API call goes through
 * RunAsync, which sets busy, clears error and records any ApiException message. The seat count and
 * billing period are page state shared by the seat inputs, the price totals and the requests.
 * Subscription actions replace status with the API's response, and checkout leaves the page
 * through a full browser load to the returned URL.
 */
using System.Globalization;
using JalraFen.Contracts;
using JalraFen.Contracts.Billing;
using JalraFen.UI.Hosting;
using JalraFen.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace JalraFen.UI.Pages;

/// <summary>Page mon abonnement : utilisation, reprise après paiement, et choix d’une offre.</summary>
[Authorize]
[Route("/settings/plan")]
public class PlanPage : ComponentBase
{
    /// <summary>
    /// Supplies every visible text; several keys are built at runtime from enum names or
    /// conditions, so each possible key must exist in the resources.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Only IsDesktop is read here, and it decides whether an offer card shows purchase controls or
    /// the buy-on-web note.
    /// </summary>
    [Inject] private IAppShell Shell { get; set; } = default!;
    /// <summary>
    /// Every server call on the page goes through this API, and each call is wrapped in RunAsync.
    /// </summary>
    [Inject] private IBillingApi BillingApi { get; set; } = default!;

    /// <summary>Retour de paiement (<c>?payment={id}</c>), relu auprès de l’API.</summary>
    [SupplyParameterFromQuery(Name = "payment")]
    public Guid? PaymentId { get; set; }

    /// <summary>
    /// Null until the first successful GetAsync; after that, each change-seats, cancel or resume
    /// call replaces it with the returned object, and BuildRenderTree picks every section from it.
    /// </summary>
    private PlanStatusDto? status;
    /// <summary>
    /// Starts on yearly; the segment buttons change it, and it selects the shown prices, the Total
    /// figure and the period sent to checkout.
    /// </summary>
    private BillingPeriodDto period = BillingPeriodDto.Yearly;
    /// <summary>
    /// Shared by both seat inputs, Total, CheckoutAsync and ChangeSeatsAsync; LoadAsync resets it
    /// after each load.
    /// </summary>
    private int seats = 3;
    /// <summary>
    /// True only while RunAsync awaits an action; every action button renders disabled meanwhile.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Second step of the cancel flow: true shows the confirm text with the real cancel button and
    /// a dismiss button.
    /// </summary>
    private bool confirmCancel;
    /// <summary>
    /// Holds the message of the most recent ApiException caught by RunAsync and is cleared at the
    /// start of each new action.
    /// </summary>
    private string? error;
    /// <summary>
    /// Set only by the payment confirmation in OnInitializedAsync, from the message the API
    /// returns.
    /// </summary>
    private string? paymentMessage;
    /// <summary>
    /// Chooses the ok or bad banner style for paymentMessage.
    /// </summary>
    private bool paymentOk;

    /// <summary>L’offre payante à laquelle l’espace peut passer.</summary>
    private PlanTierDto UpgradeTier =>
        status?.IsPersonalWorkspace ?? false ? PlanTierDto.Pro : PlanTierDto.Team;

    /// <summary>
    /// Each builder call carries a literal sequence number tied to its place in the source, and
    /// Blazor's diff matches nodes across renders by these numbers. New calls need fresh unique
    /// literals, and existing ones should not be computed or shuffled. Numbers may repeat across
    /// loop iterations because they identify a source position, not an item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title fragment has its own sequence space (2 to 4) because it is rendered as
        // PageTitle's child content, which sets the document title.
        RenderFragment titleContent = title =>
        {
            title.AddContent(2, L["PlanTitle"].Value);
            title.AddMarkupContent(3, " · ");
            title.AddContent(4, L["AppName"].Value);
        };
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", titleContent);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "an-plan an-stack");

        builder.OpenElement(8, "header");
        builder.AddAttribute(9, "class", "an-page-head");
        builder.OpenElement(10, "h1");
        builder.AddContent(11, L["PlanTitle"].Value);
        builder.CloseElement();
        // The tier chips appear only once status has loaded; the h1 shows in every state.
        if (status is not null)
        {
            builder.OpenElement(12, "span");
            // Any non-Free tier adds the active class; on Free the null concatenates to nothing,
            // which leaves only the base chip class.
            builder.AddAttribute(13, "class", "an-chip " + (status.Tier == PlanTierDto.Free ? null : "active"));
            // The key is built from the enum member name, so Team reads "Plan_Team". Renaming a
            // PlanTierDto member means renaming this resource, which is also used for the offer
            // titles and the upgrade button.
            builder.AddContent(14, L["Plan_" + status.Tier].Value);
            builder.CloseElement();
            if (status.Source == PlanSourceDto.Complimentary)
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "an-chip ok");
                builder.AddContent(17, L["PlanComplimentary"].Value);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Shown only after a payment return. The ok or bad style follows paymentOk, and role
        // status lets screen readers announce it politely.
        if (paymentMessage is not null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "an-banner " + (paymentOk ? "ok" : "bad"));
            builder.AddAttribute(20, "role", "status");
            builder.AddContent(21, paymentMessage);
            builder.CloseElement();
        }
        // role alert makes assistive technology announce a failure at once, unlike the status
        // banners.
        if (error is not null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "an-banner bad");
            builder.AddAttribute(24, "role", "alert");
            builder.AddContent(25, error);
            builder.CloseElement();
        }

        // status stays null both while loading and when the load failed with an ApiException; in
        // the second case the error banner shows above the Loading text.
        if (status is null)
        {
            builder.OpenElement(26, "p");
            builder.AddAttribute(27, "class", "an-muted");
            builder.AddContent(28, L["Loading"].Value);
            builder.CloseElement();
        }
        else
        {
            if (status.PastDue)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "an-banner warn");
                builder.AddAttribute(31, "role", "status");
                builder.AddContent(32, L["PlanPastDue"].Value);
                builder.CloseElement();
            }
            // The pattern needs both the cancel flag and a period end date; a pending cancellation
            // without a date shows no banner.
            if (status.CancelAtPeriodEnd && status.CurrentPeriodEnd is { } endsOn)
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "an-banner warn");
                builder.AddAttribute(35, "role", "status");
                // The UTC instant is turned into local time and the short date pattern of the
                // current culture, then placed into the {0} slot of the localized template.
                builder.AddContent(36, string.Format(CultureInfo.CurrentCulture, L["PlanEndsOn"].Value, endsOn.ToLocalTime().ToString("d")));
                builder.CloseElement();
            }

            // Utilisation
            builder.OpenElement(37, "section");
            builder.AddAttribute(38, "class", "an-card an-stack");
            builder.AddAttribute(39, "aria-labelledby", "usage-title");
            builder.OpenElement(40, "h2");
            builder.AddAttribute(41, "id", "usage-title");
            builder.AddAttribute(42, "class", "an-h2");
            builder.AddContent(43, L["PlanUsage"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n            ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "an-meters");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "an-meter");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "an-meter-head");
            builder.OpenElement(51, "span");
            builder.AddContent(52, L["PlanAiActions"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                        ");
            builder.OpenElement(54, "strong");
            // When the workspace uses its own AI provider the count is replaced by a label, and
            // the bar and reset note below are skipped.
            builder.AddContent(55, status.Usage.OwnAiProvider
                ? L["PlanOwnAi"].Value
                : $"{status.Usage.AiActionsUsed} / {status.Usage.AiActionsLimit}");
            builder.CloseElement();
            builder.CloseElement();
            if (!status.Usage.OwnAiProvider)
            {
                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "an-meter-bar");
                builder.AddAttribute(58, "role", "meter");
                builder.AddAttribute(59, "aria-valuemin", "0");
                // The AI meter reports raw counts to assistive technology, while its width uses
                // Percent. Example: 7 used of 20 gives aria-valuenow 7 and a width of 35%.
                builder.AddAttribute(60, "aria-valuemax", status.Usage.AiActionsLimit);
                builder.AddAttribute(61, "aria-valuenow", status.Usage.AiActionsUsed);
                builder.AddAttribute(62, "aria-label", L["PlanAiActions"].Value);
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "style", "width: " + Percent(status.Usage.AiActionsUsed, status.Usage.AiActionsLimit) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(65, "\n                        ");
                builder.OpenElement(66, "span");
                builder.AddAttribute(67, "class", "an-muted sm");
                builder.AddContent(68, L["PlanAiResets"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                ");

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "an-meter");
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "an-meter-head");
            builder.OpenElement(74, "span");
            builder.AddContent(75, L["PlanStorage"].Value);
            builder.CloseElement();
            builder.OpenElement(76, "strong");
            builder.AddContent(77, Size(status.Usage.StorageUsedBytes));
            builder.AddContent(78, " / ");
            builder.AddContent(79, Size(status.Usage.StorageLimitBytes));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n                    ");
            // Computed once so the bar width and aria-valuenow agree. This meter reports on a 0 to
            // 100 scale because its raw values are byte counts, unlike the AI and member meters.
            var storagePercent = Percent(status.Usage.StorageUsedBytes, status.Usage.StorageLimitBytes);
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "an-meter-bar");
            builder.AddAttribute(83, "role", "meter");
            builder.AddAttribute(84, "aria-valuemin", "0");
            builder.AddAttribute(85, "aria-valuemax", "100");
            builder.AddAttribute(86, "aria-valuenow", storagePercent);
            builder.AddAttribute(87, "aria-label", L["PlanStorage"].Value);
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "style", "width: " + storagePercent + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n                ");

            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "an-meter");
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "an-meter-head");
            builder.OpenElement(95, "span");
            builder.AddContent(96, L["Members"].Value);
            builder.CloseElement();
            builder.OpenElement(97, "strong");
            builder.AddContent(98, status.Usage.Members);
            builder.AddContent(99, " / ");
            builder.AddContent(100, status.Usage.MembersLimit);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n                    ");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "an-meter-bar");
            builder.AddAttribute(104, "role", "meter");
            builder.AddAttribute(105, "aria-valuemin", "0");
            builder.AddAttribute(106, "aria-valuemax", status.Usage.MembersLimit);
            builder.AddAttribute(107, "aria-valuenow", status.Usage.Members);
            builder.AddAttribute(108, "aria-label", L["Members"].Value);
            builder.OpenElement(109, "span");
            // Percent caps the width, so 12 members against a limit of 10 gives 120, drawn as
            // 100%, while the text still reads 12 / 10.
            builder.AddAttribute(110, "style", "width: " + Percent(status.Usage.Members, status.Usage.MembersLimit) + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Abonnement en cours
            if (status.Source == PlanSourceDto.Paid && status.CanManage)
            {
                builder.OpenElement(111, "section");
                builder.AddAttribute(112, "class", "an-card an-stack");
                builder.AddAttribute(113, "aria-labelledby", "sub-title");
                builder.OpenElement(114, "h2");
                builder.AddAttribute(115, "id", "sub-title");
                builder.AddAttribute(116, "class", "an-h2");
                builder.AddContent(117, L["PlanSubscription"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n                ");
                builder.OpenElement(119, "p");
                builder.AddAttribute(120, "class", "an-muted");
                // The billing line follows the subscription's own period, not the period toggle in
                // the offers card.
                var billedKey = status.Period == BillingPeriodDto.Yearly ? "PlanBilledYearly" : "PlanBilledMonthly";
                // A missing period end is shown as an em dash instead of a date.
                builder.AddContent(121, string.Format(CultureInfo.CurrentCulture, L[billedKey].Value,
                    status.CurrentPeriodEnd?.ToLocalTime().ToString("d") ?? "—"));
                builder.CloseElement();

                // The seat editor exists only for Team, the single tier this page prices per seat.
                if (status.Tier == PlanTierDto.Team)
                {
                    builder.OpenElement(122, "div");
                    builder.AddAttribute(123, "class", "an-row an-wrap");
                    builder.OpenElement(124, "label");
                    builder.AddAttribute(125, "class", "an-field");
                    builder.OpenElement(126, "span");
                    builder.AddContent(127, L["PlanSeats"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(128, "\n                            ");
                    builder.OpenElement(129, "input");
                    builder.AddAttribute(130, "class", "an-input");
                    builder.AddAttribute(131, "type", "number");
                    builder.AddAttribute(132, "min", "3");
                    builder.AddAttribute(133, "max", "1000");
                    // The value is written and parsed with the invariant culture, so the number
                    // round-trips without locale-specific separators.
                    builder.AddAttribute(134, "value", BindConverter.FormatValue(seats, CultureInfo.InvariantCulture));
                    // The binder writes into the shared seats field, the same one the offer card
                    // input, Total and the change-seats request use.
                    builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => seats = value, seats, CultureInfo.InvariantCulture));
                    // Marks value as the attribute the onchange binder updates, so the renderer
                    // keeps the input's DOM value in step with seats when diffing.
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(136, "\n                        ");
                    builder.OpenElement(137, "button");
                    builder.AddAttribute(138, "type", "button");
                    builder.AddAttribute(139, "class", "an-btn");
                    builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeSeatsAsync));
                    // Blazor drops the attribute when the expression is false. Example: with 8
                    // seats paid and 8 in the input the button stays disabled, and typing 10
                    // enables it.
                    builder.AddAttribute(141, "disabled", busy || seats == status.Seats);
                    builder.AddContent(142, L["PlanApplySeats"].Value);
                    builder.CloseElement();
                    // A seat change the server has not yet applied is reported with its count next
                    // to the button.
                    if (status.PendingSeats is { } pendingSeats)
                    {
                        builder.OpenElement(143, "span");
                        builder.AddAttribute(144, "class", "an-muted sm");
                        builder.AddContent(145, string.Format(CultureInfo.CurrentCulture, L["PlanPendingSeats"].Value, pendingSeats));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(146, "\n                    ");
                    builder.OpenElement(147, "p");
                    builder.AddAttribute(148, "class", "an-muted sm");
                    builder.AddContent(149, L["PlanSeatsHint"].Value);
                    builder.CloseElement();
                }

                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "an-row");
                // Exactly one branch renders: resume for a subscription set to end, the
                // confirmation pair once cancel was clicked, or the first cancel button.
                if (status.CancelAtPeriodEnd)
                {
                    builder.OpenElement(152, "button");
                    builder.AddAttribute(153, "type", "button");
                    builder.AddAttribute(154, "class", "an-btn primary");
                    builder.AddAttribute(155, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResumeAsync));
                    builder.AddAttribute(156, "disabled", busy);
                    builder.AddContent(157, L["PlanResume"].Value);
                    builder.CloseElement();
                }
                else if (confirmCancel)
                {
                    builder.OpenElement(158, "span");
                    builder.AddContent(159, L["PlanCancelConfirm"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(160, "\n                        ");
                    builder.OpenElement(161, "button");
                    builder.AddAttribute(162, "type", "button");
                    builder.AddAttribute(163, "class", "an-btn danger sm");
                    builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
                    builder.AddAttribute(165, "disabled", busy);
                    builder.AddContent(166, L["PlanCancel"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(167, "\n                        ");
                    builder.OpenElement(168, "button");
                    builder.AddAttribute(169, "type", "button");
                    builder.AddAttribute(170, "class", "an-btn sm");
                    // Dismissing only clears the flag; no API call is made.
                    builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmCancel = false));
                    builder.AddContent(172, L["Cancel"].Value);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(173, "button");
                    builder.AddAttribute(174, "type", "button");
                    builder.AddAttribute(175, "class", "an-btn");
                    // The first click only arms the confirmation; the actual cancellation runs
                    // from the confirm button through CancelAsync.
                    builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmCancel = true));
                    builder.AddContent(177, L["PlanCancel"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Offres
            if (status.Tier == PlanTierDto.Free || status.Source == PlanSourceDto.Complimentary)
            {
                builder.OpenElement(178, "section");
                builder.AddAttribute(179, "class", "an-card an-stack");
                builder.AddAttribute(180, "aria-labelledby", "offers-title");
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "an-row an-wrap");
                builder.OpenElement(183, "h2");
                builder.AddAttribute(184, "id", "offers-title");
                builder.AddAttribute(185, "class", "an-h2");
                builder.AddAttribute(186, "style", "margin-right: auto");
                builder.AddContent(187, L["PlanChoose"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(188, "\n                    ");
                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "class", "an-seg");
                builder.AddAttribute(191, "role", "group");
                builder.AddAttribute(192, "aria-label", L["PlanPeriod"].Value);
                builder.OpenElement(193, "button");
                builder.AddAttribute(194, "type", "button");
                builder.AddAttribute(195, "aria-pressed", period == BillingPeriodDto.Monthly ? "true" : "false");
                builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => period = BillingPeriodDto.Monthly));
                builder.AddContent(197, L["PlanMonthly"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(198, "\n                        ");
                builder.OpenElement(199, "button");
                builder.AddAttribute(200, "type", "button");
                builder.AddAttribute(201, "aria-pressed", period == BillingPeriodDto.Yearly ? "true" : "false");
                builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => period = BillingPeriodDto.Yearly));
                builder.AddContent(203, L["PlanYearly"].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(204, "\n                ");

                builder.OpenElement(205, "div");
                builder.AddAttribute(206, "class", "an-offers");
                // Only the Free offer and the UpgradeTier offer are listed. Example: a personal
                // workspace sees Free and Pro, any other sees Free and Team, and other offers in
                // the list are never shown.
                foreach (var offer in status.Offers.Where(o => o.Tier == PlanTierDto.Free || o.Tier == UpgradeTier))
                {
                    // isTeam switches the labels to per-seat wording and adds the seat input in
                    // the purchase area.
                    var isTeam = offer.Tier == PlanTierDto.Team;
                    builder.OpenElement(207, "article");
                    // The offer matching the current tier gets the current class; it also gets no
                    // purchase controls further down.
                    builder.AddAttribute(208, "class", "an-offer " + (offer.Tier == status.Tier ? "current" : null));
                    builder.OpenElement(209, "h3");
                    builder.AddContent(210, L["Plan_" + offer.Tier].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(211, "\n                            ");
                    builder.OpenElement(212, "div");
                    builder.AddAttribute(213, "class", "an-offer-price");
                    if (offer.Tier == PlanTierDto.Free)
                    {
                        // The Free card shows a fixed zero price and never reads the offer's price
                        // fields.
                        builder.AddMarkupContent(214, "<strong>0 €</strong>");
                    }
                    else
                    {
                        builder.OpenElement(215, "strong");
                        // The period toggle picks which price field is formatted, so switching it
                        // redraws every paid card.
                        builder.AddContent(216, Price(period == BillingPeriodDto.Yearly ? offer.YearlyPriceCents : offer.MonthlyPriceCents));
                        builder.CloseElement();
                        builder.AddMarkupContent(217, "\n                                    ");
                        // The Team unit labels say per seat, while the other tiers show a flat
                        // price per month or per year.
                        var unitKey = isTeam
                            ? period == BillingPeriodDto.Yearly ? "PlanPerSeatYear" : "PlanPerSeatMonth"
                            : period == BillingPeriodDto.Yearly ? "PlanPerYear" : "PlanPerMonth";
                        builder.OpenElement(218, "span");
                        builder.AddAttribute(219, "class", "an-muted");
                        builder.AddContent(220, L[unitKey].Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(221, "\n                            ");
                    builder.OpenElement(222, "ul");
                    builder.OpenElement(223, "li");
                    // Every tier takes its count from AiActionsPerSeat; only the label key
                    // changes, to the per-seat wording for Team.
                    builder.AddContent(224, string.Format(CultureInfo.CurrentCulture,
                        L[isTeam ? "PlanAiPerSeat" : "PlanAiPerMonth"].Value, offer.AiActionsPerSeat));
                    builder.CloseElement();
                    builder.AddMarkupContent(225, "\n                                ");
                    builder.OpenElement(226, "li");
                    builder.AddContent(227, string.Format(CultureInfo.CurrentCulture,
                        L[isTeam ? "PlanStoragePerSeat" : "PlanStorageTotal"].Value, Size(offer.StorageBytesPerSeat)));
                    builder.CloseElement();
                    if (offer.AdvancedAiModel)
                    {
                        builder.OpenElement(228, "li");
                        builder.AddContent(229, L["PlanAdvancedModel"].Value);
                        builder.CloseElement();
                    }
                    if (offer.Integrations)
                    {
                        builder.OpenElement(230, "li");
                        builder.AddContent(231, L["PlanIntegrations"].Value);
                        builder.CloseElement();
                    }
                    if (offer.TeamSmtp)
                    {
                        builder.OpenElement(232, "li");
                        builder.AddContent(233, L["PlanTeamSmtp"].Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Purchase controls appear only on paid offers other than the current tier.
                    if (offer.Tier != PlanTierDto.Free && offer.Tier != status.Tier)
                    {
                        // Checks run in order and the first match wins. Example: an owner on
                        // desktop with payments enabled still sees only the buy-on-web note.
                        if (Shell.IsDesktop)
                        {
                            builder.OpenElement(234, "p");
                            builder.AddAttribute(235, "class", "an-muted sm");
                            builder.AddContent(236, L["PlanBuyOnWeb"].Value);
                            builder.CloseElement();
                        }
                        else if (!status.CanManage)
                        {
                            builder.OpenElement(237, "p");
                            builder.AddAttribute(238, "class", "an-muted sm");
                            builder.AddContent(239, L["OwnerOnlySettings"].Value);
                            builder.CloseElement();
                        }
                        else if (!status.PaymentsEnabled)
                        {
                            builder.OpenElement(240, "p");
                            builder.AddAttribute(241, "class", "an-muted sm");
                            builder.AddContent(242, L["PlanPaymentsSoon"].Value);
                            builder.CloseElement();
                        }
                        else
                        {
                            if (isTeam)
                            {
                                builder.OpenElement(243, "label");
                                builder.AddAttribute(244, "class", "an-field");
                                builder.OpenElement(245, "span");
                                builder.AddContent(246, L["PlanSeats"].Value);
                                builder.CloseElement();
                                builder.AddMarkupContent(247, "\n                                            ");
                                builder.OpenElement(248, "input");
                                builder.AddAttribute(249, "class", "an-input");
                                builder.AddAttribute(250, "type", "number");
                                // The minimum is the larger of the offer's MinSeats and the
                                // current member count. Example: MinSeats 3 with 5 members gives
                                // 5.
                                builder.AddAttribute(251, "min", Math.Max(offer.MinSeats, status.Usage.Members));
                                builder.AddAttribute(252, "max", "1000");
                                builder.AddAttribute(253, "value", BindConverter.FormatValue(seats, CultureInfo.InvariantCulture));
                                builder.AddAttribute(254, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => seats = value, seats, CultureInfo.InvariantCulture));
                                builder.SetUpdatesAttributeName("value");
                                builder.CloseElement();
                                builder.CloseElement();
                            }
                            builder.OpenElement(255, "p");
                            builder.AddAttribute(256, "class", "an-muted sm");
                            // The second figure is Total raised by a fifth with integer
                            // arithmetic, so it truncates. Example: 4 seats at 1,000 cents gives
                            // 4,000 and 4,800, shown as 40 € and 48 €; a total of 999 gives 1,198.
                            builder.AddContent(257, string.Format(CultureInfo.CurrentCulture, L["PlanTotal"].Value,
                                Price(Total(offer)), Price(Total(offer) * 120 / 100)));
                            builder.CloseElement();
                            builder.AddMarkupContent(258, "\n                                    ");
                            builder.OpenElement(259, "button");
                            builder.AddAttribute(260, "type", "button");
                            builder.AddAttribute(261, "class", "an-btn primary");
                            // A foreach variable is fresh on each iteration, so every button's
                            // lambda checks out its own offer.
                            builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckoutAsync(offer)));
                            builder.AddAttribute(263, "disabled", busy);
                            builder.AddContent(264, string.Format(CultureInfo.CurrentCulture, L["PlanUpgradeTo"].Value, L["Plan_" + offer.Tier].Value));
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(265, "\n                ");
                builder.OpenElement(266, "p");
                builder.AddAttribute(267, "class", "an-muted sm");
                // The legal note closes the offers card whatever the purchase state of each offer.
                builder.AddContent(268, L["PlanLegal"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Factures
            if (status.Invoices.Count > 0 && status.CanManage)
            {
                builder.OpenElement(269, "section");
                builder.AddAttribute(270, "class", "an-card an-table-wrap");
                builder.AddAttribute(271, "aria-labelledby", "invoices-title");
                builder.OpenElement(272, "h2");
                builder.AddAttribute(273, "id", "invoices-title");
                builder.AddAttribute(274, "class", "an-h2 an-pad");
                builder.AddContent(275, L["PlanInvoices"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(276, "\n                ");
                builder.OpenElement(277, "table");
                builder.AddAttribute(278, "class", "an-table");
                builder.OpenElement(279, "thead");
                builder.OpenElement(280, "tr");
                builder.OpenElement(281, "th");
                builder.AddAttribute(282, "scope", "col");
                builder.AddContent(283, L["PlanInvoiceNumber"].Value);
                builder.CloseElement();
                builder.OpenElement(284, "th");
                builder.AddAttribute(285, "scope", "col");
                builder.AddContent(286, L["AdminDate"].Value);
                builder.CloseElement();
                builder.OpenElement(287, "th");
                builder.AddAttribute(288, "scope", "col");
                builder.AddContent(289, L["PlanInvoiceLabel"].Value);
                builder.CloseElement();
                builder.OpenElement(290, "th");
                builder.AddAttribute(291, "scope", "col");
                builder.AddContent(292, L["PlanInvoiceAmount"].Value);
                builder.CloseElement();
                // An empty header cell sits over the column of invoice links.
                builder.AddMarkupContent(293, "<th scope=\"col\"></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(294, "\n                    ");
                builder.OpenElement(295, "tbody");
                // Rows follow the order of status.Invoices as received.
                foreach (var invoice in status.Invoices)
                {
                    builder.OpenElement(296, "tr");
                    builder.OpenElement(297, "td");
                    builder.AddContent(298, invoice.Number);
                    builder.CloseElement();
                    builder.AddMarkupContent(299, "\n                                ");
                    builder.OpenElement(300, "td");
                    // Issue dates use local time and the current culture's short date pattern,
                    // like the banners above.
                    builder.AddContent(301, invoice.IssuedAt.ToLocalTime().ToString("d"));
                    builder.CloseElement();
                    builder.AddMarkupContent(302, "\n                                ");
                    builder.OpenElement(303, "td");
                    builder.AddContent(304, invoice.Description);
                    builder.CloseElement();
                    builder.AddMarkupContent(305, "\n                                ");
                    builder.OpenElement(306, "td");
                    // Amounts go through Price, so whole euros drop the decimals.
                    builder.AddContent(307, Price(invoice.AmountTtcCents));
                    builder.CloseElement();
                    builder.AddMarkupContent(308, "\n                                ");
                    builder.OpenElement(309, "td");
                    builder.OpenElement(310, "a");
                    // target _blank opens the invoice in a new tab, and rel noopener keeps that
                    // tab from reaching this window through window.opener.
                    builder.AddAttribute(311, "href", InvoiceLinks.Url(invoice.Id));
                    builder.AddAttribute(312, "target", "_blank");
                    builder.AddAttribute(313, "rel", "noopener");
                    builder.AddContent(314, L["PlanInvoiceOpen"].Value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The confirmation runs before the load, so the status read next is fetched after the
        // payment has been confirmed.
        if (PaymentId is { } paymentId)
            await RunAsync(async () =>
            {
                var confirmed = await BillingApi.ConfirmAsync(paymentId);
                // Only the Paid state counts as success; any other state shows the returned
                // message in the bad style.
                paymentOk = confirmed.State == PaymentStateDto.Paid;
                paymentMessage = confirmed.Message;
            });
        // The load still runs when confirmation failed, because RunAsync absorbs ApiException; it
        // also clears any error the confirmation left.
        await RunAsync(LoadAsync);
    }

    private async Task LoadAsync()
    {
        // A failing call leaves status and seats unchanged, since the exception skips the seat
        // line.
        status = await BillingApi.GetAsync();
        // The starting seat count is the largest of 3, the current member count and, on Team
        // only, the seats already paid. Example: 5 members on Team with 8 seats gives 8; 2
        // members on Free gives 3. This keeps the seat inputs from offering fewer seats than
        // people already in the workspace.
        seats = Math.Max(Math.Max(3, status.Usage.Members), status.Tier == PlanTierDto.Team ? status.Seats : 0);
    }

    /// <summary>
    /// Gives the amount in cents for the chosen period and mirrors the quantity rule CheckoutAsync
    /// sends, so the shown total and the ordered quantity agree.
    /// </summary>
    private long Total(PlanOfferDto offer)
    {
        // Uses the page's current period, not the subscription's, so the total follows the toggle.
        var price = period == BillingPeriodDto.Yearly ? offer.YearlyPriceCents : offer.MonthlyPriceCents;
        // Only Team is priced per seat; every other tier counts as one unit. Example: 1,000
        // cents per seat each month with 4 seats gives 4,000 cents.
        return price * (offer.Tier == PlanTierDto.Team ? seats : 1);
    }

    /// <summary>
    /// Sends the tier, the toggled period and a quantity of seats for Team or 1 otherwise, then
    /// moves the browser to the checkout URL the API returns.
    /// </summary>
    private Task CheckoutAsync(PlanOfferDto offer) => RunAsync(async () =>
    {
        var checkout = await BillingApi.CheckoutAsync(new CheckoutRequest(
            offer.Tier,
            period,
            offer.Tier == PlanTierDto.Team ? seats : 1));
        // forceLoad asks for a full browser navigation instead of in-app routing; the absolute
        // form of the URL is passed.
        Navigation.NavigateTo(checkout.RedirectUrl.AbsoluteUri, forceLoad: true);
    });

    /// <summary>
    /// status is replaced by the response; if its Seats matches the input, the apply button
    /// disables again.
    /// </summary>
    private Task ChangeSeatsAsync() => RunAsync(async () => status = await BillingApi.ChangeSeatsAsync(new(seats)));
    /// <summary>
    /// The confirmation is closed before the call, so it stays closed even when the call fails and
    /// the error banner shows.
    /// </summary>
    private Task CancelAsync() => RunAsync(async () => { confirmCancel = false; status = await BillingApi.CancelAsync(); });
    /// <summary>
    /// On success the returned status drives the subscription card again, which picks its button
    /// from CancelAtPeriodEnd.
    /// </summary>
    private Task ResumeAsync() => RunAsync(async () => status = await BillingApi.ResumeAsync());

    /// <summary>
    /// Shared wrapper for every API action: it marks the page busy, runs the action and turns an
    /// ApiException into the error banner.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Blazor renders when an event handler first awaits an incomplete task, so the disabled
        // buttons appear while the call is pending.
        busy = true;
        error = null;
        // Only ApiException is caught; any other exception propagates after finally has reset
        // busy.
        try { await action(); }
        catch (ApiException ex) { error = ex.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Formats a cent amount as euros in the current culture.
    /// </summary>
    private static string Price(long cents)
    {
        var euros = cents / 100m;
        // Whole amounts drop the decimals: 4,000 cents gives "40 €" and 4,050 gives "40.50 €", or
        // "40,50 €" in a comma-decimal culture. The "0" pattern adds no thousands separators.
        return euros.ToString(cents % 100 == 0 ? "0" : "0.00", CultureInfo.CurrentCulture) + " €";
    }

    /// <summary>
    /// Returns 0 when limit is zero or less, otherwise rounds and caps at 100. Math.Round rounds
    /// halves to even: 1 of 8 gives 12.5, then 12, and 3 of 8 gives 37.5, then 38.
    /// </summary>
    private static int Percent(long used, long limit) => limit > 0 ? (int)Math.Min(100, Math.Round(used * 100d / limit)) : 0;

    /// <summary>
    /// Below 1 GiB sizes are rounded up to whole MiB: 0 bytes gives "0 Mo", 1 byte "1 Mo" and
    /// 1,048,577 bytes "2 Mo". From 1 GiB they show GiB with at most one decimal: exactly 1 GiB
    /// gives "1 Go" and 1.5 GiB "1.5 Go".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024L * 1024 * 1024 => Math.Ceiling(bytes / 1048576d).ToString("0", CultureInfo.CurrentCulture) + " Mo",
        _ => (bytes / 1073741824d).ToString("0.#", CultureInfo.CurrentCulture) + " Go",
    };
}
