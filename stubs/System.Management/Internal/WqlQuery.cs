// Part of the stand-in for System.Management (see ../System.Management.csproj): reads the WQL the
// service sends, SELECT <*|p1, p2, ...> FROM <class> [WHERE <condition>], and evaluates the
// condition on an instance. Conditions: comparisons (=, <>, !=, <, >, <=, >=) of a property with a
// string ('...' or "..."), a number, TRUE, FALSE or NULL; [NOT] LIKE with %, _ and [...];
// IS [NOT] NULL; AND, OR, NOT and parentheses. Strings compare without regard to case, as in WMI.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Internal
{
    internal sealed class WqlQuery
    {
        private WqlQuery(string className, List<string> properties, Condition where)
        {
            ClassName = className;
            Properties = properties;
            Where = where;
        }

        public string ClassName { get; }

        /// <summary>The selected property names, or null for "*".</summary>
        public List<string> Properties { get; }

        /// <summary>The WHERE condition, or null when there is none.</summary>
        public Condition Where { get; }

        public static WqlQuery SelectAll(string className)
        {
            return new WqlQuery(className, null, null);
        }

        /// <summary>
        /// Only SELECT statements are read here. WMI's WQL also has ASSOCIATORS OF and REFERENCES
        /// OF queries, which this stub rejects as an invalid query.
        /// </summary>
        public static WqlQuery Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ManagementException("Invalid query");
            }

            var parser = new Parser(Tokenize(text));
            return parser.ParseSelect();
        }

        // ---- conditions ----

        internal abstract class Condition
        {
            public abstract bool Evaluate(Func<string, object> property);

            public abstract void CollectProperties(List<string> names);
        }

        private sealed class And : Condition
        {
            private readonly Condition _left, _right;
            public And(Condition left, Condition right) { _left = left; _right = right; }
            public override bool Evaluate(Func<string, object> p) => _left.Evaluate(p) && _right.Evaluate(p);
            public override void CollectProperties(List<string> names) { _left.CollectProperties(names); _right.CollectProperties(names); }
        }

        private sealed class Or : Condition
        {
            private readonly Condition _left, _right;
            public Or(Condition left, Condition right) { _left = left; _right = right; }
            public override bool Evaluate(Func<string, object> p) => _left.Evaluate(p) || _right.Evaluate(p);
            public override void CollectProperties(List<string> names) { _left.CollectProperties(names); _right.CollectProperties(names); }
        }

        private sealed class Not : Condition
        {
            private readonly Condition _inner;
            public Not(Condition inner) { _inner = inner; }
            public override bool Evaluate(Func<string, object> p) => !_inner.Evaluate(p);
            public override void CollectProperties(List<string> names) => _inner.CollectProperties(names);
        }

        private sealed class IsNull : Condition
        {
            private readonly string _property;
            private readonly bool _negated;
            public IsNull(string property, bool negated) { _property = property; _negated = negated; }
            public override bool Evaluate(Func<string, object> p) => (p(_property) == null) != _negated;
            public override void CollectProperties(List<string> names) => names.Add(_property);
        }

        private sealed class Like : Condition
        {
            private readonly string _property;
            private readonly Regex _pattern;

            public Like(string property, string pattern)
            {
                _property = property;
                _pattern = new Regex("^" + LikeToRegex(pattern) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            }

            public override void CollectProperties(List<string> names) => names.Add(_property);

            public override bool Evaluate(Func<string, object> p)
            {
                object value = p(_property);
                return value != null && !(value is Array) && _pattern.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            private static string LikeToRegex(string pattern)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < pattern.Length; i++)
                {
                    char c = pattern[i];
                    if (c == '%')
                    {
                        sb.Append(".*");
                    }
                    else if (c == '_')
                    {
                        sb.Append('.');
                    }
                    else if (c == '[')
                    {
                        int close = pattern.IndexOf(']', i + 1);
                        if (close < 0)
                        {
                            throw new ManagementException("Invalid query");
                        }

                        string set = pattern.Substring(i + 1, close - i - 1);
                        bool negated = set.StartsWith("^", StringComparison.Ordinal);
                        if (negated) set = set.Substring(1);
                        sb.Append('[').Append(negated ? "^" : string.Empty)
                          .Append(set.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']');
                        i = close;
                    }
                    else
                    {
                        sb.Append(Regex.Escape(c.ToString()));
                    }
                }

                return sb.ToString();
            }
        }

        private sealed class Compare : Condition
        {
            private readonly string _property;
            private readonly string _op;
            private readonly object _literal;

            public Compare(string property, string op, object literal)
            {
                _property = property;
                _op = op;
                _literal = literal;
            }

            public override void CollectProperties(List<string> names) => names.Add(_property);

            public override bool Evaluate(Func<string, object> p)
            {
                object value = p(_property);
                // As in SQL, a comparison with NULL on either side is not true; "= NULL" and
                // "<> NULL" are WQL's spelling of IS NULL and IS NOT NULL.
                if (_literal == null)
                {
                    if (_op == "=") return value == null;
                    if (_op == "<>") return value != null;
                    return false;
                }

                if (value == null || value is Array)
                {
                    return false;
                }

                int? order = Order(value, _literal);
                if (order == null)
                {
                    return false;
                }

                switch (_op)
                {
                    case "=": return order == 0;
                    case "<>": return order != 0;
                    case "<": return order < 0;
                    case ">": return order > 0;
                    case "<=": return order <= 0;
                    case ">=": return order >= 0;
                    default: return false;
                }
            }

            private static int? Order(object value, object literal)
            {
                if (value is bool b)
                {
                    if (literal is bool lb) return b.CompareTo(lb);
                    if (literal is decimal ld) return (b ? 1m : 0m).CompareTo(ld);
                    if (literal is string ls && bool.TryParse(ls, out bool pb)) return b.CompareTo(pb);
                    return null;
                }

                if (IsNumber(value))
                {
                    decimal v = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                    if (literal is decimal ld) return v.CompareTo(ld);
                    if (literal is bool lb) return v.CompareTo(lb ? 1m : 0m);
                    if (literal is string ls && decimal.TryParse(ls, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal pd)) return v.CompareTo(pd);
                    return null;
                }

                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                string other = literal is bool lb2 ? (lb2 ? "TRUE" : "FALSE") : Convert.ToString(literal, CultureInfo.InvariantCulture);
                return string.Compare(text, other, StringComparison.OrdinalIgnoreCase);
            }

            private static bool IsNumber(object value)
            {
                switch (Type.GetTypeCode(value.GetType()))
                {
                    case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                    case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                        return true;
                    default:
                        return false;
                }
            }
        }

        // ---- tokens ----

        private enum Kind { Word, String, Number, Symbol, End }

        private readonly struct Token
        {
            public Token(Kind kind, string text) { Kind = kind; Text = text; }
            public Kind Kind { get; }
            public string Text { get; }
            public bool IsWord(string word) => Kind == Kind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
            public bool IsSymbol(string symbol) => Kind == Kind.Symbol && Text == symbol;
        }

        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length) throw new ManagementException("Invalid query");
                        char d = text[i];
                        if (d == '\\' && i + 1 < text.Length)
                        {
                            sb.Append(text[i + 1]);
                            i += 2;
                        }
                        else if (d == c)
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            sb.Append(d);
                            i++;
                        }
                    }

                    tokens.Add(new Token(Kind.String, sb.ToString()));
                }
                else if (char.IsDigit(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    int start = i++;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
                    tokens.Add(new Token(Kind.Number, text.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    tokens.Add(new Token(Kind.Word, text.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < text.Length ? text.Substring(i, 2) : null;
                    if (two == "<>" || two == "!=" || two == "<=" || two == ">=")
                    {
                        tokens.Add(new Token(Kind.Symbol, two == "!=" ? "<>" : two));
                        i += 2;
                    }
                    else if ("=<>(),*".IndexOf(c) >= 0)
                    {
                        tokens.Add(new Token(Kind.Symbol, c.ToString()));
                        i++;
                    }
                    else
                    {
                        throw new ManagementException("Invalid query");
                    }
                }
            }

            tokens.Add(new Token(Kind.End, string.Empty));
            return tokens;
        }

        // ---- parser ----

        private sealed class Parser
        {
            private readonly List<Token> _tokens;
            private int _pos;

            public Parser(List<Token> tokens)
            {
                _tokens = tokens;
            }

            private Token Peek => _tokens[_pos];

            private Token Next() => _tokens[_pos++];

            private void ExpectWord(string word)
            {
                if (!Next().IsWord(word)) throw new ManagementException("Invalid query");
            }

            private string ExpectName()
            {
                Token t = Next();
                if (t.Kind != Kind.Word) throw new ManagementException("Invalid query");
                return t.Text;
            }

            public WqlQuery ParseSelect()
            {
                ExpectWord("select");
                List<string> properties = null;
                if (Peek.IsSymbol("*"))
                {
                    Next();
                }
                else
                {
                    properties = new List<string> { ExpectName() };
                    while (Peek.IsSymbol(","))
                    {
                        Next();
                        properties.Add(ExpectName());
                    }
                }

                ExpectWord("from");
                string className = ExpectName();
                Condition where = null;
                if (Peek.IsWord("where"))
                {
                    Next();
                    where = ParseOr();
                }

                if (Peek.Kind != Kind.End) throw new ManagementException("Invalid query");
                return new WqlQuery(className, properties, where);
            }

            private Condition ParseOr()
            {
                Condition left = ParseAnd();
                while (Peek.IsWord("or"))
                {
                    Next();
                    left = new Or(left, ParseAnd());
                }

                return left;
            }

            private Condition ParseAnd()
            {
                Condition left = ParseNot();
                while (Peek.IsWord("and"))
                {
                    Next();
                    left = new And(left, ParseNot());
                }

                return left;
            }

            private Condition ParseNot()
            {
                if (Peek.IsWord("not"))
                {
                    Next();
                    return new Not(ParseNot());
                }

                if (Peek.IsSymbol("("))
                {
                    Next();
                    Condition inner = ParseOr();
                    if (!Next().IsSymbol(")")) throw new ManagementException("Invalid query");
                    return inner;
                }

                // Here the property must come first in a condition. WQL also accepts the constant
                // on the left, as in 'x' = Name, which this stub rejects as an invalid query.
                string property = ExpectName();
                if (Peek.IsWord("is"))
                {
                    Next();
                    bool negated = false;
                    if (Peek.IsWord("not"))
                    {
                        Next();
                        negated = true;
                    }

                    ExpectWord("null");
                    return new IsNull(property, negated);
                }

                bool notLike = false;
                if (Peek.IsWord("not"))
                {
                    Next();
                    notLike = true;
                    if (!Peek.IsWord("like")) throw new ManagementException("Invalid query");
                }

                if (Peek.IsWord("like"))
                {
                    Next();
                    Token pattern = Next();
                    if (pattern.Kind != Kind.String) throw new ManagementException("Invalid query");
                    Condition like = new Like(property, pattern.Text);
                    return notLike ? new Not(like) : like;
                }

                // WQL's ISA operator is not among the operators read here, so a condition using
                // ISA fails to parse in this stub, unlike in WMI.
                Token op = Next();
                if (op.Kind != Kind.Symbol || !IsComparison(op.Text))
                {
                    throw new ManagementException("Invalid query");
                }

                return new Compare(property, op.Text, ParseLiteral());
            }

            private static bool IsComparison(string symbol)
            {
                return symbol == "=" || symbol == "<>" || symbol == "<" || symbol == ">" || symbol == "<=" || symbol == ">=";
            }

            private object ParseLiteral()
            {
                Token t = Next();
                switch (t.Kind)
                {
                    case Kind.String:
                        return t.Text;
                    case Kind.Number:
                        return decimal.Parse(t.Text, NumberStyles.Number, CultureInfo.InvariantCulture);
                    case Kind.Word when t.IsWord("true"):
                        return true;
                    case Kind.Word when t.IsWord("false"):
                        return false;
                    case Kind.Word when t.IsWord("null"):
                        return null;
                    default:
                        throw new ManagementException("Invalid query");
                }
            }
        }

        /// <summary>Every property name the WHERE condition reads, to check them against the class.</summary>
        public IEnumerable<string> PropertiesRead()
        {
            var names = new List<string>();
            Where?.CollectProperties(names);
            return names;
        }
    }
}
