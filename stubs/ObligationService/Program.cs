// Stand-in for the Obligation Service and the IIS log server, listening on http://127.0.0.1:8731/
// (the URLs in BRIVAZA.exe.config).
//   POST /GetOSResponse  composes the obligations reply XML for each requested serial from the data
//                        file (a message code for a serial it does not hold, a fault for more devices
//                        than the service takes).
//   GET  /iislog?...     appends the request, time-stamped, to the IIS log file.
// Usage: mono ObligationService.exe [DATA_FILE (obligations.txt beside the exe)] [IIS_LOG_FILE (iislog.txt)]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace ObligationService
{
    static class Program
    {
        const int MaxDevices = 10;
        const string NotFoundCode = "200";

        static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obligations.txt");
            string logFile = args.Length > 1 ? args[1] : "iislog.txt";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8731/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:8731/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string reply = "";
                string path = context.Request.Url.AbsolutePath;
                if (path == "/GetOSResponse" && context.Request.HttpMethod == "POST")
                {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        reply = Answer(reader.ReadToEnd(), File.ReadAllLines(dataFile));
                    }
                }
                else if (path == "/iislog")
                {
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " GET " + context.Request.RawUrl + Environment.NewLine);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        // request: {"ClientId":..,"Devices":[{"SerialNumber":..,"ProductNumber":..,"CountryCode":..}]}
        class Request
        {
            public List<Device> Devices { get; set; }
        }

        class Device
        {
            public string SerialNumber { get; set; }
            public string ProductNumber { get; set; }
        }

        static string Answer(string request, string[] data)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            List<Device> devices = json.Deserialize<Request>(request).Devices;
            if (devices.Count > MaxDevices)
            {
                return json.Serialize(new { Response = (string)null, FaultItemList = new[] { new { ReturnCode = "E101", StatusText = "More than " + MaxDevices + " devices in one request" } } });
            }
            XElement root = new XElement("GetOSResponse");
            foreach (Device device in devices)
            {
                string sn = device.SerialNumber;
                XElement ret = new XElement("return", new XElement("lnkServiceObligationRequest",
                    new XElement("lnkServiceObligationProductObjectOfServiceIdentifier",
                        new XElement("hpSerialNumber", sn), new XElement("hpProductNumber", device.ProductNumber))));
                int id = 0;
                foreach (string[] o in data.Where(l => !l.StartsWith("#")).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Where(f => f.Length == 7 && f[0] == sn))
                {
                    id++;
                    ret.Add(new XElement("lnkServiceObligations",
                        new XElement("serviceObligationIdentifier", id),
                        new XElement("serviceObligationStartDate", o[1]),
                        new XElement("serviceObligationEndDate", o[2]),
                        new XElement("iso2CharacterCountryCode", o[3]),
                        new XElement("serviceObligationTypeCode", o[4]),
                        o[5] == "-" ? null : new XElement("warrantyTypeCode", o[5])));
                    foreach (string code in o[6].Split(',').Where(c => c != "-"))
                    {
                        ret.Add(new XElement("lnkServiceObligationHeaderOffer",
                            new XElement("serviceObligationIdentifier", id), new XElement("serviceProductTypeCode", code)));
                    }
                }
                if (id == 0)
                {
                    ret.Add(new XElement("lnkServiceObligationMessages", new XElement("messageCode", NotFoundCode),
                        new XElement("messageText", "Serial number not found"), new XElement("messageComment", sn)));
                }
                root.Add(ret);
            }
            return json.Serialize(new { Response = root.ToString(), FaultItemList = new object[0] });
        }
    }
}
