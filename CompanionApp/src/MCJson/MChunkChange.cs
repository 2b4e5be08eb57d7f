/*
 * Converts chunk telemetry into chunk messages. MChunkChange holds the deserialized body and
 * builds a ChunkChanged message. MCChunkLoad and MCChunkUnload reuse the same body shape and only
 * override ToMessage, returning ChunkLoaded or ChunkUnloaded with the same chunk coordinates and
 * dimension.
 */
namespace CompanionApp.MCJson
{
    public class MChunkChange : MCResponse
    {
        public ChangeBody body;

        /// <summary>
        /// Reads straight from body.properties, so both must be set or this throws
        /// NullReferenceException.
        /// </summary>
        public override MCMessage ToMessage()
        {
            return new ChunkChanged()
            {
                ChunkX = body.properties.ChunkX,
                ChunkZ = body.properties.ChunkZ,
                Dimension = (MCDimension)body.properties.Dimension
            };
        }

        public class ChangeBody : MCTelBody
        {
            public ChangeProps properties;

            public class ChangeProps : MCTelProps
            {
                /// <summary>
                /// Numeric dimension id, cast by member order into MCDimension: 0 is Overworld, 1
                /// Nether, 2 End.
                /// </summary>
                public int Dimension;
                public int ChunkX;
                public int ChunkZ;
            }
        }
    }

    public class MCChunkLoad : MChunkChange
    {
        /// <summary>
        /// Same fields as the base type, but the result is a ChunkLoaded, so a load can be told
        /// apart from a plain change.
        /// </summary>
        public override MCMessage ToMessage()
        {
            return new ChunkLoaded()
            {
                ChunkX = body.properties.ChunkX,
                ChunkZ = body.properties.ChunkZ,
                Dimension = (MCDimension)body.properties.Dimension
            };
        }
    }

    public class MCChunkUnload : MChunkChange
    {
        public override MCMessage ToMessage()
        {
            return new ChunkUnloaded()
            {
                ChunkX = body.properties.ChunkX,
                ChunkZ = body.properties.ChunkZ,
                Dimension = (MCDimension)body.properties.Dimension
            };
        }
    }
}
