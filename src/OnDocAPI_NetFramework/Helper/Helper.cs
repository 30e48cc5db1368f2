/*
 * Static helpers used across the service. CopyProperties copies matching properties between two
 * objects by reflection. RandomString builds letter strings from one shared Random.
 * NormalizeDateToSystemFormat rewrites recognised date text in the de-CH short date pattern and
 * returns any other input unchanged.
 */
using System;
using System.Linq;
using System.Text;

namespace OnDocAPI_NetFramework.Helper
{
    public static class Helper
    {
        // Copies all writable properties with matching name and type from source to target.
        static public void CopyProperties(object source, object target)
        {
            var sourceProperties = source.GetType().GetProperties();
            var targetProperties = target.GetType().GetProperties();

            foreach (var prop in sourceProperties)
            {
                // Name and type must both match exactly, so an int property is not copied into an
                // int? one, and read-only targets are skipped.
                var targetProp = targetProperties.FirstOrDefault(p => p.Name == prop.Name && p.PropertyType == prop.PropertyType);
                if (targetProp != null && targetProp.CanWrite)
                {
                        targetProp.SetValue(target, prop.GetValue(source));
              
                }
            }
        }
        private static readonly Random _random = new Random();
        public static string RandomString(int size, bool lowerCase = false)
        {
            var builder = new StringBuilder(size);

            // Unicode/ASCII Letters are divided into two blocks
            // (Letters 65–90 / 97–122):
            // The first group containing the uppercase letters and
            // the second group containing the lowercase.  

            // char is a single Unicode character  
            char offset = lowerCase ? 'a' : 'A';
            const int lettersOffset = 26; // A...Z or a..z: length=26  

            for (var i = 0; i < size; i++)
            {
                // Next excludes its upper bound: with offset 'A' (65) the range is 65 to 90, which
                // covers A to Z.
                var @char = (char)_random.Next(offset, offset + lettersOffset);
                builder.Append(@char);
            }

            return lowerCase ? builder.ToString().ToLower() : builder.ToString();
        }

        public static string NormalizeDateToSystemFormat(string input)
        {
            // Null, empty and whitespace inputs are returned as they came.
            if (string.IsNullOrWhiteSpace(input)) return input;

            System.Globalization.CultureInfo ci =
                System.Globalization.CultureInfo.GetCultureInfo("de-CH");

            // TryParseExact tries these formats in order. Slash input that could be read either
            // way is therefore taken day first, because dd/MM/yyyy comes before MM/dd/yyyy.
            string[] knownFormats =
            {
            "yyyy-MM-dd","yyyyMMdd","dd.MM.yyyy","d.M.yyyy","dd/MM/yyyy",
            "d/MM/yyyy","d/M/yyyy","MM/dd/yyyy","yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd HH:mm:ss","dd.MM.yyyy HH:mm:ss","d.M.yyyy HH:mm:ss"
        };

            DateTime dt;

            if (DateTime.TryParseExact(
                    input.Trim(),
                    knownFormats,
                    ci,
                    System.Globalization.DateTimeStyles.AllowLeadingWhite |
                    System.Globalization.DateTimeStyles.AllowTrailingWhite |
                    System.Globalization.DateTimeStyles.AllowInnerWhite |
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out dt))
            {
                // Only the date is kept; any time part of the input is dropped.
                return dt.ToString(ci.DateTimeFormat.ShortDatePattern, ci);
            }

            // When no exact format fits, a looser parse under de-CH rules is tried.
            if (DateTime.TryParse(
                    input,
                    ci,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out dt))
            {
                return dt.ToString(ci.DateTimeFormat.ShortDatePattern, ci);
            }

            // Unrecognised text comes back unchanged, so a caller cannot tell it apart from text
            // that needed no change.
            return input;
        }



    }
}
