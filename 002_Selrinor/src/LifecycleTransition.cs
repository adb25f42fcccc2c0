/*
 * Models one transition of a lifecycle rule, a storage class reached after a number of days, and
 * renders it as the <Transition> element that LifecycleRule.ToXML nests.
 */
namespace Selrinor {
    public class LifecycleTransition {
        private string storageClass;
        private int days;
        
        public LifecycleTransition(string theStorageClass, int theDays) {
            storageClass = theStorageClass;
            days = theDays;
        }
        
        public string StorageClass {
            get {
                return storageClass;
            }
        }
        
        public int Days {
            get {
                return days;
            }
        }
        
        /// <summary>
        /// For example, 30 days and GLACIER give
        /// &lt;Transition&gt;&lt;Days&gt;30&lt;/Days&gt;&lt;StorageClass&gt;GLACIER&lt;/StorageClass&gt;&lt;/Transition&gt;.
        /// </summary>
        public string ToXML() {
            return "<Transition><Days>" + days + "</Days>" +
                "<StorageClass>" + storageClass + "</StorageClass></Transition>";
        }
    }
}
