using System.IO;
using System.Text;
using Selrinor;
using Xunit;

public class MemoryStreamsLZ4Tests
{
    // The agent deflates LZ4 blobs through its native helper; the app reads them as a 4-byte
    // big-endian original size and one LZ4 block (001 Streams.LZ4Inflate, via LZ4Codec.Decode).
    [Fact]
    public void LZ4DeflateWritesTheAppsLayoutAndInflatesBack()
    {
        byte[] data = new byte[70000];
        byte[] text = Encoding.ASCII.GetBytes("Selrinor backs up the same folder again; ");
        for (int i = 0; i < data.Length; i++) {
            data[i] = text[i % text.Length];
        }
        MemoryStream input = new MemoryStream();
        input.Write(data, 0, data.Length);
        MemoryStream deflated = new MemoryStream();
        FError error = null;

        Assert.True(input.CompressIntoBuffer(0, input.Length, BlobKey.BlobKeyCompressionType.BlobKeyCompressionLZ4, deflated, ref error));
        byte[] blob = deflated.ToArray();
        Assert.True(blob.Length < data.Length);
        Assert.Equal(new byte[] { 0x00, 0x01, 0x11, 0x70 }, new[] { blob[0], blob[1], blob[2], blob[3] });
        Assert.Equal(data, LZ4.LZ4Codec.Decode(blob, 4, blob.Length - 4, data.Length));

        MemoryStream inflated = new MemoryStream();
        Assert.True(deflated.UncompressAllBytesIntoBuffer(BlobKey.BlobKeyCompressionType.BlobKeyCompressionLZ4, inflated, ref error));
        Assert.Equal(data, inflated.ToArray());

        // A block cut short is refused, not inflated to a wrong size.
        MemoryStream cut = new MemoryStream();
        cut.Write(blob, 0, blob.Length - 10);
        Assert.False(cut.UncompressAllBytesIntoBuffer(BlobKey.BlobKeyCompressionType.BlobKeyCompressionLZ4, new MemoryStream(), ref error));
        Assert.Equal(MemoryStreams.GetErrorDomain(), error.Domain);
    }
}
