// Stand-in for the ArcGIS Pro host SDK (the SQL where clause of a QueryFilter): comparisons
// (= <> != < > <= >=), LIKE, IN, IS [NOT] NULL, joined with AND, OR, NOT and parentheses,
// over field names, numbers and quoted strings.
using System.Globalization;
using System.Text.RegularExpressions;

namespace ArcGIS.Core.Data
{
    internal abstract class WhereClause
    {
        internal abstract bool Matches(Func<string, object> field);

        /// <summary>
        /// Only the SQL forms this parser knows are accepted, and others throw ArgumentException,
        /// whereas the SDK passes the clause to the data source, whose SQL also takes functions
        /// such as UPPER and arithmetic.
        /// </summary>
        internal static WhereClause Parse(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql)) return new Const(true);
            var p = new Parser(Tokenize(sql));
            var e = p.Or();
            if (!p.AtEnd) throw new ArgumentException($"Invalid where clause: {sql}");
            return e;
        }

        private sealed class Const : WhereClause
        {
            private readonly bool _value;
            internal Const(bool value) { _value = value; }
            internal override bool Matches(Func<string, object> field) => _value;
        }

        private sealed class Logic : WhereClause
        {
            private readonly string _op;
            private readonly WhereClause _a, _b;
            internal Logic(string op, WhereClause a, WhereClause b) { _op = op; _a = a; _b = b; }
            internal override bool Matches(Func<string, object> f) => _op switch
            {
                "AND" => _a.Matches(f) && _b.Matches(f),
                "OR" => _a.Matches(f) || _b.Matches(f),
                _ => !_a.Matches(f),
            };
        }

        private sealed class Compare : WhereClause
        {
            private readonly Operand _left;
            private readonly string _op;
            private readonly Operand[] _right;
            private readonly bool _negate;
            internal Compare(Operand left, string op, Operand[] right, bool negate) { _left = left; _op = op; _right = right; _negate = negate; }

            internal override bool Matches(Func<string, object> f)
            {
                var l = _left.Eval(f);
                bool r = _op switch
                {
                    "ISNULL" => l == null || l is DBNull,
                    "IN" => l != null && _right.Any(o => Cmp(l, o.Eval(f)) == 0),
                    "LIKE" => l != null && Like(l.ToString(), _right[0].Eval(f)?.ToString() ?? ""),
                    _ => Test(l, _right[0].Eval(f)),
                };
                return _negate ? !r : r;
            }

            private bool Test(object l, object r)
            {
                if (l == null || r == null || l is DBNull || r is DBNull) return false;
                int c = Cmp(l, r);
                return _op switch
                {
                    "=" => c == 0,
                    "<>" or "!=" => c != 0,
                    "<" => c < 0,
                    ">" => c > 0,
                    "<=" => c <= 0,
                    ">=" => c >= 0,
                    _ => throw new ArgumentException($"Unknown operator {_op}"),
                };
            }

            private static int Cmp(object l, object r)
            {
                if (IsNumber(l) && IsNumber(r)) return Convert.ToDouble(l).CompareTo(Convert.ToDouble(r));
                if (l is DateTime dl && DateTime.TryParse(r.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dr)) return dl.CompareTo(dr);
                if (IsNumber(l) && double.TryParse(r.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rn)) return Convert.ToDouble(l).CompareTo(rn);
                return string.CompareOrdinal(Convert.ToString(l, CultureInfo.InvariantCulture), Convert.ToString(r, CultureInfo.InvariantCulture));
            }

            private static bool IsNumber(object o) => o is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;

            private static bool Like(string value, string pattern) =>
                Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.Singleline);
        }

        private sealed class Operand
        {
            private readonly object _literal;
            private readonly string _field;
            internal Operand(object literal, string field) { _literal = literal; _field = field; }
            internal object Eval(Func<string, object> f) => _field != null ? f(_field) : _literal;
        }

        private static List<string> Tokenize(string sql)
        {
            var tokens = new List<string>();
            foreach (Match m in Regex.Matches(sql, @"\s*('(?:[^']|'')*'|""[^""]*""|<>|!=|<=|>=|[=<>(),]|[-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?|[A-Za-z_][A-Za-z0-9_.]*)"))
            {
                tokens.Add(m.Groups[1].Value);
            }
            if (string.Concat(tokens).Length != Regex.Replace(sql, @"\s+", "").Length && !sql.Contains('\''))
            {
                throw new ArgumentException($"Invalid where clause: {sql}");
            }
            return tokens;
        }

        private sealed class Parser
        {
            private readonly List<string> _t;
            private int _i;
            internal Parser(List<string> tokens) { _t = tokens; }
            internal bool AtEnd => _i >= _t.Count;
            private string Peek => AtEnd ? "" : _t[_i];
            private bool Is(string word) => string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase);
            private string Next() => AtEnd ? throw new ArgumentException("Where clause ends early") : _t[_i++];
            private void Expect(string s) { if (!string.Equals(Next(), s, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException($"Expected {s} in where clause"); }

            internal WhereClause Or()
            {
                var e = And();
                while (Is("OR")) { _i++; e = new Logic("OR", e, And()); }
                return e;
            }

            private WhereClause And()
            {
                var e = Not();
                while (Is("AND")) { _i++; e = new Logic("AND", e, Not()); }
                return e;
            }

            private WhereClause Not()
            {
                if (Is("NOT")) { _i++; return new Logic("NOT", Not(), null); }
                if (Is("("))
                {
                    // A parenthesis opens either a group of conditions or a bracketed operand.
                    int save = _i;
                    _i++;
                    try
                    {
                        var e = Or();
                        Expect(")");
                        return e;
                    }
                    catch (ArgumentException)
                    {
                        _i = save;
                    }
                }
                return Comparison();
            }

            private WhereClause Comparison()
            {
                var left = Operand();
                bool negate = false;
                if (Is("IS"))
                {
                    _i++;
                    if (Is("NOT")) { _i++; negate = true; }
                    Expect("NULL");
                    return new Compare(left, "ISNULL", null, negate);
                }
                if (Is("NOT")) { _i++; negate = true; }
                if (Is("IN"))
                {
                    _i++;
                    Expect("(");
                    var list = new List<Operand> { Operand() };
                    while (Is(",")) { _i++; list.Add(Operand()); }
                    Expect(")");
                    return new Compare(left, "IN", list.ToArray(), negate);
                }
                if (Is("LIKE")) { _i++; return new Compare(left, "LIKE", new[] { Operand() }, negate); }
                var op = Next();
                return new Compare(left, op, new[] { Operand() }, negate);
            }

            private Operand Operand()
            {
                var tok = Next();
                if (tok == "(") { var inner = Operand(); Expect(")"); return inner; }
                if (tok.StartsWith('\'')) return new Operand(tok[1..^1].Replace("''", "'"), null);
                if (tok.StartsWith('"')) return new Operand(null, tok[1..^1]);
                if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new Operand(d, null);
                if (string.Equals(tok, "NULL", StringComparison.OrdinalIgnoreCase)) return new Operand(null, null);
                return new Operand(null, tok);
            }
        }
    }
}
