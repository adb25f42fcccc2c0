/*
 * Holds one network interface's BSD name plus an optional display name and type. It can be built
 * from a JSON object, a string dictionary or explicit values, and ToJSON writes it back out under
 * the same three keys. Equality compares all three fields, while the hash uses only the BSD name;
 * this stays consistent because equal instances always share that name.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;

namespace Selrinor {
	public class ArqNetworkInterface {
		/// <summary>
		/// bsdName is read unconditionally. The other two keys are optional and leave their
		/// property null when absent, which matches the keys ToJSON omits.
		/// </summary>
		public ArqNetworkInterface(JObject theJSON) {
			BSDName = theJSON["bsdName"].Value<string>();
			if (theJSON["displayName"] != null) {
				DisplayName = theJSON["displayName"].Value<string>();
			}
			if (theJSON["interfaceType"] != null) {
				InterfaceType = theJSON["interfaceType"].Value<string>();
			}
		}
	    public ArqNetworkInterface(Dictionary<string, string> theJSON) {
	        this.BSDName = theJSON["bsdName"];
	        if (theJSON.ContainsKey("displayName")) {
	            this.DisplayName = theJSON["displayName"];
	        }
	        if (theJSON.ContainsKey("interfaceType")) {
	            this.InterfaceType = theJSON["interfaceType"];
	        }
	    }
		public ArqNetworkInterface(string theBSDName, string theDisplayName, string theInterfaceType) {
			this.BSDName = theBSDName;
			this.DisplayName = theDisplayName;
			this.InterfaceType = theInterfaceType;
		}
		public string BSDName {
			get;
		    private set;
		}
		public string DisplayName {
			get;
		    private set;
		}
		public string InterfaceType {
			get;
		    private set;
		}
		
		/// <summary>
		/// True only when InterfaceType exactly equals the enum member name "Wireless80211", using
		/// an ordinal, case-sensitive comparison. A null type gives false.
		/// </summary>
		public bool IsWiFi() {
			return string.Equals(InterfaceType, NetworkInterfaceType.Wireless80211.ToString());
		}

		public Dictionary<string, object> ToJSON() {
			Dictionary<string, object> ret = new Dictionary<string, object>();
			ret.Add("bsdName", BSDName);
			if (DisplayName != null) {
				ret.Add("displayName", DisplayName);
			}
			if (InterfaceType != null) {
				ret.Add("interfaceType", InterfaceType);
			}
			return ret;
		}
	    public override bool Equals(object obj) {
	        if (obj == null || !(obj is ArqNetworkInterface)) {
	            return false;
	        }
	        ArqNetworkInterface ani = obj as ArqNetworkInterface;
	        if (!this.BSDName.Equals(ani.BSDName) || !Objects.AreEqual(this.DisplayName, ani.DisplayName) || !Objects.AreEqual(this.InterfaceType, ani.InterfaceType)) {
	            return false;
	        }
	        return true;
	    }

	    public override int GetHashCode() {
	        return BSDName.GetHashCode();
	    }
	}
}
