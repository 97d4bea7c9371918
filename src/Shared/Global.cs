/*
 * Holds app-wide static settings and helpers for the Android client: the server base address,
 * culture, version and platform identifiers, and storage paths under the personal folder.
 * CopyDatabase seeds the SQLite file at DatabaseFilePath from a bundled asset and then calls
 * Database.CreateDatabase, so the path property and that call must agree on the same file.
 * CompressImage turns a source photo into a rotated, size-capped JPEG in one pass. The remaining
 * methods size a ListView to its content, test connectivity and turn zero-padded numeric codes
 * into dotted display form. All state is static and shared by every caller, with no locking.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Widget;
using System;
using System.IO;

namespace ProjectHours.Shared
{
    /// <summary>
    /// Static-only class: every member is read or assigned through the type name, so a value set on
    /// one screen is seen by all others for the life of the process.
    /// </summary>
    public class Global
    {
        // PROJECTHOURS_API points the app at another office address (the stand-in on this machine).
        public static string ClientApi = Environment.GetEnvironmentVariable("PROJECTHOURS_API") ?? "http://203.0.113.10/ProjectHours/";
        public static string ClientImagesFolder = "Images/Registrations/";



        public static string AppLanguage = string.Empty;
        public static string AppRegion = string.Empty;
        public static string AppBaseCulture = "en-US";
        /// <summary>
        /// Builds the culture name from the two settings. For example, language "it" with region
        /// "IT" gives "it-IT", and language "it" alone gives "it". With no language, the region is
        /// ignored and AppBaseCulture "en-US" is returned.
        /// </summary>
        public static string AppCulture => (!string.IsNullOrWhiteSpace(AppLanguage) && !string.IsNullOrWhiteSpace(AppRegion)) ? AppLanguage + "-" + AppRegion : (string.IsNullOrWhiteSpace(AppLanguage) ? AppBaseCulture : AppLanguage);

        //ANDROID
        public static string AppVersion = "1.3.0";
        public static int AppBuild = 6;
        public static int OSID = 2; //ID=1 WEB | ID=2 ANDROID| ID=3 IOS
        public static string OSPlatform = "ANDROID"; //ANDROID | IOS
        public static string AppPackage = string.Empty;
        public static string AppName = "Project Hours";
        public static int DbVersion = 4;

        //SQLite File Path
        public static string DatabaseFilePath
        {
            // Recomputed on every read rather than cached, so it always follows the current
            // personal folder; the file name is fixed and does not include DbVersion.
            get
            {
                var sqliteFilename = "DbApp_v1.sqlite";
                string documentsPath = "";
                documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                var path = System.IO.Path.Combine(documentsPath, sqliteFilename);
                return path;
            }
        }

        //SQLite Old File Path
        public static string OldDatabaseFilePath
        {
            get
            {
                var sqliteFilename = "DbApp_v1.sqlite";
                string documentsPath = "";
                documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                var path = System.IO.Path.Combine(documentsPath, sqliteFilename);
                return path;
            }
        }

        //Documents Folder Path
        public static string DocumentsFolderPath
        {
            get
            {
                string documentsPath = string.Empty;
                documentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal); // Documents folder
                return documentsPath;
            }
        }

        //Images Folder Path
        public static string ImagesFolderPath
        {
            get
            {
                // Directory.CreateDirectory does nothing when the folder already exists, so every
                // read guarantees the folder is there before a caller writes into it.
                string documentsPath = System.IO.Path.Combine(DocumentsFolderPath, "Images");
                System.IO.Directory.CreateDirectory(documentsPath);
                return documentsPath;
            }
        }
        public static string CurrentUser = string.Empty;

        /// <summary>
        /// Returns true only when the asset copy and the follow-up Database.CreateDatabase both
        /// succeed; any exception is logged and turned into false rather than thrown.
        /// </summary>
        public static bool CopyDatabase(Activity context)
        {
            try
            {
                using (var br = context.Assets.Open("DbApp.sqlite"))
                {
                    // File.Create truncates an existing file, so calling this replaces whatever
                    // database is already at DatabaseFilePath with the bundled copy.
                    using (var bw = System.IO.File.Create(DatabaseFilePath))
                    {
                        br.CopyTo(bw);
                    }

                    // Runs only after the copy stream is closed by the inner using, so
                    // CreateDatabase sees the complete file; any Code other than "1" counts as
                    // failure.
                    var result = Database.CreateDatabase();
                    if (result.Code != "1")
                    {
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("*** ERROR GLOBAL CopyDatabase(): " + ex.Message);
                return false;
            }
            return true;
        }

        public static bool IsTablet
        {
            // Compares the smaller of the two converted screen sides against 500, so rotating the
            // device does not change the answer.
            get { return System.Math.Min(Helper.PixelToDp(Helper.ScreenWidth), Helper.PixelToDp(Helper.ScreenHeight)) > 500; }
        }

        /// <summary>
        /// Reads OutWidth and OutHeight, which must already hold the image size from an earlier
        /// decode of the same options. When the image fits the target in both directions, the
        /// sample size stays 1.
        /// </summary>
        public static int DecodeBitmap(BitmapFactory.Options options, int desiredWidth, int desiredHeight)
        {
            int height = options.OutHeight;
            int width = options.OutWidth;
            int inSampleSize = 1;

            if (height > desiredHeight || width > desiredWidth)
            {
                int halfHeight = height / 2;
                int halfWidth = width / 2;

                while ((halfHeight / inSampleSize) >= desiredHeight && (halfWidth / inSampleSize) >= desiredWidth)
                {
                    inSampleSize *= 2;
                }

                float heightRatio = (float)height / (float)desiredHeight;
                float widthRatio = (float)width / (float)desiredWidth;

                // Uses the rounded smaller ratio. For a 4000x3000 image and a 1000x1000 target,
                // the ratios are 4.0 and 3.0, giving 3. Math.Round rounds halves to even, so a
                // 2500-pixel side against 1000 gives 2, not 3.
                inSampleSize = (int)System.Math.Min(System.Math.Round(heightRatio), System.Math.Round(widthRatio));
            }

            return inSampleSize;
        }

        /// <summary>
        /// With refactory false the source is copied byte for byte and every other argument is
        /// ignored. Otherwise the image is decoded, rotated, scaled, JPEG-encoded into memory and
        /// then written to destination. The result is true only when that whole path finishes.
        /// </summary>
        public static bool CompressImage(Java.IO.File source, string destination, bool refactory, int angle, bool scaling, int? maxMeasure, bool compressing, int? maxSize, int? quality)
        {
            if (refactory)
            {
                var ostream = new MemoryStream();
                Bitmap bitmap = null;

                try
                {
                    // FileMode.Create opens the destination before decoding and truncates any
                    // existing file there. The encoded bytes are buffered in ostream and written
                    // out only at the end.
                    using (FileStream out2 = new FileStream(destination, FileMode.Create))
                    {
                        ostream.Flush();
                        ostream.Dispose();

                        ostream = new MemoryStream();
                        bitmap = BitmapFactory.DecodeFile(source.AbsolutePath);

                        Console.WriteLine("Size of image: " + bitmap.Width + "x" + bitmap.Height);

                        // Rotation happens before scaling, so a 90-degree turn swaps width and
                        // height, and the size limit below is measured on the final orientation.
                        if (angle != 0)
                        {
                            Matrix matrix = new Matrix();
                            matrix.PostRotate(angle);
                            bitmap = Bitmap.CreateBitmap(bitmap, 0, 0, bitmap.Width, bitmap.Height, matrix, true);
                        }

                        Console.WriteLine("Size of rotated image: " + bitmap.Width + "x" + bitmap.Height);

                        if (scaling)
                        {
                            var maxSide = Math.Max(bitmap.Width, bitmap.Height);

                            // maxMeasure is nullable; when it is null this lifted comparison is
                            // false, so scaling is skipped even if scaling is true.
                            if (maxSide > maxMeasure)
                            {
                                if (bitmap.Width == maxSide)
                                {
                                    // Scales the longer side down to maxMeasure and keeps the
                                    // aspect ratio with integer math. For example, 4000x3000 with
                                    // maxMeasure 1000 gives 1000 and 1000*3000/4000 = 750.
                                    bitmap = Bitmap.CreateScaledBitmap(bitmap, maxMeasure.Value, maxMeasure.Value * bitmap.Height / bitmap.Width, true);
                                    Console.WriteLine("Size of scaled image: " + bitmap.Width + "x" + bitmap.Height);
                                }
                                else
                                {
                                    bitmap = Bitmap.CreateScaledBitmap(bitmap, maxMeasure.Value * bitmap.Width / bitmap.Height, maxMeasure.Value, true);
                                    Console.WriteLine("Size of scaled image: " + bitmap.Width + "x" + bitmap.Height);
                                }
                            }
                        }


                        if (compressing)
                        {
                            //Compress Image
                            if (!quality.HasValue)
                            {
                                //Dynamic Compression based on Max File Size
                                int compressionRate = 100;

                                // Dynamic mode starts at full quality and only lowers it if the
                                // first encoding exceeds maxSize.
                                bitmap.Compress(Bitmap.CompressFormat.Jpeg, compressionRate, ostream);
                                Console.WriteLine("Size of scaled compressed (" + compressionRate + "%) image: " + bitmap.Width + "x" + bitmap.Height + " - " + ostream.Length / 1024 + "Kb");
                                // Re-encodes at lower quality until the output fits maxSize or
                                // quality runs out. A null maxSize makes the comparison false, so
                                // only the quality-100 encoding is kept.
                                while (ostream.Length > maxSize)
                                {
                                    // Stops once the rate has fallen to zero or below, so the last
                                    // (smallest) encoding is kept even if it is still over
                                    // maxSize.
                                    if (compressionRate <= 0)
                                        break;

                                    // A fresh stream for each attempt keeps Length equal to the
                                    // size of the latest encoding only, instead of the sum of all
                                    // attempts.
                                    ostream.Flush();
                                    ostream.Dispose();

                                    ostream = new MemoryStream();

                                    // Each pass lowers quality by Config.RateCompression; for
                                    // example, a step of 10 tries 100, 90, 80 and so on.
                                    compressionRate -= Config.RateCompression;
                                    bitmap.Compress(Bitmap.CompressFormat.Jpeg, compressionRate, ostream);
                                    Console.WriteLine("Size of scaled compressed (" + compressionRate + "%) image: " + bitmap.Width + "x" + bitmap.Height + " - " + ostream.Length / 1024 + "Kb");

                                }
                            }
                            else
                            {
                                //Static Compression
                                bitmap.Compress(Bitmap.CompressFormat.Jpeg, quality.Value, ostream);
                                Console.WriteLine("Size of scaled compressed (" + quality.Value + "%) image: " + bitmap.Width + "x" + bitmap.Height + " - " + ostream.Length / 1024 + "Kb");
                            }

                        }
                        else
                        {
                            // Without compression the image is still re-encoded as JPEG at quality
                            // 100, so the output format is always JPEG on this path.
                            bitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, ostream);
                        }

                        // Copies the whole buffered encoding into the destination file in one
                        // write.
                        ostream.WriteTo(out2);

                        ostream.Flush();
                        ostream.Dispose();

                        // Recycle frees the bitmap's native pixel memory right away, which matters
                        // for large photos when several are processed in a row.
                        bitmap.Recycle();
                        bitmap.Dispose();
                        bitmap = null;
                        GC.Collect();
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("*** ERROR GLOBAL CompressImage(): " + ex.Message);

                    // On any failure the buffer and bitmap are released the same way as on
                    // success, and the method returns false instead of throwing.
                    ostream.Flush();
                    ostream.Dispose();

                    if (bitmap != null)
                    {
                        bitmap.Recycle();
                        bitmap.Dispose();
                        bitmap = null;
                    }
                    GC.Collect();

                    return false;
                }
            }
            else
            {
                try
                {
                    // File.Copy without the overwrite flag throws when destination already exists,
                    // which this catch turns into false.
                    System.IO.File.Copy(source.AbsolutePath, destination);
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("*** ERROR GLOBAL CompressImage() Copy(): " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Gives a ListView a fixed height equal to the sum of its rows and dividers, so it can sit
        /// inside another scrolling container without its own scrolling. Does nothing when no
        /// adapter is set. It must run after the list has a width, because that width bounds each
        /// row's measurement.
        /// </summary>
        public static void SetListViewHeightBasedOnChildren(ListView listView, bool displayLastDivider)
        {
            var listAdapter = listView.Adapter;
            if (listAdapter == null)
            {
                // pre-condition
                return;
            }

            var totalHeight = 0;
            // AtMost limits each row to the list's current width while letting it be narrower; if
            // the list has not been laid out yet, the width is 0.
            var desiredWidth = Android.Views.View.MeasureSpec.MakeMeasureSpec(listView.Width, Android.Views.MeasureSpecMode.AtMost);

            for (var i = 0; i < listAdapter.Count; i++)
            {
                // Asks the adapter for a new view for every row (no recycled view), so the cost
                // grows with the item count.
                var listItem = listAdapter.GetView(i, null, listView);

                if (i == 0)
                    listItem.LayoutParameters = new Android.Views.ViewGroup.LayoutParams(desiredWidth, Android.Views.ViewGroup.LayoutParams.WrapContent);

                // A height spec of 0 is Unspecified mode, so each row reports its natural height
                // for the given width.
                listItem.Measure(desiredWidth, 0);
                totalHeight += listItem.MeasuredHeight;

            }

            var par = listView.LayoutParameters;
            // With 3 rows and a divider height of 2, including the last divider adds 6; otherwise
            // it adds 4. An empty adapter adds 0 either way.
            if (displayLastDivider)
            {
                par.Height = totalHeight + (listView.DividerHeight * listAdapter.Count);
            }
            else
            {
                par.Height = totalHeight + (listView.DividerHeight * Math.Max(listAdapter.Count - 1, 0));
            }
            listView.LayoutParameters = par;

            // The new height takes effect only on the next layout pass, which this requests.
            listView.RequestLayout();
        }

        /// <summary>
        /// Returns true only when there is an active network and its type is Wi-Fi or mobile; any
        /// other active type, or none, gives false. It does not check that the server can actually
        /// be reached.
        /// </summary>
        public static bool NetworkAvailable(Activity context)
        {
            bool bRet = false;
            ConnectivityManager connectivityManager = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            // Null when the device has no active network, which leaves the result false.
            NetworkInfo activeNetworkInfo = connectivityManager.ActiveNetworkInfo;

            if (activeNetworkInfo != null)
            {
                if (activeNetworkInfo.Type == ConnectivityType.Wifi ||
                activeNetworkInfo.Type == ConnectivityType.Mobile)
                {
                    bRet = true;
                }
            }

            return bRet;
        }

        /// <summary>
        /// With withDots, a 12-digit code is split into 3-digit groups and trailing "000" groups
        /// are dropped; without it, dots are removed. A null value, or any exception, gives null.
        /// </summary>
        public static string FormatCodes(string value, bool withDots)
        {
            string result = string.Empty;
            try
            {
                if (withDots)
                {
                    // For example, "012000001000" loses its last group, then "001" is not "000",
                    // so the result is "012.000.001". Only trailing zero groups are trimmed; inner
                    // ones are kept.
                    if (value.Length == 12)
                    {
                        //Caso: 012000001000
                        if (value.Substring(9, 3) == "000")
                        {
                            value = value.Substring(0, 9);
                            //Caso: 012000001
                            if (value.Substring(6, 3) == "000")
                            {
                                value = value.Substring(0, 6);
                                //Caso: 012000
                                if (value.Substring(3, 3) == "000")
                                {
                                    result = string.Format("{0}", value.Substring(0, 3));
                                }
                                //Caso: 012001
                                else
                                {
                                    result = string.Format("{0}.{1}", value.Substring(0, 3), value.Substring(3, 3));
                                }
                            }
                            //Caso: 012001001
                            else
                            {
                                result = string.Format("{0}.{1}.{2}", value.Substring(0, 3), value.Substring(3, 3), value.Substring(6, 3));
                            }
                        }
                        else
                        {
                            result = string.Format("{0}.{1}.{2}.{3}", value.Substring(0, 3), value.Substring(3, 3), value.Substring(6, 3), value.Substring(9, 3));
                        }
                    }
                    else
                    {
                        // Any length other than 12 yields null, including a code that already
                        // contains dots.
                        result = null;
                    }
                }
                else
                {
                    // Reverses the dotted form; for example, "012.001" becomes "012001". Zero
                    // groups that were dropped earlier are not restored.
                    result = value.Replace(".", "");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("*** ERROR GLOBAL FormatCodes(): " + ex.Message);
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Formats a 3-, 6- or 9-digit phase code into dotted 3-digit groups, dropping trailing
        /// "000" groups. Other lengths are returned unchanged, and a null value is returned as null
        /// after the error is logged.
        /// </summary>
        public static string GetFormatWorkingPhase(string value)
        {
            string result = string.Empty;
            try
            {
                switch (value.Length)
                {
                    case 3:
                        //Caso: 010

                        result = string.Format("{0}", value.Substring(0, 3));
                        break;
                    case 6:
                        //Caso: 010010

                        if (value.Substring(3, 3) == "000")
                        {
                            //Caso: 010000
                            result = string.Format("{0}", value.Substring(0, 3));
                        }
                        else
                        {
                            //Caso: 010001
                            result = string.Format("{0}.{1}", value.Substring(0, 3), value.Substring(3, 3));
                        }
                        break;
                    // For example, "010020000" drops its last group and becomes "010.020", while
                    // "010000000" becomes "010". Unlike FormatCodes, the leading group is always
                    // kept, even if it is "000".
                    case 9:
                        if (value.Substring(6, 3) == "000")
                        {
                            value = value.Substring(0, 6);
                            if (value.Substring(3, 3) == "000")
                            {
                                result = string.Format("{0}", value.Substring(0, 3));
                            }
                            else
                            {
                                result = string.Format("{0}.{1}", value.Substring(0, 3), value.Substring(3, 3));
                            }
                        }
                        else
                        {
                            result = string.Format("{0}.{1}.{2}", value.Substring(0, 3), value.Substring(3, 3), value.Substring(6, 3));
                        }
                        break;



                    // Any other length, including an empty string or an already dotted code,
                    // passes through untouched.
                    default:
                        result = value;
                        break;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("*** ERROR GLOBAL GetFormatWorkingPhase(): " + ex.Message);
                result = value;
            }

            return result;
        }

    }
}
