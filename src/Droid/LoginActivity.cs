using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;

namespace ProjectHours.Droid
{
    /// <summary>
    /// Sign-in screen: worker number and password. Started by the splash and by every logout.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoginActivity : AppCompatActivity
    {
        EditText txtWorkerNumber;
        EditText txtPassword;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_login);

            txtWorkerNumber = FindViewById<EditText>(Resource.Id.txtWorkerNumber);
            txtPassword = FindViewById<EditText>(Resource.Id.txtPassword);
        }
    }
}
