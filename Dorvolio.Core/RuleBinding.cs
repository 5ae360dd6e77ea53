namespace Dorvolio.Core
{
    /// <summary>
    /// Wraps a filter expression string that is passed to connectors unchanged; the constructor is
    /// protected, so callers outside derived types must use Create.
    /// </summary>
    public class RuleBinding
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RuleBinding"/> class.
        /// </summary>
        protected RuleBinding()
        {
        }

        /// <summary>
        /// Gets or sets the filter string.
        /// </summary>
        /// <value>
        /// The filter string.
        /// </value>
        public string FilterString { get; set; }

        /// <summary>
        /// The match all
        /// </summary>
        public static readonly string MatchAll = "1=1";

        /// <summary>
        /// The match none
        /// </summary>
        public static readonly string MatchNone = "0=1";

        /// <summary>
        /// Creates the specified filter string.
        /// </summary>
        /// <param name="filterString">The filter string.</param>
        /// <returns></returns>
        public static RuleBinding Create(string filterString)
        {
            // No check is made on filterString, so null or empty is stored as given.
            var ruleBinding = new RuleBinding();

            // MatchAll and MatchNone are ready-made expressions that can be passed in here, for
            // example Create(RuleBinding.MatchAll).
            ruleBinding.FilterString = filterString;

            return ruleBinding;
        }
    }
}
