// Stand-in for a school's SQL Server (see README, "Stand-ins"): expressions, SELECT with joins,
// INSERT / UPDATE / DELETE over the data file's tables, and the procedures the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class SqlBatch
    {
        private Func<Row, object> ParseExpression()
        {
            var left = ParseAnd();
            while (Accept("OR"))
            {
                var l = left;
                var right = ParseAnd();
                left = r =>
                {
                    var a = l(r);
                    var b = right(r);
                    return Truth(a) || Truth(b) ? true : a == null || b == null ? (object)null : false;
                };
            }

            return left;
        }

        private Func<Row, object> ParseAnd()
        {
            var left = ParseNot();
            while (Accept("AND"))
            {
                var l = left;
                var right = ParseNot();
                left = r =>
                {
                    var a = l(r);
                    var b = right(r);
                    return a is bool && !(bool)a || b is bool && !(bool)b ? false : a == null || b == null ? (object)null : true;
                };
            }

            return left;
        }

        private Func<Row, object> ParseNot()
        {
            if (Accept("NOT"))
            {
                var operand = ParseNot();
                return r =>
                {
                    var value = operand(r);
                    return value == null ? null : (object)!Truth(value);
                };
            }

            return ParseComparison();
        }

        private Func<Row, object> ParseComparison()
        {
            var left = ParseAdditive();
            if (Accept("IS"))
            {
                var negate = Accept("NOT");
                Expect("NULL");
                return r => (left(r) == null) != negate;
            }

            var negated = IsWord("NOT") && IsWord("IN", 1) && Accept("NOT");
            if (Accept("IN"))
            {
                Expect("(");
                var items = new List<Func<Row, object>>();
                do
                {
                    items.Add(ParseExpression());
                }
                while (Accept(","));

                Expect(")");
                return r =>
                {
                    var value = left(r);
                    return value == null ? null : (object)(items.Any(i => Compare(value, i(r)) == 0) != negated);
                };
            }

            var op = Peek.Kind == Kind.Symbol ? Peek.Value : null;
            if (op != "=" && op != "<>" && op != "!=" && op != "<" && op != ">" && op != "<=" && op != ">=")
            {
                return left;
            }

            Next();
            var right = ParseAdditive();
            return r =>
            {
                var order = Compare(left(r), right(r));
                if (order == null)
                {
                    return null;
                }

                switch (op)
                {
                    case "=":
                        return order == 0;
                    case "<":
                        return order < 0;
                    case ">":
                        return order > 0;
                    case "<=":
                        return order <= 0;
                    case ">=":
                        return order >= 0;
                    default:
                        return order != 0;
                }
            };
        }

        private Func<Row, object> ParseAdditive()
        {
            var left = ParsePrimary();
            while (Peek.Kind == Kind.Symbol && (Peek.Value == "+" || Peek.Value == "-"))
            {
                var plus = Next().Value == "+";
                var l = left;
                var right = ParsePrimary();
                left = r =>
                {
                    var a = l(r);
                    var b = right(r);
                    if (a == null || b == null)
                    {
                        return null;
                    }

                    if (plus && (a is string || b is string))
                    {
                        return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
                    }

                    var sum = Convert.ToInt64(a, CultureInfo.InvariantCulture) + (plus ? 1 : -1) * Convert.ToInt64(b, CultureInfo.InvariantCulture);
                    return a is long || b is long ? sum : (object)(int)sum;
                };
            }

            return left;
        }

        private Func<Row, object> ParsePrimary()
        {
            var token = Peek;
            switch (token.Kind)
            {
                case Kind.Number:
                    {
                        Next();
                        long number;
                        if (!long.TryParse(token.Value, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                        {
                            throw SqlError.Syntax(token.Value);
                        }

                        object value = number <= int.MaxValue ? (object)(int)number : number;
                        return r => value;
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
                    if (Accept("-"))
                    {
                        var operand = ParsePrimary();
                        return r =>
                        {
                            var value = operand(r);
                            return value == null ? null : value is long ? -(long)value : (object)-Convert.ToInt32(value, CultureInfo.InvariantCulture);
                        };
                    }

                    Expect("(");
                    if (Accept("SELECT"))
                    {
                        var query = ParseSelect();
                        Expect(")");
                        return r =>
                        {
                            var result = query();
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

            return ParseFunction(name.ToUpperInvariant());
        }

        private Func<Row, object> ParseFunction(string name)
        {
            if (name == "COUNT" || name == "MAX" || name == "MIN")
            {
                if (_aggregates == null)
                {
                    throw SqlError.Syntax(name);
                }

                var aggregate = new Aggregate { Function = name, Key = "\0" + _aggregates.Count };
                if (!(name == "COUNT" && Accept("*")))
                {
                    aggregate.Argument = ParseExpression();
                }

                Expect(")");
                _aggregates.Add(aggregate);
                return r => r[aggregate.Key];
            }

            var arguments = new List<Func<Row, object>>();
            if (!Accept(")"))
            {
                do
                {
                    arguments.Add(ParseExpression());
                }
                while (Accept(","));

                Expect(")");
            }

            switch (name)
            {
                case "IS_ROLEMEMBER":
                    return r => IsRoleMember(Convert.ToString(arguments[0](r), CultureInfo.InvariantCulture), arguments.Count > 1 ? Convert.ToString(arguments[1](r), CultureInfo.InvariantCulture) : null);
                case "ISNULL":
                    return r => arguments[0](r) ?? arguments[1](r);
                case "DB_NAME":
                    return r => _session.Database.Name;
                case "SUSER_SNAME":
                    return r => _session.Login.Name;
                default:
                    throw new SqlError(195, 15, "'" + name + "' is not a recognized built-in function name.");
            }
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
            var outerAggregates = _aggregates;
            _aggregates = new List<Aggregate>();
            int? top = null;
            if (Accept("TOP"))
            {
                var parenthesised = Accept("(");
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
            var orderings = new List<KeyValuePair<Func<Row, object>, bool>>();
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    var key = ParseExpression();
                    var descending = Accept("DESC");
                    Accept("ASC");
                    orderings.Add(new KeyValuePair<Func<Row, object>, bool>(key, descending));
                }
                while (Accept(","));
            }

            var aggregates = _aggregates;
            _aggregates = outerAggregates;
            return () =>
            {
                var relation = source();
                var rows = filter == null ? relation.Rows : relation.Rows.Where(r => Truth(filter(r))).ToList();
                if (aggregates.Count > 0)
                {
                    var single = new Row(rows.Count > 0 ? rows[0] : new Row());
                    foreach (var aggregate in aggregates)
                    {
                        var values = aggregate.Argument == null ? rows.Select(r => (object)1) : rows.Select(r => aggregate.Argument(r)).Where(v => v != null);
                        var sorted = values.OrderBy(v => v, Comparer<object>.Create((x, y) => Compare(x, y).Value)).ToList();
                        single[aggregate.Key] = aggregate.Function == "COUNT" ? sorted.Count : sorted.Count == 0 ? null : aggregate.Function == "MAX" ? sorted.Last() : sorted[0];
                    }

                    rows = new List<Row> { single };
                }

                foreach (var ordering in Enumerable.Reverse(orderings))
                {
                    var comparer = Comparer<object>.Create((x, y) => (Compare(x, y) ?? (x == null ? (y == null ? 0 : -1) : 1)) * (ordering.Value ? -1 : 1));
                    rows = rows.OrderBy(r => ordering.Key(r), comparer).ToList();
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
                var targets = columns.Count == 0 ? table.Columns : columns.Select(c => FindColumn(table, c)).ToList();
                foreach (var values in rows)
                {
                    if (values.Count != targets.Count)
                    {
                        throw new SqlError(110, 15, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
                    }

                    var row = new object[table.Columns.Count];
                    for (var i = 0; i < targets.Count; i++)
                    {
                        row[table.Columns.IndexOf(targets[i])] = Coerce(values[i](null), targets[i].Type);
                    }

                    table.Rows.Add(row);
                }

                Changed(rows.Count);
            };
        }

        private Action ParseUpdate()
        {
            var name = ExpectName();
            Expect("SET");
            var assignments = new List<KeyValuePair<string, Func<Row, object>>>();
            do
            {
                var column = ExpectName();
                Expect("=");
                assignments.Add(new KeyValuePair<string, Func<Row, object>>(column, ParseExpression()));
            }
            while (Accept(","));

            var filter = Accept("WHERE") ? ParseExpression() : null;
            return () =>
            {
                var table = FindTable(name);
                var matching = Matching(table, name, filter);
                foreach (var match in matching)
                {
                    foreach (var assignment in assignments)
                    {
                        var column = FindColumn(table, assignment.Key);
                        match.Key[table.Columns.IndexOf(column)] = Coerce(assignment.Value(match.Value), column.Type);
                    }
                }

                Changed(matching.Count);
            };
        }

        private Action ParseDelete()
        {
            Accept("FROM");
            var name = ExpectName();
            var filter = Accept("WHERE") ? ParseExpression() : null;
            return () =>
            {
                var table = FindTable(name);
                var matching = Matching(table, name, filter);
                matching.ForEach(m => table.Rows.Remove(m.Key));
                Changed(matching.Count);
            };
        }

        private List<KeyValuePair<object[], Row>> Matching(SqlTable table, string name, Func<Row, object> filter)
        {
            var alias = name.Split('.').Last();
            return table.Rows.Select(r => new KeyValuePair<object[], Row>(r, Relation.RowOf(alias, table.Columns.Select(c => c.Name).ToList(), r)))
                .Where(m => filter == null || Truth(filter(m.Value)))
                .ToList();
        }

        private void Changed(int count)
        {
            _session.Changed = true;
            _results.Add(new QueryResult { Count = count });
        }

        private static SqlColumn FindColumn(SqlTable table, string name)
        {
            var column = table.Columns.FirstOrDefault(c => string.Equals(c.Name, name.Split('.').Last(), StringComparison.OrdinalIgnoreCase));
            if (column == null)
            {
                throw new SqlError(207, 16, "Invalid column name '" + name + "'.");
            }

            return column;
        }

        private sealed class Aggregate
        {
            public string Function { get; set; }

            public string Key { get; set; }

            public Func<Row, object> Argument { get; set; }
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
