// Stand-in for the phone the app runs on: it loads the app on the Android stand-in, starts the
// launcher activity and takes one user action a line (tap, type, back, …), printing what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using Com.Materialsearchview;

namespace ProjectHours.Device
{
    public class Device
    {
        Activity lastActivity;
        int toastsSeen, otherAppsSeen, crashesSeen, postedSeen;
        readonly List<Dialog> dialogsSeen = new List<Dialog>();

        /// <summary>Loads the app and starts its launcher activity.</summary>
        public Device(Assembly app)
        {
            Host.Start(app);
            Host.Launch();
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Device.exe PATH/TO/App.dll");
                return 2;
            }
            // The app's own log goes to standard error; standard output is the device's.
            TextWriter output = Console.Out;
            Console.SetOut(Console.Error);
            var device = new Device(Assembly.LoadFrom(Path.GetFullPath(args[0])));
            output.WriteLine("started " + Host.PackageName);
            Host.Settle();
            output.WriteLine(device.Changes());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line == "quit")
                    break;
                // Commands from a file or a pipe are echoed; at a terminal the user sees them typed.
                if (Console.IsInputRedirected)
                    output.WriteLine("> " + line);
                output.WriteLine(device.Execute(line));
            }
            Host.Stop();
            return 0;
        }

        /// <summary>Runs one command, waits until the app is quiet and tells what it did and what changed.</summary>
        public string Execute(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 2);
            string command = parts[0];
            string argument = parts.Length > 1 ? parts[1] : "";
            string said;
            try
            {
                said = Run(command, argument);
            }
            catch (DeviceException ex)
            {
                said = "error: " + ex.Message;
            }
            catch (Exception ex)
            {
                said = "error: the app threw " + ex;
            }
            if (command != "wait")
                Host.Settle();
            string changes = Changes();
            return changes.Length == 0 ? said : said + "\n" + changes;
        }

        string Run(string command, string argument)
        {
            switch (command)
            {
                case "screen": return Screen();
                case "tap": return Tap(argument);
                case "type": return Type(argument);
                case "item": return Item(argument);
                case "menu": return Menu(argument);
                case "popup": return Popup(argument);
                case "dialog": return DialogButton(argument);
                case "date": return PickDate(argument);
                case "time": return PickTime(argument);
                case "pick": return Pick(argument);
                case "refresh": OnUi(() => Require<SwipeRefreshLayout>(argument).PullToRefresh()); return "pulled " + argument + " to refresh";
                case "back": OnUi(Host.Back); return "back";
                case "tab": return Tab(argument);
                case "notifications": return Notifications();
                case "notification": Host.OpenNotification(int.Parse(argument)); return "opened notification " + argument;
                case "alarms": return Alarms();
                case "alarm": Host.FireAlarm(int.Parse(argument)); return "fired alarm " + argument;
                case "push": return Push(argument);
                case "token": Host.RefreshMessagingToken(); return "new messaging token " + Host.MessagingToken;
                case "offline": Host.Online = false; return "offline";
                case "online": Host.Online = true; return "online";
                case "wait": Host.Settle(300, int.Parse(argument == "" ? "0" : argument) + 20000); System.Threading.Thread.Sleep(int.Parse(argument == "" ? "0" : argument)); Host.Settle(); return "waited " + argument + " ms";
                default: throw new DeviceException("unknown command " + command);
            }
        }

        static void OnUi(Action action) => Host.Looper.Run(action);

        // ---------- Finding views by their id's name ----------

        static string IdName(int id)
        {
            if (id == 0)
                return null;
            if (id == Android.Resource.Id.Home)
                return "home";
            try
            {
                var (type, name) = Host.Table.NameOf(id);
                return type == "id" ? name : null;
            }
            catch (Android.Content.Res.Resources.NotFoundException)
            {
                return null;
            }
        }

        static int IdOf(string name)
        {
            if (name == "home")
                return Android.Resource.Id.Home;
            int id = Host.Table.IdOf("id", name);
            if (id == 0)
                throw new DeviceException("no id named " + name);
            return id;
        }

        /// <summary>Where a user can reach views now: the open dialog, else the screen and its action bar.</summary>
        static IEnumerable<View> Roots()
        {
            Dialog top = Host.Dialogs.LastOrDefault();
            // Only an alert on top hides the activity's views. With any other dialog open, such as
            // a date picker, the screen behind stays reachable, whereas on a phone a dialog blocks
            // touches to the activity under it.
            if (top is AlertDialog alert)
                return alert.CustomView != null ? new[] { alert.CustomView } : new View[0];
            Activity activity = Host.CurrentActivity;
            if (activity == null)
                return new View[0];
            var roots = new List<View>();
            if (activity.ContentView != null)
                roots.Add(activity.ContentView);
            if (activity.OptionsMenu != null)
                roots.AddRange(activity.OptionsMenu.Items.Select(item => item.ActionView).Where(view => view != null));
            return roots;
        }

        static IEnumerable<View> Shown(View view)
        {
            if (view.Visibility != ViewStates.Visible)
                yield break;
            yield return view;
            foreach (View child in view.Children)
            {
                foreach (View shown in Shown(child))
                    yield return shown;
            }
        }

        static View Require(string name) => Require<View>(name);

        static T Require<T>(string name) where T : View
        {
            int id = IdOf(name);
            View view = Roots().SelectMany(Shown).FirstOrDefault(v => v.Id == id);
            if (view == null)
                throw new DeviceException("no " + name + " on screen");
            return view as T ?? throw new DeviceException(name + " is a " + view.GetType().Name);
        }

        // ---------- Commands ----------

        string Type(string argument)
        {
            string[] parts = argument.Split(new[] { ' ' }, 2);
            string text = parts.Length > 1 ? parts[1] : "";
            OnUi(() =>
            {
                // "-" is the one shown field that has no id, such as the field of a dialog.
                View view = parts[0] == "-" ? Roots().SelectMany(Shown).OfType<EditText>().FirstOrDefault(field => field.Id == 0) ?? throw new DeviceException("no field without an id on screen") : Require(parts[0]);
                if (!view.Enabled)
                    throw new DeviceException(parts[0] + " is disabled");
                if (view is MaterialSearchView search)
                    search.SetQuery(text, false);
                else if (view is TextView field)
                    field.Text = text;
                else
                    throw new DeviceException(parts[0] + " takes no text");
            });
            return "typed \"" + text + "\" in " + parts[0];
        }

        string Tap(string name)
        {
            bool done = false;
            // The tap calls PerformClick directly, so touch listeners never run; a phone delivers
            // touch events instead.
            OnUi(() => done = Require(name).PerformClick());
            return "tapped " + name + (done ? "" : " (nothing happened)");
        }

        string Item(string argument)
        {
            string[] parts = argument.Split(' ');
            if (parts.Length != 2)
                throw new DeviceException("item ID POSITION");
            bool done = false;
            OnUi(() => done = Require<AdapterView>(parts[0]).PerformItemClick(int.Parse(parts[1])));
            return "chose item " + parts[1] + " of " + parts[0] + (done ? "" : " (nothing happened)");
        }

        string Menu(string name)
        {
            Activity activity = Host.CurrentActivity ?? throw new DeviceException("no activity");
            int id = IdOf(name);
            OnUi(() =>
            {
                IMenuItem item = activity.OptionsMenu?.FindItem(id);
                if (item == null && id == Android.Resource.Id.Home && (activity as AppCompatActivity)?.SupportActionBar?.DisplayHomeAsUp == true)
                    item = Android.Views.Menu.HomeItem(activity);
                if (item == null)
                    throw new DeviceException("no menu item " + name);
                Host.SelectMenuItem(activity, item);
            });
            return "chose menu " + name;
        }

        string Popup(string name)
        {
            var popup = Host.Popup ?? throw new DeviceException("no popup menu open");
            int id = IdOf(name);
            OnUi(() => popup.Click(popup.Menu.FindItem(id) ?? throw new DeviceException("no popup item " + name)));
            return "chose popup item " + name;
        }

        string DialogButton(string which)
        {
            var dialog = Host.Dialogs.LastOrDefault() as AlertDialog ?? throw new DeviceException("no alert open");
            int button = which == "positive" ? AlertDialog.ButtonPositive : which == "negative" ? AlertDialog.ButtonNegative : int.Parse(which);
            bool clicked = false;
            OnUi(() => clicked = dialog.Click(button));
            if (!clicked)
                throw new DeviceException("the alert has no " + which);
            return "tapped " + which + " in the alert";
        }

        string PickDate(string argument)
        {
            var picker = Host.Dialogs.LastOrDefault() as DatePickerDialog ?? throw new DeviceException("no date picker open");
            DateTime date = DateTime.ParseExact(argument, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            bool picked = false;
            OnUi(() => picked = picker.PickDate(date));
            if (!picked)
                throw new DeviceException("the date picker refuses " + argument);
            return "picked " + argument;
        }

        string PickTime(string argument)
        {
            var picker = Host.Dialogs.LastOrDefault() as TimePickerDialog ?? throw new DeviceException("no time picker open");
            TimeSpan time = TimeSpan.ParseExact(argument, "hh\\:mm", CultureInfo.InvariantCulture);
            OnUi(() => picker.PickTime(time.Hours, time.Minutes));
            return "picked " + argument;
        }

        /// <summary>The app that was asked for a file (the gallery) answers with this one.</summary>
        static string Pick(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full))
                throw new DeviceException("no file " + full);
            // The answer carries a file URI for the local path, where a gallery app on a phone
            // usually answers with a content URI.
            Host.AnswerOtherApp(Result.Ok, new Android.Content.Intent().SetData(Android.Net.Uri.Parse(new Uri(full).AbsoluteUri)));
            return "picked " + full;
        }

        string Tab(string argument)
        {
            TabLayout tabs = Roots().SelectMany(Shown).OfType<TabLayout>().FirstOrDefault() ?? throw new DeviceException("no tabs on screen");
            OnUi(() => (tabs.GetTabAt(int.Parse(argument)) ?? throw new DeviceException("no tab " + argument)).Select());
            return "selected tab " + argument;
        }

        static string Push(string argument)
        {
            IDictionary<string, string> data = new Dictionary<string, string>();
            Firebase.Messaging.RemoteMessage.Notification notification = null;
            if (argument.Contains("|"))
            {
                string[] parts = argument.Split(new[] { '|' }, 2);
                notification = new Firebase.Messaging.RemoteMessage.Notification(parts[0], parts[1]);
            }
            else
            {
                foreach (string pair in argument.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split(new[] { '=' }, 2);
                    data[kv[0]] = kv.Length > 1 ? kv[1] : "";
                }
            }
            Host.DeliverPush(new Firebase.Messaging.RemoteMessage("office", data, notification));
            return "push delivered";
        }

        static string Notifications()
        {
            var lines = Host.Notifications.Select(n => n.Key + ": " + n.Value).ToList();
            return lines.Count == 0 ? "no notifications" : string.Join("\n", lines);
        }

        static string Alarms()
        {
            var lines = Host.Alarms.Select((alarm, i) => i + ": " + DateTimeOffset.FromUnixTimeMilliseconds(alarm.At).LocalDateTime.ToString("yyyy-MM-dd HH:mm") + " request " + alarm.Operation.RequestCode + " " + alarm.Operation.Intent).ToList();
            return lines.Count == 0 ? "no alarms" : string.Join("\n", lines);
        }

        // ---------- Printing ----------

        /// <summary>The current activity with every shown view, list rows as the adapter builds them, the menus and the open dialogs.</summary>
        public static string Screen()
        {
            var text = new StringBuilder();
            Host.Looper.Run(() =>
            {
                Activity activity = Host.CurrentActivity;
                if (activity == null)
                {
                    text.AppendLine("no activity: the app is closed");
                    return;
                }
                text.Append(activity.GetType().Name);
                string title = (activity as AppCompatActivity)?.SupportActionBar?.Title;
                if (!string.IsNullOrEmpty(title))
                    text.Append(" \"" + title + "\"");
                text.AppendLine();
                if (activity.ContentView != null)
                    Print(activity.ContentView, 1, text);
                var items = activity.OptionsMenu?.Items.ToList();
                if (items != null && items.Count > 0)
                {
                    text.AppendLine("menu:");
                    foreach (IMenuItem item in items)
                    {
                        text.AppendLine("  " + IdName(item.ItemId) + " \"" + item.TitleFormatted + "\"");
                        if (item.ActionView != null)
                            Print(item.ActionView, 2, text);
                    }
                }
                if (Host.Popup != null)
                {
                    text.AppendLine("popup:");
                    foreach (IMenuItem item in ((Android.Views.Menu)Host.Popup.Menu).Items)
                        text.AppendLine("  " + IdName(item.ItemId) + " \"" + item.TitleFormatted + "\"" + (item.IsChecked ? " (checked)" : ""));
                }
                foreach (Dialog dialog in Host.Dialogs)
                {
                    text.AppendLine(dialog.Describe());
                    if (dialog is AlertDialog alert && alert.CustomView != null)
                        Print(alert.CustomView, 1, text);
                }
            });
            return text.ToString().TrimEnd();
        }

        static void Print(View view, int depth, StringBuilder text)
        {
            if (view.Visibility != ViewStates.Visible)
                return;
            string id = IdName(view.Id);
            string described = view.Describe();
            if (id != null || described != null)
            {
                text.Append(new string(' ', depth * 2) + (id ?? "-") + " " + view.GetType().Name);
                if (described != null)
                    text.Append(" " + described);
                text.AppendLine();
                depth++;
            }
            if (view is AdapterView list)
            {
                int row = 0;
                foreach (View item in list.Rows())
                {
                    bool selected = list is Spinner spinner && spinner.SelectedItemPosition == row;
                    text.AppendLine(new string(' ', depth * 2) + "[" + row++ + "] " + Row(item) + (selected ? " *" : ""));
                }
                if (row == 0)
                    text.AppendLine(new string(' ', depth * 2) + "(no rows)");
                return;
            }
            foreach (View child in view.Children)
                Print(child, depth, text);
        }

        /// <summary>A list row on one line: its shown views with an id or a text.</summary>
        static string Row(View row)
        {
            var parts = new List<string>();
            foreach (View view in Shown(row))
            {
                string id = IdName(view.Id);
                string described = view.Describe();
                if (view is AdapterView list)
                    described = "[" + string.Join("; ", list.Rows().Select(Row)) + "]";
                if (described != null)
                    parts.Add((id ?? "") + (id != null ? " " : "") + described);
                else if (id != null && view.Children.All(child => child.Visibility != ViewStates.Visible))
                    parts.Add(id);
            }
            return string.Join(" | ", parts);
        }

        /// <summary>What appeared since the last command: another screen, dialogs, toasts, notifications, intents for other apps, crashes.</summary>
        public string Changes()
        {
            var lines = new List<string>();
            Activity activity = Host.CurrentActivity;
            if (activity != lastActivity)
            {
                lines.Add("→ screen: " + (activity == null ? "none (the app is closed)" : activity.GetType().Name));
                lastActivity = activity;
            }
            foreach (Dialog dialog in Host.Dialogs.Where(d => !dialogsSeen.Contains(d)))
                lines.Add("→ " + dialog.Describe().Replace("\n", "\n  "));
            dialogsSeen.Clear();
            dialogsSeen.AddRange(Host.Dialogs);
            foreach (string toast in Host.Toasts.Skip(toastsSeen))
                lines.Add("→ toast: " + toast);
            toastsSeen = Host.Toasts.Count;
            var posted = Host.Posted.ToList();
            foreach (var notification in posted.Skip(postedSeen))
                lines.Add("→ notification " + notification.Id + ": " + notification.Notification);
            postedSeen = posted.Count;
            foreach (Android.Content.Intent intent in Host.OtherApps.Skip(otherAppsSeen))
                lines.Add("→ another app: " + intent);
            otherAppsSeen = Host.OtherApps.Count;
            foreach (Exception crash in Host.Looper.Crashes.Skip(crashesSeen))
                lines.Add("→ the app crashed: " + crash.GetType().Name + ": " + crash.Message);
            crashesSeen = Host.Looper.Crashes.Count;
            return string.Join("\n", lines);
        }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
    }
}
