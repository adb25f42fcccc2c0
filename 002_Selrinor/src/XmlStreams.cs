/*
 * Saves an XmlDocument into a MemoryStream, turning an XmlException into a false result and an
 * FError in this class's domain.
 */
using System.IO;
using System.Xml;
using log4net;
using System.Reflection;

namespace Selrinor
{
    public class XmlStreams
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain()
        {
            return "XmlStreamsErrorDomain";
        }

        public static bool StreamOut(XmlDocument doc, MemoryStream theMS, ref FError error)
        {
            try
            {
                // Only XmlException is caught; any other exception from Save reaches the caller.
                doc.Save(theMS);
            }
            catch (XmlException e)
            {
                log.Debug("XmlStreams.StreamOut: " + e);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }
    }
}
