/*
 * One-way teleport to a block position. With a null target, the wire request gets a null player
 * name rather than failing here.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class TeleportRequest : RequestOneWay
    {
        private BlockPos mDest;
        private Player mTarget;

        public TeleportRequest(Player target, BlockPos dest)
        {
            mDest = dest;
            mTarget = target;
        }
        
        public override MCRequest GetMCRequest()
        {
            return new MCTeleportRequest(mDest, mTarget != null ? mTarget.Name : null);
        }
    }
}
