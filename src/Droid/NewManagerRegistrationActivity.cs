/*
 * Collects a site manager's day in one form and saves it as a group of worker rows and tool rows.
 * A change of date or phase loads that day's planned crew and tools. A change of site rebuilds the
 * phase choices. The chosen cost decides whether start and end times are shown and required. Crew,
 * tools and photos live in protected lists that subclasses can fill; Save turns them into rows,
 * and the virtual RegistrationID and Store choose the group id and how the rows are written.
 * Options read at start hide the phase, cost, notes, tools and photos sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using ProjectHours.Shared;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Result = ProjectHours.Shared.Result;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace ProjectHours.Droid
{
    /// <summary>
    /// A site manager's new registration: date, site, phase and cost, start and end time when the
    /// cost asks for them, notes, the crew's hours, the tools' hours and photos. It is saved as one
    /// group of rows sharing a UserRegistrationID, pending upload (status -1).
    /// </summary>
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class NewManagerRegistrationActivity : AppCompatActivity
    {
        /// <summary>
        /// Request code that links the gallery result in OnActivityResult back to the add-photo
        /// button.
        /// </summary>
        const int PickPhoto = 2;

        /// <summary>
        /// Feature switches read once at start; they decide which sections show and which choices
        /// Save requires.
        /// </summary>
        protected Option opt;
        protected DateTime registrationDate = DateTime.Today;
        /// <summary>
        /// Null until the user picks a time; Save keeps them only when the cost requires times.
        /// </summary>
        protected TimeSpan? startTime;
        protected TimeSpan? endTime;
        protected readonly List<WorkerHour> workers = new List<WorkerHour>();
        protected readonly List<ToolHour> tools = new List<ToolHour>();
        protected readonly List<Attachment> photos = new List<Attachment>();

        // While an existing registration is shown, choosing its site and phase loads no planning.
        protected bool loading;

        /// <summary>
        /// Choice lists behind the spinners. Each spinner has a hint row first, so spinner position
        /// n maps to list index n - 1.
        /// </summary>
        List<ConstructionSite> sites = new List<ConstructionSite>();
        List<WorkingPhase> phases = new List<WorkingPhase>();
        List<Cost> costs = new List<Cost>();
        /// <summary>
        /// All tools, used to fill in the description of each planned tool.
        /// </summary>
        List<Tool> allTools;
        CultureInfo culture;

        protected Spinner spnSite, spnPhase, spnCost;
        protected TextView lblDate, lblStartTime, lblEndTime;
        protected EditText txtNotes;
        ListView lstWorkers, lstTools, lstPhotos;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.manager_registration);
            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.registrationToolbar));
            SupportActionBar.Title = Resources.GetText(Resource.String.new_Title);

            opt = Database.GetOptions();
            culture = new CultureInfo(Global.AppCulture);
            allTools = Database.GetTools(null);

            lblDate = FindViewById<TextView>(Resource.Id.lblRegistrationDate);
            lblDate.Click += (sender, e) =>
            {
                var picker = new DatePickerDialog(this, Resource.Style.DatePickerDialog, (s, args) =>
                {
                    // DatePickerDialog months run from 0 to 11, hence +1 here and -1 when the
                    // dialog opens: March arrives as 2 and is stored as month 3.
                    registrationDate = new DateTime(args.Year, args.Month + 1, args.DayOfMonth);
                    ShowDate();
                    // A new date means a different day's planning, so the crew and tools are
                    // reloaded for the current phase.
                    LoadPlanning();
                }, registrationDate.Year, registrationDate.Month - 1, registrationDate.Day);
                picker.Show();
            };
            ShowDate();

            spnSite = FindViewById<Spinner>(Resource.Id.spnSite);
            // Sites flagged as phases are left out of the site choices.
            sites = Database.GetSites(null).Where(site => !site.IsPhase).ToList();
            spnSite.Adapter = Choices(Resource.String.new_ChooseSite, sites.Select(site => site.ConstructionSiteFormatCode + " - " + site.ConstructionSiteDescription));
            // Every site change rebuilds the phase choices and resets them to the hint row.
            spnSite.ItemSelected += (sender, e) => ShowPhases();

            spnPhase = FindViewById<Spinner>(Resource.Id.spnPhase);
            spnPhase.Adapter = Choices(Resource.String.new_ChoosePhase, new string[0]);
            // Selecting a phase loads its planning, which replaces any crew and tools already
            // listed.
            spnPhase.ItemSelected += (sender, e) => LoadPlanning();
            FindViewById<LinearLayout>(Resource.Id.viewPhase).Visibility = opt.WorkingPhase > 0 ? ViewStates.Visible : ViewStates.Gone;

            spnCost = FindViewById<Spinner>(Resource.Id.spnCost);
            // Costs are filtered by the signed-in worker's position.
            costs = Database.GetCosts(Database.GetWorker().Position, null);
            spnCost.Adapter = Choices(Resource.String.new_ChooseCost, costs.Select(cost => cost.CostCode + " - " + cost.CostDescription));
            // Changing the cost only toggles the time section; the chosen times are kept.
            spnCost.ItemSelected += (sender, e) => ShowTimes();
            FindViewById<LinearLayout>(Resource.Id.viewCost).Visibility = opt.Cost > 0 ? ViewStates.Visible : ViewStates.Gone;

            lblStartTime = FindViewById<TextView>(Resource.Id.lblStartTime);
            lblStartTime.Click += (sender, e) => PickTime(startTime, time => startTime = time);
            lblEndTime = FindViewById<TextView>(Resource.Id.lblEndTime);
            lblEndTime.Click += (sender, e) => PickTime(endTime, time => endTime = time);
            ShowTimes();

            txtNotes = FindViewById<EditText>(Resource.Id.txtNotes);
            FindViewById<LinearLayout>(Resource.Id.viewNotes).Visibility = opt.NotesEnabled ? ViewStates.Visible : ViewStates.Gone;

            lstWorkers = FindViewById<ListView>(Resource.Id.lstWorkers);
            // Tapping a worker opens the hours dialog for that row, which can set its hours or
            // drop the row.
            lstWorkers.ItemClick += (sender, e) => EditHours(workers[e.Position].WorkedHours, hours => workers[e.Position].WorkedHours = hours, () => workers.RemoveAt(e.Position));
            FindViewById<Button>(Resource.Id.btnAddWorker).Click += (sender, e) => AddWorker();

            lstTools = FindViewById<ListView>(Resource.Id.lstTools);
            lstTools.ItemClick += (sender, e) =>
            {
                // The row is taken before the dialog opens, so the later set or remove acts on
                // that same object.
                ToolHour tool = tools[e.Position];
                EditHours(tool.WorkedHours, hours => tool.WorkedHours = hours, () => tools.Remove(tool));
            };
            FindViewById<Button>(Resource.Id.btnAddTool).Click += (sender, e) => AddTool();
            FindViewById<LinearLayout>(Resource.Id.viewTools).Visibility = opt.ToolRegistrationsEnabled ? ViewStates.Visible : ViewStates.Gone;

            lstPhotos = FindViewById<ListView>(Resource.Id.lstPhotos);
            FindViewById<Button>(Resource.Id.btnAddPhoto).Click += (sender, e) =>
            {
                // Any app that offers images can answer; the result comes back in OnActivityResult
                // under PickPhoto.
                var pick = new Intent(Intent.ActionGetContent);
                pick.SetType("image/*");
                StartActivityForResult(pick, PickPhoto);
            };
            FindViewById<LinearLayout>(Resource.Id.viewPhotos).Visibility = opt.AttachmentsEnabled ? ViewStates.Visible : ViewStates.Gone;

            FindViewById<Button>(Resource.Id.btnSave).Click += (sender, e) => Save();
            ShowLists();
        }

        /// <summary>
        /// Puts the hint text at position 0 and the choices after it, so a hint plus three sites
        /// gives four rows.
        /// </summary>
        ArrayAdapter<string> Choices(int hint, IEnumerable<string> choices) =>
            new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerItem, new[] { Resources.GetText(hint) }.Concat(choices).ToList());

        /// <summary>
        /// Position 0 is the hint and gives null; position 3 gives sites[2].
        /// </summary>
        protected ConstructionSite SelectedSite => spnSite.SelectedItemPosition > 0 ? sites[spnSite.SelectedItemPosition - 1] : null;
        protected WorkingPhase SelectedPhase => spnPhase.SelectedItemPosition > 0 ? phases[spnPhase.SelectedItemPosition - 1] : null;
        protected Cost SelectedCost => spnCost.SelectedItemPosition > 0 ? costs[spnCost.SelectedItemPosition - 1] : null;

        /// <summary>Selects the choice whose code is given: the row after the hint.</summary>
        protected static void Select<T>(Spinner spinner, List<T> items, Func<T, bool> match) => spinner.SetSelection(items.FindIndex(item => match(item)) + 1);

        /// <summary>
        /// FindIndex returns -1 for an unknown code, so the spinner falls back to the hint row 0.
        /// </summary>
        protected void SelectSite(string site) => Select(spnSite, sites, item => item.ConstructionSiteCode == site);
        protected void SelectPhase(string phase) => Select(spnPhase, phases, item => item.WorkingPhaseCode == phase);
        protected void SelectCost(string cost) => Select(spnCost, costs, item => item.CostCode == cost);

        protected void ShowDate() => lblDate.Text = registrationDate.ToString("d", culture);

        void ShowPhases()
        {
            // With no site chosen, or a null result from the database, only the hint row remains.
            phases = SelectedSite == null ? new List<WorkingPhase>() : Database.GetWorkingPhases(SelectedSite.ConstructionSiteCode, null) ?? new List<WorkingPhase>();
            spnPhase.Adapter = Choices(Resource.String.new_ChoosePhase, phases.Select(phase => phase.WorkingPhaseFormatCode + " - " + phase.WorkingPhaseDescription));
            // Resetting to the hint keeps a phase from the previous site from staying selected.
            spnPhase.SetSelection(0);
        }

        protected void ShowTimes()
        {
            // Times show only when a cost is chosen and that cost requires them; with no cost the
            // section is hidden.
            FindViewById<LinearLayout>(Resource.Id.viewTimes).Visibility = SelectedCost?.StarEndRequired == true ? ViewStates.Visible : ViewStates.Gone;
            lblStartTime.Text = Helper.FormatTime(startTime);
            lblEndTime.Text = Helper.FormatTime(endTime);
        }

        void PickTime(TimeSpan? current, Action<TimeSpan> set)
        {
            // With no time set yet, the picker opens at 08:00 in 24-hour mode.
            TimeSpan time = current ?? new TimeSpan(8, 0, 0);
            new TimePickerDialog(this, (sender, e) =>
            {
                set(new TimeSpan(e.HourOfDay, e.Minute, 0));
                ShowTimes();
            }, time.Hours, time.Minutes, true).Show();
        }

        /// <summary>
        /// The workers and tools planned on the phase that day: each worker with what is left of
        /// the manager's daily hours, each tool with its planned hours.
        /// </summary>
        void LoadPlanning()
        {
            // Nothing happens while a stored registration is being shown or while no phase is
            // chosen, so the lists stay as they are.
            if (loading || SelectedPhase == null)
                return;
            // Clearing first means the planning replaces whatever was listed instead of merging
            // with it.
            workers.Clear();
            foreach (WorkerHour planned in Database.GetWorkersByPlanning(registrationDate, SelectedPhase.WorkingPhaseCode) ?? new List<WorkerHour>())
            {
                planned.WorkedHours = DefaultHours(planned.WorkerNumber);
                workers.Add(Named(planned));
            }
            tools.Clear();
            if (opt.ToolRegistrationsEnabled)
            {
                // Tools are loaded only when tool registrations are enabled; otherwise the tool
                // list stays empty.
                foreach (ToolHour planned in Database.GetToolsByPlanning(registrationDate, SelectedPhase.WorkingPhaseCode) ?? new List<ToolHour>())
                {
                    // A code that is missing from all tools leaves the description null.
                    planned.ToolDescription = allTools.FirstOrDefault(tool => tool.ToolCode == planned.ToolCode)?.ToolDescription;
                    tools.Add(planned);
                }
            }
            ShowLists();
        }

        decimal DefaultHours(string workerNumber)
        {
            // DailyHours is parsed with a dot as the decimal separator; text that does not parse
            // leaves daily at 0.
            decimal.TryParse(Database.GetWorker().DailyHours, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal daily);
            // Subtracts what GetWorkerDailyHours returns for that worker and date, with a floor of
            // zero: daily 8 with 5.5 returned gives 2.5, and with 9 returned gives 0.
            return Math.Max(0, daily - Database.GetWorkerDailyHours(workerNumber, registrationDate, -1));
        }

        static WorkerHour Named(WorkerHour worker)
        {
            // Splits at the first space only: "Rossi Mario Luigi" gives surname Rossi and name
            // "Mario Luigi". A null name gives two empty strings.
            string[] name = (Database.GetWorkerName(worker.WorkerNumber) ?? "").Split(new[] { ' ' }, 2);
            worker.Surname = name[0];
            worker.Name = name.Length > 1 ? name[1] : "";
            return worker;
        }

        protected void ShowLists()
        {
            // The adapters are rebuilt from the lists on every call, so every change to workers,
            // tools or photos must be followed by ShowLists.
            lstWorkers.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, workers.Select(worker => worker.Surname + " " + worker.Name + " - " + Hours(worker.WorkedHours)).ToList());
            lstTools.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, tools.Select(tool => tool.ToolCode + " " + tool.ToolDescription + " - " + Hours(tool.WorkedHours)).ToList());
            lstPhotos.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, photos.Select(photo => photo.FileName).ToList());
        }

        /// <summary>
        /// Shows 7.5 as "7.5 h", or "7,5 h" in a comma culture, and 8 as "8 h".
        /// </summary>
        string Hours(decimal hours) => string.Format(culture, "{0:0.##} h", hours);

        /// <summary>
        /// Asks for the hours of a worker or a tool: OK sets them, the other button takes the row out.
        /// </summary>
        void EditHours(decimal hours, Action<decimal> set, Action remove)
        {
            View form = LayoutInflater.Inflate(Resource.Layout.dialog_hours, null);
            var txtHours = form.FindViewById<EditText>(Resource.Id.txtHours);
            // The field is prefilled with the current hours in the app culture.
            txtHours.Text = hours.ToString("0.##", culture);

            new AlertDialog.Builder(this)
                .SetTitle(Resources.GetText(Resource.String.new_Hours))
                .SetView(form)
                .SetPositiveButton(Resources.GetText(Resource.String.new_Set), (sender, e) =>
                {
                    // Comma and dot are both read as the decimal point, so "7,5" and "7.5" both
                    // give 7.5. Empty, unparsable, zero, negative or over-24 input is rejected,
                    // and the row keeps its hours.
                    if (!decimal.TryParse(txtHours.Text.Trim().Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) || value <= 0 || value > 24)
                    {
                        Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), Resources.GetText(Resource.String.new_err_Hours), this);
                        return;
                    }
                    set(value);
                    ShowLists();
                })
                .SetNegativeButton(Resources.GetText(Resource.String.new_Remove), (sender, e) =>
                {
                    // The Remove button drops the row without asking again.
                    remove();
                    ShowLists();
                })
                .Show();
        }

        /// <summary>Adds a worker found by name, with what is left of the daily hours.</summary>
        void AddWorker()
        {
            // Search hits already in the crew are filtered out, so no worker is listed twice; a
            // null result counts as no hits.
            List<WorkerHour> found = (Database.GetWorkersName(FindViewById<EditText>(Resource.Id.txtWorkerSearch).Text) ?? new List<WorkerHour>())
                .Where(worker => workers.All(added => added.WorkerNumber != worker.WorkerNumber)).ToList();
            Choose(found.Select(worker => worker.Surname + " " + worker.Name).ToArray(), position =>
            {
                // An added worker gets the same default as a planned one: what is left of the
                // daily hours on the registration date.
                found[position].WorkedHours = DefaultHours(found[position].WorkerNumber);
                workers.Add(found[position]);
            });
        }

        /// <summary>Adds a tool found by name or code, with no hours yet.</summary>
        void AddTool()
        {
            // The same duplicate filter applies, by tool code.
            List<ToolHour> found = (Database.GetToolsName(FindViewById<EditText>(Resource.Id.txtToolSearch).Text) ?? new List<ToolHour>())
                .Where(tool => tools.All(added => added.ToolCode != tool.ToolCode)).ToList();
            Choose(found.Select(tool => tool.ToolCode + " " + tool.ToolDescription).ToArray(), position => tools.Add(found[position]));
        }

        void Choose(string[] choices, Action<int> chosen)
        {
            // An empty search result shows a message instead of an empty chooser.
            if (choices.Length == 0)
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), Resources.GetText(Resource.String.new_NothingFound), this);
                return;
            }
            new AlertDialog.Builder(this)
                .SetTitle(Resources.GetText(Resource.String.new_Choose))
                .SetItems(choices, (sender, e) =>
                {
                    // e.Which is the tapped index, and it matches the found list because the
                    // choices were built from that list in order.
                    chosen(e.Which);
                    ShowLists();
                })
                .Show();
        }

        /// <summary>
        /// The picked photo is compressed into the images folder, where the upload reads it.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Other request codes, a cancelled pick and a result without a URI are all ignored.
            if (requestCode != PickPhoto || resultCode != Android.App.Result.Ok || data?.Data == null)
                return;

            // Each photo gets a fresh name ("N" gives 32 hex digits), so files in the images
            // folder do not overwrite each other.
            string fileName = Guid.NewGuid().ToString("N") + ".jpg";
            // The image is read from the URI's path. If compression fails, the photo is not added
            // and an alert is shown.
            if (Global.CompressImage(new Java.IO.File(data.Data.Path), Path.Combine(Global.ImagesFolderPath, fileName), true, 0, true, 1280, true, 500 * 1024, null))
            {
                photos.Add(new Attachment { FileName = fileName });
                ShowLists();
            }
            else
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), Resources.GetText(Resource.String.new_err_Photo), this);
            }
        }

        /// <summary>
        /// Checks what is required, then saves one worker row per worker and one tool row per tool
        /// under one UserRegistrationID; the photos go with the first worker's row.
        /// </summary>
        void Save()
        {
            string error = null;
            // The checks run in order and only the first failure is shown; phase and cost are
            // required only when the options enable them.
            if (SelectedSite == null)
                error = Resources.GetText(Resource.String.new_err_Site);
            else if (opt.WorkingPhase > 0 && SelectedPhase == null)
                error = Resources.GetText(Resource.String.new_err_Phase);
            else if (opt.Cost > 0 && SelectedCost == null)
                error = Resources.GetText(Resource.String.new_err_Cost);
            else if (SelectedCost?.StarEndRequired == true && (startTime == null || endTime == null))
                error = Resources.GetText(Resource.String.new_err_Times);
            else if (workers.Count == 0)
                error = Resources.GetText(Resource.String.new_err_Workers);
            if (error != null)
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), error, this);
                return;
            }

            // The id is taken before any rows are built, so every worker row and tool row carries
            // the same group id.
            int id = RegistrationID();
            var workerRows = new List<WorkerRegistration>();
            foreach (WorkerHour worker in workers)
            {
                // Each listed worker gets one row, which copies the site's kilometres. Times are
                // kept only when the cost requires them, and 7.5 hours are stored as 7.50.
                var row = new WorkerRegistration
                {
                    WorkerNumber = worker.WorkerNumber,
                    RegistrationDate = registrationDate,
                    // The lists show hours and hundredths, so the stored hours keep two decimals.
                    WorkedHours = worker.WorkedHours + 0.00m,
                    Notes = txtNotes.Text,
                    UserRegistrationID = id,
                    Kilometres = SelectedSite.Kilometres,
                    StartTime = SelectedCost?.StarEndRequired == true ? startTime : null,
                    EndTime = SelectedCost?.StarEndRequired == true ? endTime : null,
                    StatusID = -1,
                };
                row.ConstructionSite.ConstructionSiteCode = SelectedSite.ConstructionSiteCode;
                row.WorkingPhase.WorkingPhaseCode = SelectedPhase?.WorkingPhaseCode;
                row.Cost.CostCode = SelectedCost?.CostCode;
                // Photos go with the first worker row only, so each photo is stored once per
                // group.
                if (workerRows.Count == 0)
                    row.Attachments = photos;
                workerRows.Add(row);
            }
            var toolRows = new List<ToolRegistration>();
            foreach (ToolHour tool in tools)
            {
                // Tool rows are recorded under the signed-in user rather than any crew worker, and
                // they carry no cost or times.
                var row = new ToolRegistration
                {
                    WorkerNumber = Global.CurrentUser,
                    RegistrationDate = registrationDate,
                    WorkedHours = tool.WorkedHours + 0.00m,
                    Notes = txtNotes.Text,
                    UserRegistrationID = id,
                    StatusID = -1,
                };
                row.ConstructionSite.ConstructionSiteCode = SelectedSite.ConstructionSiteCode;
                row.WorkingPhase.WorkingPhaseCode = SelectedPhase?.WorkingPhaseCode;
                row.Tool.ToolCode = tool.ToolCode;
                toolRows.Add(row);
            }

            // A null result or a code other than "1" keeps the form open with its data; success
            // returns Ok and closes the screen.
            Result result = Store(id, workerRows, toolRows);
            if (result == null || result.Code != "1")
            {
                Alert.PresentOKAlert(Resources.GetText(Resource.String.AlertTitle), Resources.GetText(Resource.String.new_err_NotSaved), this);
                return;
            }
            SetResult(Android.App.Result.Ok);
            Finish();
        }

        /// <summary>
        /// A new group takes the highest stored UserRegistrationID plus one, so 41 gives 42.
        /// </summary>
        protected virtual int RegistrationID() => Database.GetLastUserRegistrationID() + 1;

        /// <summary>
        /// Inserts the rows; each row already holds the group id, so the id is not passed on.
        /// </summary>
        protected virtual Result Store(int id, List<WorkerRegistration> workerRows, List<ToolRegistration> toolRows) => Database.SaveManagerRegistration(workerRows, toolRows);
    }
}
