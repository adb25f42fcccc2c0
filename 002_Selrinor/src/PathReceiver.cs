/*
 * Collects the path from each object's metadata it is given into a list, in the order received.
 */
using System.Collections.Generic;

namespace Selrinor
{
    public class PathReceiver : S3Receiver
    {
        private List<string> paths;
        public PathReceiver()
        {
            this.paths = new List<string>();
        }
        public List<string> Paths
        {
            get { return paths; }
        }
        #region S3Receiver Members

        public bool ReceiveS3ObjectMetadata(S3ObjectMetadata md, ref FError error)
        {
            // Returning true reports success for every object, and duplicate paths are kept.
            paths.Add(md.Path);
            return true;
        }

        #endregion
    }
}
