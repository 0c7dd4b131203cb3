// Tests of the frames, checksums and TLV rules in Common that every job rests on.
using System.Collections.Generic;
using IDTechSDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IDTechSDK.Tests
{
    public class CommonTests
    {
        [Fact]
        public void IdgFramesMatchTheFixedFramesOfTheModules()
        {
            Assert.Equal("5669564F7465636832001200000100B8CA", Common.getHexStringFromBytes(Common.grsiP2Command(0x12, 0x00, new byte[] { 0x00 })));
            Assert.Equal("5669564F74656368320090070001019F95", Common.getHexStringFromBytes(Common.grsiP2Command(0x90, 0x07, new byte[] { 0x01 })));
            Assert.Equal("5669564F74656368320018010000CDB3", Common.getHexStringFromBytes(Common.grsiP2Command(0x18, 0x01)));
        }
    }
}
