// Stand-in for Mono.Android's Android.Widget: the views the app's layouts use, adapters, toasts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get => text;
            set => text = value ?? "";
        }

        public string Hint { get; set; }

        public Typeface Typeface { get; set; }

        public InputTypes InputType { get; set; }

        public Color? TextColor { get; private set; }

        public void SetTextColor(Color color) => TextColor = color;

        internal override void Inflate(XElement element)
        {
            base.Inflate(element);
            XNamespace android = ResourceTable.AndroidNs;
            text = Host.Table.ResolveText((string)element.Attribute(android + "text")) ?? "";
            Hint = Host.Table.ResolveText((string)element.Attribute(android + "hint"));
            // Only textPassword is mapped; any other inputType value leaves InputType at 0.
            if ((string)element.Attribute(android + "inputType") == "textPassword")
                InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
        }

        public override string Describe()
        {
            if (text.Length == 0 && Hint != null)
                return "hint \"" + Hint + "\"";
            string shown = InputType.HasFlag(InputTypes.TextVariationPassword) ? new string('•', text.Length) : text;
            return "\"" + shown.Replace("\n", "\\n") + "\"";
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        public Drawable Drawable { get; private set; }

        public Color? ColorFilter { get; private set; }

        public void SetColorFilter(Color color) => ColorFilter = color;

        public void SetImageResource(int resId) => Drawable = resId == 0 ? null : Host.LoadDrawable(resId);

        internal override void Inflate(XElement element)
        {
            base.Inflate(element);
            string src = (string)element.Attribute(ResourceTable.AndroidNs + "src");
            if (src != null)
                Drawable = Host.LoadDrawable(src);
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
    }

    public interface IListAdapter
    {
        int Count { get; }
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual int GetItemViewType(int position) => 0;

        public virtual Java.Lang.Object GetItem(int position) => null;

        /// <summary>Lists ask their adapter again whenever they are drawn, so there is nothing to do here.</summary>
        public void NotifyDataSetChanged() { }
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter() { }

        public abstract T this[int position] { get; }
    }

    public class ArrayAdapter<T> : BaseAdapter<T>
    {
        readonly Context context;
        readonly int resource;
        readonly List<T> objects;

        public ArrayAdapter(Context context, int resource, IList<T> objects)
        {
            this.context = context;
            this.resource = resource;
            // The items are copied, so later changes to the caller's list never show; Android's
            // ArrayAdapter keeps the list it is given.
            this.objects = objects.ToList();
        }

        public override T this[int position] => objects[position];

        public override int Count => objects.Count;

        public override long GetItemId(int position) => position;

        /// <summary>
        /// The resource layout is never inflated: each row is a new plain TextView showing the
        /// item's ToString.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(context) { Text = objects[position]?.ToString() };
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context) { }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(int position) { Position = position; }

            public int Position { get; }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(int position) { Position = position; }

            public int Position { get; }
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public IListAdapter Adapter { get; set; }

        /// <summary>The rows as the adapter builds them now.</summary>
        public IEnumerable<View> Rows()
        {
            for (int i = 0; i < (Adapter?.Count ?? 0); i++)
                yield return Adapter.GetView(i, null, this);
        }

        public virtual bool PerformItemClick(int position)
        {
            // A missing adapter or an out-of-range position throws, and a disabled view refuses;
            // Android only checks that a listener is set.
            if (Adapter == null || position < 0 || position >= Adapter.Count)
                throw new ArgumentOutOfRangeException(nameof(position));
            if (ItemClick == null || !Enabled)
                return false;
            ItemClick(this, new ItemClickEventArgs(position));
            return true;
        }
    }

    public abstract class AbsListView : AdapterView
    {
        protected AbsListView(Context context) : base(context) { }

        public class ScrollStateChangedEventArgs : EventArgs { }

        /// <summary>Nothing scrolls on the stand-in.</summary>
        public event EventHandler<ScrollStateChangedEventArgs> ScrollStateChanged { add { } remove { } }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }

        public int DividerHeight { get; set; } = 1;
    }

    /// <summary>A drop-down choice: a tap on one of its rows selects it.</summary>
    public class Spinner : AdapterView
    {
        public Spinner(Context context) : base(context) { }

        public int SelectedItemPosition { get; private set; }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
            // ItemSelected is raised at once on every call, even for the position already chosen;
            // Android reports a selection later, at layout, and only when it changed.
            ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position));
        }

        public override bool PerformItemClick(int position)
        {
            if (Adapter == null || position < 0 || position >= Adapter.Count)
                throw new ArgumentOutOfRangeException(nameof(position));
            if (!Enabled)
                return false;
            SetSelection(position);
            return true;
        }
    }

    public class DatePicker : FrameLayout
    {
        DateTime date = DateTime.Today;

        public DatePicker(Context context) : base(context) { }

        /// <summary>Latest day accepted, in milliseconds since the epoch (local time).</summary>
        public long MaxDate { get; set; } = long.MaxValue;

        /// <summary>
        /// The month is zero-based, as on Android, but a date past MaxDate is kept as given, where
        /// Android clamps it to the range.
        /// </summary>
        public void UpdateDate(int year, int month, int dayOfMonth) => date = new DateTime(year, month + 1, dayOfMonth);

        internal bool Accepts(DateTime day) => MaxDate == long.MaxValue || day.Date <= DateTimeOffset.FromUnixTimeMilliseconds(MaxDate).LocalDateTime.Date;

        public override string Describe() => date.ToString("yyyy-MM-dd") + (MaxDate != long.MaxValue ? " (max " + DateTimeOffset.FromUnixTimeMilliseconds(MaxDate).LocalDateTime.ToString("yyyy-MM-dd") + ")" : "");
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        string text;

        /// <summary>
        /// The duration is ignored.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { text = text };

        public void Show() => Host.ShowToast(text);
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, ClassNumber = 2, TextVariationPassword = 0x80 }
}
