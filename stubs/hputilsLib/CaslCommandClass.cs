// Stand-in for CASL, the BIOS settings store reached through Interop.hputilsLib.dll: keeps dates by
// name, a name=yyyyMMdd line each, in a plain file (path in CASL_DATA, else casl.txt in the working
// directory). Get of a name never set gives null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace hputilsLib
{
    public class CaslCommandClass
    {
        private static string DataFile
        {
            get { return Environment.GetEnvironmentVariable("CASL_DATA") ?? "casl.txt"; }
        }

        private static Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            if (File.Exists(DataFile))
            {
                foreach (string line in File.ReadAllLines(DataFile).Where(l => l.Contains("=")))
                {
                    values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            return values;
        }

        public void Get(string name, ref object value)
        {
            string date;
            value = Read().TryGetValue(name, out date) ? (object)DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture) : null;
        }

        public void Set(string name, object value)
        {
            Dictionary<string, string> values = Read();
            values[name] = ((DateTime)value).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            File.WriteAllLines(DataFile, values.Select(v => v.Key + "=" + v.Value));
        }
    }
}
