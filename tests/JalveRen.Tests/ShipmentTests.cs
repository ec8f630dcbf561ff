using System;
using System.IO;
using JalveRen.Services;
using Xunit;

namespace JalveRen.Tests
{
    public class ShipmentTests
    {
        private static string WriteFile(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void MalformedFileGivesNullAndNamesTheLine()
        {
            const string line = "192.0.2.50,255.255.255.0,192.0.2.1,192.0.2.1,0.0.0.0";

            Assert.Null(AsyncIPSettingServiceFactory.Factory(WriteFile("version,2", "mode,list", line)));
            Assert.Contains("バージョン情報は1", AsyncIPSettingServiceFactory.ErrorString);

            Assert.Null(AsyncIPSettingServiceFactory.Factory(WriteFile("version,1", "mode,list", line, "192.0.2.51,255.255.255.0,192.0.2.1,192.0.2.1")));
            Assert.StartsWith("4行目のパラメータ数が不正です", AsyncIPSettingServiceFactory.ErrorString);

            Assert.Null(AsyncIPSettingServiceFactory.Factory(WriteFile("version,1", "mode,list", line, "192.0.2.51,255.255.255.0,192.0.2.1,192.0.2.1,0.0.0.0", line)));
            Assert.StartsWith("5行目にIPアドレスの重複を検出しました : 192.0.2.50", AsyncIPSettingServiceFactory.ErrorString);
        }
    }
}
