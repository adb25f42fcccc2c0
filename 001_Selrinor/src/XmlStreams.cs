using System.IO;
using System.Xml;

namespace Selrinor
{
  public class XmlStreams
  {
    public static string GetErrorDomain() { return "XmlStreamsErrorDomain"; }


    //
    // Write the xml document to the memory stream.
    // Caller is responsible for resetting the stream (setting Position to 0 and SetLength(0)).
    //
    public static bool StreamOut(XmlDocument doc, MemoryStream theMS, ref FError error)
    {
      try
      {
        doc.Save(theMS);
      }
      catch (XmlException e)
      {
        error = new FError(GetErrorDomain(), -1, e.Message);
        return false;
      }
      return true;
    }

  }
}
