// Stand-in for a school's SQL Server (see README, "Stand-ins"): expressions, SELECT with joins
// and INSERT over the data file's tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class SqlBatch
    {
        private const string CountKey = "\0count";

        private Func<Row, object> ParseExpression()
        {
            var left = ParseAnd();
            while (Accept("OR"))
            {
                var l = left;
                var right = ParseAnd();
                left = r => Truth(l(r)) || Truth(right(r));
            }

            return left;
        }

        private Func<Row, object> ParseAnd()
        {
            var left = ParseComparison();
            while (Accept("AND"))
            {
                var l = left;
                var right = ParseComparison();
                left = r => Truth(l(r)) && Truth(right(r));
            }

            return left;
        }

        private Func<Row, object> ParseComparison()
        {
            var left = ParsePrimary();
            var op = Peek.Kind == Kind.Symbol ? Peek.Value : null;
            // Only =, <>, !=, < and > are read here, while T-SQL also has <=, >=, IS NULL, LIKE
            // and IN.
            if (op != "=" && op != "<>" && op != "!=" && op != "<" && op != ">")
            {
                return left;
            }

            Next();
            var right = ParsePrimary();
            return r =>
            {
                var order = Compare(left(r), right(r));
                return order != null && (op == "=" ? order == 0 : op == "<" ? order < 0 : op == ">" ? order > 0 : order != 0);
            };
        }

        private Func<Row, object> ParsePrimary()
        {
            var token = Peek;
            switch (token.Kind)
            {
                case Kind.Number:
                    {
                        Next();
                        int number;
                        if (!int.TryParse(token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                        {
                            throw SqlError.Syntax(token.Value);
                        }

                        return r => number;
                    }

                case Kind.Text:
                    Next();
                    return r => token.Value;
                case Kind.Variable:
                    Next();
                    return r =>
                    {
                        object value;
                        if (!_variables.TryGetValue(token.Value, out value))
                        {
                            throw new SqlError(137, 15, "Must declare the scalar variable \"" + token.Value + "\".");
                        }

                        return value;
                    };
                case Kind.Symbol:
                    Expect("(");
                    if (Accept("SELECT"))
                    {
                        var query = ParseSelect();
                        Expect(")");
                        return r =>
                        {
                            var result = query();
                            // Several rows give the first row's first value here, where SQL Server
                            // raises error 512 for a subquery that returns more than one value.
                            return result.Rows.Count == 0 ? null : result.Rows[0][0];
                        };
                    }

                    var inner = ParseExpression();
                    Expect(")");
                    return inner;
            }

            if (token.Kind != Kind.Word)
            {
                throw SqlError.Syntax(token.Value);
            }

            if (Accept("NULL"))
            {
                return r => null;
            }

            if (Accept("EXISTS"))
            {
                Expect("(");
                Expect("SELECT");
                var query = ParseSelect();
                Expect(")");
                return r => query().Rows.Count > 0;
            }

            if (Accept("CASE"))
            {
                var branches = new List<KeyValuePair<Func<Row, object>, Func<Row, object>>>();
                while (Accept("WHEN"))
                {
                    var condition = ParseExpression();
                    Expect("THEN");
                    branches.Add(new KeyValuePair<Func<Row, object>, Func<Row, object>>(condition, ParseExpression()));
                }

                var otherwise = Accept("ELSE") ? ParseExpression() : r => null;
                Expect("END");
                return r =>
                {
                    foreach (var branch in branches)
                    {
                        if (Truth(branch.Key(r)))
                        {
                            return branch.Value(r);
                        }
                    }

                    return otherwise(r);
                };
            }

            if (IsWord("CAST") && _tokens[_position + 1].Value == "(")
            {
                Next();
                Next();
                var operand = ParseExpression();
                Expect("AS");
                var type = ParseType();
                Expect(")");
                return r => Coerce(operand(r), type);
            }

            var name = ExpectName();
            if (!Accept("("))
            {
                return ColumnReference(name);
            }

            // COUNT(*) and IS_ROLEMEMBER are the only functions here; any other built-in SQL
            // Server function gives error 195.
            if (name.Equals("COUNT", StringComparison.OrdinalIgnoreCase) && _counted.HasValue)
            {
                Expect("*");
                Expect(")");
                _counted = true;
                return r => r[CountKey];
            }

            if (!name.Equals("IS_ROLEMEMBER", StringComparison.OrdinalIgnoreCase))
            {
                throw new SqlError(195, 15, "'" + name + "' is not a recognized built-in function name.");
            }

            var role = ParseExpression();
            var principal = Accept(",") ? ParseExpression() : r => null;
            Expect(")");
            return r => IsRoleMember(role(r) as string, principal(r) as string);
        }

        private static Func<Row, object> ColumnReference(string name)
        {
            var parts = name.ToLowerInvariant().Split('.');
            var key = parts.Length > 1 ? parts[parts.Length - 2] + "." + parts[parts.Length - 1] : parts[0];
            return r =>
            {
                object value;
                if (r == null || !r.TryGetValue(key, out value))
                {
                    throw new SqlError(207, 16, "Invalid column name '" + name + "'.");
                }

                return value;
            };
        }

        /// <summary>
        /// Text compares case-insensitively with trailing spaces ignored, and other values as
        /// 64-bit integers; in SQL Server the collation decides how text compares.
        /// </summary>
        private static int? Compare(object a, object b)
        {
            if (a == null || b == null)
            {
                return null;
            }

            if (a is string && b is string)
            {
                return string.Compare(((string)a).TrimEnd(), ((string)b).TrimEnd(), StringComparison.OrdinalIgnoreCase);
            }

            try
            {
                return Convert.ToInt64(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToInt64(b, CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                throw new SqlError(245, 16, "Conversion failed when converting the value '" + (a is string ? a : b) + "' to data type int.");
            }
        }

        private Func<QueryResult> ParseSelect()
        {
            var outerCounted = _counted;
            _counted = false;
            int? top = null;
            if (Accept("TOP"))
            {
                var parenthesised = Accept("(");
                // TOP takes only a literal number, so a variable, which SQL Server accepts inside
                // parentheses, ends in a FormatException rather than a SQL error; with no ORDER
                // BY, rows come in data file order.
                top = int.Parse(Next().Value, CultureInfo.InvariantCulture);
                if (parenthesised)
                {
                    Expect(")");
                }
            }

            var names = new List<string>();
            var items = new List<Func<Row, object>>();
            var star = false;
            do
            {
                if (Accept("*"))
                {
                    star = true;
                    continue;
                }

                var start = _position;
                var item = ParseExpression();
                var name = _position == start + 1 && _tokens[start].Kind == Kind.Word ? _tokens[start].Value : string.Empty;
                if (_position > start + 1 && _tokens[_position - 2].Value == "." && _tokens[_position - 1].Kind == Kind.Word)
                {
                    name = _tokens[_position - 1].Value;
                }

                if (Accept("AS") || (Peek.Kind == Kind.Word && !ClauseWords.Contains(Peek.Value) && !StatementWords.Contains(Peek.Value)) || Peek.Kind == Kind.Text)
                {
                    name = Next().Value;
                }

                names.Add(name);
                items.Add(item);
            }
            while (Accept(","));

            var source = Accept("FROM") ? ParseSource() : () => new Relation { Rows = { new Row() } };
            var filter = Accept("WHERE") ? ParseExpression() : null;
            var counted = _counted.Value;
            _counted = outerCounted;
            return () =>
            {
                var relation = source();
                var rows = filter == null ? relation.Rows : relation.Rows.Where(r => Truth(filter(r))).ToList();
                if (counted)
                {
                    // With COUNT(*) all rows collapse into one and other columns take the first
                    // row's values; SQL Server instead rejects such columns unless they are
                    // grouped, and GROUP BY is not read here.
                    rows = new List<Row> { new Row(rows.Count > 0 ? rows[0] : new Row()) { [CountKey] = rows.Count } };
                }

                var result = new QueryResult { IsRowSet = true };
                if (star)
                {
                    result.Names.AddRange(relation.Columns.Select(c => c.Substring(c.IndexOf('.') + 1)));
                }

                result.Names.AddRange(names);
                foreach (var row in top.HasValue ? rows.Take(top.Value) : rows)
                {
                    var values = star ? relation.Columns.Select(c => row[c]) : Enumerable.Empty<object>();
                    result.Rows.Add(values.Concat(items.Select(i => i(row))).ToArray());
                }

                result.Count = result.Rows.Count;
                return result;
            };
        }

        private Func<Relation> ParseSource()
        {
            var first = ParseTableReference();
            var joins = new List<Tuple<string, Func<Relation>, Func<Row, object>>>();
            while (true)
            {
                string kind;
                if (Accept("JOIN") || (Accept("INNER") && Accept("JOIN")))
                {
                    kind = "INNER";
                }
                else if (Peek.Kind == Kind.Word && (IsWord("LEFT") || IsWord("RIGHT") || IsWord("FULL")))
                {
                    kind = Next().Value.ToUpperInvariant();
                    Accept("OUTER");
                    Expect("JOIN");
                }
                else
                {
                    break;
                }

                var table = ParseTableReference();
                Expect("ON");
                joins.Add(Tuple.Create(kind, table, ParseExpression()));
            }

            return () =>
            {
                var left = first();
                foreach (var join in joins)
                {
                    var right = join.Item2();
                    var joined = new Relation();
                    joined.Columns.AddRange(left.Columns.Concat(right.Columns));
                    var rightMatched = new bool[right.Rows.Count];
                    foreach (var l in left.Rows)
                    {
                        var matched = false;
                        for (var j = 0; j < right.Rows.Count; j++)
                        {
                            var combined = new Row(l, right.Rows[j]);
                            if (Truth(join.Item3(combined)))
                            {
                                joined.Rows.Add(combined);
                                matched = rightMatched[j] = true;
                            }
                        }

                        if (!matched && (join.Item1 == "LEFT" || join.Item1 == "FULL"))
                        {
                            joined.Rows.Add(new Row(l, right.NullRow()));
                        }
                    }

                    if (join.Item1 == "RIGHT" || join.Item1 == "FULL")
                    {
                        joined.Rows.AddRange(right.Rows.Where((r, j) => !rightMatched[j]).Select(r => new Row(left.NullRow(), r)));
                    }

                    left = joined;
                }

                return left;
            };
        }

        private Func<Relation> ParseTableReference()
        {
            var name = ExpectName();
            var alias = name.Split('.').Last();
            if (Accept("AS") || (Peek.Kind == Kind.Word && !ClauseWords.Contains(Peek.Value) && !StatementWords.Contains(Peek.Value)))
            {
                alias = Next().Value;
            }

            return () => ReadTable(name, alias);
        }

        private Action ParseInsert()
        {
            Accept("INTO");
            var name = ExpectName();
            var columns = new List<string>();
            if (Accept("("))
            {
                do
                {
                    columns.Add(ExpectName());
                }
                while (Accept(","));

                Expect(")");
            }

            Expect("VALUES");
            var rows = new List<List<Func<Row, object>>>();
            do
            {
                Expect("(");
                var values = new List<Func<Row, object>>();
                do
                {
                    values.Add(ParseExpression());
                }
                while (Accept(","));

                Expect(")");
                rows.Add(values);
            }
            while (Accept(","));

            return () =>
            {
                var table = FindTable(name);
                // Columns left out of the list get no attribute in the new row, and the defaults,
                // identity values and NOT NULL checks that SQL Server applies are not done.
                var targets = columns.Count == 0 ? table.Elements("Column").ToList() : columns.Select(c => ServerData.Find(table, "Column", c.Split('.').Last())).ToList();
                if (targets.Contains(null))
                {
                    throw new SqlError(207, 16, "Invalid column name '" + columns[targets.IndexOf(null)] + "'.");
                }

                foreach (var values in rows)
                {
                    if (values.Count != targets.Count)
                    {
                        throw new SqlError(110, 15, "The number of columns in the INSERT statement does not match the values in the VALUES clause.");
                    }

                    table.Add(new XElement("Row", targets.Select((c, i) => Coerce(values[i](null), (string)c.Attribute("type")))
                        .Select((v, i) => v == null ? null : new XAttribute(ServerData.NameOf(targets[i]), Convert.ToString(v is bool ? ((bool)v ? 1 : 0) : v, CultureInfo.InvariantCulture)))));
                }

                _session.Changed = true;
                _results.Add(new QueryResult { Count = rows.Count });
            };
        }

        private sealed class Row : Dictionary<string, object>
        {
            public Row()
                : base(StringComparer.OrdinalIgnoreCase)
            {
            }

            public Row(params Row[] parts)
                : this()
            {
                foreach (var entry in parts.SelectMany(p => p))
                {
                    // When two parts share an unqualified column name, the first part's value is
                    // kept, whereas SQL Server reports an ambiguous column name.
                    if (entry.Key.Contains(".") || !ContainsKey(entry.Key))
                    {
                        this[entry.Key] = entry.Value;
                    }
                }
            }
        }

        private sealed class Relation
        {
            public Relation()
            {
                Columns = new List<string>();
                Rows = new List<Row>();
            }

            public List<string> Columns { get; private set; }

            public List<Row> Rows { get; private set; }

            public static Row RowOf(string alias, IList<string> columns, IList<object> values)
            {
                var row = new Row();
                for (var i = 0; i < columns.Count; i++)
                {
                    row[columns[i]] = values[i];
                    row[alias + "." + columns[i]] = values[i];
                }

                return row;
            }

            public static Relation Of(string alias, IList<string> columns, IEnumerable<object[]> rows)
            {
                var relation = new Relation();
                relation.Columns.AddRange(columns.Select(c => alias + "." + c));
                relation.Rows.AddRange(rows.Select(r => RowOf(alias, columns, r)));
                return relation;
            }

            public Row NullRow()
            {
                var row = new Row();
                foreach (var column in Columns)
                {
                    row[column] = null;
                }

                return row;
            }
        }
    }
}
