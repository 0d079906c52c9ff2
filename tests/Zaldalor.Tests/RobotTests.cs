/*
 * Checks the command strings CyLapUtils builds for get, put and mapping, and that TesUtils builds
 * the same strings and uses the same reply and status codes.
 */
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.Robot;

namespace Zaldalor.Tests
{
    public class RobotTests
    {
        [Fact]
        public void CommandTextAndReplyCodes()
        {
            // With the default flag the last field is 1; with false, as in the Put below, it is 2.
            // The matching TesUtils calls pass that same number.
            Assert.Equal("GETFROM 3,12,1", CyLapUtils.Get(3, 12));
            Assert.Equal("PUTINTO 3,12,2", CyLapUtils.Put(3, 12, false));
            Assert.Equal("MAPSCAN 2", CyLapUtils.Mapping(2));
            Assert.Equal(CyLapUtils.Get(1, 5, false), TesUtils.ArmGet(1, 5, 2));
            Assert.Equal(CyLapUtils.Put(1, 5), TesUtils.ArmPut(1, 5, 1));
            Assert.Equal(CyLapUtils.Mapping(4), TesUtils.Mapping(4));
            // The reply's first byte: accept, complete and error agree between both robots.
            Assert.Equal(TesUtils.BYTE_ACCEPT, CyLapUtils.ACK[0]);
            Assert.Equal(TesUtils.BYTE_COMPLETE, CyLapUtils.COMP[0]);
            Assert.Equal(TesUtils.BYTE_ERROR, CyLapUtils.NAK[0]);
            Assert.Equal(TesUtils.REQ_STATUS, CyLapUtils.STATUS);
        }
    }
}
