using Android.App;
using Android.Content.PM;
using Android.Support.V7.App;

namespace ProjectHours.Droid
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class NewManagerRegistrationActivity : AppCompatActivity
    {
    }
}
