/*
 * Builds the root render tree by hand, with a cascading authentication state wrapping a Router so
 * every routed page below it can read the signed-in user. Routes are looked up in this assembly
 * and in the shared UI assembly. A match renders through an authorization-aware route view and
 * then gets focus handling, while no match shows the NotFound page.
 */
using Microsoft.AspNetCore.Components;

namespace JalraFen.Desktop.Components;
public class Routes : ComponentBase { protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)    {        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.CascadingAuthenticationState>(0);
        __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.Router>(2);
            __builder2.AddComponentParameter(3, "AppAssembly", typeof(Routes).Assembly);
            // Without the shared UI assembly listed here, pages defined there would not be found
            // and would fall through to the NotFound page.
            __builder2.AddComponentParameter(4, "AdditionalAssemblies", new[] {
                typeof(global::JalraFen.UI.Layout.MainLayout).Assembly
            });
            __builder2.AddComponentParameter(5, "NotFoundPage", typeof(global::JalraFen.UI.Pages.NotFound));
            __builder2.AddAttribute(6, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder3) => {
                __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(7);
                __builder3.AddComponentParameter(8, "RouteData", routeData);
                __builder3.AddComponentParameter(9, "DefaultLayout", typeof(global::JalraFen.UI.Layout.MainLayout));
                // Shown while the authentication state is still being resolved, before either the
                // page or the sign-in screen appears.
                __builder3.AddAttribute(10, "Authorizing", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddMarkupContent(11, "<p class=\"an-muted\" style=\"padding: 24px\">JalraFen…</p>");
                }
                ));
                // The context argument is unused, so any route the user is not authorized to see
                // renders the sign-in screen in place, with no redirect.
                __builder3.AddAttribute(12, "NotAuthorized", (global::Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder4) => {
                    __builder4.OpenComponent<JalraFen.Desktop.Components.SignInScreen>(13);
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(14, "\r\n            ");
                // Sits beside the route view so that after each navigation, focus moves to the
                // first h1 on the new page.
                __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(15);
                __builder3.AddComponentParameter(16, "RouteData", routeData);
                __builder3.AddComponentParameter(17, "Selector", "h1");
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
__builder.CloseComponent();
    }
}
