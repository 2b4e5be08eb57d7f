/*
 * The map's data: every chunk received, by chunk position, with its colours and heights, and the
 * extents of the grid that shows them. Each chunk is MapWidth x MapHeight blocks, drawn as one
 * ImageWidth x ImageHeight tile; block (x, z) of a chunk is entry z * MapWidth + x. The grid's
 * column 0 is the lowest chunk X (row 0 the lowest Z). It only grows: when a chunk arrives outside
 * it, the grid size is dirty, AddGridColumns and AddGridRows say how much to add, and when the
 * lowest corner moved the extents are dirty too, so the view shifts its tiles by
 * LowestX - LastLowestX before UpdateGridSize records the new size. The first chunk sets both the
 * lowest and the last lowest corner, so it gives no shift.
 */
using System.Collections.Generic;

namespace CompanionApp
{
    public class MapModel : IModel
    {
        public struct WorldPos
        {
            public WorldPos(int x, int z) { X = x; Z = z; }

            public int X { get; set; }
            public int Z { get; set; }
        }

        public class ChunkData
        {
            public WorldPos Pos { get; set; }
            public int[] Pixels { get; set; }
            public int[] Heights { get; set; }
        }

        public class PlayerData
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public Vec3 Pos { get; set; }
            public float Rotation { get; set; }
            public MCDimension Dimension { get; set; }
            public int Color { get; set; }
        }

        public const int GridColumns = 1;
        public const int GridRows = 1;

        public int MapWidth { get { return 16; } }
        public int MapHeight { get { return 16; } }
        public int ImageWidth { get { return 64; } }
        public int ImageHeight { get { return 64; } }

        public int LowestX { get; private set; }
        public int LowestZ { get; private set; }
        public int HighestX { get; private set; }
        public int HighestZ { get; private set; }
        public int LastLowestX { get; private set; }
        public int LastLowestZ { get; private set; }

        private int mColumns = GridColumns;
        private int mRows = GridRows;
        private bool mExtentsDirty;
        private Dictionary<WorldPos, ChunkData> mChunks = new Dictionary<WorldPos, ChunkData>();
        private List<ChunkData> mDirtyChunks = new List<ChunkData>();

        public int AddGridColumns { get { return System.Math.Max(0, HighestX - LowestX + 1 - mColumns); } }
        public int AddGridRows { get { return System.Math.Max(0, HighestZ - LowestZ + 1 - mRows); } }

        /// <summary>
        /// Stores the chunk at its chunk position, replacing an earlier one there, and marks it
        /// dirty.
        /// </summary>
        public void SetChunk(int chunkX, int chunkZ, ChunkResponse chunk)
        {
            var pos = new WorldPos(chunkX, chunkZ);
            if (mChunks.Count == 0)
            {
                LastLowestX = LowestX = HighestX = chunkX;
                LastLowestZ = LowestZ = HighestZ = chunkZ;
                mExtentsDirty = true;
            }
            else
            {
                mExtentsDirty |= chunkX < LowestX || chunkZ < LowestZ;
                LowestX = System.Math.Min(LowestX, chunkX);
                LowestZ = System.Math.Min(LowestZ, chunkZ);
                HighestX = System.Math.Max(HighestX, chunkX);
                HighestZ = System.Math.Max(HighestZ, chunkZ);
            }

            var data = new ChunkData() { Pos = pos, Pixels = chunk.Pixels, Heights = chunk.Heights };
            mChunks[pos] = data;
            mDirtyChunks.Add(data);
        }

        /// <summary>
        /// The chunks stored since the last call.
        /// </summary>
        public List<ChunkData> TakeDirtyChunks()
        {
            List<ChunkData> dirty = mDirtyChunks;
            mDirtyChunks = new List<ChunkData>();
            return dirty;
        }

        public int[] getColorsAsInts(ChunkData chunk)
        {
            return chunk.Pixels;
        }

        public bool GetGridSizeIsDirty()
        {
            return mExtentsDirty || AddGridColumns > 0 || AddGridRows > 0;
        }

        public bool GetGridExtentsIsDirty()
        {
            return mExtentsDirty;
        }

        public void ResetGridExtentsIsDirty()
        {
            mExtentsDirty = false;
        }

        public void UpdateGridSize()
        {
            mColumns += AddGridColumns;
            mRows += AddGridRows;
            LastLowestX = LowestX;
            LastLowestZ = LowestZ;
        }

        public int getLastLowestWorldX()
        {
            return LastLowestX;
        }

        public int getLastLowestWorldZ()
        {
            return LastLowestZ;
        }

        /// <summary>
        /// The height stored for a block, or 0 where no chunk has arrived. Negative block
        /// coordinates fall in the chunk below: block -1 is entry 15 of chunk -1.
        /// </summary>
        public int GetYForBlock(WorldPos block)
        {
            int chunkX = FloorDiv(block.X, MapWidth);
            int chunkZ = FloorDiv(block.Z, MapHeight);
            if (!mChunks.TryGetValue(new WorldPos(chunkX, chunkZ), out ChunkData chunk) || chunk.Heights == null)
            {
                return 0;
            }
            int localX = block.X - chunkX * MapWidth;
            int localZ = block.Z - chunkZ * MapHeight;
            return chunk.Heights[localZ * MapWidth + localX];
        }

        private static int FloorDiv(int value, int divisor)
        {
            int quotient = value / divisor;
            return (value % divisor != 0 && value < 0) ? quotient - 1 : quotient;
        }
    }
}
