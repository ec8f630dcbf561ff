/*
 * Maps architecture names to shared instances, so each name resolves to one object whose ToString
 * gives back that name. Four names are seeded with their directory names when the type loads, and
 * FromName adds any other name on first use.
 */
namespace JalveRen.Models
{
    using global::JalveRen.Utils;

    using System;
    using System.Collections.Generic;

    public class DeviceArchitecture
    {
        /// <summary>
        /// Shared by all callers and grows as FromName meets new names; no entry is ever removed.
        /// </summary>
        private static readonly Dictionary<string, DeviceArchitecture> knownArchitectures;
        private readonly string name;

        static DeviceArchitecture()
        {
            knownArchitectures = new Dictionary<string, DeviceArchitecture>();
            knownArchitectures["armv7hf"] = new DeviceArchitecture("armv7hf", "Axis-armv7hf");
            knownArchitectures["mips"] = new DeviceArchitecture("mips", "Axis-MIPS");
            knownArchitectures["ambaCV2X"] = new DeviceArchitecture("ambaCV2X", "ipro-ambaCV2X");
            knownArchitectures["s3l"] = new DeviceArchitecture("s3l", "ipro-s3l");
        }

        private DeviceArchitecture(string name, string dirname)
        {
            this.name = name;
            DirectoryName = dirname;
        }

        [Obsolete]
        string DirectoryName { get; }

        public static DeviceArchitecture FromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            DeviceArchitecture arc;
            if (knownArchitectures.TryGetValue(name, out arc))
            {
                return arc;
            }
            else
            {
                // An unknown name becomes its own directory name and is cached, so a later call
                // with the same name returns this instance; keys are case-sensitive, so mips and
                // MIPS are separate entries.
                var newValue = new DeviceArchitecture(name, name); 
                knownArchitectures[name] = newValue;
                return newValue;
            }
        }

        public override string ToString()
        {
            return name;
        }
    }
}
