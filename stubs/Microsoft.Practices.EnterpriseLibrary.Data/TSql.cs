// Part of the SQL Server stand-in: runs a T-SQL batch on SQLite, turning each statement into SQLite's.
// It covers the forms that this library's SQL uses, not T-SQL as a whole.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    internal sealed class TSql
    {
        private enum TokenKind { Word, Name, Str, Num, Param, Op }

        private sealed class Token
        {
            public TokenKind Kind;
            public string Text;
            public bool Is(string s) => (Kind == TokenKind.Word || Kind == TokenKind.Op) && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase);
        }

        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly string[] StringFunctions = { "RIGHT", "LEFT", "RTRIM", "LTRIM", "SUBSTRING", "REPLACE", "UPPER", "LOWER" };
        private static readonly string[] NotAlias = { "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "JOIN", "ON", "WHERE", "GROUP", "ORDER", "HAVING" };

        private readonly SqliteConnection conn;
        private readonly SqliteTransaction trans;
        private readonly Dictionary<string, object> values;
        private readonly DataSet result = new DataSet();

        public TSql(SqliteConnection conn, SqliteTransaction trans, Dictionary<string, object> values)
        {
            this.conn = conn;
            this.trans = trans;
            this.values = values;
        }

        /// <summary>The value as SQLite stores it: dates as text in one form, flags as 1/0.</summary>
        public static object ToDbValue(object value, DbType dbType)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is DateTime d) return d.ToString(DateFormat, CultureInfo.InvariantCulture);
            if (value is bool b) return b ? 1L : 0L;
            // Decimals are stored as double, so digits past double precision are lost, whereas SQL
            // Server keeps decimal values exact.
            if (value is decimal m) return (double)m;
            if (dbType == DbType.AnsiString || dbType == DbType.String || dbType == DbType.AnsiStringFixedLength || dbType == DbType.StringFixedLength)
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is Enum) return System.Convert.ToInt64(value);
            return value;
        }

        /// <summary>Runs every statement of the batch; gives one table per SELECT that returns rows.</summary>
        public DataSet Execute(string text, out int affected)
        {
            affected = -1;
            foreach (List<Token> st in Split(Tokenize(text)))
            {
                int n = Statement(st);
                if (n >= 0) affected = Math.Max(affected, 0) + n;
            }
            return result;
        }

        #region tokens and statements

        private static List<Token> Tokenize(string s)
        {
            List<Token> list = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                char next = i + 1 < s.Length ? s[i + 1] : '\0';
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && next == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && next == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && next == '\''))
                {
                    if (c != '\'') { i++; start = i; }
                    i++;
                    while (i < s.Length && (s[i] != '\'' || (i + 1 < s.Length && s[i + 1] == '\''))) i += s[i] == '\'' ? 2 : 1;
                    i++;
                    list.Add(new Token { Kind = TokenKind.Str, Text = s.Substring(start, i - start) });
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (i < s.Length && (s[i] != close || (i + 1 < s.Length && s[i + 1] == close)))
                    {
                        sb.Append(s[i]);
                        i += s[i] == close ? 2 : 1;
                    }
                    i++;
                    list.Add(new Token { Kind = TokenKind.Name, Text = sb.ToString() });
                }
                else if (c == '@')
                {
                    while (i < s.Length && (s[i] == '@' || IsWordChar(s[i]))) i++;
                    list.Add(new Token { Kind = TokenKind.Param, Text = s.Substring(start, i - start).TrimStart('@') });
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(next)))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(new Token { Kind = TokenKind.Num, Text = s.Substring(start, i - start) });
                }
                else if (IsWordChar(c))
                {
                    while (i < s.Length && IsWordChar(s[i])) i++;
                    list.Add(new Token { Kind = TokenKind.Word, Text = s.Substring(start, i - start) });
                }
                else
                {
                    string two = s.Substring(i, Math.Min(2, s.Length - i));
                    string op = two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" ? two : c.ToString();
                    i += op.Length;
                    list.Add(new Token { Kind = TokenKind.Op, Text = op });
                }
            }
            return list;
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$';

        /// <summary>Splits a batch into statements: at ';' or where a statement keyword starts at depth 0.</summary>
        private static List<List<Token>> Split(List<Token> tokens)
        {
            List<List<Token>> list = new List<List<Token>>();
            List<Token> cur = new List<Token>();
            int depth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                Token t = tokens[i];
                if (depth == 0 && t.Is(";"))
                {
                    if (cur.Count > 0) list.Add(cur);
                    cur = new List<Token>();
                    continue;
                }
                if (depth == 0 && cur.Count > 0 && StartsStatement(cur, t, i + 1 < tokens.Count ? tokens[i + 1] : null))
                {
                    list.Add(cur);
                    cur = new List<Token>();
                }
                cur.Add(t);
                if (t.Is("(")) depth++;
                if (t.Is(")")) depth--;
            }
            if (cur.Count > 0) list.Add(cur);
            return list;
        }

        private static bool StartsStatement(List<Token> cur, Token t, Token next)
        {
            if (t.Kind != TokenKind.Word) return false;
            switch (t.Text.ToUpperInvariant())
            {
                case "UPDATE":
                case "DELETE":
                case "INSERT":
                case "ALTER":
                case "DECLARE":
                case "WITH":
                case "CREATE":
                    return true;
                case "DROP":
                    return next != null && next.Is("TABLE");
                case "SET":
                    return next != null && next.Kind == TokenKind.Param;
                case "SELECT":
                    Token prev = cur[cur.Count - 1];
                    if (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || prev.Is("AS")) return false;
                    if (cur[0].Is("INSERT") || cur[0].Is("WITH"))
                        return IndexAtDepth0(cur, 0, "SELECT") >= 0 || IndexAtDepth0(cur, 0, "VALUES") >= 0;
                    return true;
            }
            return false;
        }

        private static int IndexAtDepth0(List<Token> st, int from, params string[] words)
        {
            int depth = 0;
            for (int i = 0; i < st.Count; i++)
            {
                if (st[i].Is("(")) depth++;
                else if (st[i].Is(")")) depth--;
                else if (i >= from && depth == 0 && st[i].Kind == TokenKind.Word && words.Any(w => st[i].Is(w))) return i;
            }
            return -1;
        }

        private static int Close(List<Token> st, int open)
        {
            int depth = 0;
            for (int i = open; i < st.Count; i++)
            {
                if (st[i].Is("(")) depth++;
                if (st[i].Is(")") && --depth == 0) return i;
            }
            return st.Count - 1;
        }

        private static List<List<Token>> SplitCommas(List<Token> st)
        {
            List<List<Token>> items = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            foreach (Token t in st)
            {
                if (t.Is("(")) depth++;
                if (t.Is(")")) depth--;
                if (depth == 0 && t.Is(",")) items.Add(new List<Token>());
                else items[items.Count - 1].Add(t);
            }
            return items;
        }

        #endregion

        #region statements

        private int Statement(List<Token> st)
        {
            switch (st[0].Text.ToUpperInvariant())
            {
                case "DECLARE":
                    foreach (Token t in st.Where(t => t.Kind == TokenKind.Param))
                        if (!values.ContainsKey(t.Text)) values[t.Text] = DBNull.Value;
                    return -1;
                case "SET":
                    // When a subquery returns several rows, the variable takes the first row's
                    // value here, where SQL Server raises an error.
                    values[st[1].Text] = Query("SELECT " + Emit(st.Skip(3).ToList()), out _, out _).FirstOrDefault()?[0] ?? DBNull.Value;
                    return -1;
                case "SELECT":
                case "WITH":
                    return Select(st);
                case "UPDATE":
                    return Update(st);
                case "DELETE":
                    return Delete(st);
                case "INSERT":
                    if (!st[1].Is("INTO")) st.Insert(1, new Token { Kind = TokenKind.Word, Text = "INTO" });
                    return Run(Emit(st));
                case "ALTER":
                    return Alter(st);
                case "CREATE":
                    return CreateTable(st[2], "CREATE TABLE " + Emit(st.Skip(2).ToList()));
                case "DROP":
                    Database.TrackGlobalTemp(conn, st[2].Text, false);
                    Run(Emit(st));
                    return -1;
                default:
                    return Run(Emit(st));
            }
        }

        private int CreateTable(Token name, string sql)
        {
            bool local = name.Text.StartsWith("#") && !name.Text.StartsWith("##");
            // A '#' table becomes a SQLite TEMP table, private to this connection as in SQL
            // Server. A '##' table is an ordinary table that is dropped as soon as the connection
            // that created it closes, whereas SQL Server also waits until no other session is
            // using it.
            int n = Run(local ? sql.Replace("CREATE TABLE", "CREATE TEMP TABLE") : sql);
            if (name.Text.StartsWith("##")) Database.TrackGlobalTemp(conn, name.Text, true);
            return n;
        }

        /// <summary>SELECT, also with INTO (the rows are read here and written to a new table) and IDENTITY.</summary>
        private int Select(List<Token> st)
        {
            int into = IndexAtDepth0(st, 0, "INTO");
            Token target = null;
            if (into >= 0)
            {
                target = st[into + 1];
                st.RemoveRange(into, 2);
            }
            int sel = IndexAtDepth0(st, 0, "SELECT");
            Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string identity = null;
            // IDENTITY(...) is swapped for NULL and then filled with 1, 2, 3… in the order the
            // rows come back. The new column is plain INT, so rows inserted later get NULL rather
            // than the next number as in SQL Server.
            int id = IndexAtDepth0(st, sel, "IDENTITY");
            if (id >= 0)
            {
                int close = Close(st, id + 1);
                identity = st[close + 1].Is("AS") ? st[close + 2].Text : st[close + 1].Text;
                types[identity] = "INT";
                st.RemoveRange(id, close - id + 1);
                st.Insert(id, new Token { Kind = TokenKind.Word, Text = "NULL" });
            }
            int from = IndexAtDepth0(st, sel, "FROM");
            foreach (List<Token> item in SplitCommas(st.GetRange(sel + 1, (from < 0 ? st.Count : from) - sel - 1)))
            {
                if (item.Count < 4 || !item[0].Is("CAST") || !item[1].Is("(")) continue;
                int close = Close(item, 1);
                int asAt = item.FindLastIndex(close, t => t.Is("AS"));
                types[item[item.Count - 1].Text] = string.Join("", item.Skip(asAt + 1).Take(close - asAt - 1).Select(t => t.Text));
            }
            string sql = Emit(st);
            if (st[0].Is("WITH") && !st[1].Is("RECURSIVE")) sql = "WITH RECURSIVE" + sql.Substring(4);
            List<object[]> rows = Query(sql, out string[] names, out string[] decl);
            string[] colTypes = new string[names.Length];
            for (int c = 0; c < names.Length; c++)
            {
                // Columns without a CAST take SQLite's declared type or one that Infer guesses
                // from their values, whereas SQL Server types every expression; a column in which
                // Infer sees only NULLs gets no type and reads back as object.
                colTypes[c] = types.TryGetValue(names[c], out string t) ? t : decl[c] ?? Infer(rows.Select(r => r[c]));
                if (string.Equals(names[c], identity, StringComparison.OrdinalIgnoreCase))
                    for (int r = 0; r < rows.Count; r++) rows[r][c] = (long)(r + 1);
            }
            if (target == null)
            {
                result.Tables.Add(ToDataTable(names, colTypes, rows));
                return -1;
            }
            string table = Quote(target.Text);
            CreateTable(target, "CREATE TABLE " + table + " (" + string.Join(", ", names.Select((n, c) => Quote(n) + " " + colTypes[c])) + ")");
            string insert = "INSERT INTO " + table + " VALUES (" + string.Join(", ", names.Select((n, c) => "@v" + c)) + ")";
            foreach (object[] row in rows)
            {
                using SqliteCommand cmd = Command(insert, false);
                for (int c = 0; c < row.Length; c++) cmd.Parameters.AddWithValue("@v" + c, row[c] ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            return rows.Count;
        }

        /// <summary>UPDATE alias SET ... FROM ...: the values are worked out in a subquery over the same FROM, matched by rowid.</summary>
        private int Update(List<Token> st)
        {
            int set = IndexAtDepth0(st, 0, "SET");
            int from = IndexAtDepth0(st, set, "FROM");
            if (from < 0) return Run(Emit(st));
            int where = IndexAtDepth0(st, from, "WHERE");
            List<Token> fromPart = st.GetRange(from + 1, (where < 0 ? st.Count : where) - from - 1);
            string[] instance = FindInstance(fromPart, st[1].Text);
            StringBuilder sets = new StringBuilder();
            StringBuilder exprs = new StringBuilder();
            List<List<Token>> items = SplitCommas(st.GetRange(set + 1, from - set - 1));
            for (int i = 0; i < items.Count; i++)
            {
                int eq = items[i].FindIndex(t => t.Is("="));
                sets.Append(i > 0 ? ", " : "").Append(Emit(items[i].GetRange(eq - 1, 1))).Append(" = __s.__v").Append(i);
                exprs.Append(", ").Append(Emit(items[i].Skip(eq + 1).ToList())).Append(" AS __v").Append(i);
            }
            return Run("UPDATE " + instance[0] + " AS __t SET " + sets + " FROM (SELECT " + instance[1] + "._rowid_ AS __rid" + exprs
                + " FROM " + Emit(st.Skip(from + 1).ToList()) + ") AS __s WHERE __t._rowid_ = __s.__rid");
        }

        /// <summary>DELETE alias FROM ...: the rows are found by rowid through the same FROM.</summary>
        private int Delete(List<Token> st)
        {
            if (st[1].Is("FROM")) return Run(Emit(st));
            if (!st[2].Is("FROM")) return Run("DELETE FROM " + Emit(st.Skip(1).ToList()));
            int where = IndexAtDepth0(st, 2, "WHERE");
            string[] instance = FindInstance(st.GetRange(3, (where < 0 ? st.Count : where) - 3), st[1].Text);
            return Run("DELETE FROM " + instance[0] + " WHERE _rowid_ IN (SELECT " + instance[1] + "._rowid_ FROM " + Emit(st.Skip(3).ToList()) + ")");
        }

        /// <summary>The table and the alias in a FROM clause that an UPDATE or DELETE names by alias or by table.</summary>
        private string[] FindInstance(List<Token> from, string target)
        {
            int depth = 0;
            for (int i = 0; i < from.Count; i++)
            {
                if (from[i].Is("(")) depth++;
                if (from[i].Is(")")) depth--;
                if (depth != 0 || (i > 0 && !from[i - 1].Is("JOIN") && !from[i - 1].Is(","))) continue;
                if (from[i].Kind != TokenKind.Word && from[i].Kind != TokenKind.Name) continue;
                int a = i + 1 < from.Count && from[i + 1].Is("AS") ? i + 2 : i + 1;
                bool hasAlias = a < from.Count && from[a].Kind == TokenKind.Word && !NotAlias.Any(w => from[a].Is(w));
                string alias = hasAlias ? from[a].Text : from[i].Text;
                if (string.Equals(alias, target, StringComparison.OrdinalIgnoreCase) || string.Equals(from[i].Text, target, StringComparison.OrdinalIgnoreCase))
                    return new[] { Quote(from[i].Text), Quote(alias) };
            }
            return new[] { Quote(target), Quote(target) };
        }

        private int Alter(List<Token> st)
        {
            string table = Quote(st[2].Text);
            string column = Quote(st[4].Text);
            if (!st[3].Is("ADD")) Run(Emit(st));
            else if (!st.Any(t => t.Is("IDENTITY"))) Run("ALTER TABLE " + table + " ADD COLUMN " + Emit(st.Skip(4).ToList()));
            else
            {
                Run("ALTER TABLE " + table + " ADD COLUMN " + column + " INT");
                // Existing rows are numbered by rowid into a plain INT column, so later inserts
                // get NULL rather than the next identity value.
                Run("UPDATE " + table + " AS o SET " + column + " = (SELECT COUNT(*) FROM " + table + " x WHERE x._rowid_ <= o._rowid_)");
            }
            return -1;
        }

        #endregion

        #region expressions

        /// <summary>Writes the tokens as SQLite's SQL: names quoted, T-SQL functions and string '+' replaced.</summary>
        private string Emit(List<Token> ts)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ts.Count; i++)
            {
                Token t = ts[i];
                if (sb.Length > 0 && !t.Is(".") && !t.Is(",") && !ts[i - 1].Is(".")) sb.Append(' ');
                bool call = i + 1 < ts.Count && ts[i + 1].Is("(");
                string text = t.Text;
                // '+' becomes '||' only when a neighbouring operand is a text literal, a parameter
                // holding a string, one of the listed text functions or a CAST to a CHAR type. A
                // text column or other expression added with '+' stays numeric addition in SQLite,
                // where SQL Server would concatenate.
                if (t.Kind == TokenKind.Name || (t.Kind == TokenKind.Word && t.Text.StartsWith("#"))) text = Quote(t.Text);
                else if (t.Kind == TokenKind.Param) text = "@" + t.Text;
                else if (t.Is("+") && (IsString(ts, i - 1, false) || IsString(ts, i + 1, true))) text = "||";
                else if (t.Kind == TokenKind.Word && call)
                {
                    int close = Close(ts, i + 1);
                    switch (t.Text.ToUpperInvariant())
                    {
                        case "ISNULL": text = "IFNULL"; break;
                        // last_insert_rowid gives 0, not NULL as SCOPE_IDENTITY does, when the
                        // connection has inserted nothing.
                        case "SCOPE_IDENTITY": text = "last_insert_rowid"; break;
                        // SQL Server's LEN ignores trailing spaces, while SQLite's length counts
                        // them: 'ab  ' gives 2 there and 4 here.
                        case "LEN": text = "length"; break;
                        case "GETDATE":
                            // The result is local time as text in the form ToDbValue uses for
                            // dates, not a datetime value as in SQL Server.
                            text = "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
                            i = close;
                            break;
                        case "RIGHT":
                            List<List<Token>> args = SplitCommas(ts.GetRange(i + 2, close - i - 2));
                            text = "substr(" + Emit(args[0]) + ", -(" + Emit(args[1]) + "))";
                            i = close;
                            break;
                    }
                }
                sb.Append(text);
            }
            return sb.ToString();
        }

        /// <summary>Whether the operand beside a '+' is text: a literal, a text parameter, a text function or a CAST to text.</summary>
        private bool IsString(List<Token> ts, int i, bool forward)
        {
            if (i < 0 || i >= ts.Count) return false;
            Token t = ts[i];
            if (t.Kind == TokenKind.Str) return true;
            if (t.Kind == TokenKind.Param) return values.TryGetValue(t.Text, out object v) && v is string;
            int name = i;
            if (!forward && t.Is(")"))
            {
                int depth = 0;
                for (name = i; name >= 0; name--)
                {
                    if (ts[name].Is(")")) depth++;
                    if (ts[name].Is("(") && --depth == 0) break;
                }
                name--;
            }
            if (name < 0 || name + 1 >= ts.Count || ts[name].Kind != TokenKind.Word || !ts[name + 1].Is("(")) return false;
            if (StringFunctions.Any(f => ts[name].Is(f))) return true;
            if (!ts[name].Is("CAST")) return false;
            int close = Close(ts, name + 1);
            int asAt = ts.FindLastIndex(close, t2 => t2.Is("AS"));
            return asAt > name && ts[asAt + 1].Text.ToUpperInvariant().Contains("CHAR");
        }

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        #endregion

        #region running and reading

        private SqliteCommand Command(string sql, bool bind = true)
        {
            SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = trans;
            foreach (Token p in Tokenize(sql).Where(t => bind && t.Kind == TokenKind.Param).GroupBy(t => t.Text).Select(g => g.First()))
            {
                if (!values.TryGetValue(p.Text, out object v)) throw new InvalidOperationException("Must declare the scalar variable \"@" + p.Text + "\".");
                cmd.Parameters.AddWithValue("@" + p.Text, v ?? DBNull.Value);
            }
            return cmd;
        }

        private int Run(string sql)
        {
            using SqliteCommand cmd = Command(sql);
            return cmd.ExecuteNonQuery();
        }

        private List<object[]> Query(string sql, out string[] names, out string[] decl)
        {
            List<object[]> rows = new List<object[]>();
            using SqliteCommand cmd = Command(sql);
            using SqliteDataReader reader = cmd.ExecuteReader();
            names = new string[reader.FieldCount];
            decl = new string[reader.FieldCount];
            for (int c = 0; c < names.Length; c++)
            {
                names[c] = reader.GetName(c);
                string type = reader.GetDataTypeName(c);
                // Without a declared type the provider names the storage class of the first value: infer from all of them instead.
                decl[c] = type == "INTEGER" || type == "REAL" || type == "TEXT" || type == "BLOB" ? null : type;
            }
            while (reader.Read())
            {
                object[] row = new object[names.Length];
                reader.GetValues(row);
                rows.Add(row);
            }
            return rows;
        }

        private static string Infer(IEnumerable<object> column)
        {
            List<object> known = column.Where(v => v != null && !(v is DBNull)).ToList();
            if (known.Count == 0) return "";
            if (known.All(v => v is long)) return known.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? "INT" : "BIGINT";
            if (known.All(v => v is long || v is double)) return "NUMERIC";
            return "NVARCHAR";
        }

        /// <summary>The .NET type that SQL Server would give a column of this declared type.</summary>
        private static Type ClrType(string type)
        {
            string t = type.ToUpperInvariant();
            if (t.Contains("DATE") || t.Contains("TIME")) return typeof(DateTime);
            if (t.StartsWith("BIT")) return typeof(bool);
            if (t.StartsWith("BIGINT")) return typeof(long);
            if (t.Contains("INT")) return typeof(int);
            if (t.StartsWith("NUM") || t.StartsWith("DEC") || t.Contains("MONEY")) return typeof(decimal);
            if (t.StartsWith("FLOAT") || t.StartsWith("REAL") || t.StartsWith("DOUBLE")) return typeof(double);
            if (t.Length == 0) return typeof(object);
            return typeof(string);
        }

        private static DataTable ToDataTable(string[] names, string[] types, List<object[]> rows)
        {
            DataTable table = new DataTable();
            Type[] clr = new Type[names.Length];
            for (int c = 0; c < names.Length; c++)
            {
                clr[c] = ClrType(types[c]);
                try
                {
                    foreach (object[] row in rows) row[c] = Convert(row[c], clr[c]);
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                {
                    // A column whose values do not all convert becomes an object column instead of
                    // raising an error.
                    clr[c] = typeof(object);
                }
                string name = names[c];
                for (int k = 1; table.Columns.Contains(name); k++) name = names[c] + k;
                table.Columns.Add(name, clr[c]);
            }
            foreach (object[] row in rows) table.Rows.Add(row);
            table.AcceptChanges();
            return table;
        }

        private static object Convert(object v, Type type)
        {
            if (v == null || v is DBNull || type == typeof(object) || v.GetType() == type) return v ?? DBNull.Value;
            if (type == typeof(DateTime)) return v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : throw new FormatException();
            if (type == typeof(bool)) return System.Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0;
            if (type == typeof(string)) return System.Convert.ToString(v, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
