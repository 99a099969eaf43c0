using System.Globalization;

namespace Quatetec.Util
{
    public class TxtBase
    {
        /// <summary>Returns the default for null, empty or unparsable text.</summary>
        public static int TryParseInt32(string s, int defaultValue)
        {
            int n;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : defaultValue;
        }
    }

    public class Txt : TxtBase
    {
        /// <summary>Fills each {{key}} placeholder of the template with the value.</summary>
        public static string Format(string template, string key, string value)
        {
            return template.Replace("{{" + key + "}}", value);
        }
    }
}
