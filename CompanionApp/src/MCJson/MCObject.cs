/*
 * Common bases of the JSON message types: MCObject for requests and responses, Rule for the rules
 * that narrow a Target.
 */
namespace CompanionApp.MCJson
{
    public class MCObject
    {
    }

    public class Rule
    {
    }
}
