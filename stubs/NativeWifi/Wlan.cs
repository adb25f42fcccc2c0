// A plain stand-in for the Managed Wifi API (namespace NativeWifi), written for this project: the
// Windows WLAN service is not on this machine. It holds only the members that the agent's
// WirelessNetwork calls. There are no wireless networks here: a WlanClient has no interfaces.
using System;

namespace NativeWifi
{
    public static class Wlan
    {
        [Flags]
        public enum WlanGetAvailableNetworkFlags
        {
            None = 0,
            IncludeAllAdhocProfiles = 0x00000001,
            IncludeAllManualHiddenProfiles = 0x00000002
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public struct WlanAvailableNetwork
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
        }

        public struct WlanConnectionAttributes
        {
            public WlanAssociationAttributes wlanAssociationAttributes;
        }
    }

    public class WlanClient
    {
        public class WlanInterface
        {
            private WlanInterface()
            {
            }

            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get { throw new NotSupportedException("no wireless interface"); }
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
            {
                throw new NotSupportedException("no wireless interface");
            }
        }

        public WlanInterface[] Interfaces
        {
            get { return new WlanInterface[0]; }
        }
    }
}
