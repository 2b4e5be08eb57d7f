/*
 * Holds the map data of one chunk as four flat int arrays set from outside. The class does no
 * conversion or length checking of its own.
 */
namespace CompanionApp
{
    /// <summary>
    /// The four arrays describe the same points, so a change to the layout of one has to be matched
    /// in the others.
    /// </summary>
    public class ChunkResponse : MCMessage
    {
        #region Properties
        /// <summary>
        /// These are hardcoded to the Minecraft specifications for maps.
        /// 8 * 8 * 128, with all heights unrolled into a the first dimension.
        /// </summary>
        #region Map Data
        /// <summary>
        /// All the ARGB pixel data in the chunk.
        /// ColorVals get bound to ints. 
        /// ColorVal.UpdateInts should be called before this is used. The Utilities.Basic.MapToColors functions do this for you.
        /// </summary>
        public int[] Pixels { get; set; }

        /// <summary>
        /// All of the block types mapped to ints via the blockStates.json file.
        /// </summary>
        public int[] BlockIds { get; set; }

        /// <summary>
        /// All of the block types mapped to a 'secondary' value.
        /// This does NOT map into a block states json file, but is a simple value.
        /// </summary>
        public int[] Auxs { get; set; }

        /// <summary>
        /// The heights of each point in the chunk.
        /// </summary>
        public int[] Heights { get; set; }
        #endregion

        #endregion
    }
}
