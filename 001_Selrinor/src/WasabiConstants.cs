/*
 * Gives the Wasabi S3 endpoint, as a new Uri on each read.
 */
namespace Selrinor
{
    public class WasabiConstants    {
        public static System.Uri Endpoint {
            get { return new System.Uri("https://s3.wasabisys.com"); }
        }
    }
}
