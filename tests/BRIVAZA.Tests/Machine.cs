using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace BRIVAZA.Tests
{
    // A machine of its own for one run of BRIVAZA.exe under mono: registry folder, HOME, WMI and CASL data.
    class Machine
    {
        public const string Warranty = @"Software\HP\HPActiveSupport\HPSF\Warranty";
        public static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Today = DateTime.Now.ToString("yyyyMMdd");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "brivaza-" + Guid.NewGuid());

        public Machine()
        {
            Directory.CreateDirectory(Dir);
        }

        public string File(string name)
        {
            return Path.Combine(Dir, name);
        }

        string ValuesFile(string key)
        {
            return Path.Combine(Dir, "reg", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        public void Set(string key, string name, string value, string type = "string")
        {
            string file = ValuesFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            XElement values = System.IO.File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
            values.Save(file);
        }

        public string Get(string key, string name)
        {
            string file = ValuesFile(key);
            return System.IO.File.Exists(file) ? XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault() : null;
        }

        public void OptIn()
        {
            Set(Warranty, "Optin", "1");
        }

        public void Bios(string serial, string product)
        {
            System.IO.File.WriteAllText(File("wmi.txt"), "MS_SystemInformation.SystemSKU=" + product + "\nMS_SystemInformation.SystemFamily=103C_5336AN HP EliteBook\nWin32_BIOS.SerialNumber=" + serial + "\n");
        }

        // Runs BRIVAZA.exe from out/ (where the CASL library lies as it is looked for) and returns its debug log.
        public string Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, "BRIVAZA.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.WorkingDirectory = Out;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = File("reg");
            start.EnvironmentVariables["HOME"] = File("home");
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            start.EnvironmentVariables["WMI_DATA"] = File("wmi.txt");
            start.EnvironmentVariables["CASL_DATA"] = File("casl.txt");
            using (Process process = Process.Start(start))
            {
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException("BRIVAZA.exe " + start.Arguments);
                }
            }
            string log = Path.Combine(File("home"), ".local", "share", "BRIVAZA.log");
            return System.IO.File.Exists(log) ? System.IO.File.ReadAllText(log) : "";
        }
    }

    // The stand-in Obligation Service and IIS log server, started for the tests that need it.
    public class ObligationServer : IDisposable
    {
        public readonly string IisLog = Path.Combine(Path.GetTempPath(), "brivaza-iislog-" + Guid.NewGuid() + ".txt");
        readonly Process server;

        public ObligationServer()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Machine.Out, "ObligationService.exe") + "\" \"" + Path.Combine(Machine.Out, "obligations.txt") + "\" \"" + IisLog + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            server = Process.Start(start);
            server.StandardOutput.ReadLine();   // "Listening on ..."
        }

        public string[] IisLines(string serial)
        {
            return System.IO.File.Exists(IisLog) ? System.IO.File.ReadAllLines(IisLog).Where(l => l.Contains("&sn=" + serial + "&")).ToArray() : new string[0];
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }
}
