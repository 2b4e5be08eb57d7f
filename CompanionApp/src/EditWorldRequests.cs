/*
 * Request classes that each keep their constructor arguments and, only when GetMCRequest is
 * called, build the matching MCJson wire request from them. Classes deriving from RequestOneWay
 * register no reply parser. The others name the MCJson response type that a successful reply is
 * deserialized into.
 */
using System;
using CompanionApp.MCJson;

namespace CompanionApp
{
    /// <summary>
    /// Sets the given game rule, takes a bool as a result
    /// </summary>
    public class SetGameRuleRequest : RequestOneWay
    {
        public SetGameRuleRequest(MCGameRule rule, bool on) { mRule = rule; mOn = on; }

        /// <summary>
        /// GameRuleToString.Convert yields null for any rule it has no case for, so such a rule is
        /// sent with a null name.
        /// </summary>
        public override MCRequest GetMCRequest() { return new MCSetGameRuleRequest(GameRuleToString.Convert(mRule), mOn); }

        private MCGameRule mRule;
        private bool mOn;
    }

    /// <summary>
    /// Gets the value of the given game rule(s), takes a bool as result
    /// </summary>
    public class GetGameRuleRequest : Request<MCGetGameRuleResponse>
    {
        public GetGameRuleRequest(MCGameRule rule) { mRule = rule; }

        /// <summary>
        /// MCGameRule.All is sent as a null rule name. Every other value goes through
        /// GameRuleToString, which also yields null for All, so both branches agree on that value.
        /// </summary>
        public override MCRequest GetMCRequest() { return new MCGetGameRuleRequest(mRule == MCGameRule.All ? null : GameRuleToString.Convert(mRule)); }

        private MCGameRule mRule;
    }

    /// <summary>
    /// Sets the immutable world state
    /// </summary>
    public class SetImmutableWorldRequest : RequestOneWay
    {
        public SetImmutableWorldRequest(bool on) { mOn = on; }

        public override MCRequest GetMCRequest() { return new MCSetImmutableWorldRequest(mOn); }

        private bool mOn;
    }

    /// <summary>
    /// Gets whether the world is immutable, takes a bool as a result
    /// </summary>
    public class GetImmutableWorldRequest : Request<MCGetImmutableWorldResponse>
    {
        public override MCRequest GetMCRequest() { return new MCGetImmutableWorldRequest(); }

    }

    /// <summary>
    /// Execute's a Minecraft /command
    /// </summary>
    public class ExecuteRequest : Request<MCExecuteResponse>
    {
        public ExecuteRequest(string toExecute) { mToExecute = toExecute; }

        public string Command
        {
            get
            {
                string commandText = mToExecute;
                commandText = commandText.Trim();
                if (commandText.IndexOf(' ') >= 0)
                {
                    // Removes from the first space to the end; Length minus that index is exactly
                    // the count of characters left.
                    commandText = commandText.Remove(commandText.IndexOf(' '), commandText.Length - commandText.IndexOf(' '));
                }

                return commandText;
            }
        }

        /// <summary>
        /// The full, untrimmed text is what gets sent; Command only serves callers that need the
        /// command word.
        /// </summary>
        public override MCRequest GetMCRequest() { return new MCExecuteRequest(mToExecute); }

        private string mToExecute;
    }
}
