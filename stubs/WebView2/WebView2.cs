// Stand-in for the WebView2 runtime (a renderer, Windows only), built instead of the
// Microsoft.Web.WebView2 package when not building on Windows. It holds only what Launcher.cs
// uses, GETs each address it navigates to and shows the page's text, and runs no page script:
// the public methods at the end of CoreWebView2 play what a page would do.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        internal readonly Label Page = new Label{Dock=DockStyle.Fill};
        public WebView2(){Controls.Add(Page);}
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// Ignores the environment and completes at once, where the real control starts the runtime
        /// with it asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment){if(CoreWebView2==null)CoreWebView2=new CoreWebView2(this);return Task.FromResult(0);}
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// A fixed text, where the real call reports the version of the installed runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(){return "stand-in";}
        /// <summary>
        /// Both folders are ignored here, while the real call uses them for the runtime and the
        /// user data.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,string userDataFolder){return Task.FromResult(new CoreWebView2Environment());}
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 view;
        internal CoreWebView2(WinForms.WebView2 view){this.view=view;}
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>The address of the page loaded last.</summary>
        public string Source { get; private set; }
        /// <summary>Every message posted to the page, in order.</summary>
        public List<string> Messages { get; } = new List<string>();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// Fetches the address and shows its text with tags stripped, where the real control
        /// renders the page and runs its script.
        /// </summary>
        public async void Navigate(string uri)
        {
            var starting=new CoreWebView2NavigationStartingEventArgs{Uri=uri};
            NavigationStarting?.Invoke(this,starting);
            if(starting.Cancel)return;
            bool success;string text;
            try {
                using(var client=new HttpClient())
                using(var response=await client.GetAsync(uri)) {
                    success=response.IsSuccessStatusCode;
                    text=Regex.Replace(await response.Content.ReadAsStringAsync(),"<[^>]*>"," ");
                }
            } catch(Exception ex) { success=false;text=ex.Message; }
            if(success)Source=uri;
            view.Page.Text=uri+"\n\n"+text.Trim();
            NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=success});
        }
        /// <summary>
        /// Only records the message and shows it, where the real control hands it to the page's
        /// script.
        /// </summary>
        public void PostWebMessageAsJson(string json){Messages.Add(json);view.Page.Text+="\n\n"+json;}

        // What a page does, each raising its event and handing back what the launcher set.
        public void PostWebMessage(string json){WebMessageReceived?.Invoke(this,new CoreWebView2WebMessageReceivedEventArgs{Source=Source,WebMessageAsJson=json});}
        public bool RequestNewWindow(string uri){var e=new CoreWebView2NewWindowRequestedEventArgs{Uri=uri};NewWindowRequested?.Invoke(this,e);return e.Handled;}
        public bool StartDownload(){var e=new CoreWebView2DownloadStartingEventArgs();DownloadStarting?.Invoke(this,e);return e.Cancel;}
        public CoreWebView2PermissionState RequestPermission(){var e=new CoreWebView2PermissionRequestedEventArgs();PermissionRequested?.Invoke(this,e);return e.State;}
        public void FailProcess(){ProcessFailed?.Invoke(this,new CoreWebView2ProcessFailedEventArgs());}
    }
}
