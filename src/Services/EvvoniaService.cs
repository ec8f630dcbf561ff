/*
 * Wraps the cloud service's HTTP API as async calls that each build a URL with ApiUrlBuilder, send
 * one or more requests and turn the JSON reply into model objects, mostly through
 * HttpRequests.ParseJsonResponse. Most methods open their own HttpClient per call, while the two
 * virtual system firmware lookups go through HttpRequests.GetAsync instead. Many agency endpoints
 * first check that AppConfig.Instance.Scopes holds Scope.Agency and otherwise return null or false
 * without sending anything. Every POST sends AppConfig.Instance.AccessToken as an access_token
 * form field, unsuccessful replies usually end in null or false, and two list methods page through
 * results.
 */
namespace JalveRen.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    using global::JalveRen.Configures;
    using global::JalveRen.Constants;
    using global::JalveRen.Models;
    using global::JalveRen.Utils;
    using static global::JalveRen.Utils.HttpRequests;

    using NLog;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class EvvoniaService
    {
        /// <summary>
        /// Upper bound on the number of users GetContractUsers collects, even when the server
        /// reports a larger total.
        /// </summary>
        private const int CONTRACT_USERS_LIMIT = 30000;

        /// <summary>
        /// Returns the models from the reply as a new list, or null when the status code is not
        /// successful; no scope check is made here.
        /// </summary>
        public static async Task<List<Model>> GetModelList()
        {
            using (var client = new HttpClient())
            {
                string url = new ApiUrlBuilder().Path("/api/model/list").Build("&");

                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var res = await HttpRequests.ParseJsonResponse<ModelListResponse>(response);
                        return res.Models.ToList();
                    }
                    else
                    {
                        LOGGER.Error("Failed to get model list. msg={0}", response.ToString());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Posts the model and all serials in one form, and returns whether the status code was
        /// successful. Unlike the agency calls below it makes no scope check.
        /// </summary>
        public static async Task<bool> RegistSerials(string model, List<string> serials)
        {
            using (var client = new HttpClient())
            {
                string url = new ApiUrlBuilder()
                                .Path("/agency/device/add")
                                .Build("&");

                var parameters = new List<KeyValuePair<string, string>>();
                parameters.Add(new KeyValuePair<string, string>("access_token", AppConfig.Instance.AccessToken));
                parameters.Add(new KeyValuePair<string, string>("modelid", model));
                // Each serial becomes its own repeated serial field, so an empty list posts only
                // the token and the model.
                foreach (var s in serials)
                {
                    parameters.Add(new KeyValuePair<string, string>("serial", s));
                }

                // FormUrlEncodedContent encodes the pairs in list order as a form body and keeps
                // the duplicate serial keys.
                using (HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(parameters)))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        LOGGER.Error("Failed to register serials. msg={0}", response.ToString());
                    }

                    return response.IsSuccessStatusCode;
                }
            }
        }

        /// <summary>
        /// Requests only subscription items of type cvr for one device. Returns null both when
        /// agency scope is missing and when the request fails.
        /// </summary>
        public static async Task<List<SubscriptionItem>> GetCVRPlans(string deviceID)
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                using (var client = new HttpClient())
                {
                    string url = new ApiUrlBuilder()
                                    .Path("/agency/subscription/items")
                                    .AppendParameter("deviceid", deviceID)
                                    .AppendParameter("item_type", "cvr")
                                    .Build("&");

                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var res = await HttpRequests.ParseJsonResponse<SubscriptionItemsResponse>(response);
                            return res.Items.ToList();
                        }
                        else
                        {
                            LOGGER.Error("Failed to get subscription items. msg={0}", response.ToString());
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Asks for the latest firmware of a model with no status filter and returns the parsed
        /// reply, or null on a failed status.
        /// </summary>
        public static async Task<FirmwareResponse> GetLatestFirmware(string modelID)
        {
            using (var client = new HttpClient())
            {
                string url = new ApiUrlBuilder()
                                .Path("/api/firmware")
                                .AppendParameter("modelid", modelID)
                                .Build("&");

                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return await HttpRequests.ParseJsonResponse<FirmwareResponse>(response);
                    }
                    else
                    {
                        LOGGER.Error("Failed to get latest firmware. msg={0}", response.ToString());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same as GetLatestFirmware but adds status=prerelease to the query; the logged message is
        /// identical, so log lines do not tell the two apart.
        /// </summary>
        public static async Task<FirmwareResponse> GetLatestFirmwarePreRelease(string modelID)
        {
            using (var client = new HttpClient())
            {
                string url = new ApiUrlBuilder()
                                .Path("/api/firmware")
                                .AppendParameter("modelid", modelID)
                                .AppendParameter("status", "prerelease")
                                .Build("&");

                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return await HttpRequests.ParseJsonResponse<FirmwareResponse>(response);
                    }
                    else
                    {
                        LOGGER.Error("Failed to get latest firmware. msg={0}", response.ToString());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the highest firmware version from the full list whose major number is 1, or 2 when
        /// isLocalHybrid is set. The version is taken from the second segment of the file path, so
        /// "x/2.1.0/fw.bin" yields 2.1.0. Returns an empty string when nothing matches and null
        /// when the request fails.
        /// </summary>
        public static async Task<string> GetLatestFirmwareAwsPathFromList(string modelID, bool isLocalHybrid = false)
        {
            using (var client = new HttpClient())
            {
                string url = new ApiUrlBuilder()
                                .Path("/api/firmware/list")
                                .AppendParameter("modelid", modelID)
                                .Build("&");

                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var res = await HttpRequests.ParseJsonResponse<FirmwareListResponse>(response);

                        string latestFirmwarePath = "";
                        Models.Version latestVersion = null;
                        // Major 1 is the default target; isLocalHybrid switches the filter to
                        // major 2, and entries of any other major are ignored.
                        int targetMajor = 1;

                        if (isLocalHybrid)
                        {
                            targetMajor = 2;
                        }

                        // Walks every firmware of every list entry while keeping a running best,
                        // so the order of the reply only matters for equal versions.
                        foreach (var c in res.List)
                        {
                            foreach (var t in c.Firmwares)
                            {
                                var awsPath = t.File;
                                var vstr = awsPath.Split('/');

                                // A path without a slash yields a single segment and is skipped,
                                // as is any second segment for which Version.Of returns null.
                                if (vstr.Length >= 2)
                                {
                                    var version = Models.Version.Of(vstr[1]);

                                    if (version != null && version.Major == targetMajor)
                                    {
                                        // The first matching entry is taken because the path is
                                        // still empty; after that latestVersion is set and only a
                                        // strictly greater version replaces it. With 2.1.0 then
                                        // 2.1.0 the earlier path stays, while 2.0.5 then 2.1.0
                                        // ends on the 2.1.0 path.
                                        if (string.IsNullOrEmpty(latestFirmwarePath) || (latestVersion != null && (version.CompareTo(latestVersion) > 0)))
                                        {
                                            latestFirmwarePath = awsPath;
                                            latestVersion = version;
                                        }
                                    }
                                }
                            }
                        }
                        // An empty string here means the request succeeded but no firmware had the
                        // target major.
                        return latestFirmwarePath;
                    }
                    else
                    {
                        LOGGER.Error("Failed to get latest firmware. msg={0}", response.ToString());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fetches the applications of one plugin for a model and returns them newest version
        /// first. Returns null without agency scope, on a failed status or when the body is not a
        /// JSON object, and an empty array when the body has no list field.
        /// </summary>
        public static async Task<Plugin[]> GetPluginData(string modelID, PluginId pluginId)
        {
            if (!AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                return null;
            }

            using (var client = new HttpClient())
            {
                // The plugin id goes into the path as its integer value, and offset 0 with limit
                // 10 means only the first ten applications are ever read.
                string url = new ApiUrlBuilder()
                    .Path($"/agency/plugins/{(int)pluginId}/applications")
                    .AppendParameter("modelid", modelID)
                    .AppendParameter("offset", "0")
                    .AppendParameter("limit", "10")
                    .Build("&");

                using (HttpResponseMessage response = await client.GetAsync(url))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // Parsed by hand rather than through ParseJsonResponse; a body whose top
                        // level is not an object, such as an array, casts to null here.
                        var c = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync()) as JObject;
                        if (c == null)
                        {
                            return null;
                        }

                        var firmwares = c.Value<JArray>("list");
                        // An entry whose version text does not parse gets 0.0, which puts it among
                        // the lowest in the descending sort; the hash field is stored as HashCode.
                        var plugins = firmwares?.Select(x => new Plugin
                        {
                            Version = System.Version.TryParse(x.Value<string>("version"), out var version) ? version : new System.Version(0, 0),
                            File = x.Value<string>("file"),
                            HashCode = x.Value<string>("hash"),
                            Id = pluginId,
                        }).OrderByDescending(x => x.Version);
                        // firmwares is null when the reply has no list array, and that null
                        // carries through plugins to give an empty array here.
                        return plugins?.ToArray() ?? new Plugin[0];
                    }
                    else
                    {
                        LOGGER.Error("Failed to get latest firmware. msg={0}", response.ToString());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the agency's device groups, or null without agency scope or on a failed status;
        /// the logged failure text is the one used for subscription items.
        /// </summary>
        public static async Task<List<DeviceGroup>> GetDeviceGroups()
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                using (var client = new HttpClient())
                {
                    string url = new ApiUrlBuilder()
                                    .Path("/agency/devicegroup/list")
                                    .Build("&");

                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var res = await HttpRequests.ParseJsonResponse<DeviceGroupListResponse>(response);
                            return res.Groups.ToList();
                        }
                        else
                        {
                            LOGGER.Error("Failed to get subscription items. msg={0}", response.ToString());
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the users of the caller's agency page by page, up to CONTRACT_USERS_LIMIT. It
        /// first reads the profile to learn the agency name, then pages through the users list
        /// filtered by it. Returns null without agency scope, when any request fails, dropping
        /// users already gathered, or when no user was found.
        /// </summary>
        public static async Task<List<EvvoniaUser>> GetContractUsers()
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                List<EvvoniaUser> retList = new List<EvvoniaUser>();

                using (var client = new HttpClient())
                {
                    // Get Agency name
                    var url = new ApiUrlBuilder()
                                    .Path("/manage/v1/profile")
                                    .Build("&");

                    // Kept outside a using statement so the same variable can be reassigned to
                    // each page response below; every response is still disposed by its own using
                    // block.
                    HttpResponseMessage response = await client.GetAsync(url);

                    string agency;
                    using (response)
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var profileResponse = await HttpRequests.ParseJsonResponse<UserProfileResponse>(response);

                            var res = await response.Content.ReadAsStringAsync();

                            // agency is assigned only on success, and the else branch returns, so
                            // it is always set before the paging loop starts.
                            agency = profileResponse.Agency.Name;
                        }
                        else
                        {
                            LOGGER.Error("Failed to get profile. msg={0}", response.ToString());
                            return null;
                        }
                    }

                    // max starts at the cap and is lowered to the server's total after the first
                    // page; offset counts the users already received.
                    var max = CONTRACT_USERS_LIMIT;
                    var offset = 0;

                    do
                    {
		                // Asks for at most 100 per page and never beyond max: if the server
		                // reports a total of 250 and returns full pages, the requests ask for 100,
		                // 100 and 50 at offsets 0, 100 and 200.
		                var limit = System.Math.Min(max - offset, 100);

		                var builder = new ApiUrlBuilder()
                                        .Path("/manage/v1/users")
                                        .AppendParameter("offset", offset.ToString())
                                        .AppendParameter("limit", limit.ToString());

		                // The agency filter is added only when the profile gave a name; otherwise
		                // the users query goes out without it.
		                if (!agency.IsNullOrEmpty())
                        {
                            builder = builder.AppendParameter("agency", agency);
                        }

		                url = builder.Build("&");

		                response = await client.GetAsync(url);

		                using (response)
		                {
                            if (response.IsSuccessStatusCode)
                            {
                                var res = await HttpRequests.ParseJsonResponse<AgencyUserListResponse>(response);

				                // An empty page ends the loop even while offset is still below
				                // max, so a total higher than what the server actually returns
				                // cannot keep the loop running.
				                if (res.Count > 0)
                                {
					                // Recomputed from every reply; offset follows the server's own
					                // offset plus count rather than the requested limit, so a
					                // short page advances by exactly the users received.
					                max = System.Math.Min(res.Total, CONTRACT_USERS_LIMIT);
					                offset  = res.Offset + res.Count;

					                retList.AddRange(res.Users.ToList());
				                }
				                else
                                {
					                break;
                                }
                            }
                            else
                            {
                                LOGGER.Error("Failed to get contract usres. msg={0}", response.ToString());
                                return null;
                            }
		                }
                    } while (offset < max);
                }

                // An empty result is reported as null, the same as a failure.
                if (retList.Count() > 0)
                {
                    return retList;
                }
            }
            return null;
        }

        /// <summary>
        /// Collects every installer in pages of 100. Unlike GetContractUsers, a failed page stops
        /// the loop and returns what was gathered so far instead of null; without agency scope it
        /// returns null, and with no installers an empty list.
        /// </summary>
        public static async Task<List<EvvoniaUser>> GetAllInstallers()
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                List<EvvoniaUser> result = new List<EvvoniaUser>();
                int offset = 0;
                int limit = 100;
                while (true)
                {
                    // A new HttpClient is created and disposed for every page.
                    using (HttpClient client = new HttpClient())
                    {
                        string url = new ApiUrlBuilder()
                                        .Path("/agency/installer/list")
                                        .AppendParameter("offset", offset.ToString())
                                        .AppendParameter("limit", limit.ToString())
                                        .Build("&");

                        using (HttpResponseMessage response = await client.GetAsync(url))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                var res = await HttpRequests.ParseJsonResponse<InstallerListResponse>(response);

                                result.AddRange(res.Users.ToList());

                                // Stops once the reported total fits within the pages requested so
                                // far: with a total of 250 the checks are 250 <= 100, 250 <= 200
                                // and 250 <= 300, so three requests are made.
                                if (res.Total <= offset + limit)
                                {
                                    break;
                                }

                                offset += limit;
                                continue;
                            }
                            else
                            {
                                LOGGER.Error("Failed to get contract usres. msg={0}", response.ToString());
                                break;
                            }
                        }
                    }
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Posts the same form as RegistSerials to the register endpoint, but needs agency scope
        /// and returns the parsed reply instead of a flag; null without scope or on a failed
        /// status.
        /// </summary>
        [System.Obsolete]
        public static async Task<AgencyDeviceRegisterResponse> RegistAgencyDevice(string model, List<string> serials)
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                using (var client = new HttpClient())
                {
                    string url = new ApiUrlBuilder()
                                    .Path("/agency/device/register")
                                    .Build("&");

                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("access_token", AppConfig.Instance.AccessToken));
                    parameters.Add(new KeyValuePair<string, string>("modelid", model));
                    foreach (var s in serials)
                    {
                        parameters.Add(new KeyValuePair<string, string>("serial", s));
                    }

                    using (HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(parameters)))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await HttpRequests.ParseJsonResponse<AgencyDeviceRegisterResponse>(response);
                        }
                        else
                        {
                            LOGGER.Error("Failed to register agency. msg={0}", response.ToString());
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Activates a device for a user number and returns the reply as an AgencyDeviceActivate,
        /// or null without agency scope or on a failed status.
        /// </summary>
        public static async Task<AgencyDeviceActivate> ActivateDevice(string deviceID, string userNumber)
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                using (HttpClient client = new HttpClient())
                {
                    string url = new ApiUrlBuilder()
                        .Path("/agency/device/activate")
                        .Build("&");

                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("access_token", AppConfig.Instance.AccessToken));
                    parameters.Add(new KeyValuePair<string, string>("deviceid", deviceID));
                    parameters.Add(new KeyValuePair<string, string>("user_number", userNumber));

                    using (HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(parameters)))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await HttpRequests.ParseJsonResponse<AgencyDeviceActivate>(response);
                        }
                        else
                        {
                            LOGGER.Error("Failed to activate device. msg={0}", response.ToString());
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a subscription for a device and plan item; returns false without agency scope or
        /// on a failed status.
        /// </summary>
        public static async Task<bool> CreateSubscription(string deviceID, int itemID, System.DateTime contractDate)
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                using (var client = new HttpClient())
                {
                    string url = new ApiUrlBuilder()
                                    .Path("/agency/subscription/create")
                                    .Build("&");

                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("access_token", AppConfig.Instance.AccessToken));
                    parameters.Add(new KeyValuePair<string, string>("deviceid", deviceID));
                    parameters.Add(new KeyValuePair<string, string>("itemid", itemID.ToString()));
                    // Sent as a four-digit year, two-digit month and two-digit day joined by
                    // hyphens, so the time of day is dropped.
                    parameters.Add(new KeyValuePair<string, string>("contract_date", contractDate.ToString("yyyy-MM-dd")));

                    using (HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(parameters)))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            LOGGER.Error("Failed to create subscription. msg={0}", response.ToString());
                        }

                        return response.IsSuccessStatusCode;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Adds a device to a device group by id; returns false without agency scope or on a failed
        /// status.
        /// </summary>
        public static async Task<bool> RegistDeviceToGroup(string deviceID, int groupID)
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                using (var client = new HttpClient())
                {
                    string url = new ApiUrlBuilder()
                                    .Path("/agency/devicegroup/register")
                                    .Build("&");

                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("access_token", AppConfig.Instance.AccessToken));
                    parameters.Add(new KeyValuePair<string, string>("deviceid", deviceID));
                    parameters.Add(new KeyValuePair<string, string>("groupid", groupID.ToString()));

                    using (HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(parameters)))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            LOGGER.Error("Failed to set device group. msg={0}", response.ToString());
                        }

                        return response.IsSuccessStatusCode;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Records the owner and installer user numbers for a device; returns false without agency
        /// scope or on a failed status.
        /// </summary>
        public static async Task<bool> RegistInstaller(string deviceID, string owner, string installer)
        {
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                using (var client = new HttpClient())
                {
                    string url = new ApiUrlBuilder()
                                    .Path("/agency/installation")
                                    .Build("&");

                    var parameters = new List<KeyValuePair<string, string>>();
                    parameters.Add(new KeyValuePair<string, string>("access_token", AppConfig.Instance.AccessToken));
                    parameters.Add(new KeyValuePair<string, string>("deviceid", deviceID));
                    parameters.Add(new KeyValuePair<string, string>("owner_user_number", owner));
                    parameters.Add(new KeyValuePair<string, string>("installer_user_number", installer));

                    using (HttpResponseMessage response = await client.PostAsync(url, new FormUrlEncodedContent(parameters)))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            LOGGER.Error("Failed to set installer. msg={0}", response.ToString());
                        }

                        return response.IsSuccessStatusCode;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the device id and token for a model and serial, trying the agency endpoint first
        /// when that scope is held. If that result lacks Permission it falls back to the user
        /// endpoint when Scope.Use is held, and otherwise returns a forbidden setting.
        /// </summary>
        public static async Task<Models.Device.ServerSetting> GetDeviceInformation(string model, string serial)
        {
            // Agency専用APIについては使えない場合がある
            if (AppConfig.Instance.Scopes.Contains(Scope.Agency))
            {
                var result = await GetDeviceInformationWithScope(model, serial, Scope.Agency);
                if (result.Permission)
                {
                    return result;
                }
            }

            // Reached when agency scope is missing or its result had no Permission; the user-scope
            // result is returned as it is, whatever its outcome.
            if (AppConfig.Instance.Scopes.Contains(Scope.Use))
            {
                return await GetDeviceInformationWithScope(model, serial, Scope.Use);
            }

            return Models.Device.ServerSetting.CreateForbidden();
        }

        /// <summary>
        /// Queries the credential endpoint for the given scope and maps the status code to a
        /// setting: success fills DeviceID and DeviceToken on an available setting, 404 gives not
        /// found, and 403 or any other failure gives forbidden, with only that last case logged.
        /// Scopes other than Agency and Use return forbidden without a request.
        /// </summary>
        public static async Task<Models.Device.ServerSetting> GetDeviceInformationWithScope(string model, string serial, Scope scope)
        {
            var builder = new ApiUrlBuilder();
            if (scope == Scope.Agency)
            {
                builder = builder.Path("/agency/device/credential");
            }
            else if (scope == Scope.Use)
            {
                builder = builder.Path("/api/device/credential");
            }
            else
            {
                return Models.Device.ServerSetting.CreateForbidden();
            }

            string url = builder.AppendParameter("serial", serial)
                .AppendParameter("modelid", model)
                .Build("&");

            using (var client = new HttpClient())
            {
                using (HttpResponseMessage response = await client.GetAsync(url))
                {

                    if (response.IsSuccessStatusCode)
                    {
                        var res = await HttpRequests.ParseJsonResponse<DeviceCredential>(response);
                        var setting = Models.Device.ServerSetting.CreateAvailable();
                        setting.DeviceID = res.DeviceID;
                        setting.DeviceToken = res.DeviceToken;
                        return setting;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return Models.Device.ServerSetting.CreateNotFound();
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        return Models.Device.ServerSetting.CreateForbidden();
                    }
                    else
                    {
                        LOGGER.Error("Failed to get device info. msg={0}", response.ToString());
                        return Models.Device.ServerSetting.CreateForbidden();
                    }
                }
            }
        }

        /// <summary>
        /// Fetches system firmware for a model, filtered by is_default sent as the text true or
        /// false. It is virtual, so a subclass can replace it, and it goes through
        /// HttpRequests.GetAsync rather than its own HttpClient; a Use scope returns null without a
        /// request, as does a failed status.
        /// </summary>
        public virtual async Task<SystemFirmwareResponse> GetSystemFirmwareResponse(string modelId, bool isDefault, Scope scope)
        {
            UrlBuilder builder = new ApiUrlBuilder();
            string defaultString = isDefault ? "true" : "false";
            if (scope == Scope.Agency)
            {
                builder = builder.Path("/manage/v1/system_firmwares");
            }
            else if (scope == Scope.Use)
            {
                // Userの場合取得できない情報につき
                return null;
            }

            string url = builder.AppendParameter("modelid", modelId)
                .AppendParameter("is_default", defaultString)
                .Build("&");

            using (var response = await HttpRequests.GetAsync(url))
            {
                if (response.IsSuccessStatusCode)
                {
                    return await HttpRequests.ParseJsonResponse<SystemFirmwareResponse>(response);
                }
                else
                {
                    LOGGER.Error("Failed to get system firmware info. msg={0}", response.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// Same request as GetSystemFirmwareResponse but without the is_default filter, so firmware
        /// is returned whatever its default flag.
        /// </summary>
        public virtual async Task<SystemFirmwareResponse> GetSystemFirmwareResponseAll(string modelId, Scope scope)
        {
            UrlBuilder builder = new ApiUrlBuilder();
            if (scope == Scope.Agency)
            {
                builder = builder.Path("/manage/v1/system_firmwares");
            }
            else if (scope == Scope.Use)
            {
                // Userの場合取得できない情報につき
                return null;
            }

            string url = builder.AppendParameter("modelid", modelId)                .Build("&");

            using (var response = await HttpRequests.GetAsync(url))
            {
                if (response.IsSuccessStatusCode)
                {
                    return await HttpRequests.ParseJsonResponse<SystemFirmwareResponse>(response);
                }
                else
                {
                    LOGGER.Error("Failed to get system firmware info. msg={0}", response.ToString());
                    return null;
                }
            }
        }


        /// <summary>
        /// One logger shared by all methods, named after this class through GetCurrentClassLogger.
        /// </summary>
        private static Logger LOGGER = LogManager.GetCurrentClassLogger();
    }
}
