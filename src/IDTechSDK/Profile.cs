// The register of open device links: finds, pauses and closes the IDTechComm of a device.
using System.Collections.Generic;

namespace IDTechSDK
{
    public static class Profile
    {
        static readonly List<IDTechComm> comms = new List<IDTechComm>();
        static readonly object commLock = new object();

        /// <summary>
        /// Registers a link, closing the one it replaces (same device type and address).
        /// </summary>
        internal static void register(IDTechComm comm)
        {
            lock (commLock)
            {
                foreach (IDTechComm replaced in comms.FindAll(c => c.IP == comm.IP && c.getDeviceType() == comm.getDeviceType()))
                {
                    replaced.close();
                    comms.Remove(replaced);
                }
                comms.Add(comm);
            }
        }

        /// <summary>
        /// The open link of a device type at ip; "" or null means the current device's address,
        /// then any open link of that type. Every link is TCP, so the interface kind named does not
        /// narrow the search. A type with no open link gives null.
        /// </summary>
        public static IDTechComm getComm(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip = "")
        {
            bool anyAddress = string.IsNullOrEmpty(ip);
            if (anyAddress)
            {
                ip = IDT_Device._ip;
            }
            lock (commLock)
            {
                IDTechComm found = comms.Find(c => c.getDeviceType() == type && c.IP == ip);
                if (found == null && anyAddress)
                {
                    found = comms.Find(c => c.getDeviceType() == type);
                }
                return found;
            }
        }

        public static void pauseListen(IDTechComm comm)
        {
            if (comm != null)
            {
                comm.pauseListen(true);
            }
        }

        public static void resumeListen(IDTechComm comm)
        {
            if (comm != null)
            {
                comm.resumeListen();
            }
        }

        public static void closeDevice(IDT_DEVICE_Types type, DEVICE_INTERFACE_Types connection, string ip = "")
        {
            IDTechComm comm = getComm(type, connection, ip);
            if (comm != null)
            {
                unregister(comm);
            }
        }

        /// <summary>
        /// Closes every link; they stay known so that discoverDevice can open them again.
        /// </summary>
        public static void closeAllDevices()
        {
            lock (commLock)
            {
                foreach (IDTechComm comm in comms)
                {
                    comm.close();
                }
            }
        }

        internal static void unregister(IDTechComm comm)
        {
            lock (commLock)
            {
                comms.Remove(comm);
            }
            comm.close();
        }

        /// <summary>
        /// Opens again every link that has been closed, e.g. after the reader rebooted.
        /// </summary>
        public static void discoverDevice()
        {
            lock (commLock)
            {
                foreach (IDTechComm comm in comms)
                {
                    if (!comm.isConnected())
                    {
                        comm.connect();
                    }
                }
            }
        }

        /// <summary>
        /// A SecureMag head needs no set-up over a TCP link.
        /// </summary>
        public static void initSecureMag()
        {
        }
    }
}
