/*
 * Saves the user's chosen network interfaces as a JSON array of objects holding name and
 * interfaceType strings at one fixed path, and answers whether the machine's primary interface is
 * among them. SetSelectedNetInterfaces writes the compact array, and GetSelectedNetInterfaces
 * parses it back into NetInterface objects in the same order. IsCurrentNetInterfaceSelected builds
 * on the reader and treats a missing file or any read failure as selected, so a problem never
 * excludes the current interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using log4net;
using System.Reflection;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;
using System.Linq;


namespace Selrinor {
    /// <summary>
    /// Reads and writes the list of selected network interfaces kept as a json file in the user library's config folder.
    /// </summary>
    public class ArqNetInterface {
        /// <summary>
        /// Domain tag on the errors this class creates itself, such as the parse failure in
        /// GetSelectedNetInterfaces.
        /// </summary>
        public static string GetErrorDomain() {
            return "ArqNetInterfaceErrorDomain";
        }
        
        public static bool SelectedNetInterfacesFileExists() {
            string path = GetPath();
            return FileManager.SharedFileManager.ItemExistsAtPath(path);
        }
        
        /// <summary>
        /// Returns an empty list when nothing has been saved and null with error set when the file
        /// can't be read or parsed. Otherwise it returns one NetInterface per array element, in
        /// file order.
        /// </summary>
        public static List<NetInterface> GetSelectedNetInterfaces(ref FError error) {
            string path = GetPath();
            if (!FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                return new List<NetInterface>();
            }
            using (MemoryStream stream = new MemoryStream()) {
                // On a read failure, the error from FileManager is left in place and null is
                // returned.
                if (!FileManager.SharedFileManager.GetContentsOfFile(path, stream, ref error)) {
                    return null;
                }
                string json = Encoding.UTF8.GetString(stream.ToArray());
                // Invalid JSON or an array element that isn't an object throws here. The catch
                // turns any exception into error code -1 in this class's domain.
                try {
                    var netIntfsArray = JArray.Parse(json);
                    List<NetInterface> intfs = new List<NetInterface>();
                    foreach (JObject netIntfObj in netIntfsArray) {
                        string name = netIntfObj["name"].Value<string>();
                        string interfaceType = netIntfObj["interfaceType"].Value<string>();
                        
                        NetInterface netIntf = new NetInterface(name, interfaceType);
                        intfs.Add(netIntf);
                    }
                    return intfs;
                } catch (Exception e) {
                    error = new FError(GetErrorDomain(), -1, e.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Replaces any earlier selection. An empty list writes [], which makes
        /// IsCurrentNetInterfaceSelected return false, whereas no file at all makes it return true.
        /// </summary>
        public static bool SetSelectedNetInterfaces(List<NetInterface> theIntfs, ref FError error) {
            var array = new JArray();
            foreach (NetInterface intf in theIntfs) {
                var obj = new JObject();
                obj["name"] = intf.Name;
                obj["interfaceType"] = intf.InterfaceType.ToString();
                array.Add(obj);
            }

            // Compact form, with no indentation or line breaks.
            string json = array.ToString(Newtonsoft.Json.Formatting.None);
            byte[] jsonData = Encoding.UTF8.GetBytes(json);
            
            // The config folder is ensured first, and the && skips the write if that fails. The
            // write is staged through the FileManager's temp directory.
            return FileManager.SharedFileManager.EnsureParentPathExistsForPath(GetPath(), ref error)
            && FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), jsonData, GetPath(), ref error);
        }
        

        /// <summary>
        /// Returns true if no selection has been saved, if the selection or the current interfaces can't be read,
        /// or if the primary network interface is among the selected ones.
        /// </summary>
        /// <returns></returns>
        public static bool IsCurrentNetInterfaceSelected() {
            string path = GetPath();
            // No saved selection means no restriction, so every interface counts as selected.
            if (!FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                return true;
            }
            FError error = null;
            List<NetInterface> intfs = GetSelectedNetInterfaces(ref error);
            // Read failures are logged rather than returned, and resolve to true.
            if (intfs == null) {
                log.Error("failed to read selected network interfaces: " + error);
                return true;
            }
            NetInterfaceSet netIntfSet = NetInterfaceSet.NewNetInterfaceSet(ref error);
            if (netIntfSet == null) {
                log.Error("failed to read network interface set: " + error);
                return true;
            }
            NetInterface netIntf = netIntfSet.GetPrimaryInterface();
            // Membership is checked with List.Contains, so it rests on NetInterface equality. With
            // no primary interface the result is false, even though a selection exists.
            if (netIntf != null && intfs.Contains(netIntf)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The single location shared by the exists check, the reader and the writer.
        /// </summary>
        private static string GetPath() {
            return UserLibrary.GetArqUserLibraryPath() + "/config/arqnetworkinterfaces.json";
        }
        
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
