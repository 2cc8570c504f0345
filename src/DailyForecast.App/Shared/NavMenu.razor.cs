/*
 * Builds the sidebar's render tree by hand: a brand bar with a collapse toggle, a fixed list of
 * navigation links and, for trial licences only, a promotion banner. OnInitializedAsync fetches
 * the first promotion, then starts a 30-minute PeriodicTimer. The timer's background loop
 * refetches once nextPromotionCheckUtc has passed and re-renders through InvokeAsync. The loop and
 * rendering share promotion and nextPromotionCheckUtc. Dispose cancels the shared token and
 * disposes the timer, which ends the loop.
 */
using DailyForecast.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using SolvoVik.Licensing.Application;
using DailyForecast.App.Licensing;

namespace DailyForecast.App.Shared;

public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name added to every element and markup string emitted below, so all of them carry
    /// the same marker.
    /// </summary>
    private const string ScopeAttribute = "b-5a5pu8jhpd";

    /// <summary>
    /// Array order is the on-screen order. Only the root entry sets Match, because with prefix
    /// matching "/" would mark Dashboard active on every page.
    /// </summary>
    private static readonly NavItem[] NavItems =
    {
        new("/", "oi-home", "Dashboard", NavLinkMatch.All),
        new("/organisations", "oi-people", "Profiles"),
        new("/plans", "oi-spreadsheet", "Plans"),
        new("/scenario", "oi-fork", "Scenarios"),
        new("/regular-payments", "oi-layers", "Regular Payments"),
        new("/accounts", "oi-briefcase", "Accounts/Pots"),
        new("/timeline", "oi-calendar", "Timeline"),
        new("/cash-flow", "oi-graph", "Cash Flow"),
        new("/reports", "oi-document", "Reports"),
        new("/audit-log", "oi-list-rich", "Audit Log"),
        new("/settings", "oi-cog", "Settings"),
    };

    private PromotionDto? promotion;
    private PeriodicTimer? promotionTimer;
    private CancellationTokenSource? promotionCancellation;
    /// <summary>
    /// A returned promotion waits 4 hours before the next check. No promotion, a failure or a
    /// non-trial licence waits 24 hours.
    /// </summary>
    private static readonly TimeSpan PromotionRefreshInterval = TimeSpan.FromHours(4);
    private static readonly TimeSpan EmptyPromotionBackoff = TimeSpan.FromHours(24);

    [Inject] private DailyForecast.Infrastructure.ForecastWorkspaceStore Store { get; set; } = default!;
    [Inject] private PromotionClient Promotions { get; set; } = default!;
    [Inject] private ILicenceFeatureService Licence { get; set; } = default!;

    private bool collapseNavMenu = true;
    /// <summary>
    /// MinValue makes the first check due at once.
    /// </summary>
    private DateTime nextPromotionCheckUtc = DateTime.MinValue;

    private string? NavMenuCssClass => collapseNavMenu ? "collapse" : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals for each source position, so render diffing can
        // match frames between renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid");
        builder.AddAttribute(5, ScopeAttribute);
        builder.AddMarkupContent(6, "<a class=\"navbar-brand brand-logo-link\" href aria-label=\"DailyForecast dashboard\" " + ScopeAttribute + "><img class=\"brand-logo\" src=\"icons/dailyforecast-sidebar.png\" alt=\"DailyForecast\" " + ScopeAttribute + "></a>");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "title", "Navigation menu");
        builder.AddAttribute(9, "class", "navbar-toggler");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleNavMenu));
        builder.AddAttribute(11, ScopeAttribute);
        builder.AddMarkupContent(12, "<span class=\"navbar-toggler-icon\" " + ScopeAttribute + "></span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        // Expanded, the class is just " nav-scrollable". Collapsed, it is "collapse
        // nav-scrollable".
        builder.AddAttribute(14, "class", NavMenuCssClass + " nav-scrollable");
        builder.AddAttribute(15, ScopeAttribute);
        builder.OpenElement(16, "nav");
        builder.AddAttribute(17, "class", "flex-column");
        builder.AddAttribute(18, ScopeAttribute);
        foreach (var item in NavItems)
        {
            // A region per item lets AddNavItem number its frames from 0 without clashing with the
            // numbers used in this method.
            builder.OpenRegion(19);
            AddNavItem(builder, item);
            builder.CloseRegion();
        }
        builder.CloseElement();

        // The banner sits after the nav inside the scrollable div and renders only while a
        // promotion is held.
        if (promotion != null)
        {
            builder.OpenElement(20, "aside");
            builder.AddAttribute(21, "class", "sidebar-promotion");
            builder.AddAttribute(22, "aria-label", "Promotion");
            builder.AddAttribute(23, ScopeAttribute);
            builder.OpenElement(24, "a");
            builder.AddAttribute(25, "href", promotion.DestinationUrl);
            builder.AddAttribute(26, "target", "_blank");
            builder.AddAttribute(27, "rel", "noopener");
            // href and target open the link in a new tab. The handler only records the click.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TrackPromotionClick));
            builder.AddAttribute(29, ScopeAttribute);
            builder.OpenElement(30, "img");
            builder.AddAttribute(31, "src", promotion.ImageUrl);
            builder.AddAttribute(32, "alt", promotion.AltText);
            builder.AddAttribute(33, ScopeAttribute);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private static void AddNavItem(RenderTreeBuilder builder, NavItem item)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-item px-3");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenComponent<NavLink>(3);
        builder.AddComponentParameter(4, "class", "nav-link");
        builder.AddComponentParameter(5, "href", item.Href);
        // Entries without Match leave NavLink on its default matching.
        if (item.Match is { } match)
        {
            builder.AddComponentParameter(6, "Match", match);
        }
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(8, $"<span class=\"oi {item.Icon}\" aria-hidden=\"true\" {ScopeAttribute}></span> {item.Label}")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // A non-trial licence gets no fetch and no timer, so the banner never renders.
        if (!Licence.IsTrial)
        {
            return;
        }

        promotionCancellation = new CancellationTokenSource();
        await RefreshPromotionAsync(promotionCancellation.Token);
        // Dispose may have run while the first fetch was awaited; then no timer is started.
        if (promotionCancellation.IsCancellationRequested)
        {
            return;
        }
        // The timer ticks every 30 minutes, but fetches are gated by nextPromotionCheckUtc. After
        // a returned promotion the 4-hour delay makes about every eighth tick fetch; after an
        // empty result or failure, about every 48th.
        promotionTimer = new PeriodicTimer(TimeSpan.FromMinutes(30));
        // Not awaited, so initialisation completes. The loop runs until the token is cancelled or
        // the timer is disposed.
        _ = PollPromotionsAsync(promotionCancellation.Token);
    }

    private void ToggleNavMenu()
    {
        collapseNavMenu = !collapseNavMenu;
    }

    private async Task PollPromotionsAsync(CancellationToken cancellationToken)
    {
        if (promotionTimer == null)
        {
            return;
        }

        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed. A cancelled token
            // throws OperationCanceledException instead, which is caught below.
            while (await promotionTimer.WaitForNextTickAsync(cancellationToken))
            {
                if (DateTime.UtcNow >= nextPromotionCheckUtc)
                {
                    await RefreshPromotionAsync(cancellationToken);
                    // The loop runs outside the renderer's context, so the re-render goes through
                    // InvokeAsync.
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is part of normal shutdown.
        }
    }

    private async Task RefreshPromotionAsync(CancellationToken cancellationToken)
    {
        // This is rechecked on each refresh. If the licence is no longer a trial, the banner is
        // cleared and the next check moves 24 hours out.
        if (!Licence.IsTrial)
        {
            promotion = null;
            nextPromotionCheckUtc = DateTime.UtcNow.Add(EmptyPromotionBackoff);
            return;
        }

        try
        {
            var profileType = Store.Organisation.ProfileType.ToString();
            promotion = await Promotions.GetNextAsync(
                Licence.ProductCode,
                Licence.PlanName,
                profileType,
                Licence.MachineSignature,
                cancellationToken);
            nextPromotionCheckUtc = DateTime.UtcNow.Add(promotion == null ? EmptyPromotionBackoff : PromotionRefreshInterval);
        }
        catch
        {
            // Any exception clears the banner instead of keeping the previous promotion and waits
            // the full 24 hours.
            promotion = null;
            nextPromotionCheckUtc = DateTime.UtcNow.Add(EmptyPromotionBackoff);
        }
    }

    private async Task TrackPromotionClick()
    {
        if (promotion == null)
        {
            return;
        }

        try
        {
            // Sends the promotion's id with the same plan, profile type and signature used for
            // fetching.
            await Promotions.TrackClickAsync(
                promotion.Id,
                Licence.PlanName,
                Store.Organisation.ProfileType.ToString(),
                Licence.MachineSignature);
        }
        catch
        {
            // Analytics failures should not block opening the promotion.
        }
    }

    public void Dispose()
    {
        // Cancelling first stops any in-flight fetch and the polling loop. The null checks cover
        // non-trial instances, where neither the token source nor the timer was created.
        promotionCancellation?.Cancel();
        promotionCancellation?.Dispose();
        promotionTimer?.Dispose();
    }

    private sealed record NavItem(string Href, string Icon, string Label, NavLinkMatch? Match = null);
}
