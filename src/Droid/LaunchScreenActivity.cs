/*
 * Runs as the launcher's splash screen. It stores the package name, language, region and screen
 * metrics in static holders and logs any extras on the launching intent. After a two-second wait
 * on a pool thread, it makes sure the database file exists and passes the upgrade check, and only
 * then opens LoginActivity. A missing file is created by Global.CopyDatabase; if the copy fails,
 * the path is deleted and an error alert is shown. An existing file goes through
 * DatabaseUpgrade.NeedUpgradeDatabase, and any code other than "1" stops at an error alert.
 * NoHistory removes this activity from the back stack once another activity takes over.
 */
using System;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using ProjectHours.Shared;
using Android.Util;
using RestSharp;
using Android.Content.PM;
using Android.Media;
using Android.Annotation;
using Android.Support.V7.App;
using System.IO; 
using Result = ProjectHours.Shared.Result;

namespace ProjectHours.Droid
{
    [Activity(Icon = "@mipmap/ic_launcher", MainLauncher = true, Theme = "@style/CustomTheme.Launch", NoHistory = true, LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait)]
    public class LaunchScreenActivity : AppCompatActivity
    {

        #region Variables

        // Web API
        private RestClient _client;

        #endregion

        #region Lifecycle

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the "banner_Launch" layout resource
            SetContentView(Resource.Layout.banner_Launch);

            // Web API
            _client = new RestClient(Global.ClientApi);

            Global.AppPackage = this.ApplicationContext.PackageName;
            // Language and Country come from the current configuration's locale as short codes
            // such as "en" and "US"; Country can be empty.
            Global.AppLanguage = this.Resources.Configuration.Locale.Language; 
            Global.AppRegion = this.Resources.Configuration.Locale.Country; 

            DisplayMetrics metrics = Resources.DisplayMetrics;

            // Stored once here for later use by Helper; density is the number of pixels per dp, so
            // 3.0 means three pixels per dp.
            Helper.ScreenWidth = metrics.WidthPixels;
            Helper.ScreenHeight = metrics.HeightPixels;
            Helper.ScreenDensity = metrics.Density;
            System.Console.WriteLine("ScreenDensity: " + Helper.ScreenDensity.ToString());
            System.Console.WriteLine("ScreenDimension (W x H px): " + Helper.ScreenWidth.ToString() + " x " + Helper.ScreenHeight.ToString());
            System.Console.WriteLine("ScreenDimension (W x H dp): " + Helper.PixelToDp(Helper.ScreenWidth) + " x " + Helper.PixelToDp(Helper.ScreenHeight));


            // DEBUG PURPOSE: Get push notification custom payload keys and values
            if (Intent.Extras != null)
            {
                foreach (var key in Intent.Extras.KeySet())
                {
                    // GetString logs null for any extra whose value is not a string.
                    var value = Intent.Extras.GetString(key);
                    Console.WriteLine("*** NOTIFICATION: Key: {0} Value: {1}", key, value);
                }
            }
            
            LoadScreen();
        }

        private void LoadScreen()
        {
            // Non-blocking thread (for async/Await)
            ThreadPool.QueueUserWorkItem(state =>
            {
                //Splash screen delay 2s
                Thread.Sleep(2000);

                // The file check, the copy and the upgrade check all run on the pool thread, and
                // every screen change goes back through RunOnUiThread.
                if (File.Exists(Global.DatabaseFilePath) == false)
                {
                    bool exec = Global.CopyDatabase(this);
                    if(exec)
                    {
                        RunOnUiThread(() =>
                        {
                            Intent loginScreenIntent = new Intent(this, typeof(LoginActivity));
                            this.StartActivity(loginScreenIntent);
                            this.OverridePendingTransition(Resource.Animator.slideInRight, Resource.Animator.slideOutLeft);
                        });
                    } else
                    {
                        // After a failed copy the path is deleted, so the next launch finds no
                        // file and tries the copy again; until then the user stays on this screen
                        // with the alert.
                        Database.DeleteDatabase(Global.DatabaseFilePath);
                        RunOnUiThread(() =>
                        {
                            Alert.PresentOKAlert(Resources.GetText(Resource.String.title_Error), Resources.GetText(Resource.String.err_DatabaseNotCreated), this);
                        });
                    }
                }
                else
                {
                    // Check for DB migration
                    Result needDBUpgradeResult = DatabaseUpgrade.NeedUpgradeDatabase();
                    // Only the code "1" lets the launch continue to LoginActivity; any other code
                    // leaves the user on this screen behind the alert.
                    if (needDBUpgradeResult.Code != "1")
                    {
                        // Alert problem
                        RunOnUiThread(() =>
                        {
                            Alert.PresentOKAlert(Resources.GetText(Resource.String.title_Error), Resources.GetText(Resource.String.err_DatabaseUpgrade), this);
                        });
                    }
                    else
                    {
                        RunOnUiThread(() =>
                        {
                            Intent loginScreenIntent = new Intent(this, typeof(LoginActivity));
                            this.StartActivity(loginScreenIntent);
                            this.OverridePendingTransition(Resource.Animator.slideInRight, Resource.Animator.slideOutLeft);
                        });
                    }
                }
            });
        }

        #endregion

    }
}
