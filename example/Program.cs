// The library's example: connects to the reader at host:port, pings it, reads its serial number and waits for one swipe.
using System;
using System.Threading;
using IDTechSDK;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // With no argument the reader is looked for at this local address; an argument must
            // take the same "host:port" form, which ip_connectToSocket passes on unchanged.
            string ip = args.Length > 0 ? args[0] : "127.0.0.1:5000";
            RETURN_CODE rt = IDT_Device.SharedController.ip_connectToSocket(ip, false, IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            Console.WriteLine("Connect " + ip + ": " + rt);
            // Any code other than success ends the program with exit code 1 before a device
            // command is sent.
            if (rt != RETURN_CODE.RETURN_CODE_DO_SUCCESS)
            {
                return 1;
            }

            Console.WriteLine("Ping: " + VP8800_device.IDTech_device.device_pingDevice(""));

            string serial = "";
            rt = VP8800_config.IDTech_config.config_getSerialNumber(ref serial, "");
            Console.WriteLine("Serial number: " + serial + " (" + rt + ")");

            // Main blocks on this event until one of the three swipe callbacks below sets it; each
            // of them sets it, so exactly one outcome releases the wait.
            ManualResetEvent done = new ManualResetEvent(false);
            rt = UniPayI_V_msr.IDTech_msr.msr_startMSRSwipe(30, "",
                card =>
                {
                    Console.WriteLine("Track 1: " + card.msr_track1);
                    Console.WriteLine("Track 2: " + card.msr_track2);
                    Console.WriteLine("Track 3: " + card.msr_track3);
                    done.Set();
                },
                () => { Console.WriteLine("No swipe in time"); done.Set(); },
                (code, card) => { Console.WriteLine("Swipe not readable: " + code); done.Set(); });
            Console.WriteLine("Swipe a card (" + rt + ")");
            // The wait ends after 35000 ms even if no callback fired, so the link is always closed
            // before Main returns 0.
            done.WaitOne(35000);

            IDT_Device.ip_closeSocket(ip, IDT_DEVICE_Types.IDT_DEVICE_UNIPAYIV, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            return 0;
        }
    }
}
