// Stand-in for Mono.Android's Android.Views (views, menus, inflaters), Android.Views.Animations and
// Android.Views.InputMethods. Layouts and menus are read from the app's XML resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;
using Android.Views.Animations;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { Start = 0x800003, End = 0x800005, Center = 17 }

    public enum MeasureSpecMode { Unspecified = 0, Exactly = 0x40000000, AtMost = int.MinValue }

    [Flags]
    public enum SoftInput { StateVisible = 4, StateHidden = 2 }

    public sealed class MotionEvent : Java.Lang.Object { }

    public class Window : Java.Lang.Object
    {
        public SoftInput SoftInputMode { get; private set; }

        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;
    }

    public class View : Java.Lang.Object
    {
        sealed class WindowTokenBinder : Binder { }

        static readonly IBinder windowToken = new WindowTokenBinder();

        public View(Context context) { Context = context; }

        public Context Context { get; }

        public int Id { get; set; }

        public ViewStates Visibility { get; set; }

        public bool Enabled { get; set; } = true;

        public Java.Lang.Object Tag { get; set; }

        public Drawable Background { get; set; }

        public ViewGroup Parent { get; internal set; }

        /// <summary>
        /// A new view starts with match-parent width and wrap-content height; on Android it has no
        /// layout params until it is added to a parent or given some.
        /// </summary>
        public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

        public Android.Views.Animations.Animation Animation { get; private set; }

        /// <summary>
        /// Every view hands out one shared token, attached or not; on Android a view that is not
        /// attached to a window returns null.
        /// </summary>
        public IBinder WindowToken => windowToken;

        /// <summary>
        /// Always the display's width in pixels; on Android this is the view's own width after
        /// layout.
        /// </summary>
        public int Width => Host.DisplayMetrics.WidthPixels;

        public int MeasuredHeight { get; private set; }

        public event EventHandler Click;

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3FFFFFFF) | (int)mode;
        }

        /// <summary>A tap: raises Click; false when nothing listens.</summary>
        public virtual bool PerformClick()
        {
            if (Click == null || !Enabled)
                return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

        public void SetBackgroundResource(int resid) => Background = Host.LoadDrawable(resid);

        public void StartAnimation(Android.Views.Animations.Animation animation) => Animation = animation;

        public void ClearAnimation() => Animation = null;

        public void ClearFocus() { }

        public void RequestLayout() { }

        /// <summary>Every shown leaf counts as one 48dp line.</summary>
        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => MeasuredHeight = CountLines(this) * (int)(48 * Host.DisplayMetrics.Density);

        /// <summary>
        /// The measure specs are ignored. A gone view gives 0, any other view without children
        /// gives 1, and a group gives the sum of its children. So two text views and a gone button
        /// at density 2 measure 2 × 96 = 192.
        /// </summary>
        static int CountLines(View view)
        {
            if (view.Visibility == ViewStates.Gone)
                return 0;
            var children = view.Children.ToList();
            return children.Count == 0 ? 1 : children.Sum(CountLines);
        }

        public virtual IEnumerable<View> Children => Enumerable.Empty<View>();

        public T FindViewById<T>(int id) where T : View => Find(this, id) as T;

        static View Find(View view, int id)
        {
            if (view.Id == id && id != 0)
                return view;
            foreach (View child in view.Children)
            {
                View found = Find(child, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>Reads the attributes of its layout element; subclasses read their own.</summary>
        internal virtual void Inflate(XElement element)
        {
            XNamespace android = ResourceTable.AndroidNs;
            Id = Host.Table.IdOfReference((string)element.Attribute(android + "id"));
            switch ((string)element.Attribute(android + "visibility"))
            {
                case "gone": Visibility = ViewStates.Gone; break;
                case "invisible": Visibility = ViewStates.Invisible; break;
            }
            string background = (string)element.Attribute(android + "background");
            if (background != null)
                Background = Host.LoadDrawable(background);
        }

        /// <summary>What the device prints for this view, after its id and type.</summary>
        public virtual string Describe() => null;
    }

    public abstract class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        protected ViewGroup(Context context) : base(context) { }

        public override IEnumerable<View> Children => children;

        public void AddView(View child)
        {
            // A child that already has a parent is moved here; Android throws
            // IllegalStateException and expects removeView to be called first.
            child.Parent?.RemoveView(child);
            children.Add(child);
            child.Parent = this;
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
                child.Parent = null;
        }

        public void RemoveAllViews()
        {
            foreach (View child in children)
                child.Parent = null;
            children.Clear();
        }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }

            public int LeftMargin, TopMargin, RightMargin, BottomMargin;

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static Dictionary<string, Type> viewTypes;
        readonly Context context;

        public LayoutInflater(Context context) { this.context = context; }

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            string file = Host.Table.FileOf(resource) ?? throw new Android.Content.Res.Resources.NotFoundException("Layout resource ID #0x" + resource.ToString("x"));
            View view = Create(XDocument.Load(file).Root);
            if (root != null && attachToRoot)
                root.AddView(view);
            // Returns the inflated view even when it was attached; Android returns the root in
            // that case.
            return view;
        }

        View Create(XElement element)
        {
            if (element.Name.LocalName == "include")
            {
                int layout = Host.Table.IdOfReference((string)element.Attribute("layout"));
                View included = Create(XDocument.Load(Host.Table.FileOf(layout)).Root);
                int id = Host.Table.IdOfReference((string)element.Attribute(ResourceTable.AndroidNs + "id"));
                if (id != 0)
                    included.Id = id;
                return included;
            }
            View view = (View)Activator.CreateInstance(ViewType(element.Name.LocalName), context);
            view.Inflate(element);
            if (view is ViewGroup group)
            {
                foreach (XElement child in element.Elements())
                    group.AddView(Create(child));
            }
            return view;
        }

        /// <summary>The stand-in view class of a layout tag, by its simple name (android.support.v4.widget.SwipeRefreshLayout → SwipeRefreshLayout).</summary>
        static Type ViewType(string tag)
        {
            if (viewTypes == null)
            {
                viewTypes = new[] { typeof(View).Assembly, Host.App }
                    .SelectMany(assembly => assembly.GetTypes())
                    .Where(type => typeof(View).IsAssignableFrom(type) && !type.IsAbstract && type.IsPublic)
                    .GroupBy(type => type.Name)
                    .ToDictionary(group => group.Key, group => group.First());
            }
            // Tags are matched by simple name alone, and when two types share a name the first one
            // found wins. An unknown tag throws InvalidOperationException, where Android resolves
            // the full class name and throws InflateException.
            string name = tag.Substring(tag.LastIndexOf('.') + 1);
            if (!viewTypes.TryGetValue(name, out Type type))
                throw new InvalidOperationException("Binary XML file: error inflating class " + tag);
            return type;
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        string TitleFormatted { get; }
        Drawable Icon { get; }
        View ActionView { get; }
        bool IsChecked { get; }
        IMenuItem SetActionView(int resId);
        IMenuItem SetChecked(bool @checked);
        IMenuItem SetIcon(Drawable icon);
    }

    /// <summary>A menu read from a menu resource: the options menu, a popup menu.</summary>
    public class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> items = new List<MenuItem>();

        public IMenuItem FindItem(int id) => items.FirstOrDefault(item => item.ItemId == id);

        public IEnumerable<IMenuItem> Items => items;

        /// <summary>The action bar's up button, as an item of the options menu.</summary>
        public static IMenuItem HomeItem(Context context) => new MenuItem(context) { ItemId = Android.Resource.Id.Home };
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal readonly Context context;
        internal Action click;

        internal MenuItem(Context context) { this.context = context; }

        public int ItemId { get; internal set; }
        public string TitleFormatted { get; internal set; }
        public Drawable Icon { get; private set; }
        public View ActionView { get; private set; }
        public bool IsChecked { get; private set; }

        public IMenuItem SetActionView(int resId)
        {
            ActionView = new LayoutInflater(context).Inflate(resId, null);
            return this;
        }

        public IMenuItem SetChecked(bool @checked)
        {
            IsChecked = @checked;
            return this;
        }

        public IMenuItem SetIcon(Drawable icon)
        {
            Icon = icon;
            return this;
        }

        /// <summary>A tap on the item: what a library hooked on it runs, else the menu's own handler.</summary>
        internal bool RunClickHook()
        {
            if (click == null)
                return false;
            click();
            return true;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        readonly Context context;

        public MenuInflater(Context context) { this.context = context; }

        public void Inflate(int menuRes, IMenu menu)
        {
            string file = Host.Table.FileOf(menuRes) ?? throw new Android.Content.Res.Resources.NotFoundException("Menu resource ID #0x" + menuRes.ToString("x"));
            XNamespace android = ResourceTable.AndroidNs;
            var target = (Menu)menu;
            // Items at any depth, including those in groups or nested menus, all go into one flat
            // list; Android builds submenus for the nested ones.
            foreach (XElement element in XDocument.Load(file).Root.Descendants("item"))
            {
                var item = new MenuItem(context)
                {
                    ItemId = Host.Table.IdOfReference((string)element.Attribute(android + "id")),
                    TitleFormatted = Host.Table.ResolveText((string)element.Attribute(android + "title")),
                };
                string icon = (string)element.Attribute(android + "icon");
                if (icon != null)
                    item.SetIcon(Host.LoadDrawable(icon));
                string actionLayout = (string)element.Attribute(android + "actionLayout");
                if (actionLayout != null)
                    item.SetActionView(Host.Table.IdOfReference(actionLayout));
                item.SetChecked((bool?)element.Attribute(android + "checked") ?? false);
                target.items.Add(item);
            }
        }
    }
}

namespace Android.Views.Animations
{
    public class Animation : Java.Lang.Object
    {
        public int ResourceId { get; internal set; }
    }

    public class AnimationUtils : Java.Lang.Object
    {
        public static Animation LoadAnimation(Context context, int id)
        {
            if (Host.Table.FileOf(id) == null)
                throw new Android.Content.Res.Resources.NotFoundException("Animation resource ID #0x" + id.ToString("x"));
            return new Animation { ResourceId = id };
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1 }

    public sealed class InputMethodManager : Java.Lang.Object
    {
        /// <summary>
        /// Always returns true and does nothing; on Android the result tells whether the keyboard
        /// was hidden.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}
