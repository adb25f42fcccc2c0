using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// One bucket from b2_list_buckets. Properties read the JSON on each access; a missing field
    /// yields null.
    /// </summary>
    public class B2Bucket {
        private JToken json;

        public B2Bucket(JToken theJSON) {
            json = theJSON;
        }

        public string BucketId {
            get {
                return json.Value<string>("bucketId");
            }
        }

        public string BucketName {
            get {
                return json.Value<string>("bucketName");
            }
        }

        public string BucketType {
            get {
                return json.Value<string>("bucketType");
            }
        }
    }
}
