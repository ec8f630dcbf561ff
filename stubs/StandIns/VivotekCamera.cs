// Stands in for a VIVOTEK network camera: the /cgi-bin/ calls of VivotekDeviceService (parameters,
// root account, VADP applications, SD card, system firmware, system log, Wi-Fi scan) and, inside the
// test network namespace only, the answer on UDP 10000 to the discovery datagram.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StandIns
{
    public class VivotekCamera : HttpStandIn
    {
        public const string RootUser = "root";
        private const int ModuleSlots = 10;

        // Parameters that come with the firmware and survive a factory reset.
        private static readonly string[] FirmwareParams = { "system_info_modelname", "system_info_extendedmodelname", "system_info_serialnumber", "system_info_firmwareversion" };

        public string Serial { get; }
        public string ModelName { get; }
        public string Password { get; set; }
        public string Token { get; private set; }

        /// <summary>getparam/setparam parameters.</summary>
        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();

        /// <summary>VADP module slots; null is a free slot.</summary>
        public Dictionary<string, string>[] Modules { get; } = new Dictionary<string, string>[ModuleSlots];

        /// <summary>The event script uploaded last (eventscript.cgi); null when none.</summary>
        public string EventScript { get; private set; }

        public string SdFileSystem { get; set; }
        public long SdFreeSpace { get; set; }
        public long SdTotalSize { get; } = 31000000;

        /// <summary>Networks the camera's Wi-Fi sees: SSID and signal in dBm.</summary>
        public Dictionary<string, int> Networks { get; } = new Dictionary<string, int> { { "jr-office", -48 }, { "jr-guest", -71 } };

        private readonly StringBuilder log = new StringBuilder();
        private UdpClient discovery;

        public VivotekCamera(string address = "127.0.0.13", int port = 80, string serial = "0002D1000001",
            string modelName = "FD9389-EHV-v2", string extendedModelName = "FD9389-EHV-v2")
            : base(address, port)
        {
            Serial = serial;
            ModelName = modelName;
            Params["system_info_modelname"] = modelName;
            Params["system_info_extendedmodelname"] = extendedModelName;
            Params["system_info_serialnumber"] = serial;
            Params["system_info_firmwareversion"] = modelName + "-VVTK-0100a";
            RestoreFactoryDefault();
            SdFileSystem = "vfat";
            SdFreeSpace = 12000000;
        }

        /// <summary>Factory state: no root password, DHCP, no VADP module; the firmware's own parameters stay.</summary>
        private void RestoreFactoryDefault()
        {
            foreach (var key in Params.Keys.Except(FirmwareParams).ToList())
            {
                Params.Remove(key);
            }
            Params["system_timezoneindex"] = "0";
            Params["videoin_c0_powerlinefrequency"] = "60";
            Params["videoin_c0_exposurelevel"] = "6";
            Params["network_type"] = "dhcp";
            Params["network_ipaddress"] = Address;
            Params["network_subnet"] = "255.0.0.0";
            Params["network_router"] = "127.0.0.1";
            Params["network_dns1"] = "127.0.0.1";
            Params["network_dns2"] = "";
            Params["vadp_module_save2sd"] = "1";
            Params["event_customtaskfile_i0_name"] = "";
            EventScript = null;
            Password = "";
            Token = null;
            Array.Clear(Modules, 0, ModuleSlots);
            log.AppendLine("system restored to factory default");
        }

        public override void Start()
        {
            base.Start();
            if (Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") == "1")
            {
                discovery = new UdpClient(new IPEndPoint(IPAddress.Any, 10000));
                Task.Run(() => AnswerDatagrams(discovery, AnswerDiscovery, Address));
            }
        }

        public override void Dispose()
        {
            discovery?.Close();
            base.Dispose();
        }

        /// <summary>
        /// The query is 0x01 and a four-byte id. The answer, sent from the camera's address, echoes
        /// the id after 0x02, then fields of type, length, value: 0x01 firmware version,
        /// 0x02 MAC (the serial), 0x03 IPv4 address, 0x08 language "en", 0x09 model name; 0xFF ends it.
        /// </summary>
        private byte[] AnswerDiscovery(UdpReceiveResult query)
        {
            if (query.Buffer.Length != 5 || query.Buffer[0] != 0x01)
            {
                return null;
            }
            var answer = new List<byte> { 0x02 };
            answer.AddRange(query.Buffer.Skip(1));
            AddField(answer, 0x01, Encoding.ASCII.GetBytes(Params["system_info_firmwareversion"]));
            AddField(answer, 0x02, Enumerable.Range(0, 6).Select(i => Convert.ToByte(Serial.Substring(i * 2, 2), 16)).ToArray());
            AddField(answer, 0x03, IPAddress.Parse(Address).GetAddressBytes());
            AddField(answer, 0x08, Encoding.ASCII.GetBytes("en"));
            AddField(answer, 0x09, Encoding.ASCII.GetBytes(ModelName));
            answer.Add(0xFF);
            return answer.ToArray();
        }

        private static void AddField(List<byte> answer, byte type, byte[] value)
        {
            answer.Add(type);
            answer.Add((byte)value.Length);
            answer.AddRange(value);
        }

        protected override Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var body = ReadBody(request);
            if (!CheckBasic(context, RootUser, Password))
            {
                return Task.CompletedTask;
            }
            lock (Params)
            {
                switch (path)
                {
                    case "/cgi-bin/admin/getparam.cgi":
                        GetParam(context);
                        break;
                    case "/cgi-bin/admin/setparam.cgi":
                        SetParam(context, ReadParameters(request, body));
                        break;
                    case "/cgi-bin/admin/editaccount.cgi":
                        EditAccount(context, ReadParameters(request, body));
                        break;
                    case "/cgi-bin/admin/vadpctrl.cgi":
                        ControlModule(context, ReadParameters(request, body));
                        break;
                    case "/cgi-bin/admin/upload_vadp.cgi":
                        UploadModule(context, FilePart(request, body, "uploadVadp"));
                        break;
                    case "/cgi-bin/admin/eventscript.cgi":
                        UploadEventScript(context, FilePart(request, body, "UploadEventScriptFile"));
                        break;
                    case "/cgi-bin/admin/upgrade.cgi":
                        Upgrade(context, FilePart(request, body, "fimage"));
                        break;
                    case "/cgi-bin/admin/syslog.cgi":
                        Reply(context, 200, log.ToString());
                        break;
                    case "/cgi-bin/admin/lsctrl.cgi":
                        Reply(context, 200, $"disk_i0_cond='ready'\ndisk_i0_totalsize='{SdTotalSize}'\ndisk_i0_freespace='{SdFreeSpace}'\n");
                        break;
                    case "/cgi-bin/admin/formatSD.cgi":
                        SdFileSystem = ReadParameters(request, body)["fstype"];
                        SdFreeSpace = SdTotalSize;
                        log.AppendLine("SD card formatted as " + SdFileSystem);
                        Reply(context, 200, "OK");
                        break;
                    case "/cgi-bin/admin/getSDfilesystem.cgi":
                        Reply(context, 200, SdFileSystem);
                        break;
                    case "/axis-cgi/wlanscan2/getnets.cgi":
                        ScanWifi(context);
                        break;
                    case "/Evvonia-Client/cgi-bin/settoken.cgi":
                    case "/Evvonia-Client/api/admin/settoken.cgi":
                        SetToken(context, request.Url.Query.TrimStart('?'));
                        break;
                    default:
                        Reply(context, 404, "Not Found");
                        break;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>The query names the parameters ("a&amp;b"); known ones are answered as a='value' lines.</summary>
        private void GetParam(HttpListenerContext context)
        {
            var answer = new StringBuilder();
            // A query that names no parameter gets an empty body here, whereas the camera's own
            // getparam.cgi answers with all of its parameters when none is named.
            foreach (var key in context.Request.Url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = Uri.UnescapeDataString(key);
                var value = name == "vadp_module_number" ? Modules.Count(m => m != null).ToString() : ModuleParam(name) ?? (Params.TryGetValue(name, out var v) ? v : null);
                if (value != null)
                {
                    answer.Append(name).Append("='").Append(value).Append("'\r\n");
                }
            }
            Reply(context, 200, answer.ToString());
        }

        /// <summary>vadp_module_i{slot}_{field}; a free slot answers empty values.</summary>
        private string ModuleParam(string name)
        {
            var parts = name.Split('_');
            if (parts.Length != 4 || parts[0] != "vadp" || parts[1] != "module" || !parts[2].StartsWith("i")
                || !int.TryParse(parts[2].Substring(1), out var slot) || slot < 0 || slot >= ModuleSlots)
            {
                return null;
            }
            var module = Modules[slot];
            return module != null && module.TryGetValue(parts[3], out var value) ? value : "";
        }

        private void SetParam(HttpListenerContext context, NameValueCollection query)
        {
            var answer = new StringBuilder();
            foreach (string key in query)
            {
                if (key == "system_restore" && query[key] == "1")
                {
                    // system_restoreexcept would name settings to keep; none are kept here.
                    RestoreFactoryDefault();
                }
                else if (key == "network_restart")
                {
                    log.AppendLine($"network restarted: {Params["network_type"]} {Params["network_ipaddress"]}/{Params["network_subnet"]}");
                }
                else if (key != "system_restoreexcept")
                {
                    Params[key] = query[key];
                }
                answer.Append(key).Append("='").Append(query[key]).Append("'\r\n");
            }
            Reply(context, 200, answer.ToString());
        }

        private void EditAccount(HttpListenerContext context, NameValueCollection query)
        {
            if (query["method"] != "edit" || query["index"] != "0" || query["username"] != RootUser || query["userpass"] != query["userpass_confirm"])
            {
                Reply(context, 400, "Error: wrong account parameters");
                return;
            }
            Password = query["userpass"];
            log.AppendLine("root password changed");
            Reply(context, 200, "OK");
        }

        private void ControlModule(HttpListenerContext context, NameValueCollection query)
        {
            if (!int.TryParse(query["idx"], out var slot) || slot < 0 || slot >= ModuleSlots || Modules[slot] == null)
            {
                Reply(context, 400, "Error: no module at idx " + query["idx"]);
                return;
            }
            var module = Modules[slot];
            switch (query["cmd"])
            {
                case "start":
                    module["status"] = "on";
                    // An agent package names the camera client it brings up once it runs.
                    if (module.TryGetValue("client", out var client) && !Modules.Any(m => m != null && m["name"] == client))
                    {
                        Install(new Dictionary<string, string> { { "name", client }, { "vendor", module["vendor"] }, { "version", module["version"] }, { "licence", "" }, { "status", "on" } });
                    }
                    break;
                case "stop":
                    module["status"] = "off";
                    break;
                case "remove":
                    Modules[slot] = null;
                    break;
                default:
                    Reply(context, 400, "Error: unknown cmd");
                    return;
            }
            log.AppendLine($"module {module["name"]} {query["cmd"]}");
            Reply(context, 200, query["cmd"] == "remove" ? $"Module {module["name"]} is deleted" : "OK");
        }

        /// <summary>
        /// A VADP package here is text whose key=value lines give the module's name, vendor, version
        /// and, for an agent, the camera client it brings up.
        /// </summary>
        private void UploadModule(HttpListenerContext context, byte[] package)
        {
            var module = new Dictionary<string, string> { { "licence", "" }, { "status", "off" } };
            foreach (var line in Encoding.UTF8.GetString(package ?? new byte[0]).Split('\n'))
            {
                var index = line.IndexOf('=');
                if (index > 0)
                {
                    module[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            if (!module.ContainsKey("name") || !module.ContainsKey("vendor") || !module.ContainsKey("version") || !Install(module))
            {
                Reply(context, 200, "Upload VADP package failed");
                return;
            }
            log.AppendLine($"module {module["name"]} {module["version"]} uploaded");
            Reply(context, 200, "Upload VADP package successfully");
        }

        /// <summary>Replaces the module of the same name, else takes the first free slot.</summary>
        private bool Install(Dictionary<string, string> module)
        {
            var slot = Array.FindIndex(Modules, m => m != null && m["name"] == module["name"]);
            if (slot < 0)
            {
                slot = Array.IndexOf(Modules, null);
            }
            if (slot < 0)
            {
                return false;
            }
            Modules[slot] = module;
            return true;
        }

        /// <summary>The script must be an XML event manager document.</summary>
        private void UploadEventScript(HttpListenerContext context, byte[] script)
        {
            var text = Encoding.UTF8.GetString(script ?? new byte[0]);
            try
            {
                if (System.Xml.Linq.XDocument.Parse(text).Root.Name == "eventmgr")
                {
                    EventScript = text;
                    log.AppendLine("event script uploaded");
                    Reply(context, 200, "Checking End");
                    return;
                }
            }
            catch (System.Xml.XmlException)
            {
            }
            Reply(context, 200, "Error: not an event script");
        }

        /// <summary>The image begins "system firmware {version} for {product number}"; the product must be this model.</summary>
        private void Upgrade(HttpListenerContext context, byte[] image)
        {
            var words = Encoding.ASCII.GetString(image ?? new byte[0]).Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 5 || words[0] != "system" || words[1] != "firmware" || !words[4].EndsWith("-" + ModelName))
            {
                Reply(context, 200, "Error: firmware is not for " + ModelName);
                return;
            }
            Params["system_info_firmwareversion"] = ModelName + "-VVTK-" + words[2];
            log.AppendLine("system firmware upgraded to " + words[2]);
            Reply(context, 200, "Upgrade firmware OK. Reboot system now !!");
        }

        private void ScanWifi(HttpListenerContext context)
        {
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<WlanScan2Response xmlns=\"http://www.axis.com/vapix/http_cgi/wlanscan2\" SchemaVersion=\"1.0\"><Success><GetNetsSuccess>");
            foreach (var network in Networks)
            {
                var raw = BitConverter.ToString(Encoding.UTF8.GetBytes(network.Key)).Replace("-", "");
                xml.Append($"<Net><SSID><Raw>{raw}</Raw><ASCII>{System.Security.SecurityElement.Escape(network.Key)}</ASCII></SSID><SignalRX><dBm>{network.Value}</dBm></SignalRX></Net>");
            }
            xml.Append("</GetNetsSuccess></Success></WlanScan2Response>");
            Reply(context, 200, xml.ToString(), "text/xml");
        }

        /// <summary>The token CGI belongs to the camera client, so it answers only while the client runs.</summary>
        private void SetToken(HttpListenerContext context, string token)
        {
            var clients = Modules.Where(m => m != null && m.ContainsKey("client")).Select(m => m["client"]).ToList();
            if (!Modules.Any(m => m != null && m["status"] == "on" && clients.Contains(m["name"])))
            {
                Reply(context, 404, "Not Found");
                return;
            }
            Token = Uri.UnescapeDataString(token);
            log.AppendLine("device token set");
            Reply(context, 200, "OK");
        }

        /// <summary>The file field of a multipart/form-data body; any other body is the file itself.</summary>
        private static byte[] FilePart(HttpListenerRequest request, byte[] body, string field)
        {
            var contentType = request.ContentType ?? "";
            var index = contentType.IndexOf("boundary=");
            if (!contentType.StartsWith("multipart/form-data") || index < 0)
            {
                return body;
            }
            var latin1 = Encoding.GetEncoding("ISO-8859-1");
            // What comes before the first boundary line is no part.
            foreach (var part in latin1.GetString(body).Split(new[] { "--" + contentType.Substring(index + 9).Trim('"') }, StringSplitOptions.None).Skip(1))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                if (headerEnd < 0 || part.IndexOf("name=\"" + field + "\"", 0, headerEnd) < 0)
                {
                    continue;
                }
                var content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n"))
                {
                    content = content.Substring(0, content.Length - 2);
                }
                return latin1.GetBytes(content);
            }
            return null;
        }
    }
}
