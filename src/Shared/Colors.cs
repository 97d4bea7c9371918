namespace ProjectHours.Shared
{
    /// <summary>
    /// The app's colours as #RRGGBB strings. MinorColor, the secondary colour, is set from the
    /// settings.
    /// </summary>
    public class Colors
    {
        public static string MainColor = "#1E5AA8";
        public static string MinorColor = "#F39200";
        public static string Green = "#2E9E44";
        public static string PrivateMsg = "#C0392B";
        public static string PublicMsg = "#1E5AA8";

        public static Android.Graphics.Color ConvertToColorDROID(string color)
        {
            return Android.Graphics.Color.ParseColor(color);
        }
    }
}
