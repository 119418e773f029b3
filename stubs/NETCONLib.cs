// Stand-in for Windows' network connections and Internet Connection Sharing (hnetcfg, imported as
// NETCONLib), for running the program on Linux. The connections are this machine's network
// interfaces and the hosted network's virtual adapter, which is there while the hosted network of
// the WLAN stand-in (stubs/wlanapi.c) is enabled, and connected while it is active. Sharing is
// kept per connection for the life of the process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace NETCONLib
{
    public enum tagNETCON_MEDIATYPE { NCM_LAN = 3 }

    public enum tagNETCON_STATUS { NCS_DISCONNECTED = 0, NCS_CONNECTED = 2 }

    public enum tagSHARINGCONNECTIONTYPE { ICSSHARINGTYPE_PUBLIC = 0, ICSSHARINGTYPE_PRIVATE = 1 }

    public interface INetConnection { }

    public interface INetConnectionProps
    {
        string Name { get; }
        string DeviceName { get; }
        tagNETCON_MEDIATYPE MediaType { get; }
        tagNETCON_STATUS Status { get; }
    }

    public interface INetSharingConfiguration
    {
        bool SharingEnabled { get; }
        void EnableSharing(tagSHARINGCONNECTIONTYPE Type);
        void DisableSharing();
    }

    public interface INetSharingEveryConnectionCollection : IEnumerable
    {
        int Count { get; }
    }

    class NetConnection : INetConnection, INetConnectionProps, INetSharingConfiguration
    {
        static readonly Dictionary<string, tagSHARINGCONNECTIONTYPE> sharing = new Dictionary<string, tagSHARINGCONNECTIONTYPE>();

        public string Name { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Every connection reports NCM_LAN in this stub, whatever the interface is, while the
        /// Windows property gives each connection's real media type.
        /// </summary>
        public tagNETCON_MEDIATYPE MediaType { get { return tagNETCON_MEDIATYPE.NCM_LAN; } }
        public tagNETCON_STATUS Status { get; set; }

        public bool SharingEnabled
        {
            get { lock (sharing) return sharing.ContainsKey(Name); }
        }

        /// <summary>
        /// Only records the type in a process-wide dictionary keyed by Name and logs to standard
        /// error; the Windows call turns on Internet Connection Sharing for the connection, while
        /// here nothing is routed and nothing survives the process.
        /// </summary>
        public void EnableSharing(tagSHARINGCONNECTIONTYPE Type)
        {
            lock (sharing) sharing[Name] = Type;
            Console.Error.WriteLine("NETCONLib stand-in: sharing enabled on " + Name + " as " + Type);
        }

        public void DisableSharing()
        {
            lock (sharing) sharing.Remove(Name);
            Console.Error.WriteLine("NETCONLib stand-in: sharing disabled on " + Name);
        }
    }

    class NetConnectionCollection : List<INetConnection>, INetSharingEveryConnectionCollection { }

    public class NetSharingManagerClass
    {
        [DllImport("wlanapi")]
        static extern uint WlanOpenHandle(uint dwClientVersion, IntPtr pReserved, out uint pdwNegotiatedVersion, out IntPtr phClientHandle);
        [DllImport("wlanapi")]
        static extern uint WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);
        [DllImport("wlanapi")]
        static extern void WlanFreeMemory(IntPtr pMemory);
        [DllImport("wlanapi")]
        static extern uint WlanHostedNetworkQueryStatus(IntPtr hClientHandle, out IntPtr ppStatus, IntPtr pvReserved);

        // The hosted network's state: 0 unavailable, 1 idle, 2 active.
        static int HostedNetworkState()
        {
            uint version;
            IntPtr handle, status;
            int state = 0;
            if (WlanOpenHandle(2, IntPtr.Zero, out version, out handle) != 0)
                return state;
            if (WlanHostedNetworkQueryStatus(handle, out status, IntPtr.Zero) == 0)
            {
                state = Marshal.ReadInt32(status);
                WlanFreeMemory(status);
            }
            WlanCloseHandle(handle, IntPtr.Zero);
            return state;
        }

        public INetSharingEveryConnectionCollection EnumEveryConnection
        {
            get
            {
                NetConnectionCollection connections = new NetConnectionCollection();
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    connections.Add(new NetConnection
                    {
                        Name = nic.Name,
                        DeviceName = nic.Description,
                        Status = nic.OperationalStatus == OperationalStatus.Up ? tagNETCON_STATUS.NCS_CONNECTED : tagNETCON_STATUS.NCS_DISCONNECTED
                    });
                }
                int state = HostedNetworkState();
                if (state != 0)
                {
                    connections.Add(new NetConnection
                    {
                        Name = "Hosted Network",
                        DeviceName = "Microsoft Virtual WiFi Miniport Adapter",
                        Status = state == 2 ? tagNETCON_STATUS.NCS_CONNECTED : tagNETCON_STATUS.NCS_DISCONNECTED
                    });
                }
                return connections;
            }
        }

        public INetConnectionProps get_NetConnectionProps(INetConnection pNetConnection)
        {
            return (INetConnectionProps)pNetConnection;
        }

        public INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection pNetConnection)
        {
            return (INetSharingConfiguration)pNetConnection;
        }
    }
}
