/*
 * Iterator-style chunk source: HasMoreChunks tests for more, GetNextChunk fetches one.
 */
using Selrinor;

namespace Selrinor
{
    public interface Chunker
    {
        bool HasMoreChunks();
        Chunk GetNextChunk(ref FError error);
    }
}
