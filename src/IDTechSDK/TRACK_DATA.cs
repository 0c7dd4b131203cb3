// Bits of the track-data byte of a swipe: which clear tracks follow.
namespace IDTechSDK
{
    public enum TRACK_DATA : byte
    {
        _1_ANSITrack1Exist = 0x01,
        _2_ANSITrack2Exist = 0x02,
        _4_ANSITrack3Exist = 0x04,
    }
}
