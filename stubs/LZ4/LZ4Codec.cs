// A small stand-in for the lz4net library's LZ4Codec, written for this project: the two called
// members, handing on to K4os.Compression.LZ4 (raw LZ4 blocks, no framing).
using System;
using K4os.Compression.LZ4;

namespace LZ4
{
    public static class LZ4Codec
    {
        public static byte[] Encode(byte[] input, int inputOffset, int inputLength)
        {
            byte[] output = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(inputLength)];
            int length = K4os.Compression.LZ4.LZ4Codec.Encode(input, inputOffset, inputLength, output, 0, output.Length);
            Array.Resize(ref output, length);
            return output;
        }

        public static byte[] Decode(byte[] input, int inputOffset, int inputLength, int outputLength)
        {
            byte[] output = new byte[outputLength];
            int length = K4os.Compression.LZ4.LZ4Codec.Decode(input, inputOffset, inputLength, output, 0, outputLength);
            if (length != outputLength) {
                throw new ArgumentException("LZ4 block is corrupt");
            }
            return output;
        }
    }
}
