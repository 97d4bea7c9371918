// Stand-in for Mono.Android's Android.Webkit: a WebView that keeps what it was given to show and can
// have a link in it tapped.
using System.Linq;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Views;

namespace Android.Webkit
{
    public abstract class WebSettings : Java.Lang.Object
    {
        public bool SupportsMultipleWindows { get; private set; }

        public void SetSupportMultipleWindows(bool support) => SupportsMultipleWindows = support;
    }

    public class WebView : View
    {
        sealed class Settings_ : WebSettings { }

        WebViewClient client;
        WebChromeClient chromeClient;
        string hitExtra;

        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new Settings_();

        /// <summary>The address being shown, or the base URL of loaded data.</summary>
        public string Url { get; private set; }

        /// <summary>The HTML loaded with LoadData…, or null.</summary>
        public string Data { get; private set; }

        public class HitTestResult : Java.Lang.Object
        {
            internal HitTestResult(string extra) { Extra = extra; }

            public string Extra { get; }
        }

        public void SetWebViewClient(WebViewClient client) => this.client = client;

        public void SetWebChromeClient(WebChromeClient client) => chromeClient = client;

        public void LoadUrl(string url)
        {
            Url = url;
            Data = null;
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            Url = baseUrl;
            Data = data;
        }

        public HitTestResult GetHitTestResult() => new HitTestResult(hitExtra);

        /// <summary>A tap on the first link of the page: a target=_blank link opens a window when multiple windows are on, any other asks the client before loading.</summary>
        public override bool PerformClick()
        {
            Match link = Regex.Matches(Data ?? "", "<a\\s[^>]*href\\s*=\\s*[\"']([^\"']+)[\"'][^>]*>", RegexOptions.IgnoreCase).Cast<Match>().FirstOrDefault();
            if (link == null)
                return base.PerformClick();
            string url = link.Groups[1].Value;
            hitExtra = url;
            if (Regex.IsMatch(link.Value, "target\\s*=\\s*[\"']_blank", RegexOptions.IgnoreCase) && Settings.SupportsMultipleWindows && chromeClient != null)
                chromeClient.OnCreateWindow(this, false, true, new Android.OS.Message());
            else if (client == null || !client.ShouldOverrideUrlLoading(this, url))
                LoadUrl(url);
            return true;
        }

        public override string Describe() => "url \"" + Url + "\"" + (Data != null ? " html \"" + Data.Replace("\n", " ") + "\"" : "");
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Android.OS.Message resultMsg) => false;
    }
}
