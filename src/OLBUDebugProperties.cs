/*
 * GetOLBUProperty scans the file line by line on every call and returns the value as text. The int
 * and bool readers parse that text and use the default whenever parsing fails, which includes a
 * null from a missing entry.
 */
using System;
using System.IO;

namespace IBuEngHost
{
    /// <summary>
    /// Debug settings from a plain name=value text file in the working folder, read at each call.
    /// A missing file, name or unreadable value gives the default.
    /// </summary>
    internal static class OLBUDebugProperties
    {
        public const string kPropertiesFileName = "OLBUDebug.properties";

        public static string GetOLBUProperty(string name)
        {
            try
            {
                string propertiesPath = Path.Combine(OnlineBackupConstants.WorkingPath, kPropertiesFileName);
                if (File.Exists(propertiesPath))
                {
                    foreach (string line in File.ReadAllLines(propertiesPath))
                    {
                        int separator = line.IndexOf('=');
                        // separator > 0 skips lines with no '=' or with '=' first; names are
                        // trimmed and compared ignoring case, and the first matching line wins.
                        if (separator > 0 && string.Equals(line.Substring(0, separator).Trim(), name, StringComparison.OrdinalIgnoreCase))
                        {
                            // The value is the text after the first '=', so "a = b=c" gives "b=c".
                            return line.Substring(separator + 1).Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static int GetOLBUDebugPropertyInt(string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetOLBUProperty(name), out value) ? value : defaultValue;
        }

        public static bool GetOLBUDebugPropertyBool(string name, bool defaultValue)
        {
            bool value;
            // bool.TryParse accepts only true or false, in any case, so "yes" gives the default.
            return bool.TryParse(GetOLBUProperty(name), out value) ? value : defaultValue;
        }
    }
}
