/*
 * Lenient conversions from any object to numbers, strings and dates that return a zero or empty
 * value instead of throwing.
 */
namespace cyrelor.Shared.Extensions
{
    public static class ExtenssionMethods
    {
        public static int ToInt(this object? a)
        {
            int outputValue = 0;
            if (a == null) return 0;
            // Conversion goes through the object's text and the current culture; when TryParse
            // fails it resets the out value to 0, so "12.5" or "abc" both give 0.
            int.TryParse(a.ToString(), out outputValue);
            return outputValue;
        }
        public static long ToLong(this object a)
        {
            long outputValue = 0;
            if (a == null) return 0;
            long.TryParse(a.ToString(), out outputValue);
            return outputValue;
        }
        public static float ToFloat(this object a)
        {
            float outputValue = 0;
            if (a == null) return 0;
            float.TryParse(a.ToString(), out outputValue);
            return outputValue;
        }
        public static decimal ToDecimal(this object a)
        {
            decimal outputValue = 0;
            if (a == null) return 0;
            decimal.TryParse(a.ToString(), out outputValue);
            return outputValue;
        }
        public static string ToString(this object? a, string v)
        {
            string outputValue = string.Empty;
            if (a == null) return string.Empty;
            return a.ToString();
        }
        public static DateTime ToDateTime(this object? a)
        {
            DateTime outputValue = DateTime.MinValue;
            // Null, empty and whitespace-only text return DateTime.MinValue, and so does text that
            // fails to parse, since TryParse writes MinValue on failure.
            if ((a == null) || (a != null && a.ToString().Trim() == string.Empty)) return outputValue;
            DateTime.TryParse(a.ToString(), out outputValue);
            return outputValue;
        }
    }
}
