using System;
using System.IO;
using JalveRen.Models;

namespace JalveRen.Utils.Worklog
{
    /// <summary>
    /// Appends one line per finished device to a work log file, one file per format
    /// (Kitting.csv, IPSetting.csv) in Folder.
    /// </summary>
    public class WorklogManager
    {
        private static readonly NLog.Logger LOGGER = NLog.LogManager.GetCurrentClassLogger();

        private static readonly WorklogManager instance = new WorklogManager();

        private readonly object fileLock = new object();

        public enum FormatSelect
        {
            Kitting,
            IPSetting,
        }

        /// <summary>Folder of the log files; "Worklog" beside the program by default.</summary>
        public string Folder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Worklog");

        private WorklogManager()
        {
        }

        public static WorklogManager GetInstance()
        {
            return instance;
        }

        public void Logging(Device device, FormatSelect format)
        {
            var info = device.DeviceInfo;
            DateTime now = DateTime.Now;
            string line;
            if (format == FormatSelect.Kitting)
            {
                // date,time,serial,model,ip,firmware version,client version
                line = Join(now.ToString("yyyy/MM/dd"), now.ToString("HH:mm:ss"),
                    device.Serial, device.ModelName, device.IPAddress,
                    info?.FirmwareVersion?.ToString(), info?.EvvoniaClientVersion);
            }
            else
            {
                // date,time,serial,model,ip,boot protocol (DHCP or 固定IP),subnet mask,default gateway,primary dns,secondary dns
                line = Join(now.ToString("yyyy/MM/dd"), now.ToString("HH:mm:ss"),
                    device.Serial, device.ModelName, device.IPAddress, info?.BootProtoDescription,
                    info?.SubnetMask, info?.DefaultGateway, info?.PrimaryDNS, info?.SecondaryDNS);
            }

            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(Path.Combine(Folder, format + ".csv"), line + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                LOGGER.Error(e, "Failed to write work log. serial={0}", device.Serial);
            }
        }

        private static string Join(params string[] values)
        {
            return string.Join(",", values);
        }
    }
}
