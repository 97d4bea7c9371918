/*
 * Opens a saved manager registration by its group id and shows it in the inherited
 * new-registration form. The base OnCreate builds the form, then this one fills date, site, phase,
 * cost, times, notes, crew, tools and photos from the stored rows. Overriding RegistrationID and
 * Store makes the inherited Save update that same group instead of creating a new one. Accepted
 * registrations get a view-only form; the others get a delete button that removes the group after
 * confirmation.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using ProjectHours.Shared;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Result = ProjectHours.Shared.Result;

namespace ProjectHours.Droid
{
    /// <summary>
    /// A site manager's registration, from the intent's "UserRegistrationID": changed and saved
    /// again, or deleted. One the office has accepted (status 1) is shown only.
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class DetailManagerRegistrationActivity : NewManagerRegistrationActivity
    {
        /// <summary>
        /// The group id read from the intent, kept for the update and the delete.
        /// </summary>
        int userRegistrationID;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportActionBar.Title = Resources.GetText(Resource.String.detail_ManagerRegistration);

            userRegistrationID = Intent.GetIntExtra("UserRegistrationID", 0);
            ManagerRegistration registration = Database.GetManagerRegistration(userRegistrationID);
            // A null registration, a null header, or a header whose id differs from the requested
            // one all end in the not-found alert, and the form stays as the base left it.
            if (registration?.WorkerRegistration?.UserRegistrationID != userRegistrationID)
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), Resources.GetText(Resource.String.detail_NotFound), this);
                return;
            }

            WorkerRegistration header = registration.WorkerRegistration;
            // While the form is being filled, the site and phase selections must not load the
            // planning, which would clear the stored crew and tools.
            loading = true;
            registrationDate = header.RegistrationDate;
            ShowDate();
            // Site is selected before phase because the phase choices are rebuilt from the
            // selected site.
            SelectSite(header.ConstructionSite.ConstructionSiteCode);
            SelectPhase(header.WorkingPhase.WorkingPhaseCode);
            SelectCost(header.Cost.CostCode);
            startTime = header.StartTime;
            endTime = header.EndTime;
            ShowTimes();
            txtNotes.Text = header.Notes;
            // The lists are appended to rather than replaced because the base class holds them as
            // readonly fields; ShowLists then redraws all three.
            workers.AddRange(registration.Workers);
            tools.AddRange(registration.Tools);
            photos.AddRange(header.Attachments);
            ShowLists();
            loading = false;

            Button btnDelete = FindViewById<Button>(Resource.Id.btnDelete);
            // Deletion asks first and No does nothing. On Yes, a null result or a code other than
            // "1" keeps the screen open with the not-saved alert.
            btnDelete.Click += (sender, e) => new AlertDialog.Builder(this)
                .SetTitle(Resources.GetText(Resource.String.AlertTitle))
                .SetMessage(Resources.GetText(Resource.String.detail_DeleteQuestion))
                .SetNegativeButton(Resources.GetText(Resource.String.operation_no), delegate { })
                .SetPositiveButton(Resources.GetText(Resource.String.operation_yes), (s, args) =>
                {
                    Result result = Database.DeleteManagerRegistration(userRegistrationID);
                    if (result == null || result.Code != "1")
                    {
                        Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), Resources.GetText(Resource.String.new_err_NotSaved), this);
                        return;
                    }
                    SetResult(Android.App.Result.Ok);
                    Finish();
                })
                .Show();

            // Status 1 hides every control that adds or saves and disables the inputs and lists,
            // so nothing can be changed.
            if (header.StatusID == 1)
            {
                foreach (int id in new[] { Resource.Id.btnSave, Resource.Id.btnAddWorker, Resource.Id.txtWorkerSearch, Resource.Id.btnAddTool, Resource.Id.txtToolSearch, Resource.Id.btnAddPhoto })
                    FindViewById<View>(id).Visibility = ViewStates.Gone;
                foreach (int id in new[] { Resource.Id.lblRegistrationDate, Resource.Id.spnSite, Resource.Id.spnPhase, Resource.Id.spnCost, Resource.Id.lblStartTime, Resource.Id.lblEndTime, Resource.Id.txtNotes, Resource.Id.lstWorkers, Resource.Id.lstTools })
                    FindViewById<View>(id).Enabled = false;
            }
            else
            {
                // Only registrations that are not yet accepted get the delete button.
                btnDelete.Visibility = ViewStates.Visible;
            }
        }

        /// <summary>
        /// Returning the stored group id makes Save write the rows under the same
        /// UserRegistrationID.
        /// </summary>
        protected override int RegistrationID() => userRegistrationID;

        /// <summary>
        /// Replaces the base insert with an update of the existing group.
        /// </summary>
        protected override Result Store(int id, List<WorkerRegistration> workerRows, List<ToolRegistration> toolRows) => Database.UpdateManagerRegistration(id, workerRows, toolRows);
    }
}
