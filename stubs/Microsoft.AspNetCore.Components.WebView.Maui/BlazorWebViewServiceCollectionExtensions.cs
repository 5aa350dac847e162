// Stand-in for Microsoft.Extensions.DependencyInjection.BlazorWebViewServiceCollectionExtensions
// (WebView.Maui package, not served here): registers the services a BlazorWebView's components
// run on, from the real Microsoft.AspNetCore.Components.WebView package.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Adds the services of the Blazor web view to the app's services.</summary>
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) =>
        services.AddBlazorWebView();
}
