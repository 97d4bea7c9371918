/*
 * Static helpers grouped into display, math, database, text, map, Base64 and file regions; apart
 * from GetPathFromFolder calling GetFileName, no method here calls another. The only shared state
 * is the static screen fields, and PixelToDp and DpToPixel read ScreenDensity, so it must be
 * assigned before either is called. The database methods work in pairs: each ...FromDB method
 * turns stored text into a nullable value, and each ...SQL method turns a value back into SQL
 * literal text. Dates and times are stored as compact digit strings in the yyyyMMddHHmmss and
 * HHmmss layouts. Most methods catch exceptions, write them to the console and return null, false,
 * "NULL" or a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Globalization;

namespace ProjectHours.Shared
{
    public class Helper
    {
        #region "MANAGE DISPLAY VALUES"

        //Screen Configuration
        public static int ScreenWidth;
        public static int ScreenHeight;
        /// <summary>
        /// Defaults to 0 until assigned, and both conversions divide or multiply by it, so it must
        /// hold the display density (for example 2.0) before either is used.
        /// </summary>
        public static float ScreenDensity;

        /// <summary>
        /// Divides by the density and truncates toward zero: 151 px at density 2.0 gives 75.5,
        /// returned as 75 dp.
        /// </summary>
        public static int PixelToDp(float pixelValue)
        {
            //Get Display Density info from Main Activity
            int dp = (int)(pixelValue / ScreenDensity);
            return dp;
        }

        /// <summary>
        /// Multiplies by the density and truncates: 10.5 dp at density 3.0 gives 31.5, returned as
        /// 31 px.
        /// </summary>
        public static int DpToPixel(float dpValue)
        {
            //Get Display Density info from Main Activity
            int pixel = (int)(dpValue * ScreenDensity);
            return pixel;
        }

        #endregion

        #region "MANAGE MATH FUNCTIONS"

        public static double DegreeToRadian(double angle)
        {
            // 180 degrees gives π; RadianToDegree applies the inverse factor.
            return Math.PI * angle / 180.0;
        }

        public static double RadianToDegree(double angle)
        {
            return angle * (180.0 / Math.PI);
        }

        #endregion

        #region "MANAGE DATABASE VALUE"

        //INT
        public static int? IntFromDB(string value)
        {
            // Null, empty and whitespace-only input all mean a missing value and return null
            // without logging.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                // int.Parse accepts surrounding spaces and a leading sign but no decimal point, so
                // "12.0" or a value beyond int range is logged and returns null.
                return int.Parse(value);
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER IntFromDB(): " + ex.Message);
                return null;
            }
        }

        //LONG
        public static long? LongFromDB(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                // Same rules as IntFromDB, over the long range.
                return long.Parse(value);
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER LongFromDB(): " + ex.Message);
                return null;
            }
        }

        //FLOAT
        public static float? FloatFromDB(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                // Parses with Global.AppBaseCulture rather than the device culture, so the decimal
                // separator expected in stored text stays fixed whatever the device language; a
                // new CultureInfo is built on each call.
                return float.Parse(value, new CultureInfo(Global.AppBaseCulture));
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER FloatFromDB(): " + ex.Message);
                return null;
            }
        }

        //DOUBLE
        public static double? DoubleFromDB(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                // Same culture rule as FloatFromDB.
                return double.Parse(value, new CultureInfo(Global.AppBaseCulture));
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER DoubleFromDB(): " + ex.Message);
                return null;
            }
        }

        //DECIMAL
        public static decimal? DecimalFromDB(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                // Same culture rule as FloatFromDB; decimal keeps the stored digits exactly
                // instead of rounding them to binary.
                return decimal.Parse(value, new CultureInfo(Global.AppBaseCulture));
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER DecimalFromDB(): " + ex.Message);
                return null;
            }
        }

        //BOOL
        public static bool BoolFromDB(string value)
        {
            // Empty input maps to false, not null, so a missing value and a stored false look the
            // same to callers.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            try
            {
                // bool.Parse accepts only "True" or "False" in any letter case, with surrounding
                // spaces allowed; digits such as "1" throw, are logged and give false.
                return bool.Parse(value);
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER BoolFromDB(): " + ex.Message);
                return false;
            }
        }

        //DATETIME
        public static DateTime? DateFromDB(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Components start at zero, so a date-only value yields midnight.
            int year = 0;
            int month = 0;
            int day = 0;
            int hour = 0;
            int minute = 0;
            int second = 0;

            // Reads fixed-position slices of the yyyyMMddHHmmss layout; a value shorter than 8
            // characters, or with non-digits in a slice, is logged and returns null.
            try
            {
                //DATE TIME
                //yyyyMMddHHmmss
                //01234567891011
                year = int.Parse(value.Substring(0, 4));
                month = int.Parse(value.Substring(4, 2));
                day = int.Parse(value.Substring(6, 2));

                // Exactly 8 characters means date only; a longer value must reach 14 characters,
                // or Substring throws and the method returns null, and characters past the 14th
                // are ignored.
                if (value.Length > 8)
                {
                    hour = int.Parse(value.Substring(8, 2));
                    minute = int.Parse(value.Substring(10, 2));
                    second = int.Parse(value.Substring(12, 2));
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER DateFromDB(): " + ex.Message);
                return null;
            }

            // Built outside the try, so digits that parse but form no real date, such as month 13
            // or day 31 in a 30-day month, throw ArgumentOutOfRangeException to the caller instead
            // of returning null.
            return new DateTime(year, month, day, hour, minute, second);
        }

        //DATETIME
        public static TimeSpan? TimeFromDB(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            int hour = 0;
            int minute = 0;
            int second = 0;

            // Reads the first six characters as HHmmss and ignores any beyond them; fewer than six
            // characters or non-digits are logged and return null.
            try
            {
                //TIME
                //HHmmss
                //012345
                hour = int.Parse(value.Substring(0, 2));
                minute = int.Parse(value.Substring(2, 2));
                second = int.Parse(value.Substring(4, 2));
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER TimeFromDB(): " + ex.Message);
                return null;
            }

            // TimeSpan carries hours and minutes past 23 and 59 into larger units instead of
            // rejecting them, so "250000" gives 1 day 1 hour.
            return new TimeSpan(hour, minute, second);
        }

        //INT
        public static string IntSQL(int? value)
        {
            // A missing value becomes the unquoted SQL keyword NULL, and a present value is
            // written as plain digits.
            if (!value.HasValue)
            {
                return "NULL";
            }

            return value.ToString();
        }

        //LONG
        public static string LongSQL(long? value)
        {
            if (!value.HasValue)
            {
                return "NULL";
            }

            return value.ToString();
        }

        //FLOAT
        public static string FloatSQL(float? value)
        {
            if (!value.HasValue)
            {
                return "NULL";
            }

            // ToString follows the current culture, so on a device whose decimal separator is a
            // comma 3.5 becomes "3,5". The replace turns it into "3.5", as SQL expects; default
            // formatting adds no thousands separators, so only the decimal comma is affected.
            return value.ToString().Replace(",", ".");
        }

        //DOUBLE
        public static string DoubleSQL(double? value)
        {
            if (!value.HasValue)
            {
                return "NULL";
            }

            // Same comma-to-dot rule as FloatSQL.
            return value.ToString().Replace(",", ".");
        }

        //DECIMAL
        public static string DecimalSQL(decimal? value)
        {
            if (!value.HasValue)
            {
                return "NULL";
            }

            // Same comma-to-dot rule as FloatSQL.
            return value.ToString().Replace(",", ".");
        }

        //BOOL
        public static string BoolSQL(bool? value)
        {
            // Unlike the other SQL helpers, a missing bool is written as 0, so null is stored the
            // same as false; true and false become 1 and 0 without quotes.
            if (!value.HasValue)
            {
                return "0";
            }

            if (value.Value)
            {
                return "1";
            }
            else
            {
                return "0";
            }
        }

        //STRING
        public static string StringSQL(string value)
        {
            // Empty and whitespace-only strings are written as NULL rather than kept as text.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "NULL";
            }

            // Doubles each single quote and wraps the result in quotes, so it's becomes 'it''s' as
            // a SQL string literal.
            return string.Format("'{0}'", value.Replace("'", "''"));
        }

        //DATETIME
        public static string DateSQL(DateTime? value, bool withTime)
        {
            if (!value.HasValue)
            {
                return "NULL";
            }

            string stringToReturn = string.Empty;

            // Builds a quoted literal in the same yyyyMMddHHmmss layout that DateFromDB parses,
            // padding each part with zeros, so year 987 becomes 0987 and month 3 becomes 03.
            try
            {
                DateTime date = (DateTime)value;

                //yyyyMMddHHmmss
                //01234567891011

                stringToReturn = "'" + string.Format("{0:0000}", date.Year);
                stringToReturn += string.Format("{0:00}", date.Month);
                stringToReturn += string.Format("{0:00}", date.Day);

                // Without time, the literal holds only the eight-digit date, which DateFromDB
                // reads back as midnight; with time, the 14-digit form round-trips to the second.
                if (withTime)
                {
                    stringToReturn += string.Format("{0:00}", date.Hour);
                    stringToReturn += string.Format("{0:00}", date.Minute);
                    stringToReturn += string.Format("{0:00}", date.Second);
                }

                stringToReturn += "'";

                return stringToReturn;
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER DateSQL(): " + ex.Message);
                return "NULL";
            }
        }

        //TIMESPAN
        public static string TimeSQL(TimeSpan? value)
        {
            if (!value.HasValue)
            {
                return "NULL";
            }

            string stringToReturn = string.Empty;

            // Uses the Hours component rather than the total, so days and milliseconds are
            // dropped: a span of 1 day 2 hours is written as '020000'.
            try
            {
                TimeSpan time = (TimeSpan)value;

                //HHmmss
                //012345

                stringToReturn = "'" + string.Format("{0:00}", time.Hours);
                stringToReturn += string.Format("{0:00}", time.Minutes);
                stringToReturn += string.Format("{0:00}", time.Seconds);
                stringToReturn += "'";

                return stringToReturn;
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER TimeSQL(): " + ex.Message);
                return "NULL";
            }
        }

        #endregion

        #region "MANAGE TEXT"

        /// <summary>
        /// Formats as dd/MM/yyyy and appends 24-hour HH:mm without seconds when withTime is set;
        /// null gives an empty string. The parts are built from numbers, so the result does not
        /// vary with device culture.
        /// </summary>
        public static string FormatDateTime(DateTime? value, bool withTime)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            DateTime date = (DateTime)value;
            string stringToReturn = string.Format("{0:00}", date.Day);
            stringToReturn = stringToReturn + "/" + string.Format("{0:00}", date.Month);
            stringToReturn = stringToReturn + "/" + string.Format("{0:0000}", date.Year);

            if (withTime)
            {
                stringToReturn = stringToReturn + " " + string.Format("{0:00}", date.Hour);
                stringToReturn = stringToReturn + ":" + string.Format("{0:00}", date.Minute);
            }

            return stringToReturn;
        }

        /// <summary>
        /// Builds HH:mm from the Hours and Minutes components only, so days and seconds are
        /// dropped: 1 day 2 h 5 min shows as "02:05".
        /// </summary>
        public static string FormatTime(TimeSpan? value)
        {
            if (!value.HasValue)
            {
                return string.Empty;
            }

            TimeSpan time = (TimeSpan)value;
            string stringToReturn = string.Format("{0:00}", time.Hours);
            stringToReturn = stringToReturn + ":" + string.Format("{0:00}", time.Minutes);

            return stringToReturn;
        }

        /// <summary>
        /// Describes how long ago value was, measured from DateTime.Now: a gap of whole days picks
        /// a calendar form, and a shorter gap picks a count of hours, minutes or seconds. Month
        /// names and times use Global.AppCulture, and the fixed words are literals.
        /// </summary>
        public static string FormatDateTimeMap(DateTime value)
        {
            // A future value gives a negative diff, so every component is zero or negative, and
            // the chain below ends at the under-30-seconds case.
            TimeSpan diff = DateTime.Now - value;

            // Two or more days gives the day and the full month name, since five M's read as the
            // full name; the year is added only when it differs from the current year.
            if (diff.Days >= 2)
            {
                if (value.Year == DateTime.Now.Year)
                {
                    return string.Format("{0}", value.ToString("d MMMMM", new CultureInfo(Global.AppCulture)));
                }
                else
                {
                    return string.Format("{0}", value.ToString("d MMMMM yyyy", new CultureInfo(Global.AppCulture)));
                }
            }
            else if (diff.Days >= 1)
            {
                if (value.Year == DateTime.Now.Year)
                {
                    // The "ieri alle" form is used only when value fell on the previous calendar
                    // day. A gap of 1 to 2 days can span two calendar days: with now at 10:00 and
                    // value two days earlier at 11:00, diff is 1 day 23 h, so the date-plus-time
                    // form is used.
                    if (value.DayOfYear == (DateTime.Now.DayOfYear - 1))
                    {
                        return string.Format("{0}", "ieri alle " + value.ToString("t", new CultureInfo(Global.AppCulture)));
                    }
                    else
                    {
                        return string.Format("{0} alle {1}", value.ToString("d MMMMM", new CultureInfo(Global.AppCulture)), value.ToString("t", new CultureInfo(Global.AppCulture)));
                    }
                }
                else
                {
                    return string.Format("{0} alle {1}", value.ToString("d MMMMM yyyy", new CultureInfo(Global.AppCulture)), value.ToString("t", new CultureInfo(Global.AppCulture)));
                }
            }
            else
            {
                // Under a day, only the largest nonzero unit is shown, so 3 h 20 min gives "3 ore
                // fa", with the singular word chosen when the count is 1. Under a minute, 30
                // seconds or more shows the seconds, and anything less gives "adesso".
                if (diff.Hours > 0)
                {
                    return string.Format("{0} {1} fa", diff.Hours, (diff.Hours == 1 ? "ora" : "ore"));
                }
                else if (diff.Minutes > 0)
                {
                    return string.Format("{0} {1} fa", diff.Minutes, (diff.Minutes == 1 ? "minuto" : "minuti"));
                }
                else if (diff.Seconds >= 30)
                {
                    return string.Format("{0} secondi fa", diff.Seconds);
                }
                else if (diff.Seconds < 30)
                {
                    return "adesso";
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Joins the items with ", " and then trims the trailing separator, so ["a", "b"] gives "a,
        /// b". An empty list leaves the text empty, and the length check skips the trim.
        /// </summary>
        public static string FormatListString(List<string> list)
        {
            string text = string.Empty;
            foreach (string s in list)
            {
                text = text + s + ", ";
            }
            if (text.Length >= 2)
            {
                text = text.Substring(0, text.Length - 2);
            }
            return text;
        }

        /// <summary>
        /// Treats value as kilometres: below 1 it is shown in whole metres, otherwise in kilometres
        /// to two decimals; null gives "n.d.".
        /// </summary>
        public static string FormatDistance(decimal? value)
        {
            if (!value.HasValue)
            {
                return "n.d.";
            }

            string stringToReturn = string.Empty;

            decimal tempValue = (decimal)value;

            // decimal.Round uses banker's rounding, so 0.0125 km becomes 12.5 m and rounds to 12
            // m, while 0.0135 km becomes 14 m; negative values also take this branch.
            if (tempValue < decimal.One)
            {
                //Give Meters
                tempValue = decimal.Round((tempValue * 1000), 0);
                stringToReturn = tempValue.ToString() + " m";
            }
            else
            {
                //Give KM
                tempValue = decimal.Round((tempValue), 2);
                // 1.23456 gives "1.23 km"; ToString follows the current culture, so the decimal
                // separator may be a comma.
                stringToReturn = tempValue.ToString() + " km";
            }

            return stringToReturn;
        }

        #endregion

        #region "MANAGE MAPS"

        /// <summary>
        /// Converts a north-south distance to degrees of latitude on a sphere of radius 6371 km;
        /// one degree spans about 111.19 km, so 111.19 km gives about 1.0.
        /// </summary>
        public static double KmToLatitudeDegrees(double km)
        {
            double earthRadiusKm = 6371;
            var latitudeRadians = km / earthRadiusKm;
            var latitudeDegrees = latitudeRadians * (180 / Math.PI);

            return latitudeDegrees;
        }

        /// <summary>
        /// The circle at a given latitude has radius 6371·cos(latitude), so at 60° one degree of
        /// longitude spans about 55.6 km, half its length at the equator. Toward ±90° the cosine
        /// nears zero and the result grows without bound.
        /// </summary>
        public static double KmToLongitudeDegrees(double km, double atLatitude)
        {
            double earthRadiusKm = 6371;
            double degreesToRadians = Math.PI / 180.0;
            double radiansToDegrees = 180.0 / Math.PI;

            double earthRadiusAtLatitude = earthRadiusKm * Math.Cos(atLatitude * degreesToRadians);
            var longitudeRadians = km / earthRadiusAtLatitude;
            var longitudeDegrees = longitudeRadians * radiansToDegrees;

            return longitudeDegrees;
        }

        #endregion

        #region "MANAGE BASE64"

        /// <summary>
        /// Encodes the text as UTF-8 before Base64; null input makes GetBytes throw, which is
        /// logged and returns null.
        /// </summary>
        public static string StringToBase64(string data)
        {
            try
            {
                byte[] byteArray = Encoding.UTF8.GetBytes(data);
                string returnValue = Convert.ToBase64String(byteArray);
                return returnValue;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER StringToBase64(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reverses StringToBase64 by reading the decoded bytes as UTF-8; input that is not valid
        /// Base64 throws FormatException, is logged and returns null.
        /// </summary>
        public static string Base64ToString(string data)
        {
            try
            {
                byte[] byteArray = Convert.FromBase64String(data);
                string returnValue = Encoding.UTF8.GetString(byteArray);
                return returnValue;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER Base64ToString(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Reads the whole file into memory whatever its format, so any file type works; a missing
        /// file returns null without logging.
        /// </summary>
        public static string ImageToBase64(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                byte[] byteArray = File.ReadAllBytes(path);
                string returnValue = Convert.ToBase64String(byteArray);
                return returnValue;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER ImageToBase64(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Decodes data and writes the bytes to path, replacing any existing file; invalid Base64
        /// or a missing directory is only logged, and the method returns normally either way.
        /// </summary>
        public static void Base64ToImage(string data, string path)
        {
            try
            {
                byte[] imageAsBytes = Convert.FromBase64String(data);
                File.WriteAllBytes(path, imageAsBytes);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER Base64ToImage(): " + ex.Message);
            }
        }

        #endregion

        #region "MANAGE FILES AND DIRECTORIES"

        /// <summary>
        /// Returns null alike for blank arguments, a missing file or a read error; Path.Combine
        /// ignores folder when file is an absolute path.
        /// </summary>
        public static string ReadFile(string folder, string file)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(file))
            {
                return null;
            }

            try
            {
                string path = Path.Combine(folder, file);

                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER ReadFile(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates or overwrites the file; the folder must already exist, since WriteAllText does
        /// not create directories and the resulting exception is only logged.
        /// </summary>
        public static void WriteFile(string folder, string file, string content)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(file))
            {
                return;
            }

            try
            {
                string path = Path.Combine(folder, file);
                File.WriteAllText(path, content);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER WriteFile(): " + ex.Message);
            }
        }

        /// <summary>
        /// File.Exists is checked first, so deleting a missing file does nothing.
        /// </summary>
        public static void DeleteFile(string folder, string file)
        {
            if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(file))
            {
                return;
            }

            try
            {
                string path = Path.Combine(folder, file);

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER DeleteFile(): " + ex.Message);
            }
        }

        /// <summary>
        /// Same as the two-argument overload, for a path that is already combined.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER DeleteFile(): " + ex.Message);
            }
        }

        /// <summary>
        /// With recursive false, a directory that still has content throws IOException, which is
        /// logged and leaves the directory in place.
        /// </summary>
        public static void DeleteDirectory(string path, bool recursive)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER DeleteDirectory(): " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the text after the last directory separator, so a path ending in a separator
        /// gives an empty string, not null.
        /// </summary>
        public static string GetFileName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER GetFileName(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Works like GetFileName but drops only the last extension, so "a.tar.gz" gives "a.tar".
        /// </summary>
        public static string GetFileNameWithoutExtension(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Path.GetFileNameWithoutExtension(path);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER GetFileNameWithoutExtension(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Directory.GetParent returns null for a root path, so reading .Name throws; the exception
        /// is caught and the method returns null.
        /// </summary>
        public static string GetParentName(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Directory.GetParent(path).Name;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER GetParentName(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same null rule as GetParentName; FullName resolves a relative path against the current
        /// directory.
        /// </summary>
        public static string GetParentPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            try
            {
                return Directory.GetParent(path).FullName;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER GetParentPath(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Cuts path down to what follows the last segment of fromFolder: with path
        /// "/data/app/files/img/a.png" and fromFolder "/data/app/files", the name "files" is found
        /// and the result is "/img/a.png".
        /// </summary>
        public static string GetPathFromFolder(string path, string fromFolder)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(fromFolder))
            {
                return path;
            }

            try
            {
                // IndexOf finds the first occurrence of that name anywhere in path, even inside a
                // longer segment; if the name is absent it returns -1, Substring throws, and the
                // method returns null.
                string pathToReturn = path.Substring(path.IndexOf(GetFileName(fromFolder), StringComparison.InvariantCulture));
                // Only "/" is searched as a separator, and the returned text keeps that leading
                // slash.
                pathToReturn = pathToReturn.Substring(pathToReturn.IndexOf("/", StringComparison.InvariantCulture));
                return pathToReturn;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER GetParentPath(): " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps the extension to a numeric category, comparing in upper case so ".Jpg" and ".JPG"
        /// match; a path without an extension yields an empty extension and falls to 6.
        /// </summary>
        public static int GetFileType(string path)
        {
            const int TYPE_OTHER = 6;
            //1 == SVG
            //2 == JSON
            //3 == IMAGE
            //4 == VIDEO
            //5 == AUDIO
            //6 == OTHER

            if (string.IsNullOrWhiteSpace(path))
            {
                return TYPE_OTHER;
            }

            // Only the extensions listed here count as image, video or audio; any other extension,
            // such as .gif, returns 6.
            var extImages = new List<string> { ".JPG", ".JPEG", ".PNG" };
            var extVideos = new List<string> { ".MP4", ".M4V", ".MOV", ".MKV" };
            var extAudios = new List<string> { ".WAV", ".MP3" };
            int type = TYPE_OTHER;

            try
            {
                if (Path.GetExtension(path).ToUpperInvariant() == ".SVG")
                {
                    type = 1;
                }
                else if (Path.GetExtension(path).ToUpperInvariant() == ".JSON")
                {
                    type = 2;
                }
                else if (extImages.Contains(Path.GetExtension(path).ToUpperInvariant()))
                {
                    type = 3;
                }
                else if (extVideos.Contains(Path.GetExtension(path).ToUpperInvariant()))
                {
                    type = 4;
                }
                else if (extAudios.Contains(Path.GetExtension(path).ToUpperInvariant()))
                {
                    type = 5;
                }
                else
                {
                    type = TYPE_OTHER;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("*** ERROR HELPER GetFileType(): " + ex.Message);
                type = TYPE_OTHER;
            }

            return type;
        }

        #endregion
    }
}
