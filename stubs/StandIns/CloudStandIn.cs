// Stand-in for the maker's cloud service (/api, /agency and /manage/v1 endpoints and the system firmware
// files), on 127.0.0.1:18080. State is in memory, seeded from cloud-data.json; files come from cloud-files/
// (system firmware) and s3/ (hashes of the packages and plugins that S3 serves).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace StandIns
{
    /// <summary>
    /// Serves an HTTP imitation of the cloud from lists that the constructor fills from
    /// cloud-data.json, filling in any missing hash with the lowercase hex MD5 of the matching
    /// file. Each request is answered under a lock on the instance, and only when every
    /// access_token value given equals one account's token; otherwise the reply is 401. Answer
    /// chooses the reply by method and path and changes the in-memory lists in place. Paths it does
    /// not match fall through to the plugin applications list, then to the bytes of any system
    /// firmware whose URL path matches, and then to 404.
    /// </summary>
    public class CloudStandIn : HttpStandIn
    {
        public class Account
        {
            [JsonProperty("access_token")] public string AccessToken;
            [JsonProperty("agency")] public string Agency;
            [JsonProperty("user_number")] public string UserNumber;
        }

        public class CloudModel
        {
            [JsonProperty("modelid")] public string ModelId;
            [JsonProperty("description")] public string Description;
            [JsonProperty("vendorid")] public string VendorId;
        }

        /// <summary>A registered serial. The token is issued on activation.</summary>
        public class CloudDevice
        {
            [JsonProperty("serial")] public string Serial;
            [JsonProperty("modelid")] public string ModelId;
            [JsonProperty("deviceid")] public string DeviceId;
            [JsonProperty("device_token")] public string DeviceToken;
            [JsonProperty("agency")] public string Agency;
            [JsonProperty("owner")] public string Owner;
            [JsonProperty("groupid")] public int? GroupId;
            [JsonProperty("installer")] public string Installer;
            [JsonProperty("subscriptions")] public List<Subscription> Subscriptions = new List<Subscription>();
        }

        public class Subscription
        {
            [JsonProperty("item_id")] public int ItemId;
            [JsonProperty("contract_date")] public string ContractDate;
        }

        public class CloudUser
        {
            [JsonProperty("user_number")] public string UserNumber;
            [JsonProperty("mail_address")] public string MailAddress;
            [JsonProperty("agency")] public string Agency;
        }

        public class CloudGroup
        {
            [JsonProperty("groupid")] public int GroupId;
            [JsonProperty("name")] public string Name;
            [JsonProperty("description")] public string Description;
        }

        public class CloudItem
        {
            [JsonProperty("item_id")] public int ItemId;
            [JsonProperty("currency")] public string Currency;
            [JsonProperty("price")] public int Price;
            [JsonProperty("tax_rate")] public int TaxRate;
            [JsonProperty("period")] public string Period;
            [JsonProperty("item_type")] public string ItemType;
            [JsonProperty("sub_type")] public string SubType;
            [JsonProperty("description")] public string Description;
        }

        /// <summary>Client package (status release, prerelease or localhybrid) or plugin file in S3.</summary>
        public class CloudFile
        {
            [JsonProperty("modelid")] public string ModelId;
            [JsonProperty("pluginid")] public int PluginId;
            [JsonProperty("status")] public string Status;
            [JsonProperty("version")] public string Version;
            [JsonProperty("file")] public string File;
            [JsonProperty("hash")] public string Hash;
        }

        public class SystemFirmware
        {
            [JsonProperty("firmwareid")] public int FirmwareId;
            [JsonProperty("modelid")] public string ModelId;
            [JsonProperty("version")] public string Version;
            [JsonProperty("is_default")] public bool IsDefault;
            [JsonProperty("url")] public string Url;
            [JsonProperty("file")] public string File;
            [JsonProperty("hash")] public string Hash;
        }

        public List<Account> Accounts = new List<Account>();
        public List<CloudModel> Models = new List<CloudModel>();
        public List<CloudDevice> Devices = new List<CloudDevice>();
        public List<CloudUser> Users = new List<CloudUser>();
        public List<CloudUser> Installers = new List<CloudUser>();
        public List<CloudGroup> Groups = new List<CloudGroup>();
        public List<CloudItem> Items = new List<CloudItem>();
        public List<CloudFile> Firmwares = new List<CloudFile>();
        public List<CloudFile> Plugins = new List<CloudFile>();
        public List<SystemFirmware> SystemFirmwares = new List<SystemFirmware>();

        /// <summary>Folder of cloud-data.json, s3/ and cloud-files/.</summary>
        public static string DataFolder => Path.GetDirectoryName(new Uri(typeof(CloudStandIn).Assembly.CodeBase).LocalPath);

        private int nextDeviceId = 1;

        public CloudStandIn() : base("127.0.0.1", 18080)
        {
            JsonConvert.PopulateObject(File.ReadAllText(Path.Combine(DataFolder, "cloud-data.json")), this);
            foreach (var f in Firmwares)
            {
                f.Hash = f.Hash ?? Md5(Path.Combine(DataFolder, "s3", "spyderfw", f.File));
            }
            foreach (var f in Plugins)
            {
                f.Hash = f.Hash ?? Md5(Path.Combine(DataFolder, "s3", "spyderplugin", f.File));
            }
            foreach (var f in SystemFirmwares)
            {
                f.Hash = f.Hash ?? Md5(Path.Combine(DataFolder, "cloud-files", f.File));
            }
        }

        public static string Md5(string path)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
            }
        }

        protected override Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var p = ReadParameters(request, ReadBody(request));
            lock (this)
            {
                var tokens = p.GetValues("access_token");
                var account = tokens == null ? null : Accounts.FirstOrDefault(a => tokens.All(t => t == a.AccessToken));
                if (account == null)
                {
                    Reply(context, 401, "invalid access token");
                    return Task.CompletedTask;
                }
                var (status, answer) = Answer(request.HttpMethod, request.Url.AbsolutePath, p, account);
                if (answer is byte[] bytes)
                {
                    Reply(context, status, bytes, "application/octet-stream");
                }
                else
                {
                    Reply(context, status, JsonConvert.SerializeObject(answer), "application/json");
                }
            }
            return Task.CompletedTask;
        }

        private (int, object) Answer(string method, string path, NameValueCollection p, Account account)
        {
            var agencyDevice = Devices.FirstOrDefault(d => d.DeviceId == p["deviceid"] && d.Agency == account.Agency);
            switch (method + " " + path)
            {
                case "GET /api/model/list":
                    return (200, new { list = Models });
                case "GET /agency/device/credential":
                case "GET /api/device/credential":
                    {
                        var device = Devices.FirstOrDefault(d => d.Serial == p["serial"] && d.ModelId == p["modelid"]);
                        if (device == null)
                        {
                            return (404, new { error = "not found" });
                        }
                        // Agency scope: the registering agency; Use scope: the owning user.
                        bool mine = path.StartsWith("/agency/") ? device.Agency == account.Agency : device.Owner == account.UserNumber;
                        return mine ? (200, (object)new { deviceid = device.DeviceId, device_token = device.DeviceToken ?? "" })
                            : (403, new { error = "forbidden" });
                    }
                case "POST /agency/device/add":
                    {
                        var serials = p.GetValues("serial") ?? new string[0];
                        if (!Models.Any(m => m.ModelId == p["modelid"]))
                        {
                            return (400, new { error = "unknown model" });
                        }
                        if (Devices.Any(d => serials.Contains(d.Serial) && d.Agency != account.Agency))
                        {
                            return (409, new { error = "registered by another agency" });
                        }
                        foreach (var serial in serials.Distinct().Where(s => !Devices.Any(d => d.Serial == s)))
                        {
                            Devices.Add(new CloudDevice { Serial = serial, ModelId = p["modelid"], DeviceId = "dev-" + nextDeviceId++, Agency = account.Agency });
                        }
                        return (200, new { status = "ok" });
                    }
                case "POST /agency/device/activate":
                    {
                        if (agencyDevice == null || !Users.Any(u => u.UserNumber == p["user_number"] && u.Agency == account.Agency))
                        {
                            return (404, new { error = "not found" });
                        }
                        agencyDevice.Owner = p["user_number"];
                        agencyDevice.DeviceToken = agencyDevice.DeviceToken ?? Guid.NewGuid().ToString("N");
                        return (200, new { status = "activated", deviceid = agencyDevice.DeviceId, device_token = agencyDevice.DeviceToken });
                    }
                case "GET /api/firmware":
                    {
                        var latest = Firmwares.Where(f => f.ModelId == p["modelid"] && f.Status == (p["status"] ?? "release"))
                            .OrderByDescending(f => System.Version.Parse(f.Version)).FirstOrDefault();
                        return latest == null ? (404, new { error = "no firmware" }) : (200, (object)new { version = latest.Version, file = latest.File, hash = latest.Hash });
                    }
                case "GET /api/firmware/list":
                    return (200, new
                    {
                        list = Firmwares.Where(f => f.ModelId == p["modelid"]).GroupBy(f => f.Status)
                            .Select(g => new { status = g.Key, firmwares = g.Select(f => new { version = f.Version, file = f.File, hash = f.Hash }) })
                    });
                case "GET /agency/devicegroup/list":
                    return (200, new { list = Groups });
                case "POST /agency/devicegroup/register":
                    if (agencyDevice == null || !Groups.Any(g => g.GroupId.ToString() == p["groupid"]))
                    {
                        return (404, new { error = "not found" });
                    }
                    agencyDevice.GroupId = int.Parse(p["groupid"]);
                    return (200, new { status = "ok" });
                case "GET /manage/v1/profile":
                    return (200, new { user_number = account.UserNumber, agency = new { name = account.Agency } });
                case "GET /manage/v1/users":
                    {
                        var agency = p["agency"];
                        return (200, Page(Users.Where(u => agency == null || u.Agency == agency).ToList(), p));
                    }
                case "GET /agency/installer/list":
                    return (200, Page(Installers, p));
                case "POST /agency/installation":
                    if (agencyDevice == null || agencyDevice.Owner != p["owner_user_number"] || !Installers.Any(u => u.UserNumber == p["installer_user_number"]))
                    {
                        return (404, new { error = "not found" });
                    }
                    agencyDevice.Installer = p["installer_user_number"];
                    return (200, new { status = "ok" });
                case "GET /agency/subscription/items":
                    if (agencyDevice == null)
                    {
                        return (404, new { error = "not found" });
                    }
                    return (200, new { list = Items.Where(i => p["item_type"] == null || i.ItemType == p["item_type"]) });
                case "POST /agency/subscription/create":
                    if (agencyDevice == null || !Items.Any(i => i.ItemId.ToString() == p["itemid"]))
                    {
                        return (404, new { error = "not found" });
                    }
                    if (!DateTime.TryParseExact(p["contract_date"], "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _))
                    {
                        return (400, new { error = "bad contract_date" });
                    }
                    agencyDevice.Subscriptions.Add(new Subscription { ItemId = int.Parse(p["itemid"]), ContractDate = p["contract_date"] });
                    return (200, new { status = "ok" });
                case "GET /manage/v1/system_firmwares":
                    {
                        var list = SystemFirmwares.Where(f => f.ModelId == p["modelid"] && (p["is_default"] == null || f.IsDefault == (p["is_default"] == "true")))
                            .Select(f => new { is_default = f.IsDefault, url = f.Url, version = f.Version, hash = f.Hash, firmwareid = f.FirmwareId }).ToList();
                        return (200, new { count = list.Count, total = list.Count, offset = 0, list });
                    }
            }
            if (method == "GET" && path.StartsWith("/agency/plugins/") && path.EndsWith("/applications"))
            {
                var id = path.Split('/')[3];
                return (200, Page(Plugins.Where(f => f.PluginId.ToString() == id && f.ModelId == p["modelid"])
                    .Select(f => new { version = f.Version, file = f.File, hash = f.Hash }).ToList(), p));
            }
            var firmware = SystemFirmwares.FirstOrDefault(f => new Uri(f.Url).AbsolutePath == path);
            if (method == "GET" && firmware != null)
            {
                return (200, File.ReadAllBytes(Path.Combine(DataFolder, "cloud-files", firmware.File)));
            }
            return (404, new { error = "no such endpoint" });
        }

        private static object Page<T>(List<T> all, NameValueCollection p)
        {
            int offset = int.Parse(p["offset"] ?? "0");
            var list = all.Skip(offset).Take(int.Parse(p["limit"] ?? "100")).ToList();
            return new { total = all.Count, offset, count = list.Count, list };
        }
    }
}
