/*
 * Describes the machine's network interfaces and decides whether the active connection is Wi-Fi.
 * NetInterface holds an interface's name and type, built either from a live NetworkInterface or
 * from a name plus the type's enum name as text. A NetInterfaceSet is created only through
 * NewNetInterfaceSet, which loads interfaces into a name-keyed dictionary and records a primary
 * one: the first that is up and has a gateway. IsWifiActive uses this to report whether that
 * primary interface is 802.11 wireless, and answers false on any load error.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net.NetworkInformation;
using log4net;

namespace Selrinor
{
    public class NetInterface
    {
        private string name;
        private NetworkInterfaceType interfaceType;

        public NetInterface(NetworkInterface theNetworkInterface)
        {
            this.name = theNetworkInterface.Name;
            this.interfaceType = theNetworkInterface.NetworkInterfaceType;
        }

        /// <summary>
        /// Finds the type by comparing the description with each listed enum value's name, such as
        /// "Ethernet". The match is case-sensitive, and a description with no match leaves the type
        /// Unknown.
        /// </summary>
        public NetInterface(string theName, string theNetworkInterfaceTypeDescription)
        {
            this.name = theName;
            this.interfaceType = NetworkInterfaceType.Unknown;
            foreach (NetworkInterfaceType nit in allTypes) {
                if (nit.ToString().Equals(theNetworkInterfaceTypeDescription)) {
                    this.interfaceType = nit;
                    break;
                }
            }
        }

        public string Name {
            get {
                return this.name;
            }
        }

        public NetworkInterfaceType InterfaceType {
            get {
                return this.interfaceType;
            }
        }

        public bool IsWifi()
        {
            return this.interfaceType.Equals(NetworkInterfaceType.Wireless80211);
        }

        /// <summary>
        /// Two instances are equal when both their name and their type match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is NetInterface)) {
                return false;
            }
            NetInterface other = obj as NetInterface;
            return other.Name.Equals(this.name) && other.interfaceType.Equals(this.interfaceType);
        }

        /// <summary>
        /// Hashes only the name, which stays consistent with Equals because equal instances share a
        /// name.
        /// </summary>
        public override int GetHashCode()
        {
            return this.name.GetHashCode();
        }

        public override string ToString()
        {
            return "NetInterface: name=" + this.Name + ";type=" + this.InterfaceType + ";IsWifi=" + this.IsWifi().ToString();
        }

        /// <summary>
        /// Lookup table for the string constructor; only the enum values listed here can be matched
        /// by name.
        /// </summary>
        private static List<NetworkInterfaceType> allTypes = new List<NetworkInterfaceType>(new NetworkInterfaceType[] {
            NetworkInterfaceType.AsymmetricDsl,
            NetworkInterfaceType.Atm,
            NetworkInterfaceType.BasicIsdn,
            NetworkInterfaceType.Ethernet,
            NetworkInterfaceType.Ethernet3Megabit,
            NetworkInterfaceType.FastEthernetFx,
            NetworkInterfaceType.FastEthernetT,
            NetworkInterfaceType.Fddi,
            NetworkInterfaceType.GenericModem,
            NetworkInterfaceType.GigabitEthernet,
            NetworkInterfaceType.HighPerformanceSerialBus,
            NetworkInterfaceType.IPOverAtm,
            NetworkInterfaceType.Isdn,
            NetworkInterfaceType.Loopback,
            NetworkInterfaceType.MultiRateSymmetricDsl,
            NetworkInterfaceType.Ppp,
            NetworkInterfaceType.PrimaryIsdn,
            NetworkInterfaceType.RateAdaptDsl,
            NetworkInterfaceType.Slip,
            NetworkInterfaceType.SymmetricDsl,
            NetworkInterfaceType.TokenRing,
            NetworkInterfaceType.Tunnel,
            NetworkInterfaceType.Unknown,
            NetworkInterfaceType.VeryHighSpeedDsl,
            NetworkInterfaceType.Wireless80211
        });
    }

    public class NetInterfaceSet
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Answers false when the interfaces cannot be loaded or when no primary interface was
        /// found.
        /// </summary>
        public static bool IsWifiActive()
        {
            bool ret = false;
            FError e = null;
            NetInterfaceSet ifs = NewNetInterfaceSet(ref e);
            if (ifs == null) {
                log.Error("error getting network interface set: " + e);
            } else {
                ret = ifs.GetPrimaryInterface() != null && ifs.GetPrimaryInterface().IsWifi();
            }
            return ret;
        }

        public static NetInterfaceSet NewNetInterfaceSet(ref FError error)
        {
            return new NetInterfaceSet().Init(ref error);
        }

        private string primaryNetworkInterfaceName = null;
        private Dictionary<string, NetInterface> networkInterfacesByName = new Dictionary<string, NetInterface>();

        private NetInterfaceSet()
        {
        }
        /// <summary>
        /// Returns this on success so that NewNetInterfaceSet yields null on failure.
        /// </summary>
        private NetInterfaceSet Init(ref FError error)
        {
            if (!this.Load(ref error)) {
                return null;
            }
            return this;
        }

        public string GetErrorDomain()
        {
            return "SelrinorNetworkInterfaceSetErrorDomain";
        }

        public NetInterface GetPrimaryInterface()
        {
            if (this.primaryNetworkInterfaceName == null) {
                return null;
            }
            // The primary name is set only after its interface has been added to the dictionary,
            // so this lookup finds it.
            return networkInterfacesByName[this.primaryNetworkInterfaceName];
        }

        public List<NetInterface> GetAllInterfaces()
        {
            return new List<NetInterface>(networkInterfacesByName.Values);
        }

        /// <summary>
        /// Adds interfaces in system order and stops at the first one that is up with at least one
        /// gateway, so interfaces listed after it are not in the set. Dictionary.Add throws on a
        /// repeated name, and that or any other exception fails the load with error set.
        /// </summary>
        private bool Load(ref FError error)
        {
            try {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
                    NetInterface netInterface = new NetInterface(networkInterface);
                    networkInterfacesByName.Add(netInterface.Name, netInterface);
                    if (networkInterface.GetIPProperties().GatewayAddresses.Count > 0 && this.primaryNetworkInterfaceName == null && networkInterface.OperationalStatus == OperationalStatus.Up) {
                        this.primaryNetworkInterfaceName = netInterface.Name;
                        break;
                    }
                }
                return true;
            } catch (Exception e) {
                log.Error("error loading network interface list: " + e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
        }
    }
}
