using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalveRen.Configures;
using JalveRen.Constants;
using JalveRen.Models;
using JalveRen.Services;
using StandIns;
using Xunit;

namespace JalveRen.Tests
{
    public class CloudTests : IClassFixture<CloudHosts>
    {
        private readonly CloudHosts hosts;

        public CloudTests(CloudHosts hosts)
        {
            this.hosts = hosts;
        }

        [Fact]
        public async Task ModelLookupByProductNumberAndDescription()
        {
            Assert.Equal("canon-VB-S32D", (await DeviceModelService.GetModel("canon-VB-S32D")).ID);
            Assert.Equal("canon-VB-S32D", (await DeviceModelService.GetModel("Canon VB-S32VE")).ID);
            Assert.Equal("AXIS M3085-V", (await DeviceModelService.GetModel("M3085-V")).ID);
            Assert.Equal("vvtk-FD9389-EHV-v2", (await DeviceModelService.GetModel("VIVOTEK FD9389-EHV-v2")).ID);
            Assert.Same(Model.UNKNOWN, await DeviceModelService.GetModel("AXIS Q9999"));
        }

        [Fact]
        public async Task CredentialByScope()
        {
            var available = await EvvoniaService.GetDeviceInfomation("AXIS M3085-V", "ACCC8E000001");
            Assert.True(available.Permission);
            Assert.Equal("dev-axis-0001", available.DeviceID);
            Assert.True(available.IsActivated);

            Assert.False((await EvvoniaService.GetDeviceInfomation("AXIS M3085-V", "ACCC8E009999")).Permission);
        }
    }
}
