using System.IO;
using RobotStudio.Services.RobApi;
using Xunit;

namespace RobotStudio.Services.Systems.Tests
{
    public class SystemHelperTests : TestBase
    {
        [Fact]
        public void GetSystemInfo_ReadsNameAndRobotWare()
        {
            Write(Path.Combine(Tmp, "system.xml"),
                "<System><SystemName>Cell1</SystemName><UsedMedia><Media name='Tool' version='1.0' path='/t'/>" +
                "<Media name='RobotWare' version='7.10.1' path='/rw'/></UsedMedia></System>");

            var info = SystemHelper.GetSystemInfo(Tmp);

            Assert.Equal("Cell1", info.SystemName);
            Assert.Equal(new RobMediaVersion(new System.Version(7, 10, 1)), info.RobotWareVersion);
            Assert.Equal("/rw", info.RobotWarePath);
        }
    }
}
