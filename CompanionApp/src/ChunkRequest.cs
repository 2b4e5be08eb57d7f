/*
 * Describes one chunk column to fetch. The generic argument names MCChunkResponse as the reply,
 * and GetMCRequest turns the fields into the wire request.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class ChunkRequest : Request<MCChunkResponse>
    {
        public string dimension;
        public int chunkX;
        public int chunkZ;
        public int height;

        /// <summary>
        /// This form leaves chunkX and chunkZ at 0, so it targets the chunk at the origin unless
        /// the fields are set afterwards.
        /// </summary>
        public ChunkRequest(int height_, MCDimension dim = MCDimension.Overworld)
        {
            height = height_;
            dimension = DimensionToString.Convert(dim);
        }

        public ChunkRequest(int chunkX_, int chunkZ_, int height_ = MCLevelInfo.MaxHeight, MCDimension dimension_ = MCDimension.Overworld)
        {
            chunkX = chunkX_;
            chunkZ = chunkZ_;
            height = height_;
            dimension = DimensionToString.Convert(dimension_);
        }

        public override MCRequest GetMCRequest()
        {
            return new MCChunkRequest(dimension, chunkX, chunkZ, height);
        }
    }
}
