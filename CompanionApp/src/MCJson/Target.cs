/*
 * Pairs a selector string with rules that narrow it; passing a name to the constructor targets all
 * players matching that name.
 */
using System;

namespace CompanionApp.MCJson
{
    public partial class Target
    {
        /// <summary> A string that describes the type of entity to target. </summary>
        public string selector;

        /// <summary>
        /// Each rule narrows the entities chosen by selector; the parameterless constructor leaves
        /// this null.
        /// </summary>
        public Rule[] rules;

        public class Selectors
        {
            public const string AllPlayers = "allPlayers";
            public const string NearestPlayer = "nearestPlayer";
            public const string RandomPlayer = "randomPlayer";
            public const string AllEntities = "allEntities";
        }

        public class NameRule : Rule
        {
            /// <summary> Key of the rule </summary>
            public string name = "name";

            /// <summary> String to check for </summary>
            public string value;

            public NameRule(string inName)
            {
                value = inName;
            }
            /// <summary>
            /// Leaves value null, while name keeps its default key.
            /// </summary>
            public NameRule() { }
        }

        public Target(string targetName)
        {
            /* Default selector is all players */
            selector = Selectors.AllPlayers;

            /* Allocate NameRule and set to targetName */
            rules = new Rule[1];
            // Exactly one rule, so Target("Guard") selects all players named Guard.
            rules[0] = new NameRule(targetName);
        }

        public Target() { }
    }
}
