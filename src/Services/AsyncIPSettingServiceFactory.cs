/*
 * Builds the IP-setting service that matches a settings file. The factory loads the lines, removes
 * every space and tab, and drops lines that end up empty. CheckFileHeader validates the two header
 * lines ("Version,1" and "Mode,range" or "Mode,list") and chooses the mode. The factory then
 * removes the header, runs the subclass's CheckFormat and finally its Init. Any failure returns
 * null and leaves a message in the static ErrorString.
 */
using NLog;
using JalveRen.Constants;
using JalveRen.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalveRen.Services
{
    class AsyncIPSettingServiceFactory
    {
        public enum Mode
        {
            Range,
            List,
            ListWithSerial,
            Unknown
        }

        public const string RangeModeStr = "range";
        public const string ListModeStr = "list";
        public static string ErrorString = "";

        public static AsyncIPSettingService Factory(string filePath, DeviceVendor vendor = DeviceVendor.AXIS)
        {
            var lines = Files.LoadFile(filePath);

            List<string> fileStrings = new List<string>();

            foreach (var line in lines)
            {
                // Whitespace is removed inside lines as well as at their ends. For example,
                // "Version, 1" becomes "Version,1", so fields are compared and parsed without
                // spaces.
                string s = line.Replace(" ", "").Replace("\t", "");
                if (s.Length != 0)
                {
                    fileStrings.Add(s);
                }
            }

            int version;
            Mode mode;
            if (!CheckFileHeader(fileStrings, out version, out mode))
            {
                return null;
            }

            AsyncIPSettingService asyncIPSettingService = null;
            // The header check returned false for Mode.Unknown, so one of the three cases always
            // assigns a service here.
            switch (mode)
            {
                case Mode.Range:
                    asyncIPSettingService = new AsyncIPSettingServiceRangeMode(vendor);
                    break;
                case Mode.List:
                    asyncIPSettingService = new AsyncIPSettingServiceListMode(vendor);
                    break;
                case Mode.ListWithSerial:
                    asyncIPSettingService = new AsyncIPSettingServiceListModeWithSerial(vendor);
                    break;
            }

            // Drops the two header lines so subclasses see only parameter lines. Their error
            // messages start counting at 3 to match, counting only non-empty lines.
            fileStrings.RemoveRange(0, 2);

            // CheckFormat must run before Init, because Init parses fields without validating
            // them.
            if (!asyncIPSettingService.CheckFormat(fileStrings))
            {
                ErrorString = asyncIPSettingService.ErrorString;
                asyncIPSettingService = null;
            }
            else if (!asyncIPSettingService.Init(fileStrings))
            {
                // Reached when format checks pass but Init fails, for example when a range cannot
                // be expanded up to its end address.
                ErrorString = "不明なエラーです";
                asyncIPSettingService = null;
            }

            return asyncIPSettingService;
        }

        public static bool CheckFileHeader(List<string> lines, out int version, out Mode mode)
        {
            // Gives the out values defined defaults for every early return.
            version = -1;
            mode = Mode.Unknown;
            // 最低ヘッダは2行
            if (lines == null || lines.Count <= 2)
            {
                ErrorString = "不正なフォーマットです、設定ファイルは最低でもヘッダ部2行と1行以上のパラメータ部からなります";
                return false;
            }

            string[] versionLine = lines[0].Split(',');
            if (versionLine[0].ToLower() != "version")
            {
                ErrorString = "不正なフォーマットです、ヘッダ部の先頭はVersion情報でなければなりません";
                return false;
            }

            if (versionLine.Count() < 2)
            {
                ErrorString = "不正なフォーマットです、Version情報がありません";
                return false;
            }

            if (!int.TryParse(versionLine[1], out version))
            {
                ErrorString = "不正なフォーマットです、バージョン番号は整数値である必要があります";
                return false;
            }

            if (version != 1)
            {
                ErrorString = "不正なフォーマットです、バージョン情報は1である必要があります";
                return false;
            }

            string[] modeLine = lines[1].Split(',');
            if (modeLine[0].ToLower() != "mode")
            {
                ErrorString = "不正なフォーマットです、ヘッダ部の二行目はMode情報でなければなりません";
                return false;
            }

            if (modeLine.Count() < 2)
            {
                ErrorString = "不正なフォーマットです、Mode情報がありません";
                return false;
            }

            switch (modeLine[1].ToLower())
            {
                case RangeModeStr:
                    mode = Mode.Range;
                    break;
                case ListModeStr:
                    // Only the first parameter line is counted here. CheckFormat checks the
                    // remaining lines later.
                    int count = lines[2].Split(',').Count();
                    if (count == 5)
                    {
                        mode = Mode.List;
                    }
                    else if(count == 6)
                    {
                        mode = Mode.ListWithSerial;
                    }
                    else
                    {
                        ErrorString = "パラメータ数が不正です";
                    }
                    break;
                default:
                    ErrorString = "不正なフォーマットです、Mode情報はlistかrangeでなくてはなりません";
                    break;
            }

            // Mode stays Unknown after a bad field count or an unrecognised mode, and that makes
            // this return false.
            return version == 1 && mode != Mode.Unknown;
        }
    }
}
