/*
 * A factory builds the dialog fragment and puts the action code and title into its argument bundle
 * under the keys "action" and "title". The system keeps that bundle when it recreates the
 * fragment.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using ProjectHours.Shared;
using RestSharp;

namespace ProjectHours.Droid
{
    public class BottomSheetFragment : Android.Support.V4.App.DialogFragment
    {
        string name;
        int action;

        /// <summary>
        /// Create instances through this method rather than the constructor, so the values travel
        /// in Arguments.
        /// </summary>
        public static BottomSheetFragment NewInstance(int action, string title)
        {
            var frag = new BottomSheetFragment();
            var args = new Bundle();
            args.PutString("title", title);
            args.PutInt("action", action);
            frag.Arguments = args;
            return frag;
        }
    }
}
