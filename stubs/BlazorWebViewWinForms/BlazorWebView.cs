// Stand-in for Microsoft.AspNetCore.Components.WebView.WindowsForms (not served by the package feed).
// Only the members Lanverex.App's MainForm, CustomerDisplayForm and Program use: the BlazorWebView control
// (HostPage, Services, StartPath, RootComponents, BlazorWebViewInitialized) and AddWindowsFormsBlazorWebView.
// It hosts a real WebView2 control, starts its CoreWebView2, raises BlazorWebViewInitialized and opens the
// host page at StartPath; it does not render the Razor root components (the real package does that).
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Web.WebView2.WinForms;

namespace Microsoft.AspNetCore.Components.WebView
{
    /// <summary>Raised once the WebView2 behind a BlazorWebView has started.</summary>
    public sealed class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public WebView2 WebView { get; init; } = default!;
    }
}

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms
{
    /// <summary>A Razor component to mount at a CSS selector of the host page.</summary>
    public sealed record RootComponent(string Selector, Type ComponentType);

    public sealed class RootComponentsCollection : List<RootComponent>
    {
        public void Add<TComponent>(string selector) where TComponent : IComponent
            => Add(new RootComponent(selector, typeof(TComponent)));
    }

    public class BlazorWebView : Control
    {
        private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };

        public BlazorWebView() => Controls.Add(_webView);

        /// <summary>Path of the host page (relative to the application folder).</summary>
        public string? HostPage { get; set; }

        public IServiceProvider Services { get; set; } = default!;

        public string StartPath { get; set; } = "/";

        public RootComponentsCollection RootComponents { get; } = new();

        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        protected override async void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            await _webView.EnsureCoreWebView2Async();
            BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs { WebView = _webView });
            if (HostPage is null)
                return;
            var folder = Path.GetDirectoryName(Path.GetFullPath(HostPage, AppContext.BaseDirectory))!;
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping("0.0.0.1", folder,
                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.Navigate("https://0.0.0.1/" + Path.GetFileName(HostPage) + "#" + StartPath);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _webView.Dispose();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Nothing to register for the stand-in: the control takes its services from BlazorWebView.Services.</summary>
        public static IServiceCollection AddWindowsFormsBlazorWebView(this IServiceCollection services) => services;
    }
}
