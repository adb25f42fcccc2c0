/*
 * Provides one process-wide factory that turns a Target into the TargetConnection for its
 * TargetType, creating a new connection object on every call.
 */
using System;
using log4net;

namespace Selrinor
{
    public class TargetConnectionFactory {
        public static TargetConnectionFactory SharedFactory {
            get {
                return sharedTargetConnectionFactory;
            }
        }
        /// <summary>
        /// Initialized once with the type; the private constructor below keeps this the only
        /// instance.
        /// </summary>
        private static TargetConnectionFactory sharedTargetConnectionFactory = new TargetConnectionFactory();
        
        private TargetConnectionFactory() {
        }
        
        public TargetConnection NewConnection(Target theTarget) {
            // Each case hands the whole Target to the connection's constructor, which reads
            // whatever settings it needs from it.
            switch (theTarget.TargetType) {
                case TargetType.AWS:
                    return new S3TargetConnection(theTarget);
                case TargetType.GoogleDrive:
                    return new GoogleDriveTargetConnection(theTarget);
                case TargetType.OneDrive:
                    return new OneDriveTargetConnection(theTarget);
                case TargetType.Dropbox:
                    return new DropboxTargetConnection(theTarget);
                case TargetType.GoogleCloudStorage:
                    return new GCSTargetConnection(theTarget);
                case TargetType.AmazonDrive:
                    return new AmazonDriveTargetConnection(theTarget);
                default:
                    // Any TargetType value without a case above throws a plain Exception naming
                    // the type, and no connection is returned.
                    throw new Exception("unsupported target type: " + theTarget.TargetType);
            }
        }
    }
}
