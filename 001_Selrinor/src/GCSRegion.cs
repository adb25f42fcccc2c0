/*
 * Fixed list of Google Cloud Storage locations, each pairing an uppercase location code, exposed
 * as Name, with a display label returned by ToString. A WinForms list control therefore shows
 * "Iowa" rather than "US-CENTRAL1". The constructor is private, so AllRegions is the only source
 * of instances. Each get builds a new list and new objects, and with no Equals override two calls
 * yield unequal instances, so compare regions by Name.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor {
	public class GCSRegion {
		public static List<GCSRegion> AllRegions {
			get {
				return new List<GCSRegion>() {
					new GCSRegion("NORTHAMERICA-NORTHEAST1", "Montréal"),
					new GCSRegion("US-CENTRAL1", "Iowa"),
					new GCSRegion("US-EAST1", "South Carolina"),
					new GCSRegion("US-EAST4", "Northern Virginia"),
					new GCSRegion("US-WEST1", "Oregon"),
					new GCSRegion("US-WEST2", "Los Angeles"),
					new GCSRegion("US-WEST3", "Salt Lake City"),
					new GCSRegion("US-WEST4", "Las Vegas"),
					new GCSRegion("SOUTHAMERICA-EAST1", "São Paulo"),
					new GCSRegion("EUROPE-NORTH1", "Finland"),
					new GCSRegion("EUROPE-WEST1", "Belgium"),
					new GCSRegion("EUROPE-WEST2", "London"),
					new GCSRegion("EUROPE-WEST3", "Frankfurt"),
					new GCSRegion("EUROPE-WEST4", "Netherlands"),
					new GCSRegion("EUROPE-WEST6", "Zürich"),
					new GCSRegion("ASIA-EAST1", "Taiwan"),
					new GCSRegion("ASIA-EAST2", "Hong Kong"),
					new GCSRegion("ASIA-NORTHEAST1", "Tokyo"),
					new GCSRegion("ASIA-NORTHEAST2", "Osaka"),
					new GCSRegion("ASIA-NORTHEAST3", "Seoul"),
					new GCSRegion("ASIA-SOUTH1", "Mumbai"),
					new GCSRegion("ASIA-SOUTHEAST1", "Singapore"),
					new GCSRegion("ASIA-SOUTHEAST2", "Jakarta"),
					new GCSRegion("AUSTRALIA-SOUTHEAST1", "Sydney"),
					new GCSRegion("ASIA", "Asia (multi-region)"),
					new GCSRegion("EU", "EU (multi-region)"),
					new GCSRegion("US", "US (multi-region)"),
					new GCSRegion("ASIA1", "Tokyo and Osaka"),
					new GCSRegion("EUR4", "Finland and Netherlands"),
					new GCSRegion("NAM4", "Iowa and South Carolina"),
				};
			}
		}
		
		/// <summary>
		/// name is the location code returned by Name; description is reachable only through
		/// ToString.
		/// </summary>
		private string name;
		private string description;
		
		private GCSRegion(string theName, string theDescription) {
			name = theName;
			description = theDescription;
		}
		public string Name {
			get { return name; }
		}
		
		public override string ToString() {
			return description;
		}
	}
}
