/*
 * Requests for a player's spawn point and for the fixed inventory: setting one slot's item,
 * setting how many slots there are, and reading the inventory back. The one-way setters expect no
 * reply, and the two getters name their reply types.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class GetSpawnRequest : Request<MCGetSpawnResponse>
    {
        private string mPlayerName;

        public GetSpawnRequest(string playerName)
        {
            mPlayerName = playerName;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCGetSpawnRequest(mPlayerName);
        }
    }

    public class SetFixedInvSlotRequest : RequestOneWay
    {
        private string mItemName;
        private int mSlot;
        private int mData;

        /// <summary>
        /// The wire request takes the slot before the item name, so the arguments are reordered in
        /// GetMCRequest; data defaults to 0.
        /// </summary>
        public SetFixedInvSlotRequest(string itemName, int slot, int data = 0)
        {
            mItemName = itemName;
            mSlot = slot;
            mData = data;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCSetFixedInvSlot(mSlot, mItemName, mData);
        }
    }

    public class SetFixedInvSlotCountRequest : RequestOneWay
    {
        private int mSlotCount;

        public SetFixedInvSlotCountRequest(int newCount)
        {
            mSlotCount = newCount;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCSetFixedInvSlotCount(mSlotCount);
        }
    }

    /// <summary>
    /// Takes no parameters, so every instance builds the same wire request.
    /// </summary>
    public class GetFixedInvRequest : Request<MCGetFixedInvResponse>
    {
        public override MCRequest GetMCRequest()
        {
            return new MCGetFixedInvRequest();
        }
    }
}
