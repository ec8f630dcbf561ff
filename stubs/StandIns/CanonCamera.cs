// Stand-in for a CANON network camera (fixture VB-S32D, serial CN0000000001): the /admin/, /-wvdata-/
// and /cgi-bin/ calls of CanonDeviceService, and, inside the test network namespace only, its mDNS
// answer for _http._tcp (PTR, SRV, TXT model= and ser=, A).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace StandIns
{
    public class CanonCamera : HttpStandIn
    {
        private const string SERVICE = "_http._tcp.local";

        /// <summary>Parameters by id (na00 boot protocol 1 DHCP / 0 fixed, na01.. network, za03 cloud function).</summary>
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>
        {
            { "ra00", "VB-S32D" }, { "ra01", "Ver. 1.2.0" }, { "ra02", "B1201" }, { "ra12", "CN0000000001" },
            { "aa00", "admin" }, { "za03", "0" },
        };

        /// <summary>
        /// Password of the admin account ("!Password" from the factory on this model); null while the
        /// camera has no account (after a factory reset).
        /// </summary>
        public string Password { get; set; } = "!Password";
        public string Token { get; private set; }
        /// <summary>After "reboot?4" the camera only takes a firmware file.</summary>
        public bool UploadMode { get; private set; }
        public string License { get; set; } = "VB-S32D: software licenses\nThis product includes open source software.\n";
        /// <summary>The camera's message log, given as /var/log/messages.</summary>
        public List<string> Messages { get; } = new List<string>();

        private UdpClient mdns;

        public CanonCamera(string address = "127.0.0.12", int port = 80) : base(address, port)
        {
            ResetNetwork();
        }

        public override void Start()
        {
            base.Start();
            // Multicast leaves the machine outside the test network, so the camera keeps quiet there.
            if (Environment.GetEnvironmentVariable("JALVEREN_TEST_NET") == "1")
            {
                mdns = new UdpClient();
                mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                mdns.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.SupportsMulticast && n.OperationalStatus == OperationalStatus.Up))
                {
                    foreach (var address in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        mdns.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), address.Address);
                    }
                }
                Task.Run(AnswerQueries);
            }
        }

        public override void Dispose()
        {
            mdns?.Close();
            base.Dispose();
        }

        private void ResetNetwork()
        {
            Parameters["na00"] = "1";
            Parameters["na01"] = Address;
            Parameters["na02"] = "255.255.255.0";
            Parameters["na03"] = "";
            Parameters["na04"] = "";
            Parameters["na05"] = "";
        }

        private void FactoryReset()
        {
            ResetNetwork();
            Parameters["za03"] = "0";
            Password = null;
            Token = null;
            Log("settings initialized");
        }

        private void Log(string message)
        {
            lock (Messages)
            {
                Messages.Add(DateTime.Now.ToString("MMM dd HH:mm:ss") + " netcam: " + message);
            }
        }

        protected override Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            string query = request.Url.Query.TrimStart('?');
            var parameters = ReadParameters(request, new byte[0]);
            if (UploadMode != (path == "/-wvdata-/FileData" && (parameters["filetype"] == "netcam" || parameters["path"] == "/tmp/netcam_fw.0000")))
            {
                Reply(context, 404, "Not Found");
                return Task.CompletedTask;
            }
            // Without an account the camera takes every request, with or without credentials.
            if (Password != null && !CheckBasic(context, Parameters["aa00"], Password))
            {
                return Task.CompletedTask;
            }
            lock (Parameters)
            {
                switch (path)
                {
                    case "/admin/-set-":
                    case "/admin/config":
                        Reply(context, 200, SetAndGet(parameters));
                        break;
                    case "/admin/license.txt":
                    case "/admin/html/setting/licenseWindow.html":
                        Reply(context, 200, License);
                        break;
                    case "/-wvdata-/FileData":
                        if (request.HttpMethod == "POST")
                        {
                            Reply(context, 200, Upload(ReadBody(request), parameters["init"] == "yes"));
                        }
                        else if (parameters["path"] == "/var/log/messages")
                        {
                            lock (Messages)
                            {
                                Reply(context, 200, string.Join("\n", Messages) + "\n");
                            }
                        }
                        else
                        {
                            Reply(context, 200, "OK"); // upload mode reached
                        }
                        break;
                    case "/cgi-bin/reboot":
                        // 4: restart into firmware upload mode, 2: restart normally
                        UploadMode = query == "4";
                        Log("reboot " + query);
                        Reply(context, 200, "OK");
                        break;
                    case "/cgi-bin/params_init.cgi":
                        FactoryReset();
                        Reply(context, 200, "OK");
                        break;
                    default:
                        Reply(context, 404, "Not Found");
                        break;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores every given parameter (aa11 password and za01 token come encoded), then answers
        /// "idVal=value" for each id of el, "+" for space, and "Status=0".
        /// </summary>
        private string SetAndGet(System.Collections.Specialized.NameValueCollection parameters)
        {
            foreach (string key in parameters.AllKeys.Where(k => k != null && k != "el" && k != "pt" && k != "em"))
            {
                switch (key)
                {
                    case "aa11":
                        Password = Decode(parameters[key]);
                        Log("password changed");
                        break;
                    case "za01":
                        Token = Decode(parameters[key]);
                        Log("token written");
                        break;
                    default:
                        Parameters[key] = parameters[key];
                        Log(key + "=" + parameters[key]);
                        break;
                }
            }
            var answer = new StringBuilder();
            foreach (var id in (parameters["el"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Parameters.TryGetValue(id, out string value))
                {
                    answer.Append(id).Append("Val=").Append(value.Replace(' ', '+')).Append('\n');
                }
            }
            return answer.Append("Status=0\n").ToString();
        }

        /// <summary>
        /// Takes a firmware file made for this model ("... 1.3.0 ... for canon-VB-S32D"): its version
        /// becomes the firmware version, init=yes initializes the settings. Another file gives "NG".
        /// </summary>
        private string Upload(byte[] file, bool init)
        {
            string text = Encoding.UTF8.GetString(file);
            var version = Regex.Match(text, @"\d+\.\d+\.\d+");
            if (!text.Contains("canon-" + Parameters["ra00"]) || !version.Success)
            {
                Log("firmware update failed");
                return "NG";
            }
            Parameters["ra01"] = "Ver. " + version.Value;
            Log("firmware updated to " + version.Value);
            if (init)
            {
                FactoryReset();
            }
            UploadMode = false;
            return "OK";
        }

        /// <summary>
        /// The protocol's password encoding: hex 32-bit words, the first a random seed, each next one
        /// the previous word XOR the next 4 bytes of the text (zero padded).
        /// </summary>
        private static string Decode(string hex)
        {
            var bytes = new List<byte>();
            uint previous = Convert.ToUInt32(hex.Substring(0, 8), 16);
            for (int i = 8; i + 8 <= hex.Length; i += 8)
            {
                uint word = Convert.ToUInt32(hex.Substring(i, 8), 16);
                uint plain = word ^ previous;
                previous = word;
                bytes.AddRange(new[] { (byte)(plain >> 24), (byte)(plain >> 16), (byte)(plain >> 8), (byte)plain });
            }
            return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\0');
        }

        /// <summary>
        /// Answers a question for _http._tcp.local straight to the asker (RFC 6762 6.7): PTR to this
        /// camera's instance, SRV and TXT of the instance, A of its host.
        /// </summary>
        private async Task AnswerQueries()
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await mdns.ReceiveAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var packet = received.Buffer;
                int offset = 12;
                if (packet.Length < 17 || (packet[2] & 0x80) != 0 || packet[5] == 0)
                {
                    continue;
                }
                var labels = new List<string>();
                while (offset < packet.Length && packet[offset] != 0 && packet[offset] < 64)
                {
                    labels.Add(Encoding.UTF8.GetString(packet, offset + 1, packet[offset]));
                    offset += packet[offset] + 1;
                }
                int type = offset + 2 < packet.Length ? (packet[offset + 1] << 8) | packet[offset + 2] : 0;
                if (!string.Join(".", labels).Equals(SERVICE, StringComparison.OrdinalIgnoreCase) || (type != 12 && type != 255))
                {
                    continue;
                }
                string serial, model;
                lock (Parameters)
                {
                    serial = Parameters["ra12"];
                    model = Parameters["ra00"];
                }
                string instance = "Canon " + serial + "." + SERVICE;
                string host = "canon-" + serial + ".local";
                var answer = new List<byte> { packet[0], packet[1], 0x84, 0, 0, 1, 0, 1, 0, 0, 0, 3 };
                answer.AddRange(packet.Skip(12).Take(offset + 5 - 12)); // the question
                Record(answer, SERVICE, 12, Name(instance));
                Record(answer, instance, 33, new byte[] { 0, 0, 0, 0, (byte)(Port >> 8), (byte)Port }.Concat(Name(host)));
                Record(answer, instance, 16, Text("model=" + model).Concat(Text("ser=" + serial)));
                Record(answer, host, 1, IPAddress.Parse(Address).GetAddressBytes());
                await mdns.SendAsync(answer.ToArray(), answer.Count, received.RemoteEndPoint);
            }
        }

        private static void Record(List<byte> packet, string name, int type, IEnumerable<byte> data)
        {
            var bytes = data.ToArray();
            packet.AddRange(Name(name));
            packet.AddRange(new byte[] { 0, (byte)type, 0, 1, 0, 0, 0, 10, (byte)(bytes.Length >> 8), (byte)bytes.Length });
            packet.AddRange(bytes);
        }

        private static byte[] Name(string name)
        {
            return name.Split('.').SelectMany(Text).Concat(new byte[] { 0 }).ToArray();
        }

        private static byte[] Text(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }
    }
}
