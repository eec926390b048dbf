using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using AspenTech.AspenHysys.Localization;
using AspenTech.AspenHysys.Infrastructure;
using AspenTech.AspenUFS;
using System.Security;

namespace Odf2XamlParser
{
    public class OdfParser
    {
        protected StreamReader _reader;
        protected XmlDocument _xmlDoc;

        public XmlDocument GenXml(string filename)
        {
            _xmlDoc = new XmlDocument();
            _xmlDoc.LoadXml("<Root></Root>");

            Stream odfStream = RetrieveOdfFileStream(filename);
            if (odfStream != null)
            {
                // Both paths read as Windows-1252 unless the stream carries a byte-order mark.
                using (_reader = new StreamReader(odfStream, Encoding.GetEncoding(1252), true))
                {
                    ParseViews();
                }
            }
            else
            {
                // Path.GetExtension returns the leading dot, e.g. ".odf".
                string fileExt = Path.GetExtension(filename);

                //  if odf has been renamed to opv and cannot be embedded, warn it is not able to be loaded. CR-812060
                if (string.Compare(fileExt, ".odf", StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    MessageBox.Show(OdfParserStrings.Exception_2, Path.GetFileNameWithoutExtension(filename));
                }

                // Falls back to reading the file from disk whether or not a warning was shown.
                using (_reader = new StreamReader(filename, Encoding.GetEncoding(1252), true))
                {
                    ParseViews();
                }
            }
           return _xmlDoc;
        }

        private void ParseViews()
        {
            string str = _reader.ReadLine();
            while (str != null)
            {
                // Lines before the first "~~" are skipped; each view header is followed by its
                // objects, and ParseObjects returns the next view header so it is handled without
                // reading another line.
                while (str.StartsWith("~~"))  // View proceeds
                {
                    int pos = 2;
                    string viewName = GetString(ref str, ref pos);
                    XmlElement oView = _xmlDoc.CreateElement("View");
                    AddAttribute(oView, "name", viewName);
                    _xmlDoc.DocumentElement.AppendChild(oView);
                    str = ParseObjects(oView);
                    if (str == null) return; // End of file, no views.
                }
                str = _reader.ReadLine();
            }
        }

        // Parse Object within a ResourceDictionary
        private string ParseObjects(XmlElement oRoot)
        {
            string str;
            int pos;
            bool disabledElement = false;
            XmlElement oElem;

            while (true)
            {
                str = _reader.ReadLine();
                if (str == null) break;	    // End of file.
                str = str.Trim();
                if (str.StartsWith("~~")) break; // End of current View
                if (str.Length == 0) continue;
                // The line after "#!" is parsed as an ordinary object line, so "#! disable Type
                // Name" both disables and declares the object.
                if (str.StartsWith("#!"))        // Flags the next item as disabled
                {
                    str = GetSpecial(str);
                    if (str.ToLower().StartsWith("disable"))
                    {
                        disabledElement = true;
                    }
                }
                pos = 0;
                string type = GetString(ref str, ref pos);
                if (type.Length == 0) continue;
                if (type.Substring(0, 1) == "#") continue; // Field descriptor
                string name = GetString(ref str, ref pos);
                oElem = _xmlDoc.CreateElement(type);
                AddAttribute(oElem, "ID",   name);
                // ID keeps the original case and name is lower-cased for case-insensitive lookup.
                AddAttribute(oElem, "name", name.ToLower());					// ToLower for case insensitive search

                // Add it to the XmlTree, unless its disabled
                if (!disabledElement) oRoot.AppendChild(oElem);

                ParseElements(oElem);
                disabledElement = false;
            }
            return str;
        }

        // Parse Elements within ResourceDictionary
        private void ParseElements(XmlElement oRoot)
        {
            string str;
            int pos;

            while (true)
            {
                str = _reader.ReadLine();
                if (str == null) break;							            // End of file.
                str = str.Trim(); 
                // Disable markers inside an object are stripped but not acted on.
                if (str.StartsWith("#!")) str = GetSpecial(str);// Don't do anything with the current disabled status.
                if (str == null || 
                    str.StartsWith("end", StringComparison.InvariantCultureIgnoreCase)) break;	// Finished, end of ResourceDictionary
                pos = 0;
                string elem = GetString(ref str, ref  pos);
                if (elem.Length == 0) continue;							// Blank line
                if (elem.Substring(0, 1) == "#") continue;			    // Field descriptor.
                XmlElement oSubElem = _xmlDoc.CreateElement(elem);

                int v = 0;
                while (true)
                {
                    string data = GetString(ref str, ref pos);
                    if (data.Length == 0) break;
                    // A "#!" token inside a property line becomes a flag attribute set to "True"
                    // and does not advance the v counter.
                    if (data.StartsWith("#!")) AddAttribute(oSubElem, GetSpecial(data), "True");
                    else
                    {
                        // Values are numbered from v1 in order; for "TargetMoniker" each value
                        // also gets a lower-cased copy, so "A B" gives v1, s1, v2, s2.
                        AddAttribute(oSubElem, "v" + (++v).ToString(), data);
                        if (elem == "TargetMoniker") AddAttribute(oSubElem, "s" + v.ToString(), data.ToLower());
                    }
                }
                oRoot.AppendChild(oSubElem);
            }
        }

        // Adds attributes to the xmlDoc
        private void AddAttribute(XmlElement oElem, string name, string value)
        {
            XmlAttribute oAtt = _xmlDoc.CreateAttribute(name);
            oAtt.Value = value;
            oElem.Attributes.Append(oAtt);
        }

        // Handles Special cases inFile Labels
        private string GetSpecial(string text)
        {
            if (text.StartsWith("#!")) text = text.Substring(2); // Remove " #!"
            return text.TrimStart(' ');
        }

        // Retrieves the String and handles special cases
        //Checks the entire line for brackets then does the substring in the right places.
        private string GetString(ref string line, ref int pos)
        {
            string retStr;
            try
            {
                while (pos < line.Length && (line[pos] == ' ' || line[pos] == '\t')) ++pos;
                if (pos >= line.Length) return "";  // Eol
                int p1 = pos;
                if (line[pos] == '"')               // Deal with quoted strings
                {
                    string str = "";
                    ++pos;
                    bool space = false;
                    while (pos < line.Length)
                    {
                        // A quote preceded by a backslash is escaped and does not end the string;
                        // a doubled quote is stepped over and kept, also without ending the
                        // string. A quote at the start of a continuation line ends it.
                        if (line[pos] == '"' && (pos == 0 || line[pos - 1] != '\\'))
                        {
                            if (pos + 1 >= line.Length || line[pos + 1] != '"') break;
                            ++pos;
                        }
                        if (line[pos] == ' ') space = true;
                        ++pos;
                        if (pos >= line.Length)
                        {
                            // When the quote is still open at end of line, the text so far is
                            // appended and p1 becomes -1, so the continuation is taken from column
                            // 0 of the next line.
                            int len = pos - p1 + 1;
                            // The first part keeps its opening quote, and a last part containing
                            // a space keeps its closing one; the quote pair is stripped once at
                            // the end, after the parts are joined.
                            if (space || p1 >= 0)
                            {
                                if (p1 < 0) p1 = 0;
                                if (len + p1 >= line.Length) len = line.Length - p1;
                                str = str + line.Substring(p1, len);
                            }
                            else
                            {
                                if (len + p1 + 1 >= line.Length) len = line.Length - p1 - 1;
                                str = str + line.Substring(p1 + 1, len);
                            }
                            line = _reader.ReadLine();
                            p1 = -1;
                            pos = 0;
                            space = false;
                        }
                    }
                    ++pos;
                    if (space)
                    {
                        if (p1 < 0) p1 = 0;
                        int len = pos - p1;
                        if (len + p1 >= line.Length) len = line.Length - p1;
                        str = str + line.Substring(p1, len);
                    }
                    else
                    {
                        int len = pos - p1 - 2;
                        if (len + p1 + 1 >= line.Length) len = line.Length - p1 - 1;
                        str = str + line.Substring(p1 + 1, len);
                    }

                    // An empty quoted string becomes the marker {empty} so callers can tell it
                    // from end of line, which returns "".
                    if (str == "")
                        str = "{empty}";
                    else if (str[0] == '"' && str[str.Length - 1] != '"')
                        str = str + "\"";
                    // Remove quotes.
                    if (str.StartsWith("\"") && str.EndsWith("\""))
                    {
                        str = str.Substring(1);
                        str = str.Substring(0, str.Length - 1);
                    }
                    // Escapes are undone in this order: double backslash, then escaped quote, then
                    // \n into a real line feed.
                    if (str.Contains("\\\\")) str = str.Replace("\\\\", "\\");
                    if (str.Contains("\\\"")) str = str.Replace("\\\"", "\"");
                    // Handle line feeds in Text
                    if (str.Contains("\\n")) str = str.Replace("\\n", "\n");
                    retStr = str;
                }
                else if (line[pos] == '(' || line[pos] == ')') // Deal with brackets.
                {
                    ++pos;
                    retStr = line.Substring(p1, pos - p1);
                }
                else                                // Deal with normal strings
                {
                    // c counts nested brackets, so a word like f(a b) ends at its closing bracket;
                    // an unmatched ')' ends the token before it, and the next call returns it
                    // alone.
                    int c = 0;
                    while (pos < line.Length && (c > 0 || (line[pos] != ' ' && line[pos] != '\t')))
                    {
                        if (line[pos] == '(') c++;
                        if (line[pos] == ')') if (c-- == 0) break;
                        ++pos;
                    }
                    retStr = line.Substring(p1, pos - p1);
                }
            }
            catch(Exception )
            {                
                retStr = "";
            }
            return retStr;
        }

        //Function copies stream to ODF Resource file embedded as Resource in assembly:
        public static Stream GetOdfStream(string name)
        {
            // The resource library is loaded at most once; after a failed attempt every later
            // lookup returns null without retrying.
            if (odfResource == null)
            {
                if (attemptedResourceLoad)
                    return null;
                else
                    if (!LoadResourceDll())
                        return null;
            }

            // Get resource name ignoring case (name are test1.odf or Test1.odf).
            var resourceName = odfNames.Where(p => string.Compare(p, name, true) == 0).FirstOrDefault();
            if (string.IsNullOrEmpty(resourceName))
                return null;

            return odfResource.GetManifestResourceStream(resourceName);
        }

        // Resource dll containing ODFs:
        public static bool attemptedResourceLoad = false;
        private static Assembly odfResource = null;
        private static string[] odfNames = null;
        public static bool LoadResourceDll()
        {
            // Set before loading so that a missing or rejected library is not probed again.
            attemptedResourceLoad = true;
            var entryPath = Assembly.GetEntryAssembly().Location;
            string odfPath = Path.Combine(Path.GetDirectoryName(entryPath), "Support\\OdfResource.dll");
            if (File.Exists(odfPath))
            {
                var aspenUFS = new AspenUFSWrapper();
                // An unsigned library stops the application with a SecurityException after the
                // error message, rather than falling back to disk files.
                if (aspenUFS.VerifyFileIsAspenSigned(odfPath))
                {
                    // Loaded reflection-only, so its code is never run; only embedded resources
                    // are read.
                    odfResource = Assembly.ReflectionOnlyLoadFrom(odfPath);
                    odfNames = odfResource?.GetManifestResourceNames();
                }
                else
                {
                    MessageBox.Show(HysysShellRes.ShutdownAspenHysysApplication, SystemEnvironment.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    throw new SecurityException();
                }
            }
            // False when the library file is absent; callers then read ODF files from disk.
            return odfNames != null;
        }

        private Stream RetrieveOdfFileStream(string filepath)
        {
            var filename = Path.GetFileName(filepath);
            // Embedded resources are named with the "OdfResource." prefix followed by the bare
            // file name, so folders in filepath are ignored.
            string resourceName = string.Format("OdfResource.{0}", filename);
            return GetOdfStream(resourceName);
        }

        /// <summary>
        /// Replaces invalid character (by .NET and possibly other environments) for example see http://support.microsoft.com/kb/829397
        /// Notably, key cannot start with a number.
        /// </summary>
        /// <param name="val"></param>
        /// <param name="replace"></param>
        /// <returns></returns>
        public static string ReplaceNonWordCharacters(string val, string replace = "_")
        {
            if (val == "{empty}" || string.IsNullOrEmpty(val)) return val;

            // A leading digit gets the replacement prefixed, e.g. "3a b" becomes "_3a_b".
            if (char.IsNumber(val[0]))
                val = val.Insert(0, replace);

            // Every character outside letters, digits and underscore is replaced one for one.
            return Regex.Replace(val, @"[^\w0-9]", replace);
        }
    }
}
