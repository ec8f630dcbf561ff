// Stand-in for an AXIS network camera: its HTTP API (param.cgi, pwdgrp.cgi, applications,
// firmware upgrade, factory default, server report, Wi-Fi scan, LED) and its SSDP answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class AxisCamera : HttpStandIn
    {
        public class App
        {
            public string Name, NiceName, Vendor, Version, Status, Token;
        }

        private static readonly string SearchTarget = "urn:axis-com:service:BasicService:1";
        private static readonly string[] NetworkKeys =
        {
            "root.Network.BootProto", "root.Network.eth0.IPAddress", "root.Network.eth0.SubnetMask", "root.Network.DefaultRouter",
            "root.Network.Resolver.NameServer1", "root.Network.Resolver.NameServer2",
        };

        private readonly object gate = new object();
        private readonly Dictionary<string, string> factory;
        private readonly string ssdpInterface;
        private UdpClient ssdp;

        public Dictionary<string, string> Parameters { get; private set; }
        /// <summary>null: the root account is not set yet (anyone may create it).</summary>
        public string RootPassword { get; set; } = "pass";
        public List<App> Apps { get; } = new List<App>();
        public List<string> UploadedFiles { get; } = new List<string>();
        /// <summary>Networks the camera's radio sees: SSID and signal in dBm.</summary>
        public List<KeyValuePair<string, int>> VisibleWifis { get; } = new List<KeyValuePair<string, int>>
        {
            new KeyValuePair<string, int>("office-ap", -42), new KeyValuePair<string, int>("guest-ap", -71),
        };
        public JObject Led { get; private set; }

        /// <summary>ssdpInterface: local address on which to answer SSDP searches (none when null).</summary>
        public AxisCamera(string address = "127.0.0.11", int port = 80, string productNumber = "M3085-V", string ssdpInterface = null)
            : base(address, port)
        {
            this.ssdpInterface = ssdpInterface;
            factory = new Dictionary<string, string>
            {
                {"root.Brand.Brand", "AXIS"},
                {"root.Brand.ProdNbr", productNumber},
                {"root.Brand.ProdShortName", "AXIS " + productNumber},
                {"root.Brand.ProdFullName", "AXIS " + productNumber + " Network Camera"},
                {"root.Properties.Firmware.Version", "10.12.182"},
                {"root.Properties.System.Architecture", "armv7hf"},
                {"root.Properties.System.SerialNumber", "ACCC8E000001"},
                {"root.Network.BootProto", "dhcp"},
                {"root.Network.eth0.IPAddress", address},
                {"root.Network.eth0.SubnetMask", "255.0.0.0"},
                {"root.Network.DefaultRouter", "0.0.0.0"},
                {"root.Network.Resolver.NameServer1", "0.0.0.0"},
                {"root.Network.Resolver.NameServer2", "0.0.0.0"},
                {"root.Network.Wireless.SSID", ""},
                {"root.Network.Wireless.PSK", ""},
                {"root.Time.POSIXTimeZone", "CET-1CEST,M3.5.0,M10.5.0/3"},
                {"root.ImageSource.I0.Sensor.PowerLineFrequency", "50"},
                {"root.ImageSource.I0.Sensor.Exposure", "auto"},
                {"root.ImageSource.I0.Sensor.CaptureFrequency", "50"},
            };
            Parameters = new Dictionary<string, string>(factory);
            Apps.Add(new App { Name = "vmd", NiceName = "AXIS Video Motion Detection", Vendor = "Axis Communications", Version = "4.5-5", Status = "Running" });
        }

        private string Param(string key) => Parameters[key];

        /// <summary>
        /// In this stub the camera only answers M-SEARCH requests. It never sends the periodic
        /// ssdp:alive NOTIFY announcements that UPnP requires a real device to multicast.
        /// </summary>
        public override void Start()
        {
            base.Start();
            if (ssdpInterface != null)
            {
                ssdp = new UdpClient();
                ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
                ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Parse(ssdpInterface));
                Task.Run(() => AnswerDatagrams(ssdp, AnswerSearch));
            }
        }

        public override void Dispose()
        {
            ssdp?.Close();
            base.Dispose();
        }

        private byte[] AnswerSearch(UdpReceiveResult request)
        {
            var text = Encoding.ASCII.GetString(request.Buffer);
            var st = text.Split(new[] { "\r\n" }, StringSplitOptions.None)
                .FirstOrDefault(x => x.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))?.Substring(3).Trim();
            // Only this service type and ssdp:all get an answer here. A real UPnP device also
            // answers searches for upnp:rootdevice and for its own uuid.
            if (!text.StartsWith("M-SEARCH") || (st != SearchTarget && st != "ssdp:all"))
            {
                return null;
            }
            string serial;
            lock (gate)
            {
                serial = Param("root.Properties.System.SerialNumber");
            }
            return Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\n"
                + $"LOCATION: http://{Address}:{Port}/rootdesc1.xml\r\nSERVER: Linux, UPnP/1.0\r\nST: {SearchTarget}\r\n"
                + $"USN: uuid:Upnp-BasicDevice-1_0-{serial}::{SearchTarget}\r\n\r\n");
        }

        protected override Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = ReadBody(request);
            var query = ReadParameters(request, body);
            var path = request.Url.AbsolutePath;
            lock (gate)
            {
                if (path == "/rootdesc1.xml")
                {
                    Reply(context, 200, Description(), "text/xml");
                    return Task.CompletedTask;
                }
                // Before the root account exists, only its creation is answered.
                if (path == "/axis-cgi/pwdgrp.cgi" && query["action"] == "add" && query["user"] == "root" && RootPassword == null)
                {
                    RootPassword = query["pwd"];
                    Reply(context, 200, "Created account root.");
                    return Task.CompletedTask;
                }
                if (RootPassword == null)
                {
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"AXIS_ACCC8E000001\"");
                    Reply(context, 401, "Unauthorized");
                    return Task.CompletedTask;
                }
                if (!CheckBasic(context, "root", RootPassword))
                {
                    return Task.CompletedTask;
                }
                switch (path)
                {
                    case "/axis-cgi/param.cgi":
                        Reply(context, 200, query["action"] == "update" ? UpdateParameters(query) : ListParameters(query["group"]));
                        break;
                    case "/axis-cgi/pwdgrp.cgi":
                        if (query["action"] == "update" && query["user"] == "root" && !string.IsNullOrEmpty(query["pwd"]))
                        {
                            RootPassword = query["pwd"];
                            Reply(context, 200, "Modified account root.");
                        }
                        else
                        {
                            Reply(context, 200, "Error: account root exists or request invalid");
                        }
                        break;
                    case "/axis-cgi/applications/list.cgi":
                        Reply(context, 200, new XElement("reply", new XAttribute("result", "ok"),
                            Apps.Select(x => new XElement("application", new XAttribute("Name", x.Name), new XAttribute("NiceName", x.NiceName),
                                new XAttribute("Vendor", x.Vendor), new XAttribute("Version", x.Version), new XAttribute("Status", x.Status),
                                new XAttribute("License", "None")))).ToString(), "text/xml");
                        break;
                    case "/axis-cgi/applications/control.cgi":
                        Reply(context, 200, ControlApp(query["action"], query["package"]));
                        break;
                    case "/axis-cgi/applications/upload.cgi":
                        Reply(context, 200, InstallApp(FilePart(request.ContentType, body)));
                        break;
                    case "/axis-cgi/firmwareupgrade.cgi":
                        // In this stub the new version takes effect at once and the reply comes
                        // straight back. A real AXIS camera restarts to apply an upgrade.
                        Reply(context, 200, UpgradeFirmware(FilePart(request.ContentType, body)));
                        break;
                    case "/axis-cgi/factorydefault.cgi":
                    case "/axis-cgi/hardfactorydefault.cgi":
                        // In this stub the reset is applied at once and answered with OK. A real
                        // AXIS camera restarts after a factory default.
                        FactoryDefault(path == "/axis-cgi/hardfactorydefault.cgi");
                        Reply(context, 200, "OK");
                        break;
                    case "/axis-cgi/serverreport.cgi":
                        Reply(context, 200, ServerReport());
                        break;
                    case "/axis-release/license.txt":
                        Reply(context, 200, $"{Param("root.Brand.ProdFullName")} firmware {Param("root.Properties.Firmware.Version")}\n"
                            + "This product includes open source software; its licenses follow.\n"
                            + string.Concat(Apps.Select(x => $"{x.NiceName} {x.Version} ({x.Vendor})\n")));
                        break;
                    case "/axis-cgi/wlanscan2/getnets.cgi":
                        Reply(context, 200, WlanScan(), "text/xml");
                        break;
                    case "/axis-cgi/ledcontrol.cgi":
                        Reply(context, 200, SetLed(Encoding.UTF8.GetString(body)), "application/json");
                        break;
                    default:
                        var app = Apps.FirstOrDefault(x => path == $"/local/{x.Name}/settoken.cgi" && x.Status == "Running");
                        if (app != null && !string.IsNullOrEmpty(query["token"]))
                        {
                            app.Token = query["token"];
                            Reply(context, 200, "OK");
                        }
                        else
                        {
                            Reply(context, 404, "Not Found");
                        }
                        break;
                }
            }
            return Task.CompletedTask;
        }

        private string Description()
        {
            XNamespace ns = "urn:schemas-upnp-org:device-1-0";
            var serial = Param("root.Properties.System.SerialNumber");
            return new XDocument(new XElement(ns + "root",
                new XElement(ns + "specVersion", new XElement(ns + "major", "1"), new XElement(ns + "minor", "0")),
                new XElement(ns + "device",
                    new XElement(ns + "deviceType", "urn:schemas-upnp-org:device:Basic:1"),
                    new XElement(ns + "friendlyName", $"{Param("root.Brand.ProdShortName")} - {serial}"),
                    new XElement(ns + "manufacturer", Param("root.Brand.Brand")),
                    new XElement(ns + "modelName", Param("root.Brand.ProdShortName")),
                    new XElement(ns + "modelNumber", Param("root.Brand.ProdNbr")),
                    new XElement(ns + "serialNumber", serial),
                    new XElement(ns + "UDN", "uuid:Upnp-BasicDevice-1_0-" + serial),
                    new XElement(ns + "presentationURL", $"http://{Address}:{Port}/")))).ToString();
        }

        private string ListParameters(string groups)
        {
            var result = new StringBuilder();
            foreach (var group in (groups ?? "root").Split(','))
            {
                var found = Parameters.Where(x => x.Key == group || x.Key.StartsWith(group + ".")).ToList();
                if (found.Count == 0)
                {
                    result.Append($"# Error: Error -1 getting param in group '{group}'\n");
                }
                foreach (var kvp in found)
                {
                    result.Append($"{kvp.Key}={kvp.Value}\n");
                }
            }
            return result.ToString();
        }

        private string UpdateParameters(System.Collections.Specialized.NameValueCollection query)
        {
            var keys = query.AllKeys.Where(x => x != "action").ToList();
            var unknown = keys.FirstOrDefault(x => !Parameters.ContainsKey(x) || x.StartsWith("root.Brand.") || x.StartsWith("root.Properties."));
            if (unknown != null)
            {
                return $"# Error: Error setting '{unknown}' to '{query[unknown]}'!";
            }
            foreach (var key in keys)
            {
                Parameters[key] = query[key];
            }
            return "OK";
        }

        private string ControlApp(string action, string package)
        {
            var app = Apps.FirstOrDefault(x => x.Name == package);
            if (app == null)
            {
                return "Error: 4";
            }
            switch (action)
            {
                case "start":
                    app.Status = "Running";
                    return "OK";
                case "stop":
                    app.Status = "Stopped";
                    return "OK";
                case "remove":
                    Apps.Remove(app);
                    return "OK";
                default:
                    return "Error: 1";
            }
        }

        /// <summary>
        /// An application package here is text: after its first line, the package.conf lines
        /// (APPNAME="...", ...) that a real package carries. The installed application is stopped.
        /// </summary>
        private string InstallApp(KeyValuePair<string, byte[]>? file)
        {
            var conf = file == null ? new Dictionary<string, string>() : Encoding.UTF8.GetString(file.Value.Value).Split('\n').Skip(1)
                .Where(x => x.Contains('=')).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1).Trim().Trim('"'));
            if (!conf.ContainsKey("APPNAME"))
            {
                return "Error: 1";
            }
            UploadedFiles.Add(file.Value.Key);
            Apps.RemoveAll(x => x.Name == conf["APPNAME"]);
            Apps.Add(new App
            {
                Name = conf["APPNAME"], NiceName = conf["PACKAGENAME"], Vendor = conf["VENDOR"],
                Version = $"{conf["APPMAJORVERSION"]}.{conf["APPMINORVERSION"]}.{conf["APPMICROVERSION"]}", Status = "Stopped"
            });
            return "OK";
        }

        /// <summary>
        /// A firmware image here starts with the line "system firmware &lt;version&gt; for &lt;product
        /// number&gt;" (as the cloud stand-in serves them); the camera refuses another product's image.
        /// </summary>
        private string UpgradeFirmware(KeyValuePair<string, byte[]>? file)
        {
            var image = file == null ? Match.Empty : Regex.Match(Encoding.ASCII.GetString(file.Value.Value), @"^system firmware (\S+) for (\S+)");
            if (!image.Success || image.Groups[2].Value != Param("root.Brand.ProdNbr"))
            {
                return "Error: invalid firmware image";
            }
            UploadedFiles.Add(file.Value.Key);
            Parameters["root.Properties.Firmware.Version"] = image.Groups[1].Value;
            return "OK";
        }

        /// <summary>The soft reset keeps the network settings; both remove the applications.</summary>
        private void FactoryDefault(bool hard)
        {
            var keep = NetworkKeys.ToDictionary(x => x, x => Parameters[x]);
            var firmware = Param("root.Properties.Firmware.Version");
            Parameters = new Dictionary<string, string>(factory);
            Parameters["root.Properties.Firmware.Version"] = firmware;
            if (!hard)
            {
                foreach (var kvp in keep)
                {
                    Parameters[kvp.Key] = kvp.Value;
                }
            }
            RootPassword = "pass";
            Apps.Clear();
            Led = null;
        }

        private string ServerReport()
        {
            var report = new StringBuilder();
            report.Append($"----- Server report: {Param("root.Brand.ProdFullName")} {Param("root.Properties.System.SerialNumber")} "
                + $"firmware {Param("root.Properties.Firmware.Version")} -----\n\n----- Applications -----\n");
            foreach (var app in Apps)
            {
                report.Append($"{app.Name} {app.Version} {app.Status}\n");
            }
            report.Append("\n----- Parameters -----\n");
            foreach (var kvp in Parameters.Where(x => !x.Key.EndsWith(".PSK")))
            {
                report.Append($"{kvp.Key}={kvp.Value}\n");
            }
            return report.ToString();
        }

        /// <summary>
        /// In this stub every network reports the fixed frequency 2412 and a made-up BSSID numbered
        /// by list position. A real camera reports the values it measures for each network.
        /// </summary>
        private string WlanScan()
        {
            XNamespace ns = "http://www.axis.com/vapix/http_cgi/wlanscan2";
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            int i = 0;
            return new XDocument(new XElement(ns + "WlanScan2Response",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi.NamespaceName),
                new XAttribute(xsi + "schemaLocation", ns.NamespaceName + " http://www.axis.com/vapix/http_cgi/wlanscan2.xsd"),
                new XAttribute("SchemaVersion", "1.0"),
                new XElement(ns + "Success", new XElement(ns + "GetNetsSuccess", VisibleWifis.Select(x => new XElement(ns + "Net",
                    new XElement(ns + "SSID", new XElement(ns + "Raw", BitConverter.ToString(Encoding.ASCII.GetBytes(x.Key)).Replace("-", "")),
                        new XElement(ns + "ASCII", x.Key)),
                    new XElement(ns + "BSSID", $"00:40:8c:00:00:{++i:x2}"),
                    new XElement(ns + "Frequency", "2412"),
                    new XElement(ns + "Mode", "managed"),
                    new XElement(ns + "SignalRX", new XElement(ns + "dBm", x.Value)))))))).ToString();
        }

        private string SetLed(string json)
        {
            var request = JObject.Parse(json);
            if ((string)request["method"] != "setState" || request["params"] == null)
            {
                return "{\"apiVersion\":\"1.0\",\"error\":{\"code\":2002,\"message\":\"Method not supported\"}}";
            }
            Led = (JObject)request["params"];
            return "{\"apiVersion\":\"1.0\",\"method\":\"setState\",\"data\":{}}";
        }

        /// <summary>The first multipart part that carries a file: its file name and bytes.</summary>
        private static KeyValuePair<string, byte[]>? FilePart(string contentType, byte[] body)
        {
            var boundary = (contentType ?? "").Split(';').Select(x => x.Trim())
                .FirstOrDefault(x => x.StartsWith("boundary="))?.Substring(9).Trim('"');
            if (boundary == null)
            {
                return null;
            }
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            foreach (var part in text.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                var end = part.IndexOf("\r\n\r\n");
                var nameAt = end < 0 ? -1 : part.IndexOf("filename=", 0, end);
                if (nameAt < 0)
                {
                    continue;
                }
                var name = part.Substring(nameAt + 9).Split(';', '\r')[0].Trim('"');
                // The part's data ends with the CRLF before the next boundary.
                var data = part.Substring(end + 4, part.Length - end - 4 - 2);
                return new KeyValuePair<string, byte[]>(name, Encoding.GetEncoding("ISO-8859-1").GetBytes(data));
            }
            return null;
        }
    }
}
