/*
 * Turns a print request into ZPL text and hands it to the platform printer. handlePrint accepts
 * the request in one of two forms. It is either a URL whose response body holds the JSON, or the
 * JSON itself after the "zplprint:" prefix is stripped and the rest URL-decoded. parseInput reads
 * the template, print mode and data arrays, rewrites each {{{key}}} placeholder into a
 * string.Format index, and formats the template once per array position, joining the labels.
 * printZPL passes the result along with the printer-selection fields, which parseInput may have
 * changed on this same instance and which stay changed for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Web;
using System.Net;

namespace Connect.Bll
{
    /// <summary>
    /// Zebra print helper for loading templates and data, merging them together and sending to a printer.
    /// </summary>
    public class ZPLHelper
    {
        #region Members

        /// <summary>
        /// Holds one template key and its values as strings; position i across all entries supplies
        /// label i.
        /// </summary>
        private class DataEntry
        {
            public String key { get; set; }
            public List<String> values { get; set; }

            public DataEntry(String key, object[] array)
            {
                this.key = key;
                // Values become strings so they can be passed straight to string.Format as
                // arguments.
                this.values = new List<string>(Array.ConvertAll<object, string>(array, x => x.ToString()));
            }
        }

        /// <summary>
        /// Logger tagged with the property unit = "Print".
        /// </summary>
        private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger().WithProperty("unit", "Print");

        /// <summary>
        /// Request prefix that cleanArguments strips, compared case-insensitively.
        /// </summary>
        private const String uri = "zplprint:";

        private bool disableActualPrint = false;
        private Boolean verbose = true;
        /// <summary>
        /// Set to false when printMode is "dialog"; nothing in this class sets it back to true.
        /// </summary>
        private Boolean printerAutoSelection = true;
        /// <summary>
        /// Default printer search text, replaced by the request's searchPrinter when printMode is
        /// "specifyName".
        /// </summary>
        private String printerSearch = "ZDesigner,Brady";

        private IPlatformProvider platform;

        #endregion Members

        #region Constructors        

        public ZPLHelper(IPlatformProvider platform)
        {
            this.platform = platform;
        }

        #endregion Constructors

        #region Private functions

        /// <summary>
        /// Checks whether the argument is a URL or parameters and proceedes accordingly.
        /// </summary>
        /// <param name="arg"></param>
        public void handlePrint(String arg)
        {
            // Cleaning runs before the URL test, so a prefixed, percent-encoded URL is recognised
            // once it has been decoded.
            arg = cleanArguments(arg);

            _log.Debug("ZPL Print; Deciding on URL or params");
            if (arg.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || arg.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                _log.Debug("ZPL Print; Found URL");
                loadZPLFromURL(arg);
            }
            else
            {
                _log.Debug("ZPL Print; Deciding on params");
                this.parseZPLInput(arg);
            }
        }

        /// <summary>
        /// Loads the data given in the URL and handles it for printing.
        /// </summary>
        /// <param name="url"></param>
        private void loadZPLFromURL(String url)
        {
            _log.Debug("ZPL Print; Loading :" + url);
            String resString;
            // The whole response body is read as text and URL-decoded again, but it skips
            // cleanArguments, so its backslashes are not doubled.
            using (WebClient wc = new WebClient())
            using (StreamReader reader = new StreamReader(wc.OpenRead(url)))
                resString = reader.ReadToEnd();
            _log.Debug("ZPL Print; Received :" + resString);
            parseZPLInput(HttpUtility.UrlDecode(resString, Encoding.UTF8));
        }

        /// <summary>
        /// Parses the given input, checks whether valid and tries to print.
        /// </summary>
        /// <param name="arg"></param>
        private void parseZPLInput(String arg)
        {
            String zpl = this.parseInput(arg);
            this.printZPL(zpl);
        }

        /// <summary>
        /// Handles printing of the given ZPL-String.
        /// </summary>
        /// <param name="zpl"></param>
        private void printZPL(String zpl)
        {
            // parseInput returns empty on every failure, so this is the one error the user sees.
            if (string.IsNullOrEmpty(zpl))
            {
                platform.MessageBoxShow("Could not find valid ZPL data", "Error Printing");
                _log.Debug("ZPL Print; Error: No valid data given");
                return;
            }

            platform.Print(zpl, this.printerSearch, this.printerAutoSelection, this.disableActualPrint);
        }


        /// <summary>
        /// Cleans the given arguments, i.e. removing the prefix etc.
        /// </summary>
        /// <param name="rawParameters"></param>
        /// <returns></returns>
        private String cleanArguments(String rawParameters)
        {
            //remove protocol stuff
            if (rawParameters.StartsWith(uri, StringComparison.InvariantCultureIgnoreCase))
            {
                rawParameters = rawParameters.Substring(uri.Length);
            }
            // Decoding happens after the prefix is removed, so a percent-encoded prefix is not
            // recognised.
            rawParameters = HttpUtility.UrlDecode(rawParameters, Encoding.UTF8);
            // Doubling backslashes lets each one survive JSON deserialization as a literal, e.g.
            // \& becomes \\& and deserializes back to \&.
            rawParameters = rawParameters.Replace("\\", "\\\\");

            _log.Debug("ZPL print parameters: " + rawParameters);
            return rawParameters;
        }

        /// <summary>
        /// Parses the given input into a ZPL string for printing.
        /// </summary>
        /// <param name="rawJSON"></param>
        /// <returns></returns>
        private String parseInput(String rawJSON)
        {
            try
            {
                List<DataEntry> dataEntries = new List<DataEntry>();

                _log.Debug(rawJSON);
                dynamic obj = JsonConvert.DeserializeObject(rawJSON);

                //get template
                String template = obj["template"];
                _log.Debug("Template: " + template);
                // A missing or empty template stops processing, and nothing is printed.
                if (string.IsNullOrEmpty(template)) return string.Empty;                

                // Any other printMode, or none, leaves both printer fields as they were.
                if (obj["printMode"] == "dialog")
                {
                    this.printerAutoSelection = false;
                }
                else if (obj["printMode"] == "specifyName")
                {
                    this.printerSearch = obj.searchPrinter;
                }

                // Data keys are copied under lower-case names so that template keys match them
                // regardless of case; two keys differing only by case collapse, and the later one
                // wins.
                dynamic data = obj["data"].ToObject<Dictionary<string, dynamic>>();
                Dictionary<String, dynamic> newData = new Dictionary<string, dynamic>();

                foreach (var dataKey in data.Keys)
                {
                    newData[dataKey.ToLower()] = data[dataKey];
                }

                _log.Debug("printerAutoSelection: " + printerAutoSelection.ToString());

                _log.Debug(template);
                _log.Debug("data: ");
                _log.Debug("Extracting keys from template and checking data existence");

                // The lazy match keeps "{{{a}}}x{{{b}}}" as two keys rather than one. A key that
                // appears twice yields two entries, as in "{{{n}}}-{{{n}}}". prepareTemplate turns
                // both places into {0} on the first entry, so index 1 is never referenced.
                Regex r = new Regex("({{{.+?}}})", RegexOptions.Compiled);
                foreach( Match ma in r.Matches(template) )
                {
                    String key = ma.Value.Replace("{{{", string.Empty).Replace("}}}", string.Empty);
                    _log.Debug("Found key: " + key);

                    // A key absent from the data throws KeyNotFoundException, which the catch
                    // below turns into an empty result.
                    Object[] array = newData[key.ToLower()].ToObject<List<Object>>().ToArray();
                    if (array == null)
                    {
                        _log.Error("Error: Data didn't contain the template key " + key);
                        return string.Empty;
                    }
                    DataEntry entry = new DataEntry(key, array);
                    _log.Debug("Property " + key + " exists: " + (array != null).ToString());
                    _log.Debug("Property " + key + " length: " + entry.values.Count.ToString());

                    dataEntries.Add(entry);
                }

                // With no placeholders, the template is printed once, unchanged.
                if (dataEntries.Count == 0)
                {
                    _log.Info("Template doesn't seem to have keys, so just printing the template instead.");                    
                    return obj.template;
                }

                // Only the first array is checked for emptiness here; checkDataConsistancy then
                // rejects any array whose length differs.
                if (dataEntries.Count > 0 && dataEntries.First().values.Count == 0)
                {
                    _log.Error("Error: Template has keys, but no additional data given.");
                    return string.Empty;
                }
                // The length of the first array is the label count.
                int count = dataEntries.First().values.Count;

                _log.Info("checking data consistency (i.e. identical array length)");
                if (!checkDataConsistancy(dataEntries))
                {
                    _log.Error("Error: Data arrays not of consistent length");
                    return string.Empty;
                }


                _log.Debug("About to create " + count.ToString() + " label(s)");

                // Any other single { or } left in the template makes string.Format throw, and the
                // catch returns empty.
                String preparedTemplate = prepareTemplate(template, dataEntries);
                if (verbose)
                {
                    Console.WriteLine(preparedTemplate);
                }
                StringBuilder b = new StringBuilder();
                // Example: keys name and qty with ["A","B"] and ["1","2"] and the prepared
                // template "{0} x{1}" give "A x1B x2".
                for (int labelCounter = 0; labelCounter < count; labelCounter++)
                {
                    String[] data1Array = getEntries(dataEntries, labelCounter);

                    String filledTemplate = string.Format(preparedTemplate, data1Array);
                    b.Append(filledTemplate);
               }

                if(verbose)
                {
                    Console.WriteLine(b.ToString());
                }
                return b.ToString();
            }
            catch (Exception ex)
            {             
                // Every exception, from JSON parsing, missing keys or formatting, ends up as an
                // empty result.
                _log.Error(ex, "Error printing");

                return string.Empty;
            }
        }

        /// <summary>
        /// In the given list of data entries: picks the given entry among the array in every entry.        
        /// </summary>
        /// <param name="dataEntries"></param>
        /// <param name="entryNm">index in the arrays</param>
        /// <returns></returns>
        private String[] getEntries(List<DataEntry> dataEntries, int entryNm)
        {
            // The output order follows dataEntries, which is the same order prepareTemplate used
            // to assign the {i} indexes. entryNm must be below every entry's count, which the
            // consistency check guarantees before this is called.
            List<String> result = new List<string>();
            foreach(var entry in dataEntries)
            {
                result.Add(entry.values[entryNm]);
            }                       
            return result.ToArray();
        }

        /// <summary>
        /// prepares the template for the string.format method by replacing the keys with {<array position>}.
        /// </summary>
        /// <param name="template"></param>
        /// <param name="dataEntries"></param>
        /// <returns></returns>
        private string prepareTemplate(String template, List<DataEntry> dataEntries)
        {
            // i is the entry's position in dataEntries and becomes its format index.
            int i = 0;
            foreach(var entry in dataEntries)
            {
                // The match ignores case, so {{{Name}}} and {{{name}}} are both replaced by the
                // same index.
                template = replaceString(template, "{{{" + entry.key + "}}}", "{" + i.ToString() + "}", StringComparison.InvariantCultureIgnoreCase);
                i++;
            }

            return template;
        }

        /// <summary>
        /// Checks for data consistency, i.e. checks that all arrays in the data entries have the same size.
        /// </summary>
        /// <param name="dataEntries"></param>
        /// <returns></returns>
        private bool checkDataConsistancy(List<DataEntry> dataEntries)
        {
            // -1 marks that no length has been seen yet; an empty list counts as consistent.
            int lastCount = -1; 
            foreach(var entry in dataEntries)
            {
                if (lastCount == -1)
                {
                    lastCount = entry.values.Count;
                }
                else if (entry.values.Count != lastCount)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces all occurrences of a string using the given comparison.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        /// <param name="comparison"></param>
        /// <returns></returns>
        private string replaceString(String str, string oldValue, string newValue, StringComparison comparison)
        {
            // Each search resumes after the previous match, so inserted text is never searched
            // again. Example: "{{{A}}}{{{a}}}" with oldValue "{{{a}}}", ignoring case, gives
            // "{0}{0}".
            StringBuilder sb = new StringBuilder();

            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);
            while (index != -1)
            {
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            // The text after the last match, or the whole string if nothing matched, is appended
            // unchanged.
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }

        #endregion Private functions
    }
}
