/*
 * Carries the chunk positions reported as loaded.
 */
namespace CompanionApp
{
    public class LoadedChunksResponse : MCMessage
    {
        #region Properties
        public ChunkPos[] LoadedChunks { get; set; }
        #endregion
    }
}
