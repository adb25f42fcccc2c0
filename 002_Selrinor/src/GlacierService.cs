/*
 * Wraps two Glacier vault job calls, made over HTTPS with requests signed by the given provider.
 * InitiateRetrievalJob posts a JSON job description and reads the new job id from a response
 * header. GetData fetches that job's output into a caller buffer and, when the response carries a
 * tree hash, checks it with ComputeTreeHash. A caller starts a job, waits until it has finished
 * (the optional SNS topic can announce this), then calls GetData with the returned id. Request
 * URIs are built under the region's SSL endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Newtonsoft.Json;

namespace Selrinor {
    /// <summary>
    /// The Glacier REST API calls a restore needs: start an archive-retrieval job that notifies an
    /// SNS topic when done, and download a finished job's output, checked against its SHA-256
    /// tree hash.
    /// </summary>
    public class GlacierService {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Size of the leaf chunks in the tree hash. The service computes its hash over 1 MiB
        /// chunks, so any other size would never match.
        /// </summary>
        private const int TREE_HASH_CHUNK_SIZE = 1024 * 1024;

        private GlacierAuthorizationProvider gap;
        private AWSRegion awsRegion;
        private Uri endpoint;

        public static string GetErrorDomain() {
            return "GlacierServiceErrorDomain";
        }

        public GlacierService(GlacierAuthorizationProvider theGAP, AWSRegion theAWSRegion) {
            gap = theGAP;
            awsRegion = theAWSRegion;
            endpoint = theAWSRegion.GetGlacierEndpointWithSSL(true);
        }

        /// <summary>
        /// Returns the new job's id, or null with error set.
        /// </summary>
        public string InitiateRetrievalJob(string theVaultName, string theArchiveId, GlacierRetrievalTier theTier, string theSNSTopicArn, TargetConnectionDelegate theTCD, ref FError error) {
            // The tier is sent by its enum member name, so those names are what Glacier sees as
            // the tier string.
            Dictionary<string, string> job = new Dictionary<string, string>() {
                { "Type", "archive-retrieval" },
                { "ArchiveId", theArchiveId },
                { "Tier", theTier.ToString() }
            };
            // Without a topic, the job is created with no notification, and the caller must find
            // out some other way when it has finished.
            if (theSNSTopicArn != null) {
                job.Add("SNSTopic", theSNSTopicArn);
            }
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(job));
            GlacierRequest request = new GlacierRequest("POST", GetVaultUri(theVaultName, "/jobs"), awsRegion, gap);
            using (MemoryStream requestBody = new MemoryStream(body)) {
                using (MemoryStream responseBody = new MemoryStream()) {
                    // The whole serialized JSON is sent, from offset 0 to its full byte length.
                    GlacierResponse response = request.Execute(requestBody, 0, body.Length, responseBody, theTCD, ref error);
                    if (response == null) {
                        return null;
                    }
                    // Glacier returns the new job's id in this response header and not in the
                    // body.
                    string jobId = GetHeader(response, "x-amz-job-id");
                    if (jobId == null) {
                        error = new FError(GetErrorDomain(), -1, "missing x-amz-job-id in initiate-job response");
                        return null;
                    }
                    log.Debug("initiated retrieval job " + jobId + " for archive " + theArchiveId);
                    return jobId;
                }
            }
        }

        /// <summary>
        /// Downloads the output of a finished retrieval job into theOutBuffer. When the service
        /// sends a tree hash that does not match the data, the download is repeated, up to
        /// theMaxRetries times.
        /// </summary>
        public bool GetData(string theVaultName, string theJobId, int theMaxRetries, MemoryStream theOutBuffer, TargetConnectionDelegate theTCD, ref FError error) {
            // tryCount counts finished downloads. For example, with theMaxRetries set to 2,
            // mismatches on tries 0, 1 and 2 mean three downloads, and the error is set after the
            // third.
            for (int tryCount = 0; ; tryCount++) {
                GlacierRequest request = new GlacierRequest("GET", GetVaultUri(theVaultName, "/jobs/" + Uri.EscapeDataString(theJobId) + "/output"), awsRegion, gap);
                GlacierResponse response = request.Execute(null, 0, 0, theOutBuffer, theTCD, ref error);
                if (response == null) {
                    return false;
                }
                string treeHash = GetHeader(response, "x-amz-sha256-tree-hash");
                // A response without a tree hash header is accepted unchecked. The hex comparison
                // ignores letter case.
                if (treeHash == null || treeHash.Equals(Strings.HexStringWithBytes(ComputeTreeHash(theOutBuffer.ToArray())), StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
                log.Warn("tree hash mismatch in output of job " + theJobId + " (try " + (tryCount + 1) + ")");
                if (tryCount >= theMaxRetries) {
                    error = new FError(GetErrorDomain(), -1, "SHA-256 tree hash of downloaded data does not match for job " + theJobId);
                    return false;
                }
                // Truncating the buffer, which also moves its position to 0, keeps the next
                // download from being appended after the bytes that were rejected.
                theOutBuffer.SetLength(0);
            }
        }

        /// <summary>
        /// Glacier's SHA-256 tree hash: hash each 1 MiB chunk, then hash adjacent pairs level by
        /// level (an odd last hash goes up unchanged) until one is left.
        /// </summary>
        public static byte[] ComputeTreeHash(byte[] theData) {
            using (SHA256 sha256 = SHA256.Create()) {
                List<byte[]> level = new List<byte[]>();
                // The "level.Count == 0" test makes empty input yield one leaf, the hash of zero
                // bytes. For example, 2.5 MiB yields leaves at offsets 0, 1 MiB and 2 MiB, and the
                // last leaf covers 0.5 MiB.
                for (int offset = 0; offset < theData.Length || level.Count == 0; offset += TREE_HASH_CHUNK_SIZE) {
                    level.Add(sha256.ComputeHash(theData, offset, Math.Min(TREE_HASH_CHUNK_SIZE, theData.Length - offset)));
                }
                while (level.Count > 1) {
                    List<byte[]> next = new List<byte[]>();
                    // Example with leaves A, B and C: the next level is hash(A+B) followed by C
                    // unchanged, and the level after that is hash(hash(A+B)+C), which is the
                    // result.
                    for (int i = 0; i < level.Count; i += 2) {
                        if (i + 1 == level.Count) {
                            next.Add(level[i]);
                        } else {
                            byte[] pair = new byte[level[i].Length + level[i + 1].Length];
                            Buffer.BlockCopy(level[i], 0, pair, 0, level[i].Length);
                            Buffer.BlockCopy(level[i + 1], 0, pair, level[i].Length, level[i + 1].Length);
                            next.Add(sha256.ComputeHash(pair));
                        }
                    }
                    level = next;
                }
                return level[0];
            }
        }

        private Uri GetVaultUri(string theVaultName, string theSubPath) {
            // In Glacier paths, "-" in place of an account id means the signing account. Because
            // the relative part begins with '/', it replaces any path on the endpoint.
            return new Uri(endpoint, "/-/vaults/" + Uri.EscapeDataString(theVaultName) + theSubPath);
        }

        private static string GetHeader(GlacierResponse theResponse, string theName) {
            // The names are compared without regard to case, and the first match is returned.
            foreach (KeyValuePair<string, string> header in theResponse.Headers) {
                if (header.Key.Equals(theName, StringComparison.OrdinalIgnoreCase)) {
                    return header.Value;
                }
            }
            return null;
        }
    }
}
