/*
 * A mutable integer block coordinate, built from three ints or from a Vec3 whose components are
 * cast to int, so floating values truncate toward zero: 2.9, -1.7, 0.5 becomes 2 -1 0.
 */
namespace CompanionApp
{
    public class BlockPos
    {
        public int x;
        public int y;
        public int z;

        public BlockPos(int inx, int iny, int inz) 
        {
            x = inx;
            y = iny;
            z = inz;
        }

        public BlockPos(Vec3 vec) 
        {
            x = (int)vec.X;
            y = (int)vec.Y;
            z = (int)vec.Z;
        }

        public BlockPos() 
        {}

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", x, y, z);
        }
    }
}
