// Stand-in for an IPRO network camera (default 127.0.0.14:80): the HTTP calls of IProDeviceService and
// the UDP discovery answer for IProDiscoverService, with the camera's state in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace StandIns
{
    /// <summary>
    /// Keeps one camera's state in public fields that tests set and read, and answers its CGI paths
    /// under one lock, so requests see and change that state one at a time. Every path but GET
    /// /cgi-bin/initial needs Basic login; while Password is null, the state FactoryReset returns
    /// to, only reg_user is open. Paths that end in Restart answer OK, then get 503 for
    /// RebootMilliseconds. network, sdcard and upload each need the value last given by get_random,
    /// and one use clears it; network only stores its fields until net_notice applies them. After a
    /// format starts, the first get_status shows iState 2, then the state becomes 3, with
    /// sdcard_remain set to sdcard_total, or 4 when SdCardFaulty. Uploads and add-on packages are
    /// read as multipart text, with versions taken from a leading "system firmware X" or "client
    /// package X" and add-on names from a "name=" line; a UDP "DISCOVER" on port 10670 gets the
    /// serial, model and IP.
    /// </summary>
    public class IProCamera : HttpStandIn
    {
        public const int DiscoveryPort = 10670;
        private const string DiscoveryQuery = "DISCOVER";
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public class App
        {
            public string InstallId;
            public string Name;
            public string Version;
            public bool Running;
            /// <summary>Last data sent to the add-on.</summary>
            public string Data;
        }

        public string Serial = "IP0000000001";
        public string Model = "WV-S1136";
        public string Architecture = "s3l";
        public string FirmwareVersion = "2.40";
        public string User = "admin";
        /// <summary>null in the factory state: no administrator registered.</summary>
        public string Password = "12345";
        /// <summary>getinfo's network keys: dhcp, dns and IP_addr1..4, netmask1..4, gateway1..4, ...</summary>
        public Dictionary<string, string> Network = new Dictionary<string, string>();
        /// <summary>getdata's keys, written by setdata.</summary>
        public Dictionary<string, string> Settings;
        /// <summary>"none" (no slot), "on" or "off".</summary>
        public string SdCard = "on";
        public bool ExtAppMode;
        /// <summary>A faulty card fails every format.</summary>
        public bool SdCardFaulty;
        /// <summary>Format state: 0 idle, 2 formatting, 3 formatted, 4 failed.</summary>
        public int SdState;
        /// <summary>Add-ons are kept on the SD card: a factory reset leaves them.</summary>
        public List<App> Apps = new List<App>();
        /// <summary>The system log, one line per change.</summary>
        public List<string> Log = new List<string>();
        public byte[] Firmware;
        public int RebootMilliseconds = 1500;

        private readonly object sync = new object();
        private DateTime restartedAt;
        private string random;
        private NameValueCollection pendingNetwork;
        private int nextInstallId = 1;
        private UdpClient discovery;

        public IProCamera(string address = "127.0.0.14", int port = 80) : base(address, port)
        {
            Network["dhcp"] = "0";
            SetOctets("IP_addr", address);
            SetOctets("netmask", "255.0.0.0");
            SetOctets("gateway", "127.0.0.1");
            Settings = DefaultSettings();
            Log.Add($"boot {Model} {Serial}");
        }

        private void SetOctets(string prefix, string address)
        {
            var octets = address.Split('.');
            for (var i = 0; i < 4; i++)
            {
                Network[prefix + (i + 1)] = octets[i];
            }
        }

        private static Dictionary<string, string> DefaultSettings()
        {
            return new Dictionary<string, string> { { "ext_ramextend", "0" }, { "sdcard_total", "30000" }, { "sdcard_remain", "1024" } };
        }

        public App AddApp(string name, string version, bool running)
        {
            var app = new App { InstallId = (nextInstallId++).ToString(), Name = name, Version = version, Running = running };
            Apps.Add(app);
            return app;
        }

        public override void Start()
        {
            base.Start();
            discovery = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            Task.Run(() => AnswerDatagrams(discovery, AnswerDiscovery));
        }

        public override void Dispose()
        {
            discovery?.Close();
            base.Dispose();
        }

        private byte[] AnswerDiscovery(UdpReceiveResult query)
        {
            if (Encoding.ASCII.GetString(query.Buffer) != DiscoveryQuery)
            {
                return null;
            }
            var ip = string.Join(".", Enumerable.Range(1, 4).Select(i => Network["IP_addr" + i]));
            return Encoding.UTF8.GetBytes($"serial={Serial}\nmodel={Model}\nip={ip}\n");
        }

        protected override Task Handle(HttpListenerContext context)
        {
            var body = ReadBody(context.Request);
            lock (sync)
            {
                if (DateTime.UtcNow < restartedAt.AddMilliseconds(RebootMilliseconds))
                {
                    Reply(context, 503, "restarting");
                }
                else
                {
                    Answer(context, body);
                }
            }
            return Task.CompletedTask;
        }

        private void Answer(HttpListenerContext context, byte[] body)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            var p = ReadParameters(request, body);
            if (path == "/cgi-bin/initial" && request.HttpMethod == "GET")
            {
                Reply(context, 200, "initial=" + (Password == null ? "1" : ""));
                return;
            }
            // the first administrator registers without login
            if (!(path == "/cgi-bin/reg_user" && Password == null) && !Authorized(context))
            {
                return;
            }
            switch (path)
            {
                case "/cgi-bin/getinfo":
                    var info = new Dictionary<string, string>
                    {
                        { "serial", Serial }, { "model", Model }, { "firmware_version", FirmwareVersion },
                        { "architecture", Architecture }, { "timezone", "GMT+09:00" }, { "frequency", "50Hz" },
                    };
                    Reply(context, 200, Lines(info.Concat(Network)));
                    return;
                case "/cgi-bin/getdata":
                    Reply(context, 200, Lines(Settings));
                    return;
                case "/cgi-bin/get_capability":
                    Reply(context, 200, "sdcard=" + SdCard + "\n");
                    return;
                case "/admin/setup_sdcard.html":
                    Reply(context, 200, $"<html><head><script>\nvar s3l_extmode = \"{(ExtAppMode ? 1 : 0)}\";\n</script></head><body></body></html>\n", "text/html");
                    return;
                case "/cgi-bin/get_random":
                    random = Guid.NewGuid().ToString("N");
                    Reply(context, 200, "Randomnum=" + random + "\n");
                    return;
                case "/cgi-bin/setdata":
                    foreach (var key in p.AllKeys.Where(k => k != "FILES"))
                    {
                        Settings[key] = p[key];
                        Log.Add($"setdata {key}={p[key]}");
                    }
                    Restart(context);
                    return;
                case "/cgi-bin/set_sdcard":
                    if (SdCard == "none")
                    {
                        Reply(context, 403, "no SD card slot");
                        return;
                    }
                    if (p["sdcard"] != null)
                    {
                        SdCard = p["sdcard"] == "1" ? "on" : "off";
                    }
                    if (p["extappmode"] != null)
                    {
                        ExtAppMode = p["extappmode"] == "1";
                    }
                    Log.Add($"sdcard {SdCard} extappmode {ExtAppMode}");
                    Restart(context);
                    return;
                case "/cgi-bin/sdcard":
                    SdCardCommand(context, p);
                    return;
                case "/cgi-bin/network":
                    if (UseRandom(context, p["Randomnum"]))
                    {
                        pendingNetwork = p;
                        Reply(context, 200, "OK");
                    }
                    return;
                case "/cgi-bin/net_notice":
                    foreach (var key in (pendingNetwork ?? new NameValueCollection()).AllKeys.Where(k => k != "Randomnum"))
                    {
                        Network[key] = pendingNetwork[key];
                    }
                    pendingNetwork = null;
                    Log.Add("network " + Lines(Network).Replace("\n", " "));
                    Restart(context);
                    return;
                case "/cgi-bin/reg_user":
                    if (p["password"] != p["repassword"])
                    {
                        Reply(context, 400, "passwords differ");
                        return;
                    }
                    User = p["name"];
                    Password = p["password"];
                    Log.Add("user " + User);
                    Reply(context, 200, "OK");
                    return;
                case "/cgi-bin/initial":
                    if (p["cmd"] != "data")
                    {
                        Reply(context, 400, "unknown cmd");
                        return;
                    }
                    FactoryReset();
                    Restart(context);
                    return;
                case "/cgi-bin/data_download":
                    Reply(context, 200, SystemLogArchive(), "application/x-gzip");
                    return;
                case "/cgi-bin/addon_info":
                    Reply(context, 200, string.Concat(Apps.Select(a => $"addon={a.InstallId},{a.Name},{a.Version},{(a.Running ? "running" : "stopped")}\n")));
                    return;
                case "/cgi-bin/adam.cgi":
                    AdamMethod(context, p);
                    return;
                case "/cgi-bin/adam_install.cgi":
                case "/cgi-bin/addon_update":
                    InstallOrUpdate(context, path, ReadMultipart(request, body));
                    return;
                case "/cgi-bin/addon_uninstall":
                    SetRunning(context, Apps.FirstOrDefault(a => a.InstallId == p["installId"]), false);
                    return;
                case "/cgi-bin/upload":
                    var parts = ReadMultipart(request, body);
                    if (!parts.ContainsKey("pics"))
                    {
                        Reply(context, 400, "no image");
                        return;
                    }
                    if (!UseRandom(context, parts.ContainsKey("Randomnum") ? Latin1.GetString(parts["Randomnum"]) : null))
                    {
                        return;
                    }
                    Firmware = parts["pics"];
                    FirmwareVersion = VersionOf(Firmware, "system firmware") ?? FirmwareVersion;
                    Log.Add("firmware " + FirmwareVersion);
                    if (parts.ContainsKey("initial") && Latin1.GetString(parts["initial"]) == "1")
                    {
                        FactoryReset();
                    }
                    Restart(context);
                    return;
                default:
                    Reply(context, 404, "Not Found");
                    return;
            }
        }

        private bool Authorized(HttpListenerContext context)
        {
            if (Password != null)
            {
                return CheckBasic(context, User, Password);
            }
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"camera\"");
            Reply(context, 401, "Unauthorized");
            return false;
        }

        /// <summary>A random value is good for one request; else answers 403.</summary>
        private bool UseRandom(HttpListenerContext context, string value)
        {
            if (random != null && value == random)
            {
                random = null;
                return true;
            }
            Reply(context, 403, "bad Randomnum");
            return false;
        }

        /// <summary>Answers, then stops answering for RebootMilliseconds.</summary>
        private void Restart(HttpListenerContext context)
        {
            Reply(context, 200, "OK");
            Log.Add("restart");
            restartedAt = DateTime.UtcNow;
        }

        private void FactoryReset()
        {
            Password = null;
            Settings = DefaultSettings();
            ExtAppMode = false;
            Log.Add("initialize");
        }

        private void SdCardCommand(HttpListenerContext context, NameValueCollection p)
        {
            if (!UseRandom(context, p["RandomNum"]))
            {
                return;
            }
            if (p["cmd"] == "format" && SdCard == "on")
            {
                SdState = 2;
                Log.Add("format");
                Reply(context, 200, "OK");
            }
            else if (p["cmd"] == "get_status")
            {
                Reply(context, 200, "iState=" + SdState + "\n");
                // a format is seen running once, then it ends
                if (SdState == 2)
                {
                    SdState = SdCardFaulty ? 4 : 3;
                    if (SdState == 3)
                    {
                        Settings["sdcard_remain"] = Settings["sdcard_total"];
                    }
                }
            }
            else
            {
                Reply(context, 403, "refused");
            }
        }

        private void AdamMethod(HttpListenerContext context, NameValueCollection p)
        {
            var app = Apps.FirstOrDefault(a => a.InstallId == p["installId"]);
            switch (p["methodName"])
            {
                case "getApplicationList":
                    var list = new
                    {
                        appCount = Apps.Count,
                        appList = Apps.Select(a => new { appInfo = new { installId = a.InstallId, appNameList = new[] { new { name = a.Name } } } }),
                    };
                    Reply(context, 200, JsonConvert.SerializeObject(list), "application/json");
                    return;
                case "startApplication":
                case "stopApplication":
                    SetRunning(context, app, p["methodName"] == "startApplication");
                    return;
                case "uninstallApplication":
                    if (app == null || app.Running)
                    {
                        Reply(context, app == null ? 404 : 409, "refused");
                        return;
                    }
                    Apps.Remove(app);
                    Log.Add("remove " + app.Name);
                    Reply(context, 200, "OK");
                    return;
                case "sendDataToAdamApplication":
                    if (app == null || !app.Running)
                    {
                        Reply(context, app == null ? 404 : 409, "refused");
                        return;
                    }
                    app.Data = p["s_appData"];
                    Log.Add("data " + app.Name);
                    Reply(context, 200, "OK");
                    return;
                default:
                    Reply(context, 400, "unknown method");
                    return;
            }
        }

        /// <summary>409 when the add-on already is in that state.</summary>
        private void SetRunning(HttpListenerContext context, App app, bool running)
        {
            if (app == null || app.Running == running)
            {
                Reply(context, app == null ? 404 : 409, "refused");
                return;
            }
            app.Running = running;
            Log.Add((running ? "start " : "stop ") + app.Name);
            Reply(context, 200, "OK");
        }

        /// <summary>
        /// The cloud's client package reads "client package VERSION ..."; its line "name=..." names
        /// the add-on it holds.
        /// </summary>
        private void InstallOrUpdate(HttpListenerContext context, string path, Dictionary<string, byte[]> parts)
        {
            var version = parts.ContainsKey("file") ? VersionOf(parts["file"], "client package") : null;
            var name = version == null ? null : Regex.Match(Latin1.GetString(parts["file"]), "^name=(\\S+)", RegexOptions.Multiline).Groups[1].Value;
            if (string.IsNullOrEmpty(name))
            {
                Reply(context, 400, "not a package");
                return;
            }
            if (path == "/cgi-bin/adam_install.cgi")
            {
                if (Apps.Any(a => a.Name == name))
                {
                    Reply(context, 409, "installed already");
                    return;
                }
                AddApp(name, version, false);
                Log.Add($"install {name} {version}");
            }
            else
            {
                var id = parts.ContainsKey("installId") ? Latin1.GetString(parts["installId"]) : null;
                var app = Apps.FirstOrDefault(a => a.InstallId == id && a.Name == name);
                if (app == null)
                {
                    Reply(context, 404, "no such add-on");
                    return;
                }
                app.Version = version;
                Log.Add($"update {app.Name} {version}");
            }
            Reply(context, 200, "OK");
        }

        /// <summary>The word after kind at the start of data, as in "system firmware 2.50 for ...".</summary>
        private static string VersionOf(byte[] data, string kind)
        {
            var match = Regex.Match(Latin1.GetString(data), "^" + kind + " (\\S+)");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static string Lines(IEnumerable<KeyValuePair<string, string>> values)
        {
            return string.Concat(values.Select(kv => kv.Key + "=" + kv.Value + "\n"));
        }

        private static Dictionary<string, byte[]> ReadMultipart(HttpListenerRequest request, byte[] body)
        {
            var parts = new Dictionary<string, byte[]>();
            var boundary = "--" + Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            foreach (var part in Latin1.GetString(body).Split(new[] { boundary }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n");
                var name = Regex.Match(part.Substring(0, Math.Max(headerEnd, 0)), "(?<![a-z])name=\\\\?\"?([^\";\\\\\r]+)");
                if (headerEnd < 0 || !name.Success)
                {
                    continue;
                }
                var data = part.Substring(headerEnd + 4);
                parts[name.Groups[1].Value] = Latin1.GetBytes(data.EndsWith("\r\n") ? data.Substring(0, data.Length - 2) : data);
            }
            return parts;
        }

        /// <summary>The system log as system.log in a gzipped tar.</summary>
        private byte[] SystemLogArchive()
        {
            var text = Encoding.UTF8.GetBytes(string.Join("\n", Log) + "\n");
            var tar = new byte[512 + (text.Length + 511) / 512 * 512 + 1024];
            void Field(int offset, string value) => Encoding.ASCII.GetBytes(value).CopyTo(tar, offset);
            Field(0, "system.log");
            Field(100, "0000644");
            Field(108, "0000000");
            Field(116, "0000000");
            Field(124, Convert.ToString(text.Length, 8).PadLeft(11, '0'));
            Field(136, Convert.ToString(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 8).PadLeft(11, '0'));
            Field(148, "        ");
            Field(156, "0");
            Field(257, "ustar");
            Field(263, "00");
            Field(148, Convert.ToString(tar.Take(512).Sum(b => b), 8).PadLeft(6, '0') + "\0 ");
            text.CopyTo(tar, 512);
            using (var memory = new MemoryStream())
            {
                using (var gzip = new GZipStream(memory, CompressionMode.Compress))
                {
                    gzip.Write(tar, 0, tar.Length);
                }
                return memory.ToArray();
            }
        }
    }
}
