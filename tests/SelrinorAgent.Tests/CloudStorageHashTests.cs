using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Selrinor;
using Xunit;

public class CloudStorageHashTests
{
    // A vector from Program.TestQuickXorHash (42 bytes: two full 20-byte rounds plus a tail),
    // hashed from the middle of a larger stream as MSGraph and Repo hash a range.
    [Fact]
    public void QuickXorHashOfARangeMatchesTheKnownVector()
    {
        byte[] data = Convert.FromBase64String("wSRChaqmrsnMrfB2yqI43eRWbro+f9kBvh+01w==");
        MemoryStream stream = new MemoryStream();
        stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
        stream.Write(data, 0, data.Length);
        stream.Write(new byte[] { 4, 5 }, 0, 2);

        Assert.Equal("YTtloIi6frI7HX3vdLvE7I2iUOA=", Convert.ToBase64String(QuickXorHash.ComputeHash(stream, 3, data.Length)));
    }

    // Dropbox's content hash: SHA-256 of the concatenated SHA-256s of each 4 MiB block.
    [Fact]
    public void DropboxHashHashesEachFourMegabyteBlock()
    {
        byte[] data = new byte[4 * 1024 * 1024 + 1];
        new Random(7).NextBytes(data);
        using (SHA256 sha = SHA256.Create()) {
            byte[] blocks = sha.ComputeHash(data, 0, 4 * 1024 * 1024).Concat(sha.ComputeHash(data, 4 * 1024 * 1024, 1)).ToArray();
            string expected = BitConverter.ToString(sha.ComputeHash(blocks)).Replace("-", "").ToLower();

            Assert.Equal(expected, Dropbox.HashData(new MemoryStream(data), 0, data.Length).ToLower());
        }
    }

    // The worked Signature Version 4 example in the Amazon Glacier developer guide (create vault).
    [Fact]
    public void GlacierAuthorizationMatchesTheAWSExample()
    {
        HTTPConnection conn = new HTTPConnection(new Uri("https://glacier.us-east-1.amazonaws.com/-/vaults/examplevault"), "PUT");
        conn.SetRequestHeader("x-amz-date", "20120525T002453Z");
        conn.SetRequestHeader("x-amz-glacier-version", "2012-06-01");
        GlacierAuthorizationProvider gap = new GlacierAuthorizationProvider("AKIAIOSFODNN7EXAMPLE", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY");

        Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20120525/us-east-1/glacier/aws4_request,SignedHeaders=host;x-amz-date;x-amz-glacier-version,Signature=3ce5b2f2fffac9262b4da9256f8d086b4aaf42eba5f111c21681a65a127b7c2a",
            gap.GetAuthorization(AWSRegion.USEast1, conn, null));
    }

    // Glacier's tree hash of 3 MiB: the two first 1 MiB hashes are paired, the odd third goes up
    // unchanged and is paired at the next level.
    [Fact]
    public void GlacierTreeHashCarriesAnOddChunkUp()
    {
        byte[] data = new byte[3 * 1024 * 1024];
        new Random(3).NextBytes(data);
        using (SHA256 sha = SHA256.Create()) {
            byte[] h1 = sha.ComputeHash(data, 0, 1024 * 1024);
            byte[] h2 = sha.ComputeHash(data, 1024 * 1024, 1024 * 1024);
            byte[] h3 = sha.ComputeHash(data, 2 * 1024 * 1024, 1024 * 1024);
            byte[] expected = sha.ComputeHash(sha.ComputeHash(h1.Concat(h2).ToArray()).Concat(h3).ToArray());

            Assert.Equal(expected, GlacierService.ComputeTreeHash(data));
        }
    }
}
