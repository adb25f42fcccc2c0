/*
 * Wraps one bucket's JSON object and reads its name and storageClass fields from the token each
 * time a property is read.
 */
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class GCSBucket {
        private JToken json;
        
        public GCSBucket(JToken theJSON) {
            json = theJSON;
        }

        public string Name {
            get {
                return json.Value<string>("name");
            }
        }

        public string StorageClass {
            get {
                return json.Value<string>("storageClass");
            }
        }
    }
}
