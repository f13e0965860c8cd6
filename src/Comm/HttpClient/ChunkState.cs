/*
 * Internal stages for reading chunks: size line, chunk data, end-of-data line, footer.
 */
namespace ElveRo.CALLAREL.Utils.Comm.HttpClient
{
    internal enum ChunkState
    {
        SizeLine,
        ChunkData,
        EndOfDataLine,
        Footer
    };
}
