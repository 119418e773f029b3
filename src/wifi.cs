/*
 * Controls a Windows hosted Wi-Fi network through wlanapi.dll, turns on Internet Connection
 * Sharing through the NETCONLib COM types, and adds helpers for a machine key, AES string
 * encryption, DNS-based adapter picking and traffic counting. StartAP opens a native client handle
 * into the shared field handle, and GetWifiStatus and StopAP then use that handle, so StartAP has
 * to run before either of them. ShareConnection calls GetDnsOKAdapterNames to find the upstream
 * connection. It enables public sharing on that connection and private sharing on the virtual
 * miniport adapter. GetSN goes through GetCPUSerialNumber and GetMd5Hash, and GetShareFlow keeps
 * lastFlow between calls to turn byte totals into a per-call rate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Runtime.InteropServices;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Diagnostics;
using NETCONLib;

namespace PlatformInvoke
{
    /// <summary>
    /// Instance state (handle, lastFlow, ShareAdapterName, bExistMiniWifiAdapter) lives on the
    /// object, so the same instance has to be used for StartAP, GetWifiStatus, StopAP and
    /// successive GetShareFlow calls.
    /// </summary>
    class wifi
    {
        // 无线网卡的API函数
        private const int WLAN_API_VERSION_2_0 = 2;
        /// <summary>
        /// The wlanapi calls here return a Win32 error code, and each result is compared with this
        /// value to detect success.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Holds 6, the IP protocol number assigned to TCP.
        /// </summary>
        private const byte NAT_PROTOCOL_TCP = 6;

        public bool bSwitchOn;
        public bool bAutoShare;

        /// <summary>
        /// Members take their positions 0 to 3, so their order must stay as written.
        /// </summary>
        public enum WlanOpcodeValueType
        {
            QueryOnly,
            SetByGroupPolicy,
            SetByUser,
            Invalid
        }
        /// <summary>
        /// The sequential Unicode layout is 16 bytes of Guid, 256 UTF-16 characters (512 bytes) and
        /// a 4-byte enum, 532 bytes in all. The list constructor steps through the native buffer in
        /// units of that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_INTERFACE_INFO
        {
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string strInterfaceDescription;
            public WLAN_INTERFACE_STATE isState;
        }

        /// <summary>
        /// Built by reading the native buffer field by field instead of one PtrToStructure call,
        /// because the item array's length is only known from the header.
        /// </summary>
        public struct WLAN_INTERFACE_INFO_LIST
        {
            public int dwNumberofItems;
            public int dwIndex;
            public WLAN_INTERFACE_INFO[] InterfaceInfo;

            public WLAN_INTERFACE_INFO_LIST(IntPtr pList)
            {
                // The header holds the count at offset 0 and the index at offset 4, and the first
                // item starts at offset 8.
                dwNumberofItems = Marshal.ReadInt32(pList, 0);
                dwIndex = Marshal.ReadInt32(pList, 4);
                InterfaceInfo = new WLAN_INTERFACE_INFO[dwNumberofItems];
                for (int i = 0; i < dwNumberofItems; i++)
                {
                    // Item i lies at 8 + i * 532. For i = 2 that is pList + 1072.
                    IntPtr pItemList = new IntPtr(pList.ToInt64() + i * 532 + 8);
                    InterfaceInfo[i] = (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(pItemList, typeof(WLAN_INTERFACE_INFO));
                }

            }
        }
        /// <summary>
        /// Opens a client handle for the requested API version. The handle is passed to every later
        /// wlanapi call and released by WlanCloseHandle.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        static extern uint WlanOpenHandle(
            uint dwClientVersion,
            IntPtr pReserved,
            out uint pdwNegotiatedVersion,
            out IntPtr phClientHandle);
        [DllImport("wlanapi.dll", SetLastError = true)]
        static extern uint WlanCloseHandle(
            IntPtr hClientHandle,
            IntPtr pReserved);
        [DllImport("wlanapi.dll", SetLastError = true)]
        static extern uint WlanEnumInterfaces(
            IntPtr hClientHandle,
            IntPtr pReserved,
            out IntPtr ppInterfaceList);
        /// <summary>
        /// Releases the buffers that WlanEnumInterfaces and WlanHostedNetworkQueryStatus return. It
        /// must not be called while a pointer into the buffer is still being read.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        static extern void WlanFreeMemory(
            IntPtr pmemory);

        /// <summary>
        /// First hosted-network call in StartAP. It runs before any property is set.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        static extern uint WlanHostedNetworkInitSettings(IntPtr hClientHandle,
                                                        out WlanHostedNetworkReason pFailReason,
                                                        IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern uint WlanHostedNetworkStartUsing(IntPtr hClientHandle,
                                                            out WlanHostedNetworkReason pFailReason,
                                                            IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern uint WlanHostedNetworkStopUsing(IntPtr hClientHandle,
                                                            out WlanHostedNetworkReason pFailReason,
                                                            IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern uint WlanHostedNetworkSetProperty(IntPtr hClientHandle,
                                                            WlanHostedNetworkOpcode OpCode,
                                                            uint dwDataSize,
                                                            IntPtr pvData,
                                                            out WlanHostedNetworkReason pFailReason,
                                                            IntPtr pReserved);

        /// <summary>
        /// The key is marshalled as an ANSI string, so pKeyLength has to be counted in ANSI bytes
        /// by the caller.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern uint WlanHostedNetworkSetSecondaryKey(IntPtr hClientHandle,
                                                                uint pKeyLength,
                                                                [In, MarshalAs(UnmanagedType.LPStr)] String ppucKeyData,
                                                                bool pbIsPassPhrase,
                                                                bool pbPersistent,
                                                                out WlanHostedNetworkReason pFailReason,
                                                                IntPtr pReserved);

        /// <summary>
        /// Returns a pointer to a native status buffer. The caller copies it out and then frees it
        /// with WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll", SetLastError = true)]
        public static extern UInt32 WlanHostedNetworkQueryStatus([In] IntPtr hClientHandle,
                                                            out IntPtr ppWlanHostedNetworkStatus,
                                                            [In, Out] IntPtr pvReserved);


        /// <summary>
        /// Passed as the OpCode integer, so the positions 0 to 3 must keep this order.
        /// </summary>
        public enum WlanHostedNetworkOpcode
        {
            wlan_hosted_network_opcode_connection_settings,
            wlan_hosted_network_opcode_security_settings,
            wlan_hosted_network_opcode_station_profile,
            wlan_hosted_network_opcode_enable
        };
        /// <summary>
        /// The native call writes a plain integer here, which maps to a member by position.
        /// Reordering the members changes how every reason reads.
        /// </summary>
        public enum WlanHostedNetworkReason
        {
            wlan_hosted_network_reason_success,
            wlan_hosted_network_reason_unspecified,
            wlan_hosted_network_reason_bad_parameters,
            wlan_hosted_network_reason_service_shutting_down,
            wlan_hosted_network_reason_insufficient_resources,
            wlan_hosted_network_reason_elevation_required,
            wlan_hosted_network_reason_read_only,
            wlan_hosted_network_reason_persistence_failed,
            wlan_hosted_network_reason_crypt_error,
            wlan_hosted_network_reason_impersonation,
            wlan_hosted_network_reason_stop_before_start,
            wlan_hosted_network_reason_interface_available,
            wlan_hosted_network_reason_interface_unavailable,
            wlan_hosted_network_reason_miniport_stopped,
            wlan_hosted_network_reason_miniport_started,
            wlan_hosted_network_reason_incompatible_connection_started,
            wlan_hosted_network_reason_incompatible_connection_stopped,
            wlan_hosted_network_reason_user_action,
            wlan_hosted_network_reason_client_abort,
            wlan_hosted_network_reason_ap_start_failed,
            wlan_hosted_network_reason_peer_arrived,
            wlan_hosted_network_reason_peer_departed,
            wlan_hosted_network_reason_peer_timeout,
            wlan_hosted_network_reason_gp_denied,
            wlan_hosted_network_reason_service_unavailable,
            wlan_hosted_network_reason_device_change,
            wlan_hosted_network_reason_properties_change,
            wlan_hosted_network_reason_virtual_station_blocking_use,
            wlan_hosted_network_reason_service_available_on_virtual_station
        };

        /// <summary>
        /// Positional values 0 to 7. getStateDescription has one case for each of them.
        /// </summary>
        public enum WLAN_INTERFACE_STATE
        {
            wlan_interface_state_not_ready,
            wlan_interface_state_connected,
            wlan_interface_state_ad_hoc_network_formed,
            wlan_interface_state_disconnecting,
            wlan_interface_state_disconnected,
            wlan_interface_state_associating,
            wlan_interface_state_discovering,
            wlan_interface_state_authenticating
        };

        /// <summary>
        /// Maps each of the eight states to English text. A value outside the enum falls through
        /// the switch and comes back as an empty string.
        /// </summary>
        private string getStateDescription(WLAN_INTERFACE_STATE state)
        {
            string stateDescription = string.Empty;
            switch (state)
            {
                case WLAN_INTERFACE_STATE.wlan_interface_state_not_ready:
                    stateDescription = "not ready to operate";
                    break;
                case WLAN_INTERFACE_STATE.wlan_interface_state_connected:
                    stateDescription = "connected";
                    break;
                case WLAN_INTERFACE_STATE.wlan_interface_state_ad_hoc_network_formed:
                    stateDescription = "first node in an adhoc network";
                    break;
                case WLAN_INTERFACE_STATE.wlan_interface_state_disconnecting:
                    stateDescription = "disconnecting";
                    break;
                case WLAN_INTERFACE_STATE.wlan_interface_state_disconnected:
                    stateDescription = "disconnected";
                    break;
                case WLAN_INTERFACE_STATE.wlan_interface_state_associating:
                    stateDescription = "associating";
                    break;
                case WLAN_INTERFACE_STATE.wlan_interface_state_discovering:
                    stateDescription = "discovering";
                    break;
                case WLAN_INTERFACE_STATE.wlan_interface_state_authenticating:
                    stateDescription = "authenticating";
                    break;
            }
            return stateDescription;
        }
        /// <summary>
        /// Writes one console line per wireless interface, as "description: state". It opens and
        /// closes its own local handle and never touches the shared handle field.
        /// </summary>
        public void EnumerateNICs()
        {
            uint negotiatedVersion = 0;
            IntPtr clientHandle = IntPtr.Zero;
            //打开wifi网卡
            if (WlanOpenHandle(WLAN_API_VERSION_2_0, IntPtr.Zero, out negotiatedVersion, out clientHandle) == ERROR_SUCCESS)
            {
                //得到wifi网卡列表
                IntPtr interfaceList = IntPtr.Zero;
                // When enumeration fails, nothing is printed and only the handle is closed.
                if (WlanEnumInterfaces(clientHandle, IntPtr.Zero, out interfaceList) == ERROR_SUCCESS)
                {
                    // PtrToStructure copies each entry into managed memory, so the native list can
                    // be freed once the loop has finished.
                    WLAN_INTERFACE_INFO_LIST lstInfo = new WLAN_INTERFACE_INFO_LIST(interfaceList);
                    foreach (WLAN_INTERFACE_INFO info in lstInfo.InterfaceInfo)
                        Console.WriteLine(info.strInterfaceDescription + ": " + getStateDescription(info.isState));
                    if (interfaceList != IntPtr.Zero)
                    {
                        WlanFreeMemory(interfaceList);
                    }
                }
                // Runs whether or not enumeration succeeded, so an opened handle is released on
                // both paths.
                WlanCloseHandle(clientHandle, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Zero until StartAP opens it. GetWifiStatus and StopAP both read this value, and StopAP
        /// closes it.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Reads the hosted-network state and copies up to 32 peers into atMacAddr. The return
        /// value is the peer count the native status reports. Any exception, such as a failed query
        /// or an atMacAddr array too short for the peers, is caught and gives
        /// wlan_hosted_network_unavailable with 0.
        /// </summary>
        public uint GetWifiStatus(_WLAN_HOSTED_NETWORK_PEER_STATE[] atMacAddr, out _WLAN_HOSTED_NETWORK_STATE tStatus)
        {
            try
            {
                IntPtr ppWlanHostedNetworkStatus = IntPtr.Zero;

                if (ERROR_SUCCESS != WlanHostedNetworkQueryStatus(handle, out ppWlanHostedNetworkStatus, IntPtr.Zero))
                    throw new InvalidOperationException("Could not query network status");

                // The struct is copied into managed memory before the buffer is freed on the next
                // line, so its fields stay valid afterwards.
                WLAN_HOSTED_NETWORK_STATUS WlanHostedNetworkStatus = (WLAN_HOSTED_NETWORK_STATUS)Marshal.PtrToStructure(ppWlanHostedNetworkStatus, typeof(WLAN_HOSTED_NETWORK_STATUS));
                WlanFreeMemory(ppWlanHostedNetworkStatus);

                tStatus = WlanHostedNetworkStatus.HostedNetworkState;

                // The bound of 32 matches the fixed PeerList size. With 40 reported peers, 32 are
                // copied and 40 is still returned.
                for (int i = 0; i < WlanHostedNetworkStatus.dwNumberOfPeers && i < 32; i++)
                {
                    atMacAddr[i] = WlanHostedNetworkStatus.PeerList[i];
                }

                return WlanHostedNetworkStatus.dwNumberOfPeers;
            }
            catch (Exception)
            {
                tStatus = _WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_unavailable;
                return 0;
            }
        }

        /// <summary>
        /// Marshals as a 36-byte Dot11Ssid followed by a 4-byte peer limit, 40 bytes in total.
        /// </summary>
        public struct WlanHostedNetworkConnectionSettings
        {
            public Dot11Ssid hostedNetworkSSID;
            public uint maxNumberOfPeers;
        };
        // visible wifi dot11ssid
        public struct Dot11Ssid
        {
            /// <summary>
            /// Holds the real SSID byte count. The SSID array after it must hold exactly 32 bytes
            /// for StructureToPtr to accept it.
            /// </summary>
            public uint SSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] SSID;
        };

        // get cpu info
        public string GetSN()
        {
            // The processor ID is XORed byte by byte in a chain: the first byte with the seed 0x9,
            // and each later byte with the already changed byte before it. For "AB" (0x41, 0x42),
            // 0x41 ^ 0x09 = 0x48, then 0x42 ^ 0x48 = 0x0A.
            string sn = GetCPUSerialNumber();
            byte[] inputBytes = Encoding.Default.GetBytes(sn);
            int length = inputBytes.Length;
            byte preInputByte = 0x9;
            for (int i = 0; i < length; i++)
            {
                if (0 != i)
                    preInputByte = inputBytes[i - 1];
                inputBytes[i] = (byte)(inputBytes[i] ^ preInputByte);
            }
            // The XORed bytes are decoded with the ANSI code page and then re-encoded as UTF-8
            // inside GetMd5Hash. The hashed bytes therefore depend on how that code page decodes
            // them.
            string new_input = Encoding.Default.GetString(inputBytes);

            MD5 md5Hash = MD5.Create();
            string snHash = GetMd5Hash(md5Hash, new_input);
            // Keeps the first 16 of the 32 hex digits in groups of four. A digest that starts with
            // "0123456789abcdef" gives "0123-4567-89ab-cdef".
            string ret = snHash.Substring(0, 4);
            ret = ret + "-" + snHash.Substring(4, 4);
            ret = ret + "-" + snHash.Substring(8, 4);
            ret = ret + "-" + snHash.Substring(12, 4);
            return ret;
        }

        /// <summary>
        /// Holds the last GetDnsOKAdapterNames result in its "AdapterNames:name!" form.
        /// </summary>
        public string ShareAdapterName = "";
        /// <summary>
        /// Runs two passes over the connections. It sets private sharing on the first connected
        /// virtual miniport and public sharing on the first connected connection whose name appears
        /// in the DNS-matched adapter list. It returns true only when both passes found a
        /// connection.
        /// </summary>
        public bool ShareConnection(string website)
        {
            bool firstIsOk = false;
            bool secondIsOk = false;

            string adapterName = GetDnsOKAdapterNames(website);
            ShareAdapterName = adapterName;

            // Compared with DeviceName by exact, case-sensitive string equality.
            string miniportName = "Microsoft Virtual WiFi Miniport Adapter";
            NetSharingManagerClass sMgr = new NetSharingManagerClass();
            INetSharingEveryConnectionCollection econns = sMgr.EnumEveryConnection;
            INetConnectionProps props;
            //查找是否存在该名称的虚拟网卡
            foreach (INetConnection conn in econns)
            {
                props = sMgr.get_NetConnectionProps(conn);
                if (props.Status == tagNETCON_STATUS.NCS_CONNECTED)
                {
                    if (props.MediaType == tagNETCON_MEDIATYPE.NCM_LAN//当前连接设备类型为无线本地连接
                        && props.DeviceName == miniportName)
                    {
                        bExistMiniWifiAdapter = true;
                        INetSharingConfiguration netSharingConfig = sMgr.get_INetSharingConfigurationForINetConnection(conn);
                        // Each pass stops at its first match, so a second connected miniport is
                        // left as it is.
                        netSharingConfig.EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
                        firstIsOk = true;
                        break;
                    }
                }
            }

            // The collection is fetched again for the second pass instead of reusing the first
            // enumeration.
            econns = sMgr.EnumEveryConnection;
            foreach (INetConnection conn in econns)
            {
                props = sMgr.get_NetConnectionProps(conn);
                if (props.Status == tagNETCON_STATUS.NCS_CONNECTED)//本地设备
                {
                    // This is a substring test on the whole "AdapterNames:..." string. A
                    // connection named "Ethernet" therefore also matches when only "Ethernet 2"
                    // was listed.
                    if (adapterName.Contains(props.Name))
                    {
                        INetSharingConfiguration netSharingConfig2 = sMgr.get_INetSharingConfigurationForINetConnection(conn);
                        netSharingConfig2.EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
                        secondIsOk = true;
                        break;
                    }
                }
            }

            if (firstIsOk)
            {
                if (secondIsOk)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns sharing off on every connected connection that has it enabled, including
        /// connections that ShareConnection did not configure. Disconnected connections are
        /// skipped.
        /// </summary>
        public void DisableShareConnection()
        {
            NetSharingManagerClass sMgr = new NetSharingManagerClass();
            INetSharingEveryConnectionCollection econns = sMgr.EnumEveryConnection;
            INetConnectionProps props;

            foreach (INetConnection conn in econns)
            {
                props = sMgr.get_NetConnectionProps(conn);
                if (props.Status == tagNETCON_STATUS.NCS_CONNECTED)
                {
                    INetSharingConfiguration netSharingConfig = sMgr.get_INetSharingConfigurationForINetConnection(conn);
                    if (netSharingConfig.SharingEnabled == true)
                    {
                        netSharingConfig.DisableSharing();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the hosted-network setup in a fixed order: open the handle into the shared field,
        /// init settings, enable, connection settings, key, start. When a step returns nonzero,
        /// StopAP runs and that native error code is returned. When the handle can't be opened,
        /// WlanOpenHandle's error code is returned. 0 is returned when every step succeeded.
        /// </summary>
        public uint StartAP(string inputssid, string inputpassword, int input_connnum)
        {
            uint negotiatedVersion = 0;
            // The handle goes into the field, so StopAP and GetWifiStatus can use it after this
            // method returns.
            uint opencode = WlanOpenHandle(WLAN_API_VERSION_2_0, IntPtr.Zero, out negotiatedVersion, out handle);
            if (opencode == ERROR_SUCCESS)
            {
                WlanHostedNetworkReason reason = new WlanHostedNetworkReason();
                uint retcode = WlanHostedNetworkInitSettings(handle, out reason, IntPtr.Zero);
                if (retcode != ERROR_SUCCESS)
                {
                    // Stops, disables and closes the handle before returning the failing step's
                    // code, so a failed start leaves no open handle.
                    StopAP();
                    return retcode;
                }

                bool value = true;
                // Marshal.SizeOf on a bool gives 4, the size of a Win32 BOOL, so the 4-byte
                // WriteInt32 below fills the buffer exactly.
                int size = Marshal.SizeOf(value);
                IntPtr pvData = Marshal.AllocHGlobal(size);
                Marshal.WriteInt32(pvData, 0, 1);
                retcode = WlanHostedNetworkSetProperty(handle, WlanHostedNetworkOpcode.wlan_hosted_network_opcode_enable, (uint)size, pvData, out reason, IntPtr.Zero);
                // The buffer is freed right after the call, whatever its result, so it is not
                // leaked on the failure path either.
                Marshal.FreeHGlobal(pvData);

                if (retcode != ERROR_SUCCESS)
                {
                    StopAP();
                    return retcode;
                }

                // Measured with the same ANSI encoding that GetBytes uses below, so the stored
                // length and the bytes agree.
                int ssid_size = Encoding.Default.GetByteCount(inputssid);
                // Pads with spaces to 32 bytes so that GetBytes fills the 32-byte SSID array that
                // the marshaller expects. SSIDLength keeps the real length, so the padding is not
                // part of the broadcast name. For "Home", 4 is stored and 28 spaces follow.
                int padding = 32 - ssid_size;
                for (int i = 0; i < padding; i++)
                {
                    inputssid += " ";
                }
                WlanHostedNetworkConnectionSettings connectionSettings = new WlanHostedNetworkConnectionSettings();
                // The cast reinterprets negative counts, so -1 becomes 4294967295.
                connectionSettings.maxNumberOfPeers = (uint)input_connnum;
                // Byte count taken before padding.
                connectionSettings.hostedNetworkSSID.SSIDLength = (uint)ssid_size;
                connectionSettings.hostedNetworkSSID.SSID = Encoding.Default.GetBytes(inputssid);
                // Evaluates to 40 here: a 4-byte length, 32 SSID bytes and a 4-byte peer limit.
                int size1 = Marshal.SizeOf(connectionSettings);

                IntPtr pvData1 = Marshal.AllocHGlobal(size1);
                Marshal.StructureToPtr(connectionSettings, pvData1, true);
                retcode = WlanHostedNetworkSetProperty(handle, WlanHostedNetworkOpcode.wlan_hosted_network_opcode_connection_settings, (uint)size1, pvData1, out reason, IntPtr.Zero);
                Marshal.FreeHGlobal(pvData1);
                if (retcode != ERROR_SUCCESS)
                {
                    StopAP();
                    return retcode;
                }

                // The length counts the key's bytes in the ANSI code page, in which the LPStr
                // marshalling sends it, and the trailing NUL. The key is marked as a passphrase, so
                // "12345678" is sent with length 9. The key is persisted.
                uint pKeyLength = (uint)(Encoding.Default.GetByteCount(inputpassword) + 1);
                string ppucKeyData = inputpassword + "\0";
                bool pbIsPassPhrase = true; bool pbPersistent = true;
                retcode = WlanHostedNetworkSetSecondaryKey(handle, pKeyLength, ppucKeyData, pbIsPassPhrase, pbPersistent, out reason, IntPtr.Zero);
                if (retcode != ERROR_SUCCESS)
                {
                    StopAP();
                    return retcode;
                }
                // Starting comes last, after the enable flag, the SSID and the key have been set.
                retcode = WlanHostedNetworkStartUsing(handle, out reason, IntPtr.Zero);
                if (retcode != ERROR_SUCCESS)
                {
                    StopAP();
                    return retcode;
                }
            }
            return opencode;
        }

        /// <summary>
        /// Stops the network, writes the enable flag as 0, and closes the shared handle. Return
        /// codes are ignored, so every step runs even if an earlier one fails. The field keeps the
        /// closed value until StartAP opens a new handle.
        /// </summary>
        public void StopAP()
        {
            WlanHostedNetworkReason reason = new WlanHostedNetworkReason();
            WlanHostedNetworkStopUsing(handle, out reason, IntPtr.Zero);
            bool value = false;
            int size = Marshal.SizeOf(value);
            IntPtr pvData = Marshal.AllocHGlobal(size);
            // The disable flag is the 4-byte value 0, the counterpart of the 1 written in StartAP.
            Marshal.WriteInt32(pvData, 0, 0);
            WlanHostedNetworkSetProperty(handle, WlanHostedNetworkOpcode.wlan_hosted_network_opcode_enable, (uint)size, pvData, out reason, IntPtr.Zero);
            Marshal.FreeHGlobal(pvData);
            WlanCloseHandle(handle, IntPtr.Zero);
        }

        /// <summary>
        /// Based on uint, so the IHV range up to 0xffffffff fits. dot11_phy_type_any is another
        /// name for 0.
        /// </summary>
        public enum _DOT11_PHY_TYPE : uint
        {
            dot11_phy_type_unknown = 0,
            dot11_phy_type_any = dot11_phy_type_unknown,
            dot11_phy_type_fhss = 1,
            dot11_phy_type_dsss = 2,
            dot11_phy_type_irbaseband = 3,
            dot11_phy_type_ofdm = 4,
            dot11_phy_type_hrdsss = 5,
            dot11_phy_type_erp = 6,
            dot11_phy_type_ht = 7,

            /* 
             * When ever a new PHY type is supported we need to update the following three values and add a PHY_TYPE guid.
             * It is very important that the PHY IDs start from 1 and stay sequential since they are used as index internally.
             */

            /* start index for the IHV defined PHY types */
            dot11_phy_type_IHV_start = 0x80000000,

            /* end index for the IHV defined PHY types */
            dot11_phy_type_IHV_end = 0xffffffff
        };

        public enum _WLAN_HOSTED_NETWORK_PEER_AUTH_STATE
        {
            wlan_hosted_network_peer_state_invalid,
            wlan_hosted_network_peer_state_authenticated
        }

        /// <summary>
        /// GetWifiStatus reports wlan_hosted_network_unavailable (0) when the status query fails.
        /// </summary>
        public enum _WLAN_HOSTED_NETWORK_STATE
        {
            wlan_hosted_network_unavailable,
            wlan_hosted_network_idle,
            wlan_hosted_network_active
        }

        /// <summary>
        /// Six MAC bytes stored inline in the enclosing structure.
        /// </summary>
        public struct _DOT11_MAC_ADDRESS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] ucDot11MacAddress;
        }

        /// <summary>
        /// Marshals as 6 MAC bytes, 2 bytes of alignment, then a 4-byte enum, 12 bytes per peer.
        /// </summary>
        public struct _WLAN_HOSTED_NETWORK_PEER_STATE
        {
            public _DOT11_MAC_ADDRESS PeerMacAddress;
            public _WLAN_HOSTED_NETWORK_PEER_AUTH_STATE PeerAuthState;
        }

        /// <summary>
        /// PeerList is a fixed array of 32 entries. Only the first dwNumberOfPeers of them describe
        /// connected peers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_HOSTED_NETWORK_STATUS
        {
            public _WLAN_HOSTED_NETWORK_STATE HostedNetworkState;
            public Guid IPDeviceID;
            public _DOT11_MAC_ADDRESS wlanHostedNetworkBSSID;
            public _DOT11_PHY_TYPE dot11PhyType;
            public UInt32 ulChannelFrequency;
            public UInt32 dwNumberOfPeers;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public _WLAN_HOSTED_NETWORK_PEER_STATE[] PeerList;
        }

        /// <summary>
        /// Starts as true. In the shown code, ShareConnection assigns true when it finds the
        /// miniport.
        /// </summary>
        public bool bExistMiniWifiAdapter = true;

        #region 共享网络部分 （一）

        public enum SHARINGCONNECTION_ENUM_FLAGS
        {
            /// <summary>
            /// Flag values that can be combined with bitwise OR.
            /// </summary>
            ICSSC_DEFAULT = 0x0,
            ICSSC_ENABLED = 0x1
        }

        #endregion

        /// <summary>
        /// Produces 32 lowercase hex digits from the UTF-8 bytes of input. GetSN and VerifyMd5Hash
        /// build on it.
        /// </summary>
        public string GetMd5Hash(MD5 md5Hash, string input)
        {
            // Convert the input string to a byte array and compute the hash. 
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes 
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data  
            // and format each one as a hexadecimal string. 
            for (int i = 0; i < data.Length; i++)
            {
                // Writes two lowercase digits with a leading zero, so the byte 10 becomes "0a".
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string. 
            return sBuilder.ToString();
        }

        // Verify a hash against a string. 
        public bool VerifyMd5Hash(MD5 md5Hash, string input, string hash)
        {
            // Hash the input. 
            string hashOfInput = GetMd5Hash(md5Hash, input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            // The comparison ignores case, so an uppercase digest of the same input also matches.
            if (0 == comparer.Compare(hashOfInput, hash))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Empty input throws ArgumentNullException just as null does. The Aes key setter accepts
        /// only 16, 24 or 32 bytes, and the IV must be 16 bytes. Under the default CBC mode with
        /// PKCS7 padding, the UTF-8 text grows to the next multiple of 16, so 5 bytes give 16 and
        /// 16 bytes give 32.
        /// </summary>
        public byte[] EncryptStringToBytes_Aes(string plainText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            byte[] encrypted;

            // Create an Aes object
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (System.IO.MemoryStream msEncrypt = new System.IO.MemoryStream())
                {
                    // The StreamWriter writes UTF-8 without a byte order mark, and
                    // DecryptStringFromBytes_Aes reads the text back with StreamReader.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (System.IO.StreamWriter swEncrypt = new System.IO.StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // This line sits outside the writer's using block. Disposing the writer
                        // flushes the CryptoStream and writes the final padded block, and reading
                        // the array earlier would miss that block.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }
        /// <summary>
        /// Reverses EncryptStringToBytes_Aes and needs the same key and IV. A wrong key or IV
        /// either throws a CryptographicException when the padding is removed or returns garbled
        /// text.
        /// </summary>
        public string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] Key, byte[] IV)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");
            if (Key == null || Key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("IV");

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            // Create an Aes object
            // with the specified key and IV.
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.IV = IV;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for decryption.
                using (System.IO.MemoryStream msDecrypt = new System.IO.MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (System.IO.StreamReader srDecrypt = new System.IO.StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
        /// <summary>
        /// Returns the ProcessorId of the first Win32_Processor instance. When WMI returns no
        /// instances, the fixed default string is returned instead.
        /// </summary>
        public string GetCPUSerialNumber()
        {
            String sn = "AABBCCDDEEFF112233445566";
            ManagementClass mc = new ManagementClass("Win32_Processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                sn = mo["ProcessorId"].ToString();
                break;
            }
            return sn;
        }

        /// <summary>
        /// Binds to the wide-character DnsQuery_W. The name is passed by reference as VBByRefStr.
        /// </summary>
        [DllImport("dnsapi", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern int DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)] ref String pszName, QueryTypes wType, QueryOptions options, int aipServers, ref IntPtr ppQueryResults, int pReserved);

        private struct MXRecord { public IntPtr pNext; public string pName; public Int16 wType; public Int16 wDataLength; public Int32 flags; public Int32 dwTtl; public Int32 dwReserved; public IntPtr pNameExchange; public Int16 wPreference; public Int16 Pad; }
        private enum QueryOptions
        {
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 1,
            DNS_QUERY_BYPASS_CACHE = 8,
            DNS_QUERY_DONT_RESET_TTL_VALUES = 0x100000,
            DNS_QUERY_NO_HOSTS_FILE = 0x40,
            DNS_QUERY_NO_LOCAL_NAME = 0x20,
            DNS_QUERY_NO_NETBT = 0x80,
            DNS_QUERY_NO_RECURSION = 4,
            DNS_QUERY_NO_WIRE_QUERY = 0x10,
            DNS_QUERY_RESERVED = -16777216,
            DNS_QUERY_RETURN_MESSAGE = 0x200,
            DNS_QUERY_STANDARD = 0,
            DNS_QUERY_TREAT_AS_FQDN = 0x1000,
            DNS_QUERY_USE_TCP_ONLY = 2,
            DNS_QUERY_WIRE_ONLY = 0x100
        }
        private enum QueryTypes
        {
            /// <summary>
            /// 15 is the DNS record type number for MX.
            /// </summary>
            DNS_TYPE_MX = 15
        }
        /// <summary>
        /// Frees a record list that DnsQuery returned.
        /// </summary>
        [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Auto, SetLastError = true)]
        static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);
        /// <summary>
        /// An address count followed by a single inline IPv4 address.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct IP4_ARRAY
        {
            public UInt32 AddrCount;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U4, SizeConst = 1)]
            public UInt32[] AddrArray;
        }
        /// <summary>
        /// Members take sequential values from 0, so their order must not change.
        /// </summary>
        private enum DNS_CONFIG_TYPE
        {
            // String configuration types.
        
            DnsConfigPrimaryDomainName_W = 0,
        
            DnsConfigPrimaryDomainName_A,
        
            DnsConfigPrimaryDomainName_UTF8,
        
            DnsConfigAdapterDomainName_W,
        
            DnsConfigAdapterDomainName_A,
        
            DnsConfigAdapterDomainName_UTF8,
        
            DnsConfigDnsServerList,
        
            DnsConfigSearchList,
        
            DnsConfigAdapterInfo,
        
            DnsConfigPrimaryHostNameRegistrationEnabled,
        
            DnsConfigAdapterHostNameRegistrationEnabled,

            DnsConfigAddressRegistrationMaxCount,

            // GetParam-only types.
        
            DnsConfigHostName_W,
        
            DnsConfigHostName_A,
        
            DnsConfigHostName_UTF8,
        
            DnsConfigFullHostName_W,
        
            DnsConfigFullHostName_A,
        
            DnsConfigFullHostName_UTF8,
        };

        /// <summary>
        /// Runs nslookup for the site and collects each adapter that has a configured DNS server
        /// whose address text appears in nslookup's output. The result looks like
        /// "AdapterNames:Wi-Fi!Ethernet!". An adapter with two matching DNS servers is listed
        /// twice.
        /// </summary>
        public string GetDnsOKAdapterNames(string website)
        {
            string adapterNames = "AdapterNames:";
            string nslookupOutput = "init value";
            Process p = new Process();
            p.StartInfo.FileName = "nslookup.exe";
            // Quotes are stripped and the whole value is wrapped in one pair of quotes, so the
            // site reaches nslookup as a single argument. Null becomes "".
            p.StartInfo.Arguments = "\"" + (website ?? "").Replace("\"", "") + "\"";

            p.StartInfo.UseShellExecute = false;//不应用Shell启动进程。      
            p.StartInfo.RedirectStandardInput = true;//重定向输入流。      
            p.StartInfo.RedirectStandardOutput = true;//重定向输出流。 
            p.StartInfo.RedirectStandardError = true;//重定向错误流。      
            p.StartInfo.CreateNoWindow = true;//不创建窗口。    
            try
            {
                if (p.Start())
                {
                    // Blocks until nslookup closes its output. If the start fails or throws,
                    // nslookupOutput stays "init value" and only adapters whose DNS address appears
                    // in that text can match.
                    nslookupOutput = p.StandardOutput.ReadToEnd();//获取解析结果
                }
            }
            catch
            {
            }
            finally
            {
                // Releases the Process object whether the start succeeded, failed or threw.
                if (p != null) p.Close();
            }

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in nics)
            {
                IPInterfaceProperties iface = adapter.GetIPProperties();
                int count = iface.DnsAddresses.Count;
                for (int i = 0; i < count; i++)
                {
                    string dns = iface.DnsAddresses[i].ToString();
                    if(nslookupOutput.Contains(dns))
                    {
                        adapterNames = adapterNames + adapter.Name + "!";
                    }

                }                
            }

            return adapterNames;
        }

        /// <summary>
        /// Sums the IPv4 bytes received and sent on each adapter whose description contains the
        /// miniport name. flow gets that total, and speed gets the growth since the previous call
        /// in bits. With several matching adapters, the last one wins.
        /// </summary>
        public void GetShareFlow(ref double flow, ref double speed)
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in nics)
            {
                string name = adapter.Description;
                if (name.Contains("Virtual WiFi Miniport Adapter"))
                {
                    flow = adapter.GetIPv4Statistics().BytesReceived + adapter.GetIPv4Statistics().BytesSent;
                    // With flow = 1000 and lastFlow = 600, speed is 400 * 8 = 3200 bits since the
                    // previous call.
                    speed = ( flow - lastFlow ) * 8;
                    lastFlow = flow;
                }
            }
        }

        /// <summary>
        /// Starts at 0, so the first GetShareFlow call reports the whole byte total times 8 as its
        /// speed.
        /// </summary>
        public double lastFlow = 0;
        /// <summary>
        /// Returns true if the name resolves. Any exception, including one for a null name, gives
        /// false.
        /// </summary>
        public bool DnsTest(string website)
        {
            try
            {
                Dns.GetHostEntry(website);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Looks for the miniport by device name without checking connection status, unlike
        /// ShareConnection. A disconnected miniport still counts as found.
        /// </summary>
        public bool FindMiniWifiAdapter()
        {
            NetSharingManagerClass sMgr = new NetSharingManagerClass();
            INetSharingEveryConnectionCollection econns = sMgr.EnumEveryConnection;
            INetConnectionProps props;
            string miniportName = "Microsoft Virtual WiFi Miniport Adapter";
            //查找是否存在该名称的虚拟网卡
            int count = econns.Count;
            IEnumerator enumerator = econns.GetEnumerator();
            enumerator.Reset();
            // The loop ends at Count entries or when MoveNext reports the end, whichever comes
            // first.
            for (int i = 0; i < count; i++)
            {
                if (enumerator.MoveNext() == false)
                    break;
                INetConnection conn = (INetConnection)enumerator.Current;
                props = sMgr.get_NetConnectionProps(conn);
                if (props.MediaType == tagNETCON_MEDIATYPE.NCM_LAN//当前连接设备类型为无线本地连接
                    && props.DeviceName == miniportName)
                {
                    return true;
                }
            }
            return false;
        }
    }


}
