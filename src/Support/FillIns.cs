using Crestron.SimplSharp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///  Fill ins are from the driver.CCCEXTENSION file; cards return fill-in data in the driver; 
    ///  but our drivers are required to init BEFORE the card can assign data. FillIns enables early
    ///  netive read for custom fill-ins into drivers for setup purposes.
    /// </summary>
    public class FillIns
    {
        /// <summary>
        /// Case-insensitive keys, so getParameter matches regardless of case.
        /// </summary>
        private readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Constructor ALWAYS calls getParameter(string name, string default)
        /// UNLESS error reading or datafile doesn't exit...then getParameter merely returns default value
        /// </summary>
        /// <param name="sender">Always PASS SYSTEM Assembly  - no exceptions</param>
        /// <param name="paired">Use Paired JSON Data (NAME PAIRED.DATA.json) - used for limits or localized contexts (e,g., solarNoon</param>
        public FillIns(Assembly sender, string paired = "")
        {
            string location = string.Empty;
            try
            {
                var name = sender.GetName().Name;
                string pair = string.IsNullOrEmpty(paired) ? string.Empty : $".{paired}";

                // Relative path, resolved against the process current directory; paired text is
                // inserted before .data.json.
                location =  $"data/{name}{pair}.data.json";
                // A missing file leaves the map empty, so every lookup returns its default.
                if (!File.Exists(location)) { return; }
                var list = JsonConvert.DeserializeObject<List<FillInEntry>>(File.ReadAllText(location));
                if (list == null)
                {
                    return;
                }
                foreach (var entry in list)
                {
                    var k = entry?.key?.Trim();
                    if (string.IsNullOrEmpty(k)) continue;
                    // Duplicates are logged and the later entry wins.
                    if (_map.ContainsKey(k))
                    {
                        ErrorLog.Warn($"(SOLNOTEC/FILLINS) - INIT( {location} ) - DUPLICATE KEY DETECTED: {k}");
                    }
                    // Value may be null; getParameter then returns the default rather than null.
                    _map[k] = entry.value?.Trim();
                }
            }
            catch (Exception ex)
            {
                // Any parse error discards entries already read, so a file is used in full or not
                // at all.
                _map.Clear();
                ErrorLog.Exception($"(SOLNOTEC/FILLINS) - INIT( {location} ) - DATA EXCEPTION! ", ex);
            }
        }

        /// <summary>
        /// Explicitly called by user to get a fill-in
        /// Returns 'useInstead' IF TRIMMED key was not found
        /// Returns 'useInstead' IF non-trimmed value is NULL (STRING.empty is valid)
        /// Note: Keys are case-insensitive
        /// </summary>
        /// <param name="key">Key to read from data.</param>
        /// <param name="useInstead">Value to return if not found or NULL (not empty)</param>
        /// <returns>Return value OR 'userInstead' if not found.</returns>
        public string getParameter(string key, string useInstead = "")
        {

            if (key == null) return useInstead;
            // Only the key is trimmed here; values were trimmed on load.
            return _map.TryGetValue(key.Trim(), out var val) && val != null ? val : useInstead;
        }
    } // end FillIns




    /// <summary>
    /// Simple one-level data class holding a name-value pair.
    /// Includes constructor to allow for C2 JSON parsing.
    /// </summary>
    public class FillInEntry
    {
        private string m_key;
        private string m_value;
        public FillInEntry(){}
        public string key { get { return m_key; } set { m_key = value; } }
        public string value { get { return m_value; } set { m_value = value; } }
    }

}
