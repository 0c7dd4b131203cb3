// Tests of the frames, checksums and TLV rules in Common that every job rests on.
using System.Collections.Generic;
using System.Linq;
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
            // Each frame is a fixed 10-byte header, the command and subcommand bytes, a 2-byte
            // data length, the data and 2 check bytes. In the first frame these are 12 00, length
            // 0001, data 00 and check bytes B8CA; the third frame has no data, so its length is
            // 0000.
            Assert.Equal("5669564F7465636832001200000100B8CA", Common.getHexStringFromBytes(Common.grsiP2Command(0x12, 0x00, new byte[] { 0x00 })));
            Assert.Equal("5669564F74656368320090070001019F95", Common.getHexStringFromBytes(Common.grsiP2Command(0x90, 0x07, new byte[] { 0x01 })));
            Assert.Equal("5669564F74656368320018010000CDB3", Common.getHexStringFromBytes(Common.grsiP2Command(0x18, 0x01)));
        }

        [Fact]
        public void NgaFrameCarriesLengthLrcAndSum()
        {
            // The frame is 02, length 04, the four data bytes, B2, 40 and 03. B2 is 72 XOR 46 XOR
            // 87 XOR 01, and 40 is the low byte of their sum 0x140.
            Assert.Equal("02040072468701B24003", Common.getHexStringFromBytes(Common.makeCommand(new byte[] { 0x72, 0x46, 0x87, 0x01 })));
            // This frame has no length byte. Its last byte, 7B, is the XOR of every byte before
            // it, from 02 through 03.
            Assert.Equal("02531A0132037B", Common.makeCommandITP("531A0132"));
        }

        [Fact]
        public void TlvEncodesAndParsesMultiByteTagsAndLongLengths()
        {
            // The values are 200 and 300 bytes long, so one length needs the 81 form (one length
            // byte) and the other the 82 form (two length bytes).
            string longValue = new string('A', 2 * 200);
            string longerValue = new string('B', 2 * 300);
            Dictionary<string, string> tags = new Dictionary<string, string>();
            tags.Add("9F02", "000000001000");
            tags.Add("DFEE25", longValue);
            tags.Add("FF8105", longerValue);
            byte[] tlv = Common.encodeTags(tags);

            // The first 14 bytes are 9F02, length 06 and six value bytes (9 bytes), then DFEE25
            // with 81 C8 (5 bytes); C8 is 200.
            Assert.Equal("9F0206000000001000DFEE2581C8", Common.getHexStringFromBytes(tlv.Take(14).ToArray()));
            // After those 14 bytes and the 200-byte value comes FF8105 with 82 012C, where 012C is
            // 300.
            Assert.Equal("FF810582012C", Common.getHexStringFromBytes(tlv.Skip(14 + 200).Take(6).ToArray()));
            Assert.Equal(tags, Common.processTLVUnencrypted(tlv, false));
            // A null input gives an empty dictionary rather than an exception.
            Assert.Empty(Common.processTLVUnencrypted(null, false));
            // A truncated item ends the parse; what came before it is kept.
            Assert.Equal(new[] { "9F02" }, Common.processTLVUnencrypted(Common.getByteArray("9F0206000000001000DF0105AABB"), false).Keys);
        }

        [Fact]
        public void Ffe4StartsEachGroupAndFfeeTagsHaveThreeBytes()
        {
            // The input holds FFE4=01 and DF01=11, then FFE4=02, DF01=22 and FFEE04=33. Each FFE4
            // opens a new group, and FFEE04 is read as a three-byte tag.
            var groups = Common.processTLVByFFE4(Common.getByteArray("FFE40101DF010111FFE40102DF010122FFEE040133"));

            Assert.Equal(2, groups.Length);
            Assert.Equal("02", groups[1]["unencrypted"]["FFE4"]);
            Assert.Equal("22", groups[1]["unencrypted"]["DF01"]);
            Assert.Equal("33", groups[1]["unencrypted"]["FFEE04"]);
            Assert.Empty(Common.processTLVByFFE4(null));
        }

        [Fact]
        public void IdgErrorCarriesTheStatus()
        {
            // For status 0x0A the code is 0x030A: the status byte sits in the low byte beneath
            // 0x03.
            Assert.Equal((RETURN_CODE)0x030A, Common.getIDGError(0x00, 0x0A));
            Assert.Equal("IDG status 0x0A", errorCode.getErrorString(Common.getIDGError(0x00, 0x0A)));
            Assert.Equal("Device error 0xF201", errorCode.getErrorString((RETURN_CODE)0xF201));
        }

        [Fact]
        public void HexTextIsReadInEitherCaseAndRejectedWhenInvalid()
        {
            Assert.Equal(new byte[] { 0x02, 0x53, 0x1A }, Common.getByteArray("02531a"));
            // An invalid hex digit or an odd number of digits gives an empty array rather than an
            // exception.
            Assert.Empty(Common.getByteArray("0G"));
            Assert.Empty(Common.getByteArray("123"));
            // 30 is 0x1E, written as two bytes with the low byte first.
            Assert.Equal("1E00", Common.getTimeout(30));
        }
    }
}
