/*
 * Renders the whole HTML document during the server request and passes the client's IP address and
 * user agent to the interactive root as plain string parameters. Routes then cascades them as a
 * fixed ClientInfo around the router, so any page can read them. The HttpContext is read here
 * because only this server render of the document receives it. The page content itself runs
 * interactively on the server, without prerendering.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace MelnoLia.Auth.Example;

/// <summary>
/// The browser's address and user agent, read from the request that opened the page.
/// </summary>
public record ClientInfo(string? IpAddress, string? UserAgent);

/// <summary>
/// The page document. It runs on the server request, so it hands the client's address and agent to
/// the interactive <see cref="Routes"/> as plain parameters.
/// </summary>
public class App : ComponentBase
{
    /// <summary>
    /// Cascaded only while this document renders on the server, which is why the values are copied
    /// out here and not read by the interactive pages.
    /// </summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\"><base href=\"/\"><title>MelnoLia.Auth example</title><link rel=\"stylesheet\" href=\"_content/Radzen.Blazor/css/default.css\">");
        builder.OpenComponent<HeadOutlet>(5);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(6, "body");
        builder.OpenComponent<Routes>(7);
        // With no context or no remote address the parameter is null; with a context but no
        // User-Agent header, the StringValues conversion on the next line gives an empty string
        // rather than null.
        builder.AddComponentParameter(8, nameof(Routes.IpAddress), HttpContext?.Connection.RemoteIpAddress?.ToString());
        builder.AddComponentParameter(9, nameof(Routes.UserAgent), HttpContext?.Request.Headers.UserAgent.ToString());
        // Parameters of an interactive root must be serializable into the page, which is why two
        // strings are passed instead of the HttpContext. Without prerendering, the body holds only
        // a marker until the circuit connects.
        builder.AddComponentRenderMode(new Microsoft.AspNetCore.Components.Web.InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(10, "<script src=\"_content/Radzen.Blazor/Radzen.Blazor.js\"></script><script src=\"_content/MelnoLia.Auth/webauthn.js\"></script><script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>
/// The interactive root: routes to the pages and cascades the <see cref="ClientInfo"/>.
/// </summary>
public class Routes : ComponentBase
{
    /// <summary>
    /// Both come from App's server render and may be null.
    /// </summary>
    [Parameter] public string? IpAddress { get; set; }
    [Parameter] public string? UserAgent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<ClientInfo>>(0);
        // A new ClientInfo is built on each render. IsFixed tells the cascade not to track
        // changes, so consumers keep the value they first received.
        builder.AddComponentParameter(1, "Value", new ClientInfo(IpAddress, UserAgent));
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(4);
            content.AddComponentParameter(5, "AppAssembly", typeof(App).Assembly);
            // The matched RouteData goes to a RouteView, which creates the page type with its
            // route values; no layout is given, so pages render bare.
            content.AddComponentParameter(6, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => route =>
            {
                route.OpenComponent<RouteView>(7);
                route.AddComponentParameter(8, "RouteData", routeData);
                route.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
