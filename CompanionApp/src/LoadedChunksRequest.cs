/*
 * Asks which chunks are loaded in one dimension, the overworld by default; the dimension is
 * converted to its string form once, in the constructor.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class LoadedChunksRequest : Request<MCLoadedChunksResponse>
    {
        private string mDimension;

        public LoadedChunksRequest(MCDimension dimension = MCDimension.Overworld)
        {
            mDimension = DimensionToString.Convert(dimension);
        }

        public override MCRequest GetMCRequest()
        {
            return new MCGetLoadedChunks(mDimension);
        }
    }
}
