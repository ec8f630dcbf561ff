/*
 * Keeps a static catalogue of camera models, loaded lazily from EvvoniaService on first use under
 * one semaphore. Loading keeps only models of supported vendors and indexes each one by its
 * normalized ID and by normalized names parsed from its description. GetModel looks a name up by
 * ID first and then by description name, and falls back to Model.UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using NLog;

using JalveRen.Models;
using JalveRen.Constants;

namespace JalveRen.Services
{
    public class DeviceModelService
    {
        /// <summary>
        /// A single permit shared by GetAllModel and GetModel, so only one load runs at a time;
        /// lookups read the maps after the permit is released.
        /// </summary>
        private static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        private static Logger LOGGER = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Maps a vendor ID to the text put in front of every description part after the first.
        /// </summary>
        private static readonly Dictionary<string, string> ParseDescPrefix = new Dictionary<string, string>
        {
            {"axis", "AXIS"},
            {"canon", "CANON" },
            {"vivotek", "VIVOTEK" },
            {"ipro", "IPRO"},
            {"i-pro", "IPRO"},
            {"secom", "SECOM"}
        };

        private static List<Model> Models = new List<Model>();
        private static Dictionary<string, Model> DescriptionModelMap = new Dictionary<string, Model>();
        private static Dictionary<string, Model> IdModelMap = new Dictionary<string, Model>();

        /// <summary>
        /// Loads under the same semaphore as GetModel, so only one load fills the catalogue.
        /// </summary>
        public static async Task<List<Model>> GetAllModel()
        {
            await Semaphore.WaitAsync();
            try
            {
                if(Models.Count == 0)
                {
                    await InitModels();
                }
            }
            finally
            {
                Semaphore.Release();
            }
            return Models;
        }
        public static async Task<Model> GetModel(string name)
        {
            await Semaphore.WaitAsync();
            try
            {
                // A failed load returns false and leaves the maps empty, so the next call tries
                // again.
                if (IdModelMap.Count == 0)
                {
                    await InitModels();
                }
            }
            catch (Exception)
            {
                // An exception thrown while loading gives UNKNOWN instead of reaching the caller.
                return Model.UNKNOWN;
            }
            finally
            {
                Semaphore.Release();
            }
            Model model;
            if (name == null)
            {
                return Model.UNKNOWN;
            }
            // Both maps use keys normalized the same way, so "wv-s1131" and "WV S1131" find the
            // same entry.
            IdModelMap.TryGetValue(Normalize(name), out model);

            if (model == null) {
                DescriptionModelMap.TryGetValue(Normalize(name), out model);
            }
            return model ?? Model.UNKNOWN;
        }
    private static async Task<bool> InitModels()
        {
            List<Model> allModels = await EvvoniaService.GetModelList();
            if (allModels == null)
            {
                LOGGER.Error("Failed to get model list.");
                return false;
            }

    List<string> allVendors = new List<string>();
            // Accepted vendor IDs are the lowercased enum names, plus "secom" alongside VIVOTEK
            // and "i-pro" alongside IPRO; the match is case-sensitive.
            foreach (DeviceVendor item in Enum.GetValues(typeof(DeviceVendor)))
            {
                var vendor = item.ToString().ToLower();
                allVendors.Add(vendor);
                if (item == DeviceVendor.VIVOTEK)
                {
                    allVendors.Add("secom");
                }
                if (item == DeviceVendor.IPRO)
                {
                    allVendors.Add("i-pro");
                }
            }

            foreach (Model model in allModels)
            {
                // A duplicate key throws and skips the rest of that model, but any entries already
                // added for it stay in Models and the maps.
                try
                {
                    if (!allVendors.Contains(model.VendorID))
                    {
                        continue;
                    }
                    Models.Add(model);
                    IdModelMap.Add(Normalize(model.ID), model);
                    foreach (var desc in ParseDescription(model.Description, model.VendorID))
                    {
                        var d = Normalize(desc);
                        // This one long description is stored under the shorter key
                        // AXISP12THERMAL.
                        if (d == "AXISP12THERMALNETWORKCAMERA")
                        {
                            DescriptionModelMap.Add("AXISP12THERMAL", model);
                        }
                        else
                        {
                            DescriptionModelMap.Add(d, model);
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return true;
        }

        private static string Normalize(string str)
        {
            if (str == null)
            {
                return null;
            }
            // Example: " i-Pro WV-S1131 " becomes "IPROWVS1131".
            return str.Trim().Replace(" ", "").Replace("-", "").ToUpper();
        }
        private static List<string> ParseDescription(string desc,string vendorId)
        {
            // "P1234/P1235" for vendor "axis" gives "P1234" and "AXISP1235", with the first part
            // left unprefixed. A vendor missing from ParseDescPrefix leaves descPrefix null, which
            // concatenates as empty text. A description holding only ')' stays whole.
            var splitter = new char[] { '/', '(', ')'};
            ParseDescPrefix.TryGetValue(vendorId, out string descPrefix);
            var descList = new List<string> { };
            if(desc.Contains(splitter[0]) || desc.Contains(splitter[1]))
            {
                var splitted = desc.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                descList.Add(splitted[0].Trim());
                foreach (var splitItem in splitted.Skip(1))
                {
                    descList.Add(descPrefix + splitItem.Trim());
                }
            }
            else
            {
                descList.Add(desc);
            }
            return descList;
        }
    }
}
