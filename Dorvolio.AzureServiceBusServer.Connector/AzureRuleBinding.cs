/*
 * Names a broker rule and carries the filter string it inherits from RuleBinding. The protected
 * constructor means code outside a subclass builds one only through Create, which sets both values
 * together.
 */
using System.Collections.Concurrent;
using Dorvolio.Core;
using Dorvolio.Core.Interfaces;

using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace Dorvolio.AzureServiceBus.Connector
{
    public class AzureRuleBinding : RuleBinding
    {
        /// <summary>
        /// Every rule the Azure client builds, including the match-all rule and the OR-combined
        /// rule, is created under this name.
        /// </summary>
        public static readonly string DefaultName = "$Default";

        public string Name { get; set; }

        public static AzureRuleBinding Create(string name, string filterString)
        {
            return new AzureRuleBinding()
            {
                Name = name,
                FilterString = filterString
            };
        }

        protected AzureRuleBinding() { }
    }
}
