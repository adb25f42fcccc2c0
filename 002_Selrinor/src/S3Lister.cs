/*
 * Lists the entries under an S3 bucket prefix by requesting ListObjects pages of up to 500 keys
 * and merging them into a dictionary keyed by Strings.GetLastPathComponent of each key or prefix.
 * GetItemsByName splits the path into a bucket and a prefix, then calls GetNextPage until the
 * server stops reporting IsTruncated. Each page updates isTruncated and marker on the instance,
 * and the next request resumes after that marker. When a delimiter is set, common prefixes come
 * back as directory items alongside the file items. A failing page discards the whole result and
 * leaves the reason in error.
 */
namespace Selrinor
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Xml;

    public class S3Lister
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private S3AuthorizationProvider sap;
        private Uri endpoint;
        private string path;
        private string delimiter;
        private string s3BucketName;
        private string s3Path;
        /// <summary>
        /// The part of the path after the bucket, percent-escaped once in GetItemsByName and reused
        /// for every page.
        /// </summary>
        private string escapedS3ObjectPathPrefix;
        /// <summary>
        /// Starts true so the first page is always fetched, and GetNextPage sets it from each
        /// response. It is never reset, so a second GetItemsByName call on the same instance finds
        /// it false and returns an empty dictionary.
        /// </summary>
        private bool isTruncated;
        /// <summary>
        /// Bucket name and key of the last entry seen, without a leading slash, e.g.
        /// "photos/2020/jan/x.jpg"; null until a page yields an entry.
        /// </summary>
        private string marker;

        public S3Lister(S3AuthorizationProvider theSAP, Uri theEndpoint, string thePath, string theDelimiter)
        {
            this.sap = theSAP;
            this.endpoint = theEndpoint;
            this.path = thePath;
            this.delimiter = theDelimiter;
            this.isTruncated = true;
        }

        public Dictionary<string, Item> GetItemsByName(TargetConnectionDelegate theTCD, ref FError error)
        {
            // Example: "/photos/2020/jan/" yields bucket "photos" and prefix "2020/jan/", which is
            // escaped to "2020%2Fjan%2F"; "/photos" alone fails below because no slash follows the
            // bucket.
            if (!this.path.StartsWith("/"))
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "path must start with '/'");
                return null;
            }
            string s = this.path.Substring(1);
            int index = s.IndexOf('/');
            if (index < 0)
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "path must contain S3 bucket name plus object path");
                return null;
            }
            this.s3BucketName = s.Substring(0, index);
            this.s3Path = "/" + this.s3BucketName + "/";
            this.escapedS3ObjectPathPrefix = Uri.EscapeDataString(s.Substring(index + 1));
            Dictionary<string, Item> d = new Dictionary<string, Item>();
            while (this.isTruncated)
            {
                List<Item> nextPage = this.GetNextPage(theTCD, ref error);
                if (nextPage == null)
                {
                    d = null;
                    break;
                }
                foreach (Item item in nextPage)
                {
                    // Names are not full keys, so a directory and a file can produce the same
                    // name; the first one seen is kept, and within a page directories are added
                    // before files.
                    if (d.ContainsKey(item.Name))
                    {
                        log.Debug("skipping " + item.Name + " because it's a duplicate");
                    }
                    else
                    {
                        d.Add(item.Name, item);
                    }
                }
            }
            return d;
        }

        private List<Item> GetNextPage(TargetConnectionDelegate theTCD, ref FError error)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("prefix=");
            builder.Append(this.escapedS3ObjectPathPrefix);
            if (this.delimiter != null)
            {
                builder.Append("&delimiter=");
                builder.Append(Uri.EscapeDataString(this.delimiter));
            }
            if (this.marker != null)
            {
                // Strips the bucket and the slash after it from the stored marker, e.g.
                // "photos/2020/jan/x.jpg" becomes "2020/jan/x.jpg" before escaping.
                string s = this.marker.Substring(this.s3BucketName.Length + 1);
                builder.Append("&marker=");
                builder.Append(Uri.EscapeDataString(s));
            }
            builder.Append("&max-keys=500");
            // The request always targets the bucket root; the prefix travels only in the query
            // string.
            S3Request request = new S3Request().Init("GET", this.endpoint, "/" + this.s3BucketName + "/", builder.ToString(), this.sap, ref error);
            if (request == null)
            {
                return null;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                if (!request.Execute(null, 0L, 0L, stream, null, theTCD, ref error))
                {
                    return null;
                }
                XmlDocument document = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities named in
                // the response.
                document.XmlResolver = null;
                try
                {
                    stream.Position = 0L;
                    document.Load(stream);
                }
                catch (Exception exception)
                {
                    log.Debug("failed to parse ListObjects XML response " + Encoding.UTF8.GetString(stream.ToArray()));
                    log.Debug("query string: " + builder.ToString());
                    log.Debug("parse exception: " + exception.ToString());
                    error = new FError(S3Service.GetErrorDomain(), -1, "error parsing ListObjects XML response: " + exception.Message);
                    return null;
                }
                string marker = null;
                List<Item> list = new List<Item>();
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);
                // The namespace the server answered in: AWS's is "http://s3.amazonaws.com/doc/2006-03-01/",
                // some S3-compatible servers use another URI.
                nsmgr.AddNamespace("a", document.DocumentElement.NamespaceURI);
                XmlNodeList isTruncatedNodes = document.SelectNodes("//a:ListBucketResult/a:IsTruncated", nsmgr);
                // A missing IsTruncated element ends paging; otherwise only the exact text "true"
                // continues it.
                if (isTruncatedNodes.Count == 0)
                {
                    this.isTruncated = false;
                }
                else
                {
                    this.isTruncated = isTruncatedNodes.Item(0).InnerText.Equals("true");
                }
                if (this.delimiter != null)
                {
                    foreach (object prefixNode in document.SelectNodes("//a:ListBucketResult/a:CommonPrefixes/a:Prefix", nsmgr))
                    {
                        string name = ((XmlNode) prefixNode).InnerText;
                        // Each prefix overwrites the marker in document order, so after this loop
                        // it holds the last prefix listed.
                        marker = "/" + this.s3BucketName + "/" + name;
                        // Drops the final character before taking the name, e.g. "2020/jan/"
                        // becomes "2020/jan".
                        name = name.Substring(0, name.Length - 1);
                        Item item = new Item {
                            Name = Strings.GetLastPathComponent(name),
                            IsDirectory = true
                        };
                        list.Add(item);
                    }
                }
                XmlNodeList contentsNodes = document.SelectNodes("//a:ListBucketResult/a:Contents", nsmgr);
                if (contentsNodes.Count > 0)
                {
                    foreach (XmlNode node in contentsNodes)
                    {
                        string key = node["Key"].InnerText;
                        // Ends up as the greatest key or prefix on the page, which becomes the
                        // marker for the next request.
                        string keyMarker = "/" + this.s3BucketName + "/" + key;
                        if (marker == null || string.CompareOrdinal(keyMarker, marker) > 0)
                        {
                            marker = keyMarker;
                        }
                        string s = node["LastModified"].InnerText;
                        DateTime utcFileLastModified = DateTime.UtcNow;
                        // An unparseable LastModified aborts this page, and with it the whole
                        // listing, with the error RFC822.DateFromString set.
                        if (!RFC822.DateFromString(s, ref utcFileLastModified, ref error))
                        {
                            return null;
                        }
                        long size = Convert.ToInt64(node["Size"].InnerText);
                        // Entries that omit StorageClass are treated as STANDARD.
                        string storageClass = "STANDARD";
                        if (node["StorageClass"] != null)
                        {
                            storageClass = node["StorageClass"].InnerText;
                        }
                        Item fileItem = new Item {
                            IsDirectory = false,
                            Name = Strings.GetLastPathComponent(key),
                            UtcFileLastModified = utcFileLastModified,
                            FileSize = (ulong) size,
                            StorageClass = storageClass
                        };
                        string eTag = node["ETag"].InnerText;
                        if (eTag != null)
                        {
                            // Quoted ETags lose their surrounding quotes, so "abc" in quotes
                            // becomes "md5:abc"; unquoted ones are used as they are.
                            if (eTag.StartsWith("\"") && eTag.EndsWith("\""))
                            {
                                eTag = eTag.Substring(1, eTag.Length - 2);
                            }
                            fileItem.Checksum = "md5:" + eTag;
                        }
                        list.Add(fileItem);
                    }
                }
                // A page with neither keys nor CommonPrefixes leaves the previous marker in place.
                if (marker != null)
                {
                    // Removing the leading slash gives the "bucket/key" form that the marker
                    // branch above expects.
                    this.marker = marker.Substring(1);
                }
                return list;
            }
        }
    }
}
