// Stand-in for Android's resource table: the app's generated Resource class gives the ids, and the
// XML under the app's Resources/ folder (copied beside its dll) gives the values, layouts and menus.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Android.StandIn
{
    public sealed class ResourceTable
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        // Xamarin's nested class names and the resource types they stand for.
        static readonly Dictionary<string, string> TypeOfClass = new Dictionary<string, string>
        {
            ["Animation"] = "anim", ["Animator"] = "animator", ["Attribute"] = "attr", ["Color"] = "color",
            ["Dimension"] = "dimen", ["Drawable"] = "drawable", ["Id"] = "id", ["Layout"] = "layout",
            ["Menu"] = "menu", ["Mipmap"] = "mipmap", ["Plurals"] = "plurals", ["String"] = "string", ["Style"] = "style",
        };

        readonly Dictionary<int, (string Type, string Name)> byId = new Dictionary<int, (string, string)>();
        readonly Dictionary<(string Type, string Name), int> byName = new Dictionary<(string, string), int>();
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        readonly Dictionary<string, Dictionary<string, string>> plurals = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, string> colors = new Dictionary<string, string>();

        public string ResourcesDirectory { get; }

        public ResourceTable(Assembly app, string resourcesDirectory)
        {
            ResourcesDirectory = resourcesDirectory;
            var designer = app.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
            Type resource = designer != null ? app.GetType(designer.FullName) : null;
            if (resource != null)
            {
                foreach (Type nested in resource.GetNestedTypes())
                {
                    if (!TypeOfClass.TryGetValue(nested.Name, out string type))
                        continue;
                    foreach (FieldInfo field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (field.FieldType != typeof(int))
                            continue;
                        int id = (int)field.GetValue(null);
                        byId[id] = (type, field.Name);
                        byName[(type, field.Name)] = id;
                    }
                }
            }
            string values = Path.Combine(resourcesDirectory, "values");
            if (Directory.Exists(values))
            {
                foreach (string file in Directory.GetFiles(values, "*.xml"))
                    LoadValues(XDocument.Load(file).Root);
            }
        }

        void LoadValues(XElement root)
        {
            foreach (XElement element in root.Elements())
            {
                string name = (string)element.Attribute("name");
                if (name == null)
                    continue;
                switch (element.Name.LocalName)
                {
                    case "string":
                        strings[name] = element.Value;
                        break;
                    case "color":
                        colors[name] = element.Value.Trim();
                        break;
                    case "plurals":
                        plurals[name] = element.Elements("item").ToDictionary(item => (string)item.Attribute("quantity"), item => item.Value);
                        break;
                }
            }
        }

        public (string Type, string Name) NameOf(int id)
        {
            if (!byId.TryGetValue(id, out var entry))
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            return entry;
        }

        public int IdOf(string type, string name)
        {
            if (byName.TryGetValue((type, name), out int id))
                return id;
            // A name that matches only when case is ignored still resolves here, so a wrong-case
            // lookup gives an id; Android's Resources.getIdentifier matches names exactly and
            // returns 0.
            foreach (var entry in byName)
            {
                if (entry.Key.Type == type && string.Equals(entry.Key.Name, name, StringComparison.OrdinalIgnoreCase))
                    return entry.Value;
            }
            return 0;
        }

        /// <summary>Resolves "@string/x", "@+id/x", "@drawable/x" to an id; 0 when absent.</summary>
        public int IdOfReference(string reference)
        {
            if (string.IsNullOrEmpty(reference) || reference[0] != '@' || reference.StartsWith("@android:"))
                return 0;
            string[] parts = reference.TrimStart('@', '+').Split('/');
            return parts.Length == 2 ? IdOf(parts[0], parts[1]) : 0;
        }

        public string GetText(int id)
        {
            var (type, name) = NameOf(id);
            if (type != "string" || !strings.TryGetValue(name, out string raw))
                throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            return Unescape(raw);
        }

        public string GetQuantityText(int id, int quantity)
        {
            var (type, name) = NameOf(id);
            if (type != "plurals" || !plurals.TryGetValue(name, out var items))
                throw new Android.Content.Res.Resources.NotFoundException("Plurals resource ID #0x" + id.ToString("x"));
            // Italian and English: "one" for exactly 1, "other" for everything else.
            if (!(quantity == 1 && items.TryGetValue("one", out string raw)) && !items.TryGetValue("other", out raw))
                throw new Android.Content.Res.Resources.NotFoundException("Plurals resource ID #0x" + id.ToString("x") + " quantity " + quantity);
            return Unescape(raw);
        }

        /// <summary>Resolves a text attribute: a literal or an @string reference.</summary>
        public string ResolveText(string value)
        {
            if (value == null)
                return null;
            if (value.StartsWith("@string/"))
                return GetText(IdOfReference(value));
            return Unescape(value);
        }

        public int GetColor(int id)
        {
            var (type, name) = NameOf(id);
            if (type != "color" || !colors.TryGetValue(name, out string value))
                throw new Android.Content.Res.Resources.NotFoundException("Color resource ID #0x" + id.ToString("x"));
            return ParseColor(value);
        }

        public static int ParseColor(string value)
        {
            string hex = value.TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6)
                hex = "FF" + hex;
            if (hex.Length != 8)
                throw new ArgumentException("Unknown color " + value);
            return unchecked((int)uint.Parse(hex, NumberStyles.HexNumber));
        }

        /// <summary>The XML file of a file-based resource (layout, menu, drawable…), or null.</summary>
        public string FileOf(int id)
        {
            var (type, name) = NameOf(id);
            return FileOf(type, name);
        }

        public string FileOf(string type, string name)
        {
            string folder = Path.Combine(ResourcesDirectory, type);
            if (!Directory.Exists(folder))
                return null;
            return Directory.GetFiles(folder).FirstOrDefault(file => string.Equals(Path.GetFileNameWithoutExtension(file), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>aapt's reading of a string value: outer quotes keep spaces, escapes are resolved.</summary>
        static string Unescape(string raw)
        {
            string text = raw.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                text = text.Substring(1, text.Length - 2);
            else
                text = Regex.Replace(text, @"\s+", " ");
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 't' ? '\t' : next);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        static readonly Regex Specifier = new Regex(@"%(?:(\d+)\$)?([-#+ 0,(]*)(\d+)?(?:\.(\d+))?([sSdfn%])");

        /// <summary>java.util.Formatter for the conversions resources use: %s, %d, %f, %n, %%, with positions.</summary>
        public static string JavaFormat(string format, object[] args)
        {
            int ordinary = 0;
            return Specifier.Replace(format, match =>
            {
                char conversion = match.Groups[5].Value[0];
                if (conversion == '%')
                    return "%";
                if (conversion == 'n')
                    return "\n";
                int index = match.Groups[1].Success ? int.Parse(match.Groups[1].Value) - 1 : ordinary++;
                if (index >= args.Length)
                    throw new FormatException("Missing format argument for " + match.Value);
                object arg = args[index];
                string text;
                switch (conversion)
                {
                    case 'd':
                        // The ',' flag groups with invariant commas here, while
                        // java.util.Formatter groups by the default locale. A double argument is
                        // rounded to a whole number here, where Java throws
                        // IllegalFormatConversionException for %d.
                        text = Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString(match.Groups[2].Value.Contains(",") ? "N0" : "D", CultureInfo.InvariantCulture);
                        break;
                    case 'f':
                        text = Convert.ToDouble(arg, CultureInfo.InvariantCulture).ToString("F" + (match.Groups[4].Success ? match.Groups[4].Value : "6"), CultureInfo.InvariantCulture);
                        break;
                    default:
                        // A bool prints as "True" or "False" here, while Java's %s prints "true"
                        // or "false".
                        text = arg == null ? "null" : Convert.ToString(arg, CultureInfo.InvariantCulture);
                        if (conversion == 'S')
                            text = text.ToUpperInvariant();
                        break;
                }
                // The '+', ' ' and '(' flags are ignored, so "%+d" of 5 gives "5" where Java gives
                // "+5". Zero padding also goes before the sign: "%05d" of -42 gives "00-42" here
                // but "-0042" in Java.
                if (match.Groups[3].Success)
                {
                    int width = int.Parse(match.Groups[3].Value);
                    text = match.Groups[2].Value.Contains("-") ? text.PadRight(width) : text.PadLeft(width, match.Groups[2].Value.Contains("0") ? '0' : ' ');
                }
                return text;
            });
        }
    }
}
