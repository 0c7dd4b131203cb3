// Base of the tests that run against the stand-in reader: starts it on a free port and connects the library to it.
using System;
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
            IDT_Device.ip_closeSocket(reader.Address, type, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_VIVOTECH);
            reader.Dispose();
        }
    }
}
