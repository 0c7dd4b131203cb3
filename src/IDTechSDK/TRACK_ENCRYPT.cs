// Bits of the encrypted/hash status byte of a swipe.
namespace IDTechSDK
{
    public enum TRACK_ENCRYPT : byte
    {
        _1_ANSITrack1Encrypt = 0x01,
        _2_ANSITrack2Encrypt = 0x02,
        _4_ANSITrack3Encrypt = 0x04,
        _8_TrackHashExist = 0x08,
        _16_TrackHashExist = 0x10,
        _32_TrackHashExist = 0x20,
        _64_Datablock = 0x40,
        _128_IPAD = 0x80,
    }
}
