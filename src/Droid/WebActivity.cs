using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Webkit;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace ProjectHours.Droid
{
    /// <summary>
    /// Shows a web page: the intent carries its "Title" and its "Url". Back closes it.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class WebActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_web);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.webToolbar));
            SupportActionBar.Title = Intent.GetStringExtra("Title");

            FindViewById<WebView>(Resource.Id.webPage).LoadUrl(Intent.GetStringExtra("Url"));
        }
    }
}
