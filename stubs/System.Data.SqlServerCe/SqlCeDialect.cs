// Part of the stand-in for Microsoft SQL Server Compact 4.0 (System.Data.SqlServerCe) over SQLite; see SqlCeConnection.cs.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Turns the SQL Server Compact dialect (as emitted by LINQ to SQL, or written by hand in the
    /// plug-ins) into SQLite, and converts values on their way in and out.
    /// </summary>
    internal static class SqlCeDialect
    {
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string SqliteDateFormat = "'%Y-%m-%d %H:%M:%f'";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------------------------------------------------------------- values

        /// <summary>Value bound to an SQLite parameter. Dates are stored as sortable text, GUIDs as text.</summary>
        internal static object ToSqlite(object value)
        {
            switch (value)
            {
                case null:
                    return DBNull.Value;
                case DBNull _:
                case string _:
                case byte[] _:
                case long _:
                case int _:
                case double _:
                    return value;
                case DateTime d:
                    return d.ToString(DateFormat, Inv);
                case Guid g:
                    return g.ToString();
                case bool b:
                    return b ? 1L : 0L;
                // Decimals are bound as doubles, so values with more than about 15 significant
                // digits come back rounded. SQL Server Compact keeps numeric columns exact.
                case decimal m:
                    return (double)m;
                case float f:
                    return (double)f;
                case char c:
                    return c.ToString();
                case Enum e:
                    return Convert.ToInt64(e, Inv);
                case IConvertible _:
                    return Convert.ToInt64(value, Inv);
            }
            // System.Data.Linq.Binary and the like.
            var toArray = value.GetType().GetMethod("ToArray", Type.EmptyTypes);
            if (toArray != null && toArray.ReturnType == typeof(byte[]))
                return toArray.Invoke(value, null);
            return value.ToString();
        }

        /// <summary>Converts a value read from SQLite into the CLR type the caller asked for.</summary>
        internal static object FromSqlite(object raw, Type type)
        {
            if (raw == null || raw is DBNull || type == typeof(object) || type.IsInstanceOfType(raw))
                return raw;
            if (type == typeof(Guid))
            {
                if (raw is byte[] b && b.Length == 16)
                    return new Guid(b);
                return Guid.Parse(Convert.ToString(raw, Inv));
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(Convert.ToString(raw, Inv), Inv, DateTimeStyles.AllowWhiteSpaces);
            }
            if (type == typeof(string))
            {
                switch (raw)
                {
                    case DateTime d:
                        return d.ToString(DateFormat, Inv);
                    case byte[] bytes:
                        return Encoding.UTF8.GetString(bytes);
                    case double d:
                        return d.ToString("R", Inv);
                }
                return Convert.ToString(raw, Inv);
            }
            if (type == typeof(byte[]))
                return raw is string text ? Encoding.UTF8.GetBytes(text) : raw;
            if (type == typeof(bool))
            {
                if (raw is string s)
                    return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
                return Convert.ToDouble(raw, Inv) != 0;
            }
            if (type == typeof(decimal))
            {
                if (raw is double d)
                    return Convert.ToDecimal(d); // 15 significant digits, so 0.1+0.2 reads back as 0.3
                if (raw is string s)
                    return decimal.Parse(s, NumberStyles.Float, Inv);
            }
            if (type == typeof(char))
                return Convert.ToString(raw, Inv)[0];
            if (type.IsEnum)
                return Enum.ToObject(type, Convert.ToInt64(raw, Inv));
            if (raw is string str && (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)))
                return Convert.ChangeType(decimal.Parse(str, NumberStyles.Float, Inv), type, Inv);
            return Convert.ChangeType(raw, type, Inv);
        }

        /// <summary>CLR type of a declared column type such as "NVarChar(600)" or "Decimal(18,2)".</summary>
        internal static Type ClrTypeOf(string declaredType)
        {
            if (string.IsNullOrEmpty(declaredType))
                return null;
            var name = declaredType.Trim();
            var cut = name.IndexOfAny(new[] { '(', ' ' });
            if (cut > 0)
                name = name.Substring(0, cut);
            switch (name.ToUpperInvariant())
            {
                case "INT":
                case "INTEGER":
                    return typeof(int);
                case "BIGINT":
                    return typeof(long);
                case "SMALLINT":
                    return typeof(short);
                case "TINYINT":
                    return typeof(byte);
                case "BIT":
                    return typeof(bool);
                case "DECIMAL":
                case "NUMERIC":
                case "MONEY":
                    return typeof(decimal);
                case "FLOAT":
                    return typeof(double);
                case "REAL":
                    return typeof(float);
                case "DATETIME":
                    return typeof(DateTime);
                case "UNIQUEIDENTIFIER":
                    return typeof(Guid);
                case "NVARCHAR":
                case "NCHAR":
                case "NTEXT":
                case "VARCHAR":
                case "CHAR":
                case "TEXT":
                    return typeof(string);
                case "IMAGE":
                case "VARBINARY":
                case "BINARY":
                case "ROWVERSION":
                case "BLOB":
                    return typeof(byte[]);
            }
            return null;
        }

        // ---------------------------------------------------------------- tokens

        private enum Kind { Space, Word, Name, Text, Number, Param, Punct }

        private struct Token
        {
            public Kind Kind;
            public string Value;
            public Token(Kind kind, string value) { Kind = kind; Value = value; }
            public bool Is(string word) => Kind != Kind.Text && Kind != Kind.Name && string.Equals(Value, word, StringComparison.OrdinalIgnoreCase);
            public override string ToString() => Value;
        }

        private static List<Token> Tokenize(string sql)
        {
            var list = new List<Token>();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                    list.Add(new Token(Kind.Space, " "));
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    list.Add(new Token(Kind.Space, " "));
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    list.Add(new Token(Kind.Space, " "));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    // N'...' is the same string as '...' in SQLite.
                    if (c != '\'') { i++; start = i; }
                    i++;
                    while (i < sql.Length && !(sql[i] == '\'' && (i + 1 >= sql.Length || sql[i + 1] != '\''))) i += sql[i] == '\'' ? 2 : 1;
                    i++;
                    list.Add(new Token(Kind.Text, sql.Substring(start, Math.Min(i, sql.Length) - start)));
                }
                else if (c == '[' || c == '"')
                {
                    var close = c == '[' ? ']' : '"';
                    i++;
                    while (i < sql.Length && !(sql[i] == close && (i + 1 >= sql.Length || sql[i + 1] != close))) i += sql[i] == close ? 2 : 1;
                    i++;
                    list.Add(new Token(Kind.Name, sql.Substring(start, Math.Min(i, sql.Length) - start)));
                }
                else if (c == '@')
                {
                    i++;
                    while (i < sql.Length && (sql[i] == '@' || char.IsLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                    list.Add(new Token(Kind.Param, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E'))
                    {
                        i++;
                        if (i < sql.Length && (sql[i] == '+' || sql[i] == '-')) i++;
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }
                    list.Add(new Token(Kind.Number, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$')) i++;
                    list.Add(new Token(Kind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    i++;
                    if (i < sql.Length && ((c == '<' && (sql[i] == '=' || sql[i] == '>')) || ((c == '>' || c == '!') && sql[i] == '=') || (c == '|' && sql[i] == '|')))
                        i++;
                    list.Add(new Token(Kind.Punct, sql.Substring(start, i - start)));
                }
            }
            return list;
        }

        /// <summary>Index of the next non-space token at or after i, or t.Count.</summary>
        private static int Next(List<Token> t, int i, int end)
        {
            while (i < end && t[i].Kind == Kind.Space) i++;
            return i;
        }

        private static int Previous(List<Token> t, int i, int start)
        {
            i--;
            while (i >= start && t[i].Kind == Kind.Space) i--;
            return i;
        }

        /// <summary>Index of the ')' that closes the '(' at open.</summary>
        private static int Close(List<Token> t, int open, int end)
        {
            var depth = 0;
            for (var i = open; i < end; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")") && --depth == 0) return i;
            }
            throw new SqlCeException("Unbalanced parentheses in SQL statement.");
        }

        /// <summary>Splits t[start, end) at the commas outside parentheses.</summary>
        private static List<(int Start, int End)> SplitCommas(List<Token> t, int start, int end)
        {
            var parts = new List<(int, int)>();
            var depth = 0;
            var from = start;
            for (var i = start; i < end; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                else if (depth == 0 && t[i].Is(","))
                {
                    parts.Add((from, i));
                    from = i + 1;
                }
            }
            parts.Add((from, end));
            return parts;
        }

        private static string Join(List<Token> t, int start, int end)
        {
            var sb = new StringBuilder();
            for (var i = start; i < end; i++) sb.Append(t[i].Value);
            return sb.ToString().Trim();
        }

        private static string Unquote(string name) =>
            name.Length > 1 && (name[0] == '[' || name[0] == '"') ? name.Substring(1, name.Length - 2) : name;

        // ---------------------------------------------------------------- rewriting

        /// <summary>Rewrites one SQL Server Compact statement into SQLite.</summary>
        /// <param name="textNames">
        /// Parameters ("@p0") and column names that hold text, so that + next to them becomes ||.
        /// </param>
        internal static string Rewrite(string sql, ICollection<string> textNames)
        {
            var t = Tokenize(sql ?? string.Empty);
            return Rewrite(t, 0, t.Count, textNames);
        }

        private static string Rewrite(List<Token> t, int start, int end, ICollection<string> textNames)
        {
            return RewriteQuery(t, start, end, textNames);
        }

        private static string RewriteQuery(List<Token> t, int start, int end, ICollection<string> textNames)
        {
            var parts = new List<string>();
            string limit = null;
            for (var i = start; i < end; i++)
            {
                var tok = t[i];
                if (tok.Is("("))
                {
                    var close = Close(t, i, end);
                    parts.Add("(" + Rewrite(t, i + 1, close, textNames) + ")");
                    i = close;
                    continue;
                }
                if (tok.Kind == Kind.Param)
                {
                    if (tok.Is("@@IDENTITY")) { parts.Add("last_insert_rowid()"); continue; }
                    if (tok.Is("@@DATEFIRST")) { parts.Add("7"); continue; }
                }
                if (tok.Kind == Kind.Word)
                {
                    // SELECT [DISTINCT] TOP (n) ... becomes SELECT ... LIMIT n at the end of that query.
                    if (tok.Is("TOP") && limit == null)
                    {
                        var prev = Previous(t, i, start);
                        if (prev >= start && (t[prev].Is("SELECT") || t[prev].Is("DISTINCT")))
                        {
                            var n = Next(t, i + 1, end);
                            if (t[n].Is("("))
                            {
                                var close = Close(t, n, end);
                                limit = Rewrite(t, n + 1, close, textNames);
                                i = close;
                            }
                            else
                            {
                                limit = t[n].Value;
                                i = n;
                            }
                            continue;
                        }
                    }
                    var open = Next(t, i + 1, end);
                    if (open < end && t[open].Is("("))
                    {
                        var close = Close(t, open, end);
                        var args = SplitCommas(t, open + 1, close);
                        var call = RewriteFunction(tok.Value.ToUpperInvariant(), t, args, textNames);
                        if (call != null)
                        {
                            parts.Add(call);
                            i = close;
                            continue;
                        }
                    }
                }
                parts.Add(tok.Value);
            }

            // SQL Server concatenates text with +, SQLite with ||.
            for (var k = 0; k < parts.Count; k++)
            {
                if (parts[k] != "+")
                    continue;
                var p = k - 1;
                while (p >= 0 && parts[p] == " ") p--;
                var n = k + 1;
                while (n < parts.Count && parts[n] == " ") n++;
                if ((p >= 0 && IsText(parts, p, textNames)) || (n < parts.Count && IsText(parts, n, textNames)))
                    parts[k] = "||";
            }
            var sql = string.Concat(parts);
            return limit == null ? sql : sql + " LIMIT " + limit;
        }

        private static readonly string[] TextFunctions = { "UPPER", "LOWER", "LTRIM", "RTRIM", "REPLACE", "LEFT", "RIGHT", "SUBSTR", "TRIM", "REPLICATE", "SPACE", "NCHAR", "CHAR" };

        /// <summary>Whether the rewritten operand parts[i] is text.</summary>
        private static bool IsText(List<string> parts, int i, ICollection<string> textNames)
        {
            var s = parts[i].Trim();
            if (s.StartsWith("(", StringComparison.Ordinal))
            {
                // A call such as UPPER(...), or a parenthesized operand.
                var before = i - 1;
                while (before >= 0 && parts[before] == " ") before--;
                if (before >= 0 && TextFunctions.Contains(parts[before].ToUpperInvariant()))
                    return true;
                while (s.StartsWith("(", StringComparison.Ordinal) && s.EndsWith(")", StringComparison.Ordinal))
                    s = s.Substring(1, s.Length - 2).Trim();
                if (s.Contains("||"))
                    return true;
                var inner = Tokenize(s).Where(x => x.Kind != Kind.Space).ToList();
                if (inner.Count == 3 && inner[0].Kind == Kind.Name && inner[1].Is("."))
                    s = inner[2].Value;
            }
            if (s.StartsWith("'", StringComparison.Ordinal))
                return true;
            if (s.StartsWith("CAST(", StringComparison.OrdinalIgnoreCase))
                return s.EndsWith(" AS TEXT)", StringComparison.OrdinalIgnoreCase);
            if (TextFunctions.Any(f => s.StartsWith(f + "(", StringComparison.OrdinalIgnoreCase)))
                return true;
            return textNames != null && textNames.Contains(s.StartsWith("@", StringComparison.Ordinal) ? s : Unquote(s));
        }

        private static string RewriteFunction(string name, List<Token> t, List<(int Start, int End)> args, ICollection<string> textNames)
        {
            string Arg(int n) => Rewrite(t, args[n].Start, args[n].End, textNames).Trim();
            string Part() => Unquote(Join(t, args[0].Start, args[0].End)).ToUpperInvariant();
            switch (name)
            {
                case "CONVERT" when args.Count >= 2:
                    return Cast(Join(t, args[0].Start, args[0].End), Arg(1));
                case "CAST" when args.Count == 1:
                {
                    // CAST(expr AS type): split at the last AS outside parentheses.
                    var (s, e) = args[0];
                    var depth = 0;
                    for (var i = e - 1; i >= s; i--)
                    {
                        if (t[i].Is(")")) depth++;
                        else if (t[i].Is("(")) depth--;
                        else if (depth == 0 && t[i].Is("AS"))
                            return Cast(Join(t, i + 1, e), Rewrite(t, s, i, textNames).Trim());
                    }
                    return null;
                }
                case "GETDATE" when args.Count == 1:
                    return "strftime(" + SqliteDateFormat + ", 'now', 'localtime')";
                case "DATEADD" when args.Count == 3:
                    return DateAdd(Part(), Arg(1), Arg(2));
                case "DATEPART" when args.Count == 2:
                    return DatePart(Part(), Arg(1));
                case "ISNULL" when args.Count == 2:
                    return "ifnull(" + Arg(0) + ", " + Arg(1) + ")";
            }
            return null;
        }

        private static string Cast(string type, string expr)
        {
            var clr = ClrTypeOf(Unquote(type));
            if (clr == typeof(int) || clr == typeof(long) || clr == typeof(short) || clr == typeof(byte) || clr == typeof(bool))
                return "CAST(" + expr + " AS INTEGER)";
            if (clr == typeof(decimal) || clr == typeof(double) || clr == typeof(float))
                return "CAST(" + expr + " AS REAL)";
            if (clr == typeof(DateTime))
                return "strftime(" + SqliteDateFormat + ", " + expr + ")";
            if (clr == typeof(byte[]))
                return "CAST(" + expr + " AS BLOB)";
            return "CAST(" + expr + " AS TEXT)";
        }

        private static string DateAdd(string part, string n, string date)
        {
            string modifier;
            switch (part)
            {
                // SQLite lets an overflowing day spill into the next month, so February 29th plus
                // one year gives March 1st here. SQL Server Compact clamps it to February 28th
                // instead.
                case "YEAR": case "YY": case "YYYY": modifier = "CAST(" + n + " AS INTEGER) || ' years'"; break;
                case "QUARTER": case "QQ": case "Q": modifier = "(CAST(" + n + " AS INTEGER) * 3) || ' months'"; break;
                // The same roll-over applies to months: January 31st plus one month lands in early
                // March here. SQL Server Compact clamps it to the last day of February.
                case "MONTH": case "MM": case "M": modifier = "CAST(" + n + " AS INTEGER) || ' months'"; break;
                case "WEEK": case "WK": case "WW": modifier = "(CAST(" + n + " AS INTEGER) * 7) || ' days'"; break;
                case "DAY": case "DD": case "D": case "DAYOFYEAR": case "DY": case "Y": modifier = "CAST(" + n + " AS INTEGER) || ' days'"; break;
                case "HOUR": case "HH": modifier = "CAST(" + n + " AS INTEGER) || ' hours'"; break;
                case "MINUTE": case "MI": case "N": modifier = "CAST(" + n + " AS INTEGER) || ' minutes'"; break;
                case "SECOND": case "SS": case "S": modifier = "CAST(" + n + " AS INTEGER) || ' seconds'"; break;
                case "MILLISECOND": case "MS": modifier = "(CAST(" + n + " AS INTEGER) / 1000.0) || ' seconds'"; break;
                default: throw new SqlCeException("DATEADD does not support the date part " + part + ".");
            }
            return "strftime(" + SqliteDateFormat + ", " + date + ", " + modifier + ")";
        }

        private static string DatePart(string part, string date)
        {
            string Field(string f) => "CAST(strftime('" + f + "', " + date + ") AS INTEGER)";
            switch (part)
            {
                case "YEAR": case "YY": case "YYYY": return Field("%Y");
                case "QUARTER": case "QQ": case "Q": return "((" + Field("%m") + " + 2) / 3)";
                case "MONTH": case "MM": case "M": return Field("%m");
                case "DAYOFYEAR": case "DY": case "Y": return Field("%j");
                case "DAY": case "DD": case "D": return Field("%d");
                case "WEEKDAY": case "DW": return "(" + Field("%w") + " + 1)";
                case "WEEK": case "WK": case "WW":
                    // Weeks start on Sunday (DATEFIRST 7); week 1 holds January 1st.
                    return "((" + Field("%j") + " - 1 + CAST(strftime('%w', " + date + ", 'start of year') AS INTEGER)) / 7 + 1)";
                case "HOUR": case "HH": return Field("%H");
                case "MINUTE": case "MI": case "N": return Field("%M");
                case "SECOND": case "SS": case "S": return Field("%S");
                case "MILLISECOND": case "MS": return "(CAST(ROUND(strftime('%f', " + date + ") * 1000) AS INTEGER) % 1000)";
            }
            throw new SqlCeException("DATEPART does not support the date part " + part + ".");
        }

        // ---------------------------------------------------------------- schema

        /// <summary>
        /// Runs CREATE TABLE and ALTER TABLE ... ADD CONSTRAINT ... FOREIGN KEY itself, since SQLite
        /// wants identity and foreign keys inside the table definition. Returns null for any other
        /// statement.
        /// </summary>
        internal static int? TryExecuteSchemaCommand(SqliteConnection connection, string sql)
        {
            if (connection == null)
                return null;
            var t = Tokenize(sql ?? string.Empty).Where(x => x.Kind != Kind.Space).ToList();
            if (t.Count > 3 && t[0].Is("CREATE") && t[1].Is("TABLE"))
            {
                Execute(connection, CreateTable(t));
                return 0;
            }
            if (t.Count > 8 && t[0].Is("ALTER") && t[1].Is("TABLE") && t[3].Is("ADD") && t[4].Is("CONSTRAINT") && t[6].Is("FOREIGN"))
            {
                AddForeignKey(connection, Unquote(t[2].Value), Join(t, 4, t.Count, " "));
                return 0;
            }
            return null;
        }

        private static string Join(List<Token> t, int start, int end, string separator) =>
            string.Join(separator, t.Skip(start).Take(end - start).Select(x => x.Value));

        private static string CreateTable(List<Token> t)
        {
            var open = 3;
            while (open < t.Count && !t[open].Is("(")) open++;
            var close = Close(t, open, t.Count);
            var defs = SplitCommas(t, open + 1, close);

            string identity = null;
            List<string> primaryKey = null;
            (int Start, int End) primaryKeyDef = (-1, -1);
            foreach (var (s, e) in defs)
            {
                var pk = Enumerable.Range(s, e - s).FirstOrDefault(i => t[i].Is("PRIMARY"));
                if (t[s].Is("CONSTRAINT") && pk > 0 && pk + 2 < e && t[pk + 1].Is("KEY"))
                {
                    var o = pk + 2;
                    primaryKey = SplitCommas(t, o + 1, Close(t, o, e)).Select(c => Unquote(Join(t, c.Start, c.End, " "))).ToList();
                    primaryKeyDef = (s, e);
                }
                else if (Enumerable.Range(s, e - s).Any(i => t[i].Is("IDENTITY")))
                {
                    identity = Unquote(t[s].Value);
                    if (Enumerable.Range(s, e - s).Any(i => t[i].Is("PRIMARY")))
                        primaryKey = new List<string> { identity };
                }
            }
            var autoIncrement = identity != null && primaryKey != null && primaryKey.Count == 1
                && string.Equals(primaryKey[0], identity, StringComparison.OrdinalIgnoreCase);

            var columns = new List<string>();
            foreach (var (s, e) in defs)
            {
                if ((s, e) == primaryKeyDef && autoIncrement)
                    continue;
                if (t[s].Is("CONSTRAINT"))
                {
                    columns.Add(Join(t, s, e, " "));
                    continue;
                }
                var name = t[s].Value;
                if (autoIncrement && string.Equals(Unquote(name), identity, StringComparison.OrdinalIgnoreCase))
                {
                    // Only an INTEGER PRIMARY KEY column takes the rowid, which is what @@IDENTITY reads.
                    columns.Add(name + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL");
                    continue;
                }
                var parts = new List<string>();
                for (var i = s; i < e; i++)
                {
                    if (t[i].Is("IDENTITY"))
                    {
                        if (i + 1 < e && t[i + 1].Is("(")) i = Close(t, i + 1, e);
                        continue;
                    }
                    if (t[i].Is("ROWGUIDCOL"))
                        continue;
                    parts.Add(t[i].Value);
                }
                var definition = string.Join(" ", parts).Replace(" ( ", "(").Replace(" , ", ",").Replace(" )", ")");
                // SQL Server Compact compares text without regard to case.
                if (e > s + 1 && ClrTypeOf(t[s + 1].Value) == typeof(string))
                    definition += " COLLATE NOCASE";
                columns.Add(definition);
            }
            return "CREATE TABLE " + t[2].Value + " (\n  " + string.Join(",\n  ", columns) + "\n)";
        }

        /// <summary>
        /// SQLite cannot add a foreign key to an existing table, so the table is rebuilt with the
        /// constraint appended to its definition and its rows copied over.
        /// </summary>
        private static void AddForeignKey(SqliteConnection connection, string table, string constraint)
        {
            string definition;
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @name";
                cmd.Parameters.Add(new SqliteParameter("@name", table));
                definition = cmd.ExecuteScalar() as string ?? throw new SqlCeException("The specified table does not exist. [ " + table + " ]");
            }
            var body = definition.Substring(definition.IndexOf('('));
            body = body.Substring(0, body.LastIndexOf(')')).TrimEnd() + ",\n  " + constraint + "\n)";
            var temp = "[" + table + "__sqlce_rebuild]";
            var quoted = "[" + table + "]";

            // foreign_keys is off during the rebuild so that dropping the old table neither fails
            // nor cascades. (Inside a transaction the pragma is ignored; that is harmless for the
            // empty tables CreateDatabase makes.)
            Execute(connection, "PRAGMA foreign_keys=OFF");
            try
            {
                Execute(connection,
                    "CREATE TABLE " + temp + " " + body,
                    "INSERT INTO " + temp + " SELECT * FROM " + quoted,
                    "DROP TABLE " + quoted,
                    "ALTER TABLE " + temp + " RENAME TO " + quoted);
            }
            finally
            {
                Execute(connection, "PRAGMA foreign_keys=ON");
            }
        }

        private static void Execute(SqliteConnection connection, params string[] statements)
        {
            foreach (var sql in statements)
            {
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqliteException e)
                    {
                        throw new SqlCeException(e.Message + " [ SQL = " + sql + " ]", e);
                    }
                }
            }
        }
    }
}
