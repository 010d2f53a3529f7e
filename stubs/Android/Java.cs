// Stand-in for Java.Lang.Object and Java.Util.Locale (Mono.Android): the base of the Android
// objects, and the device locale, read from the current .NET culture.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        readonly string _name;

        Locale(string name)
        {
            _name = name;
        }

        /// <summary>The device's locale: the current culture, as Java writes it ("en_GB").</summary>
        public static Locale Default
        {
            get
            {
                var parts = CultureInfo.CurrentCulture.Name.Split('-');
                if (parts[0] == "")
                    return new Locale("en_US");
                // Java keeps the old ISO codes for these languages.
                var language = parts[0] switch { "id" => "in", "he" => "iw", "yi" => "ji", _ => parts[0] };
                return new Locale(parts.Length > 1 ? language + "_" + parts[parts.Length - 1] : language);
            }
        }

        public override string ToString() => _name;
    }
}
