/*
 * Reads the Wi-Fi SSIDs that are visible or connected through the NativeWifi wrapper, and keeps a
 * user-chosen list of SSIDs as a JSON array file under the user library's config folder.
 * IsCurrentWirelessNetworkSelected ties the two together by checking the connected SSID against
 * the saved list. A missing file means every network counts as selected, and a failed read or an
 * unknown current SSID also answers true.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using Newtonsoft.Json.Linq;
using log4net;

namespace Selrinor
{
    public class WirelessNetwork
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain()
        {
            return "WirelessNetworkErrorDomain";
        }

        public static bool SelectedWirelessNetworksFileExists()
        {
            return FileManager.SharedFileManager.ItemExistsAtPath(WirelessNetwork.GetPath());
        }

        /// <summary>
        /// Collects SSIDs from the available-network list of every wireless interface, so the same
        /// SSID can appear more than once. Any exception returns null with error set.
        /// </summary>
        public static System.Collections.Generic.List<string> GetAllWirelessNetworkSSIDs(ref FError error)
        {
            System.Collections.Generic.List<string> ssids = new System.Collections.Generic.List<string>();
            try {
                NativeWifi.WlanClient wifiClient = new NativeWifi.WlanClient();
                foreach (NativeWifi.WlanClient.WlanInterface wlanInterface in wifiClient.Interfaces) {
                    NativeWifi.Wlan.WlanAvailableNetwork[] networks = wlanInterface.GetAvailableNetworkList(NativeWifi.Wlan.WlanGetAvailableNetworkFlags.None);
                    for (int i = 0; i < networks.Length; i++) {
                        String ssid = GetStringForSSID(networks[i].dot11Ssid);
                        ssids.Add(ssid);
                    }
                }
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "Failed to get wifi SSIDs: " + e.Message);
                return null;
            }
            return ssids;
        }

        /// <summary>
        /// A missing file gives an empty list and a failed read returns null. A parse failure is
        /// only logged, and the list keeps whatever SSIDs were added before it, possibly none.
        /// </summary>
        public static System.Collections.Generic.List<string> GetSelectedWirelessNetworkSSIDs(ref FError error)
        {
            string path = GetPath();
            if (!FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                return new System.Collections.Generic.List<string>();
            }
            using (MemoryStream outStream = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(path, outStream, ref error)) {
                    return null;
                }
                System.Collections.Generic.List<string> ssids = new System.Collections.Generic.List<string>();
                try {
                    JArray arr = JArray.Parse(Encoding.UTF8.GetString(outStream.ToArray()));
                    foreach (JToken token in arr) {
                        // Each element must be a JSON scalar; a nested array or object fails the
                        // cast and ends parsing at that point.
                        string ssid = ((JValue)token).Value<String>();
                        ssids.Add(ssid);
                    }
                } catch (Exception e) {
                    log.Error("failed to parse wirelessnetworks.json: " + e.ToString());
                }
                return ssids;
            }
        }

        /// <summary>
        /// Serializes the SSIDs as a JSON array of strings, creates the parent folder if needed,
        /// then writes the file through FileManager using its temp directory.
        /// </summary>
        public static bool SetSelectedWirelessNetworkSSIDs(System.Collections.Generic.List<string> theSSIDs, ref FError error)
        {
            JArray arr = new JArray();
            foreach (string ssid in theSSIDs) {
                arr.Add(new JValue(ssid));
            }
            string s = arr.ToString();
            byte[] data = Encoding.UTF8.GetBytes(s);
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(WirelessNetwork.GetPath(), ref error)) {
                return false;
            }

            return FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), data, WirelessNetwork.GetPath(), ref error);
        }

        public static bool IsCurrentWirelessNetworkSelected()
        {
            string path = WirelessNetwork.GetPath();
            if (!FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                return true; // if no file exists, that means ALL networks are selected
            }
            FError e = null;
            System.Collections.Generic.List<string> ssids = WirelessNetwork.GetSelectedWirelessNetworkSSIDs(ref e);
            if (ssids == null) {
                log.Error("failed to read selected wireless networks: " + e);
                return true;
            }
            string currentSSID = WirelessNetwork.GetCurrentSSID();
            if (currentSSID == null) {
                return true;
            }
            // The comparison is exact and case-sensitive, so a file holding an empty list makes
            // this false for every network.
            return ssids.Contains(currentSSID);
        }

        private static string GetPath()
        {
            return UserLibrary.GetArqUserLibraryPath() + "/config/wirelessnetworks.json";
        }

        /// <summary>
        /// Returns the SSID of the first wireless interface only. When there are no interfaces, or
        /// any exception is logged during the query, it returns null.
        /// </summary>
        private static string GetCurrentSSID()
        {
            try {
                NativeWifi.WlanClient wifiClient = new NativeWifi.WlanClient();
                foreach (NativeWifi.WlanClient.WlanInterface wlanInterface in wifiClient.Interfaces) {
                    return GetStringForSSID(wlanInterface.CurrentConnection.wlanAssociationAttributes.dot11Ssid);
                }
            } catch (Exception e) {
                log.Error("failed to get current wifi SSID: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Decodes the first SSIDLength bytes as ASCII, so any byte above 127 becomes '?'.
        /// </summary>
        private static String GetStringForSSID(NativeWifi.Wlan.Dot11Ssid ssid)
        {
            return new String(Encoding.ASCII.GetChars(ssid.SSID, 0, (int)ssid.SSIDLength));
        }
    }
}
