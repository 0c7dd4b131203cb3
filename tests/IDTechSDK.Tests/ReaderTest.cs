// Base of the tests that run against the stand-in reader: starts it on a free port and connects the library to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IDTechSDK;
using Xunit;
using StandIn = ReaderStandIn.ReaderStandIn;

namespace IDTechSDK.Tests
{
    public abstract class ReaderTest : IDisposable
    {
        protected readonly StandIn reader = new StandIn(0);
        readonly IDT_DEVICE_Types type;

        protected ReaderTest(IDT_DEVICE_Types type, DEVICE_PROTOCOL_Types protocol = DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH)
        {
            this.type = type;
            Assert.Equal(RETURN_CODE.RETURN_CODE_DO_SUCCESS, IDT_Device.SharedController.ip_connectToSocket(reader.Address, false, type, protocol));
        }

        public void Dispose()
        {
            IDT_Device.setCallback(null);
            // A card-removal listener left running stops.
            IDT_Device._ledStatus = 0;
            IDT_Device.ip_closeSocket(reader.Address, type, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            reader.Dispose();
        }
    }

    /// <summary>
    /// Collects what reaches the application's callback registered on IDT_Device.
    /// </summary>
    public class Callbacks
    {
        readonly List<Tuple<DeviceState, byte[], IDTTransactionData, EMV_Callback, RETURN_CODE>> seen = new List<Tuple<DeviceState, byte[], IDTTransactionData, EMV_Callback, RETURN_CODE>>();

        public Callbacks()
        {
            IDT_Device.setCallback((type, state, data, card, emv, rc, ip) =>
            {
                lock (seen)
                {
                    seen.Add(Tuple.Create(state, data, card, emv, rc));
                }
            });
        }

        /// <summary>
        /// The first callback of that state (and result code) not taken yet, waiting up to ms;
        /// null if none came.
        /// </summary>
        public Tuple<DeviceState, byte[], IDTTransactionData, EMV_Callback, RETURN_CODE> WaitFor(DeviceState state, int ms = 5000, Func<RETURN_CODE, bool> rc = null)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            do
            {
                lock (seen)
                {
                    var found = seen.FirstOrDefault(s => s.Item1 == state && (rc == null || rc(s.Item5)));
                    if (found != null)
                    {
                        seen.Remove(found);
                        return found;
                    }
                }
                Thread.Sleep(20);
            }
            while (DateTime.Now < end);
            return null;
        }
    }
}
