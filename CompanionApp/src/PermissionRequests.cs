/*
 * One-way requests that grant or remove operator rights for a named player. Each only stores the
 * name and hands it to its wire type; the two differ only in which wire type they build.
 */
using CompanionApp.MCJson;

namespace CompanionApp
{
    public class OpRequest : RequestOneWay
    {
        private string Name;
        public OpRequest(string playerName)
        {
            Name = playerName;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCOpRequest(Name);
        }
    }

    public class DeopRequest : RequestOneWay
    {
        private string Name;
        public DeopRequest(string playerName)
        {
            Name = playerName;
        }

        public override MCRequest GetMCRequest()
        {
            return new MCDeopRequest(Name);
        }
    }
}
