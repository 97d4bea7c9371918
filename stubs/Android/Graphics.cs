// Stand-in for Mono.Android's Android.Graphics and Android.Graphics.Drawables. Bitmap work is handed
// to Mono's System.Drawing (libgdiplus); drawables only keep what was set on them.
using System;
using System.IO;
using System.Linq;
using Android.StandIn;
using SD = System.Drawing;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb) { this.argb = argb; }

        public static Color White => new Color(unchecked((int)0xFFFFFFFF));

        public static Color Black => new Color(unchecked((int)0xFF000000));

        public static Color ParseColor(string colorString) => new Color(ResourceTable.ParseColor(colorString));

        public static implicit operator int(Color color) => color.argb;

        public override string ToString() => "#" + argb.ToString("X8");
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        internal SD.Bitmap image;

        internal Bitmap(SD.Bitmap image) { this.image = image; }

        public int Width => image.Width;

        public int Height => image.Height;

        public sealed class CompressFormat : Java.Lang.Object
        {
            internal readonly SD.Imaging.ImageFormat format;

            CompressFormat(SD.Imaging.ImageFormat format) { this.format = format; }

            public static CompressFormat Jpeg { get; } = new CompressFormat(SD.Imaging.ImageFormat.Jpeg);

            public static CompressFormat Png { get; } = new CompressFormat(SD.Imaging.ImageFormat.Png);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // Quality is passed to the System.Drawing encoder, and true is always returned. A
            // failed save throws here, where Android's Compress returns false.
            var codec = SD.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == format.format.Guid);
            using (var parameters = new SD.Imaging.EncoderParameters(1))
            {
                parameters.Param[0] = new SD.Imaging.EncoderParameter(SD.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, quality)));
                image.Save(stream, codec, parameters);
            }
            return true;
        }

        public void Recycle() => image?.Dispose();

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // Only the rotation summed by Matrix.PostRotate is applied, and filter is ignored.
            // Android applies the whole matrix, including scale, skew and translation.
            var crop = source.image.Clone(new SD.Rectangle(x, y, width, height), source.image.PixelFormat);
            float angle = m?.Rotation ?? 0;
            if (angle % 360 == 0)
                return new Bitmap(crop);
            var rotation = new SD.Drawing2D.Matrix();
            rotation.Rotate(angle);
            var corners = new[] { new SD.PointF(0, 0), new SD.PointF(width, 0), new SD.PointF(0, height), new SD.PointF(width, height) };
            rotation.TransformPoints(corners);
            float left = corners.Min(p => p.X), top = corners.Min(p => p.Y);
            var rotated = new SD.Bitmap((int)Math.Round(corners.Max(p => p.X) - left), (int)Math.Round(corners.Max(p => p.Y) - top));
            using (var graphics = SD.Graphics.FromImage(rotated))
            {
                graphics.TranslateTransform(-left, -top);
                graphics.RotateTransform(angle);
                graphics.DrawImage(crop, 0, 0, width, height);
            }
            crop.Dispose();
            return new Bitmap(rotated);
        }

        /// <summary>
        /// The filter argument is ignored: System.Drawing picks its own resampling.
        /// </summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(new SD.Bitmap(src.image, dstWidth, dstHeight));
    }

    public class BitmapFactory : Java.Lang.Object
    {
        public class Options : Java.Lang.Object
        {
            public int OutHeight { get; set; }
            public int OutWidth { get; set; }
        }

        /// <summary>Null for a file that is missing or not an image, as on Android.</summary>
        public static Bitmap DecodeFile(string pathName)
        {
            try
            {
                using (var stream = File.OpenRead(pathName))
                using (var image = SD.Image.FromStream(stream))
                    return new Bitmap(new SD.Bitmap(image));
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public class Matrix : Java.Lang.Object
    {
        internal float Rotation { get; private set; }

        public bool PostRotate(float degrees)
        {
            Rotation += degrees;
            return true;
        }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode : Java.Lang.Object
        {
            public static Mode SrcIn { get; } = new Mode();
        }
    }

    public class Typeface : Java.Lang.Object
    {
        /// <summary>Throws for a font that is not among the app's assets, as Android does.</summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            if (!File.Exists(System.IO.Path.Combine(Host.AppDirectory, "Assets", path)))
                throw new Java.Lang.RuntimeException("Font asset not found " + path);
            return new Typeface();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? ColorFilter { get; private set; }

        public Drawable Mutate() => this;

        /// <summary>
        /// The mode is ignored and only the colour is kept. Nothing is drawn with it, unlike
        /// Android, which tints with the given PorterDuff mode.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
    }

    /// <summary>A &lt;shape&gt; drawable.</summary>
    public class GradientDrawable : Drawable
    {
        public int? Color { get; private set; }

        public void SetColor(int argb) => Color = argb;
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color) { Color = color; }

        public Color Color { get; }
    }
}
