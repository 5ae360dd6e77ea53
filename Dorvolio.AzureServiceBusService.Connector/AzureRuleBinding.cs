/*
 * Pairs a rule name with the inherited filter string; outside subclasses, instances come only from
 * Create, because the constructor is protected.
 */
using Dorvolio.Core;

namespace Dorvolio.AzureServiceBus.Connector
{
    public class AzureRuleBinding : RuleBinding
    {
        public static readonly string DefaultName = "$Default";
        public string Name { get; set; }

        public static AzureRuleBinding Create(string name, string filterString)
        {
            return new AzureRuleBinding { Name = name, FilterString = filterString };
        }

        protected AzureRuleBinding() { }
    }
}
