// Stand-in for the Azure Service Bus client SDK's SqlFilter: the SQL of a subscription rule, evaluated
// for real against a message's properties.
namespace Microsoft.ServiceBus.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Understands property names, quoted strings and numbers, = &lt;&gt; != &lt; &gt; &lt;= &gt;=,
    /// AND, OR, NOT and parentheses. A missing property is unknown, as SQL's NULL, and a message
    /// matches only where the whole expression is true.
    /// </summary>
    public class SqlFilter
    {
        /// <summary>
        /// This stub reads only the tokens in this pattern and parses only comparisons joined by
        /// AND, OR, NOT and parentheses. The SDK's SqlFilter grammar also accepts LIKE, IN, IS
        /// NULL, EXISTS and arithmetic, but here any of those throws FormatException: an operator
        /// such as '+' fails in the tokenizer, and a word such as LIKE fails where a comparison is
        /// expected.
        /// </summary>
        private static readonly Regex Token = new Regex(@"\G\s*('(?:[^']|'')*'|\d+(?:\.\d+)?|[A-Za-z_][A-Za-z0-9_.]*|<>|!=|<=|>=|=|<|>|\(|\))");

        private readonly string sqlExpression;
        private readonly List<string> tokens = new List<string>();
        private readonly Func<IDictionary<string, object>, bool?> condition;
        private int position;

        public SqlFilter(string sqlExpression)
        {
            this.sqlExpression = sqlExpression;
            Match match = Token.Match(sqlExpression);
            int end = 0;
            for (; match.Success; match = match.NextMatch())
            {
                tokens.Add(match.Groups[1].Value);
                end = match.Index + match.Length;
            }
            if (sqlExpression.Substring(end).Trim().Length > 0)
                throw Invalid("cannot read '" + sqlExpression.Substring(end).Trim() + "'");

            condition = ParseOr();
            if (position < tokens.Count)
                throw Invalid("unexpected '" + tokens[position] + "'");
        }

        /// <summary>
        /// The SDK's filters expose a public Match that takes a BrokeredMessage. This stub's Match
        /// is internal and takes only a dictionary of properties.
        /// </summary>
        internal bool Match(IDictionary<string, object> properties)
        {
            return condition(properties) == true;
        }

        private Func<IDictionary<string, object>, bool?> ParseOr()
        {
            Func<IDictionary<string, object>, bool?> left = ParseAnd();
            while (Accept("OR"))
            {
                Func<IDictionary<string, object>, bool?> first = left, second = ParseAnd();
                left = properties => first(properties) | second(properties);
            }
            return left;
        }

        private Func<IDictionary<string, object>, bool?> ParseAnd()
        {
            Func<IDictionary<string, object>, bool?> left = ParseNot();
            while (Accept("AND"))
            {
                Func<IDictionary<string, object>, bool?> first = left, second = ParseNot();
                left = properties => first(properties) & second(properties);
            }
            return left;
        }

        private Func<IDictionary<string, object>, bool?> ParseNot()
        {
            if (Accept("NOT"))
            {
                Func<IDictionary<string, object>, bool?> operand = ParseNot();
                return properties => !operand(properties);
            }
            if (Accept("("))
            {
                Func<IDictionary<string, object>, bool?> inner = ParseOr();
                if (!Accept(")"))
                    throw Invalid("a ')' is missing");
                return inner;
            }

            Func<IDictionary<string, object>, object> left = ParseOperand();
            string comparison = Next();
            if (Array.IndexOf(new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }, comparison) < 0)
                throw Invalid("a comparison is expected, not '" + comparison + "'");
            Func<IDictionary<string, object>, object> right = ParseOperand();
            return properties => Compare(left(properties), comparison, right(properties));
        }

        private Func<IDictionary<string, object>, object> ParseOperand()
        {
            string token = Next();
            if (token.StartsWith("'"))
            {
                string text = token.Substring(1, token.Length - 2).Replace("''", "'");
                return properties => text;
            }
            if (char.IsDigit(token[0]))
            {
                double number = double.Parse(token, CultureInfo.InvariantCulture);
                return properties => number;
            }
            if (char.IsLetter(token[0]) || token[0] == '_')
            {
                return properties =>
                {
                    object value;
                    return properties.TryGetValue(token, out value) ? value : null;
                };
            }
            throw Invalid("a value is expected, not '" + token + "'");
        }

        /// <summary>
        /// Strings compare with strings and numbers with numbers; anything else is unknown.
        /// </summary>
        private static bool? Compare(object left, string comparison, object right)
        {
            int order;
            if (left is string && right is string)
                order = string.CompareOrdinal((string)left, (string)right);
            else if (IsNumber(left) && IsNumber(right))
                order = Convert.ToDouble(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(right, CultureInfo.InvariantCulture));
            else
                return null;

            switch (comparison)
            {
                case "=": return order == 0;
                case "<": return order < 0;
                case ">": return order > 0;
                case "<=": return order <= 0;
                case ">=": return order >= 0;
                default: return order != 0;
            }
        }

        private static bool IsNumber(object value)
        {
            TypeCode code = value == null ? TypeCode.Empty : Type.GetTypeCode(value.GetType());
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        private bool Accept(string token)
        {
            if (position < tokens.Count && string.Equals(tokens[position], token, StringComparison.OrdinalIgnoreCase))
            {
                position++;
                return true;
            }
            return false;
        }

        private string Next()
        {
            if (position >= tokens.Count)
                throw Invalid("it ends too soon");
            return tokens[position++];
        }

        private FormatException Invalid(string reason)
        {
            return new FormatException(string.Format("The filter '{0}' is not valid SQL: {1}.", sqlExpression, reason));
        }
    }
}
