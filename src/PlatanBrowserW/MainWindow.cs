/*
 * Runs a tabbed browser window in which each tab is a Pivot item whose header is a panel holding a
 * title text block and whose content is a WebView2. Tab URLs are read from a JSON file when the
 * window is built and written back when it closes, and errors in either step are swallowed. One
 * navigation-completed handler serves every tab: it finds the tab by matching its WebView2, puts a
 * shortened page title in the header and updates the address bar for the selected tab. Toolbar
 * handlers act on whatever WebView2 the selected tab holds.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;

namespace PlatanBrowserW
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved against the app's base directory rather than the working directory, so the same
        /// file is read at start and written on close.
        /// </summary>
        private readonly string tabsFile = Path.Combine(AppContext.BaseDirectory, "tabs.json");

        public MainWindow()
        {
            this.InitializeComponent();
            ExtendsContentIntoTitleBar = true;
            // RestoreTabs is async void and the constructor does not wait for it, so tabs may be
            // added after the window is shown.
            RestoreTabs();
            this.SetTitle();
            this.AppWindow.SetIcon("icon.ico");
            this.Closed +=OnClosed;
        }

        void OnClosed(object sender, WindowEventArgs args)
        {
            SaveTabs();
        }

        /// <summary>
        /// Completes once the tab is in the Pivot, so tabs restored in a loop keep the file's order.
        /// </summary>
        private async Task AddNewTab(string url)
        {
            // The core is initialized before Source is set and before the tab is added, so a tab
            // only appears once its browser is ready.
            var webView = new WebView2
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            await webView.EnsureCoreWebView2Async();

            webView.Source = new Uri(url);
            webView.NavigationCompleted += WebView_NavigationCompleted;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            // A placeholder that WebView_NavigationCompleted replaces; that handler expects this
            // TextBlock to be the header panel's first child.
            var title = new TextBlock
            {
                Text = "Загрузка...",
                Margin = new Thickness(0, 0, 5, 0)
            };

            header.Children.Add(title);

            var tab = new PivotItem
            {
                Header = header,
                Content = webView
            };

            BrowserTabs.Items.Add(tab);

            BrowserTabs.SelectedItem = tab;
        }

        /// <summary>
        /// Matches the tab by reference on its content; if no tab holds the view, including a null
        /// view, nothing is removed, and removing the last tab leaves the Pivot empty.
        /// </summary>
        private void CloseTab(WebView2 webView)
        {
            var tab = BrowserTabs.Items.OfType<PivotItem>()
                        .FirstOrDefault(i => i.Content == webView);
            if (tab != null)
            {
                BrowserTabs.Items.Remove(tab);
            }
        }

        private async void RestoreTabs()
        {
            try
            {
                if (File.Exists(tabsFile))
                {
                    string json = File.ReadAllText(tabsFile);
                    var urls = JsonSerializer.Deserialize<List<string>>(json);
                    // A file holding JSON null gives a null list, so the foreach throws into the
                    // empty catch and control goes on to the start-tab check.
                    foreach (var url in urls)
                    {
                        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                            await AddNewTab(uri.ToString());
                    }
                }
            } catch (Exception) { }
            // Each restored tab is already in the Pivot here, so the start tab is added only when
            // none was restored.
            if (BrowserTabs.Items.Count == 0)
                await AddStartTab();
        }

        private void SaveTabs()
        {
            try
            {
                // Only each view's current Source is saved, so a tab comes back as its current
                // page without its history, and views with no Source are left out.
                var urls = BrowserTabs.Items
                  .OfType<PivotItem>()
                  .Select(i => (i.Content as WebView2)?.Source?.ToString())
                  .Where(url => !string.IsNullOrEmpty(url))
                  .ToList();
                // Any exception is swallowed, so a failed write does not interrupt closing the
                // window.
                File.WriteAllText(tabsFile, JsonSerializer.Serialize(urls));
            } catch (Exception) { }
        }

        /// <summary>
        /// Builds a tab the same way as AddNewTab, but loads the bundled start page as an inline
        /// string and navigates in response to messages that page posts.
        /// </summary>
        private async Task AddStartTab()
        {
            var webView = new WebView2
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            await webView.EnsureCoreWebView2Async();

            webView.WebMessageReceived += (sender, args) =>
            {
                string url;
                // A message that is not a string makes the getter throw; it is ignored too.
                try { url = args.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
                if (!string.IsNullOrWhiteSpace(url) &&
                    Uri.TryCreate(url, UriKind.Absolute, out var target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    sender.Source = target;
                }
            };

            // Read on each call, so a missing or unreadable start.html makes this method throw
            // after the view was created but before the tab is added.
            var startPageContent = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "start.html"));
            webView.NavigateToString(startPageContent);
            webView.NavigationCompleted += WebView_NavigationCompleted;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            var title = new TextBlock
            {
                Text = "Home",
                Margin = new Thickness(0, 0, 5, 0)
            };

            header.Children.Add(title);

            var tab = new PivotItem
            {
                Header = header,
                Content = webView
            };

            BrowserTabs.Items.Add(tab);

            BrowserTabs.SelectedItem = tab;
        }

        /// <summary>
        /// Returns null when nothing is selected or the selected tab does not hold a WebView2, so
        /// callers guard against null.
        /// </summary>
        private WebView2 GetCurrentWebView()
        {
            if (BrowserTabs.SelectedItem is PivotItem selectedTab &&
                selectedTab.Content is WebView2 currentWebView)
            {
                return currentWebView;
            }
            return null;
        }

        private void WebView_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            var tab = BrowserTabs.Items.OfType<PivotItem>()
                        .FirstOrDefault(i => i.Content == sender);
            // Skips events from a view whose tab has already been removed.
            if (tab != null)
            {
                if (tab.Header is StackPanel headerPanel &&
                    headerPanel.Children[0] is TextBlock titleBlock)
                {
                    string pageTitle = sender.CoreWebView2?.DocumentTitle;
                    // Falls back to the host when the document title is blank; a 20-character
                    // title becomes its first 15 characters plus an ellipsis, 16 in all.
                    if (string.IsNullOrWhiteSpace(pageTitle))
                        pageTitle = sender.Source.Host;

                    string shortTitle = pageTitle ?? string.Empty;
                    if (shortTitle.Length > 15)
                        shortTitle = shortTitle[..15] + "…";

                    titleBlock.Text = shortTitle;

                    // Only the selected tab updates the address bar, so pages finishing in
                    // background tabs do not overwrite it.
                    if(BrowserTabs.SelectedItem == tab)
                        AddressBar.Text = sender.Source.ToString();
                }
            }
        }

        private void BrowserTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var currentWebView = GetCurrentWebView();
            if (currentWebView != null)
                AddressBar.Text = currentWebView.Source?.ToString() ?? "";
        }

        private void AddressBar_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                var currentWebView = GetCurrentWebView();
                if (currentWebView != null && Uri.TryCreate(AddressBar.Text, UriKind.Absolute, out var uri))
                {
                    currentWebView.Source = uri;
                }
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            var currentWebView = GetCurrentWebView();
            if (currentWebView != null && currentWebView.CanGoBack)
                currentWebView.GoBack();
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            GetCurrentWebView()?.Reload();
        }

        private async void NewTabButton_Click(object sender, RoutedEventArgs e)
        {
            await AddStartTab();
        }

        private void CloseTabButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the selected tab, not the tab the button sits in.
            if (sender is Button)
            {
                var currentWebView = GetCurrentWebView();
                CloseTab(currentWebView);
            }
        }

        private void SetTitle(WebView2 webView2 = null)
        {
            // The title is reset on each call, so repeated calls do not stack version suffixes.
            Title = "TelneMex®️ Platan";
            var version = webView2 != null ? (" - " + GetWebView2Version(webView2)) : string.Empty;
            Title += version;
        }

        private string GetWebView2Version(WebView2 webView2)
        {
            // Combines the runtime's browser version with the last two dot-separated parts of the
            // SDK's target compatible version: "140.0.2.3485" yields "2.3485", giving "<browser
            // version>; 2.3485".
            var edgeVersion = webView2.CoreWebView2.Environment.BrowserVersionString;
            var versionStr = new CoreWebView2EnvironmentOptions().TargetCompatibleBrowserVersion;

            // Версия в формате 140.0.2.3485
            var parts = versionStr.Split('.');
            // Any other number of parts returns a fixed message instead of a version.
            if (parts.Length != 4)
            {
                return "Неверная версия сборки SDK";
            }

            var sdkVersion = $"{parts[2]}.{parts[3]}";
            return $"{edgeVersion}; {sdkVersion}";
        }
    }
}
