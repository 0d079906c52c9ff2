/*
 * Checks the OPC client pieces that work without any OPC server: browsing fails with an
 * AssertException when the enumerator object cannot be created, and item states and bit blocks
 * format and interpret their values.
 */
using Xunit;
using Assert = Xunit.Assert;
using Zaldalor.OPC.Common;
using Zaldalor.OPC.Data;
using Zaldalor.OPC.Model;
using Zaldalor.Utils;

namespace Zaldalor.Tests
{
    public class OpcTests
    {
        [Fact]
        public void ServerBrowser_FailsCleanlyWithoutCom()
        {
            OpcServers[] servers;
            var ex = Assert.Throws<AssertException>(() => new OpcServerList().ListAllData20("127.0.0.1", out servers));
            Assert.Contains("OpcEnum CreateInstance fail", ex.Message);
        }

        [Fact]
        public void ItemStateAndBlocks()
        {
            var st = new OPCItemState { HandleClient = 7, DataValue = 42, Quality = 0xC0 };
            Assert.EndsWith("val=42 time=0 qual=GOOD", st.ToString());
            st.Quality = 0x56;
            // 0x56 is 01 0101 10 in the OPC quality layout: quality UNCERTAIN, substatus 5, limit
            // HIGH.
            Assert.EndsWith("qual=UNCERTAIN sub=5 HIGH", st.ToString());
            st.Error = 5;
            // A nonzero Error replaces the whole text with the error and the client handle, both
            // in hex.
            Assert.Equal("OPCIST: error=0x5 hclt=0x7", st.ToString());
            var bit = new OpcBitBlock { Name = "M0" };
            Assert.False(bit.IsBitOn);
            // Value holds the text "True", and IsBitOn follows it.
            bit.Value = true.ToString();
            Assert.True(bit.IsBitOn);
        }
    }
}
