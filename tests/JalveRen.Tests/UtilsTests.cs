/*
 * Checks the small helpers the services build on: URL builders for camera and cloud API requests,
 * IPv4 arithmetic for range mode and link-local checks, the CSV worklog writer, and an HTTP GET
 * that answers a Basic authentication challenge from a local HttpListener. The worklog test
 * borrows the WorklogManager singleton and restores its folder in finally, so other tests keep
 * theirs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalveRen.Configures;
using JalveRen.Models;
using JalveRen.Utils;
using JalveRen.Utils.Worklog;
using Xunit;

namespace JalveRen.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void UrlBuildersAppendEscapedParameters()
        {
            // The builder gets only the host, and Build adds the http scheme.
            var camera = new HttpRequests.CameraUrlBuilder("127.0.0.5");
            // AppendParameterSingle adds a bare name with no value, and the separator given is
            // placed between entries.
            camera.Path("cgi-bin/viewer/getparam.cgi")
                .AppendParameterSingle("system_info_modelname", "&")
                .AppendParameterSingle("system_info_serialnumber", "&");
            // Values are percent-escaped, so ampersand becomes %26 and space becomes %20, as the
            // expected URL shows.
            camera.AppendAllParameter(new Dictionary<string, string> { { "userpass", "a&b c" } });
            Assert.Equal("http://127.0.0.5/cgi-bin/viewer/getparam.cgi?system_info_modelname&system_info_serialnumber&userpass=a%26b%20c",
                camera.Build());

            HttpRequests.ApiUrlBuilder api = new HttpRequests.ApiUrlBuilder();
            // Path and AppendParameter return the builder, so the chain is assigned back.
            api = api.Path("/agency/device/credential").AppendParameter("serial", "S1").AppendParameter("modelid", "axis-M1065");
            // Build puts the configured base URL and the access token before the added parameters,
            // joined with the separator given.
            Assert.Equal(AppConfig.Instance.ApiBaseUrl + "/agency/device/credential?access_token="
                + AppConfig.Instance.AccessToken + "&serial=S1&modelid=axis-M1065", api.Build("&"));
        }

        [Fact]
        public void IPCalcForRangeModeAndLinkLocal()
        {
            // Greater compares the whole address as a number, so a third octet of 1 beats 0 though
            // 10 is below 200; equal addresses are not greater.
            Assert.True(IPCalc.Greater(IPAddress.Parse("192.168.1.10"), IPAddress.Parse("192.168.0.200")));
            Assert.False(IPCalc.Greater(IPAddress.Parse("192.168.1.10"), IPAddress.Parse("192.168.1.10")));
            // Incrementing the last octet past 255 carries into the third octet.
            Assert.Equal(IPAddress.Parse("10.0.1.0"), IPCalc.Increment(IPAddress.Parse("10.0.0.255")));
            // There is no address above the top one, so Increment returns null instead of
            // wrapping.
            Assert.Null(IPCalc.Increment(IPAddress.Parse("255.255.255.255")));

            Assert.True(IPCalc.IsLinkLocalAddress("169.254.3.4"));
            Assert.True(IPCalc.IsLinkLocalAddress(IPAddress.Parse("169.254.0.1")));
            Assert.False(IPCalc.IsLinkLocalAddress("192.168.0.1"));
            // The string overload returns false for text that does not parse, rather than
            // throwing.
            Assert.False(IPCalc.IsLinkLocalAddress("not an address"));

            var mask = IPAddress.Parse("255.255.255.0");
            // With a 24-bit mask, only the first three octets must match.
            Assert.True(IPCalc.IsInSameSubnet(IPAddress.Parse("192.168.0.10"), IPAddress.Parse("192.168.0.200"), mask));
            Assert.False(IPCalc.IsInSameSubnet(IPAddress.Parse("192.168.0.10"), IPAddress.Parse("192.168.1.10"), mask));
        }

        [Fact]
        public void WorklogWritesOneLinePerDevice()
        {
            var folder = Path.Combine(Path.GetTempPath(), "worklog-test-" + Guid.NewGuid().ToString("N"));
            var manager = WorklogManager.GetInstance();
            // The old folder is saved so finally can put the singleton back.
            string oldFolder = manager.Folder;
            manager.Folder = folder;
            try
            {
                var device = new Device { Serial = "SER1", ModelName = "AXIS M1065", IPAddress = "127.0.0.9", DeviceInfo = new Device.DeviceSetting() };
                device.DeviceInfo.EvvoniaClientVersion = "1.2.3";
                // DHCP makes the IPSetting line say DHCP and leave the four address fields after
                // it empty.
                device.DeviceInfo.SetDHCPSetting();
                manager.Logging(device, WorklogManager.FormatSelect.Kitting);
                manager.Logging(device, WorklogManager.FormatSelect.IPSetting);

                var kitting = File.ReadAllLines(Path.Combine(folder, "Kitting.csv"));
                Assert.Single(kitting);
                // The Kitting line ends with serial, model, address, one empty field and the
                // client version.
                Assert.EndsWith(",SER1,AXIS M1065,127.0.0.9,,1.2.3", kitting[0]);
                Assert.EndsWith(",SER1,AXIS M1065,127.0.0.9,DHCP,,,,", Assert.Single(File.ReadAllLines(Path.Combine(folder, "IPSetting.csv"))));
            }
            finally
            {
                manager.Folder = oldFolder;
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task GetAsync2AnswersBasicChallenge()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the OS pick a free port, and stopping the probe releases it for
            // HttpListener.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                // With Basic required, HttpListener itself answers requests without credentials
                // with a 401 challenge, so GetAsync2 has to resend with credentials before a
                // context reaches the loop.
                listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
                listener.Start();
                var server = Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        try
                        {
                            context = await listener.GetContextAsync();
                        }
                        catch (Exception)
                        {
                            // GetContextAsync throws once the listener stops, which ends the
                            // server loop.
                            return;
                        }
                        var identity = (HttpListenerBasicIdentity)context.User.Identity;
                        bool ok = identity.Name == "root" && identity.Password == "pass";
                        context.Response.StatusCode = ok ? 200 : 401;
                        // Wrong credentials get 401 and a fresh challenge, so the client cannot
                        // succeed by retrying.
                        if (!ok)
                        {
                            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"cam\"");
                        }
                        var body = Encoding.UTF8.GetBytes(ok ? "OK" : "NG");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                var uri = new Uri(new HttpRequests.CameraUrlBuilder($"127.0.0.1:{port}").Path("/cgi-bin/test").Build());
                using (var good = await HttpRequests.GetAsync2(uri, "root", "pass"))
                {
                    Assert.Equal(HttpStatusCode.OK, good.StatusCode);
                    Assert.Equal("OK", await good.Content.ReadAsStringAsync());
                }
                // The same call in extension-method form, here with a wrong password.
                using (var bad = await uri.GetAsync2("root", "wrong"))
                {
                    Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
                }
                listener.Stop();
            }
        }
    }
}
