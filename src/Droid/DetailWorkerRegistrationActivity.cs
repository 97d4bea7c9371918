/*
 * Loads one worker registration by the intent's id and fills read-only labels with its date, site,
 * phase, cost, hours, start and end times, kilometres, notes and attachment names. Dates and
 * numbers follow Global.AppCulture. An id that finds nothing shows a not-found alert and leaves
 * the labels empty.
 */
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using ProjectHours.Shared;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace ProjectHours.Droid
{
    /// <summary>
    /// Shows one worker registration of the history, read only: the intent carries its
    /// "RegistrationID". Back returns Canceled.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class DetailWorkerRegistrationActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.detail_worker_registration);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.detailToolbar));
            SupportActionBar.Title = Resources.GetText(Resource.String.detail_WorkerRegistration);

            // An unknown id gives an empty registration, a failed query null.
            WorkerRegistration registration = Database.GetWorkerRegistration(Intent.GetIntExtra("RegistrationID", 0));
            // The null from a failed query and the zero id from an unknown one both end here,
            // before any field is read.
            if (registration == null || registration.RegistrationID == 0)
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), Resources.GetText(Resource.String.detail_NotFound), this);
                return;
            }

            var culture = new CultureInfo(Global.AppCulture);
            FindViewById<TextView>(Resource.Id.lblDetailDate).Text = registration.RegistrationDate.ToString("d", culture);
            FindViewById<TextView>(Resource.Id.lblDetailSite).Text = registration.ConstructionSite.ConstructionSiteFormatCode + " - " + registration.ConstructionSite.ConstructionSiteDescription;
            // With no phase code the line stays empty instead of showing a lone " - ".
            FindViewById<TextView>(Resource.Id.lblDetailPhase).Text = string.IsNullOrWhiteSpace(registration.WorkingPhase.WorkingPhaseCode) ? "" : registration.WorkingPhase.WorkingPhaseFormatCode + " - " + registration.WorkingPhase.WorkingPhaseDescription;
            FindViewById<TextView>(Resource.Id.lblDetailCost).Text = registration.Cost.CostCode + " - " + registration.Cost.CostDescription;
            // "0.##" keeps at most two decimals and drops trailing zeros, so 7.50 shows as 7.5 and
            // 8.00 as 8.
            FindViewById<TextView>(Resource.Id.lblDetailHours).Text = string.Format(culture, "{0:0.##}", registration.WorkedHours);
            FindViewById<TextView>(Resource.Id.lblDetailStart).Text = Helper.FormatTime(registration.StartTime);
            FindViewById<TextView>(Resource.Id.lblDetailEnd).Text = Helper.FormatTime(registration.EndTime);
            // Null kilometres give a null text, so the label stays blank.
            FindViewById<TextView>(Resource.Id.lblDetailKilometres).Text = registration.Kilometres?.ToString();
            FindViewById<TextView>(Resource.Id.lblDetailNotes).Text = registration.Notes;
            // Attachment names are joined in stored order, so a.jpg and b.jpg become "a.jpg,
            // b.jpg"; no attachments give an empty string.
            FindViewById<TextView>(Resource.Id.lblDetailAttachments).Text = string.Join(", ", registration.Attachments.Select(attachment => attachment.FileName));
        }
    }
}
