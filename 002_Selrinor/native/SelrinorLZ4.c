/*
 * The agent's native LZ4 helper (SelrinorLZ4), P/Invoked by MemoryStreams, over liblz4.
 * A deflated buffer is a 4-byte big-endian original size followed by one LZ4 block, the layout
 * the app's Streams.LZ4Inflate reads. Buffers handed out are freed with SelrinorLZ4Free.
 */
#include <stdlib.h>
#include <lz4.h>

/* Returns the deflated size (header included) and the buffer in *output, or -1. */
int SelrinorLZ4Deflate(const char *input, int size, char **output)
{
	int bound = LZ4_compressBound(size);
	if (size < 0 || bound <= 0)
		return -1;
	char *buf = malloc(4 + (size_t)bound);
	if (buf == NULL)
		return -1;
	buf[0] = (char)((size >> 24) & 0xFF);
	buf[1] = (char)((size >> 16) & 0xFF);
	buf[2] = (char)((size >> 8) & 0xFF);
	buf[3] = (char)(size & 0xFF);
	int n = LZ4_compress_default(input, buf + 4, size, bound);
	if (n <= 0) {
		free(buf);
		return -1;
	}
	*output = buf;
	return 4 + n;
}

/* Takes the header and block; returns the inflated size and the buffer in *output, or -1. */
int SelrinorLZ4Inflate(const char *input, int size, char **output)
{
	if (size < 4)
		return -1;
	const unsigned char *h = (const unsigned char *)input;
	unsigned int originalSize = ((unsigned int)h[0] << 24) | ((unsigned int)h[1] << 16) | ((unsigned int)h[2] << 8) | h[3];
	if (originalSize > 0x7FFFFFFF)
		return -1;
	char *buf = malloc(originalSize > 0 ? originalSize : 1);
	if (buf == NULL)
		return -1;
	int n = LZ4_decompress_safe(input + 4, buf, size - 4, (int)originalSize);
	if (n < 0) {
		free(buf);
		return -1;
	}
	*output = buf;
	return n;
}

void SelrinorLZ4Free(char *buf)
{
	free(buf);
}
