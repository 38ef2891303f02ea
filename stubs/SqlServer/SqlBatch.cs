// Stand-in for a school's SQL Server (see README, "Stand-ins"): runs a small part of T-SQL
// (DECLARE, SET, SELECT with joins, COUNT(*), IF/BEGIN/END, EXEC, INSERT) against the
// logins and databases of the data file. Anything else is answered with a SQL error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    internal sealed class SqlError : Exception
    {
        public SqlError(int number, byte errorClass, string message)
            : base(message)
        {
            Number = number;
            Class = errorClass;
        }

        public int Number { get; private set; }

        public byte Class { get; private set; }

        public static SqlError Syntax(string near)
        {
            return new SqlError(102, 15, "Incorrect syntax near '" + near + "'.");
        }
    }

    internal sealed class QueryResult
    {
        public List<string> Names { get; } = new List<string>();

        public List<object[]> Rows { get; } = new List<object[]>();

        public int Count { get; set; }

        public bool IsRowSet { get; set; }
    }

    internal sealed class SqlSession
    {
        public ServerData Data { get; set; }

        public XElement Login { get; set; }

        public XElement Database { get; set; }

        public bool Changed { get; set; }
    }

    internal sealed partial class SqlBatch
    {
        private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "SET", "DECLARE", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "INSERT"
        };

        private static readonly HashSet<string> ClauseWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FROM", "WHERE", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "ON", "AND", "OR", "THEN", "ELSE", "END", "WHEN", "AS"
        };

        private readonly SqlSession _session;
        private readonly Dictionary<string, object> _variables;
        private readonly List<QueryResult> _results;
        private readonly List<Token> _tokens;
        private int _position;
        private bool? _counted;

        private SqlBatch(SqlSession session, string sql, IDictionary<string, object> parameters, List<QueryResult> results)
        {
            _session = session;
            _results = results;
            _variables = new Dictionary<string, object>(parameters ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);

            _tokens = Tokenize(sql);
        }

        private enum Kind
        {
            Word,
            Variable,
            Number,
            Text,
            Symbol,
            End
        }

        public static void Execute(SqlSession session, string sql, IDictionary<string, object> parameters, List<QueryResult> results)
        {
            new SqlBatch(session, sql, parameters, results).ParseBlock(null)();
        }

        private Token Peek
        {
            get { return _tokens[_position]; }
        }

        private Token Next()
        {
            var token = _tokens[_position];
            if (token.Kind != Kind.End)
            {
                _position++;
            }

            return token;
        }

        private bool IsWord(string word)
        {
            var token = Peek;
            return token.Kind == Kind.Word && !token.Quoted && string.Equals(token.Value, word, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string text)
        {
            var token = Peek;
            if ((token.Kind == Kind.Symbol && token.Value == text) || IsWord(text))
            {
                _position++;
                return true;
            }

            return false;
        }

        private void Expect(string text)
        {
            if (!Accept(text))
            {
                throw SqlError.Syntax(Peek.Value);
            }
        }

        private string ExpectVariable()
        {
            if (Peek.Kind != Kind.Variable)
            {
                throw SqlError.Syntax(Peek.Value);
            }

            return Next().Value;
        }

        private string ExpectName()
        {
            if (Peek.Kind != Kind.Word)
            {
                throw SqlError.Syntax(Peek.Value);
            }

            var name = new StringBuilder(Next().Value);
            while (Peek.Kind == Kind.Symbol && Peek.Value == ".")
            {
                Next();
                name.Append('.');
                if (Peek.Kind == Kind.Word)
                {
                    name.Append(Next().Value);
                }
            }

            return name.ToString();
        }

        private bool AtStatementEnd
        {
            get
            {
                var token = Peek;
                return token.Kind == Kind.End || (token.Kind == Kind.Symbol && token.Value == ";") || (token.Kind == Kind.Word && !token.Quoted && StatementWords.Contains(token.Value));
            }
        }

        private Action ParseStatement()
        {
            var token = Next();
            var word = token.Kind == Kind.Word && !token.Quoted ? token.Value.ToUpperInvariant() : null;
            switch (word)
            {
                case "DECLARE":
                    return ParseDeclare();
                case "SET":
                    {
                        var name = ExpectVariable();
                        Expect("=");
                        var value = ParseExpression();
                        // Variables keep no declared type, so SET stores the value unconverted,
                        // whereas SQL Server converts it to the variable's type.
                        return () => _variables[name] = value(null);
                    }

                case "SELECT":
                    {
                        var query = ParseSelect();
                        return () => _results.Add(query());
                    }

                case "IF":
                    {
                        var condition = ParseExpression();
                        var then = ParseStatement();
                        var otherwise = Accept("ELSE") ? ParseStatement() : null;
                        return () =>
                        {
                            if (Truth(condition(null)))
                            {
                                then();
                            }
                            else if (otherwise != null)
                            {
                                otherwise();
                            }
                        };
                    }

                case "BEGIN":
                    return ParseBlock("END");
                case "EXEC":
                case "EXECUTE":
                    {
                        var name = ExpectName();
                        var arguments = new List<Func<Row, object>>();
                        if (!AtStatementEnd)
                        {
                            do
                            {
                                arguments.Add(ParseExpression());
                            }
                            while (Accept(","));
                        }

                        return () => CallProcedure(name, arguments.Select(a => a(null)).ToList());
                    }

                case "INSERT":
                    return ParseInsert();
                default:
                    throw SqlError.Syntax(token.Value);
            }
        }

        private Action ParseBlock(string end)
        {
            var block = new List<Action>();
            while (end == null ? Peek.Kind != Kind.End : !Accept(end))
            {
                if (Peek.Kind == Kind.End)
                {
                    throw SqlError.Syntax(Peek.Value);
                }

                if (!Accept(";"))
                {
                    block.Add(ParseStatement());
                }
            }

            return () => block.ForEach(s => s());
        }

        private Action ParseDeclare()
        {
            var declarations = new List<KeyValuePair<string, Func<Row, object>>>();
            do
            {
                var name = ExpectVariable();
                Accept("AS");
                var type = ParseType();
                var value = Accept("=") ? ParseExpression() : null;
                declarations.Add(new KeyValuePair<string, Func<Row, object>>(name, value == null ? (Func<Row, object>)(r => null) : r => Coerce(value(r), type)));
            }
            while (Accept(","));

            // A repeated DECLARE just overwrites the variable here, whereas SQL Server fails with
            // error 134.
            return () => declarations.ForEach(d => _variables[d.Key] = d.Value(null));
        }

        private string ParseType()
        {
            var type = ExpectName();
            // Lengths and precisions are skipped, so declared text is never cut to length as SQL
            // Server does for varchar(n).
            if (Accept("("))
            {
                do
                {
                    Next();
                }
                while (Accept(","));

                Expect(")");
            }

            return type;
        }

        /// <summary>
        /// Any non-boolean value counts as false, so IF 1 runs the ELSE branch, while SQL Server
        /// rejects a non-boolean condition.
        /// </summary>
        private static bool Truth(object value)
        {
            return value is bool && (bool)value;
        }

        private static object Coerce(object value, string type)
        {
            if (value == null)
            {
                return null;
            }

            switch (type.ToLowerInvariant())
            {
                case "bit":
                    return value is string ? ServerData.Parse("bit", (string)value) : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                case "int":
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                default:
                    // Types other than bit and int, dates and decimals included, become text here,
                    // unlike SQL Server, which converts to the named type.
                    return value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                }
                else if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    // The N prefix is dropped, so N'x' and 'x' give the same text, unlike SQL
                    // Server, where N makes the literal nvarchar.
                    i++;
                }
                else if (c == '\'')
                {
                    var text = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= sql.Length)
                        {
                            throw new SqlError(105, 15, "Unclosed quotation mark after the character string '" + text + "'.");
                        }

                        if (sql[i] == '\'')
                        {
                            if (i + 1 < sql.Length && sql[i + 1] == '\'')
                            {
                                text.Append('\'');
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        text.Append(sql[i++]);
                    }

                    tokens.Add(new Token(Kind.Text, text.ToString()));
                }
                else if (c == '[')
                {
                    var end = sql.IndexOf(']', i);
                    i = end < 0 ? sql.Length : end + 1;
                    // The first ] ends the name, so the ]] escape that SQL Server reads as a
                    // single ] is not supported.
                    tokens.Add(new Token(Kind.Word, sql.Substring(start + 1, Math.Max(0, i - start - 2))) { Quoted = true });
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
                    {
                        i++;
                    }

                    var text = sql.Substring(start, i - start);
                    // Numbers are unsigned runs of digits; a decimal point becomes a separate
                    // symbol, and ParsePrimary rejects anything outside int, whereas T-SQL reads
                    // decimal and bigint literals.
                    tokens.Add(new Token(c == '@' ? Kind.Variable : char.IsDigit(c) ? Kind.Number : Kind.Word, text));
                }
                else
                {
                    var two = i + 1 < sql.Length ? sql.Substring(i, 2) : null;
                    var symbol = two == "<>" || two == "!=" || two == "<=" || two == ">=" ? two : c.ToString();
                    i += symbol.Length;
                    tokens.Add(new Token(Kind.Symbol, symbol));
                }
            }

            tokens.Add(new Token(Kind.End, "end of batch"));
            return tokens;
        }

        private sealed class Token
        {
            public Token(Kind kind, string value)
            {
                Kind = kind;
                Value = value;
            }

            public Kind Kind { get; private set; }

            public string Value { get; private set; }

            public bool Quoted { get; set; }
        }
    }
}
