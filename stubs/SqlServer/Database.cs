// Part of the SQL Server stand-in (see Program.cs): runs T-SQL on SQLite. Each statement is
// translated from the T-SQL that CheckAml and EF6 send into SQLite's dialect and executed for real.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>One statement's outcome: its verb, its rows affected and, for a query, its result set.</summary>
    class Result
    {
        public string Verb;
        public int Count;
        public List<string> Names = new List<string>();
        public List<string> Types = new List<string>();
        public List<object[]> Rows = new List<object[]>();
    }

    /// <summary>
    /// One SQLite connection to the database file. The T-SQL type of each table column, taken from
    /// the CREATE TABLE statements run at start, is what result sets report for that column.
    /// </summary>
    class Database : IDisposable
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Multiline;
        static readonly Dictionary<string, string> ColumnTypes = new Dictionary<string, string>();
        static readonly Regex StatementStart = new Regex(@"\G(SELECT|INSERT|UPDATE|DELETE|CREATE|DECLARE)\b", Options);
        static readonly Regex GoLine = new Regex(@"\GGO[ \t]*(\r?\n|$)", Options);
        readonly SqliteConnection connection;

        static Database()
        {
            SqliteFunction.RegisterFunction(typeof(ServerProperty));
        }

        public Database(string file)
        {
            connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            Run("PRAGMA busy_timeout=30000");
        }

        /// <summary>Runs SQLite's own SQL, such as BEGIN, COMMIT and ROLLBACK.</summary>
        public void Run(string sql)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        public void RunFile(string path)
        {
            Execute(File.ReadAllText(path), new List<KeyValuePair<string, object>>(), result => { });
        }

        /// <summary>
        /// Executes each statement of a T-SQL batch in turn and hands on its result; a failing
        /// statement throws, and the statements after it do not run.
        /// </summary>
        public void Execute(string tsql, IList<KeyValuePair<string, object>> parameters, Action<Result> onResult)
        {
            foreach (string statement in Split(tsql))
            {
                RecordColumnTypes(statement);
                // A table variable lives for one batch: it is a temporary table made anew.
                Match variable = Regex.Match(statement, @"^\s*DECLARE\s+@(\w+)", Options);
                if (variable.Success)
                {
                    Run("DROP TABLE IF EXISTS temp.[" + variable.Groups[1].Value + "]");
                }
                string outputTable;
                using (var command = new SqliteCommand(Translate(statement, out outputTable), connection))
                {
                    foreach (var parameter in parameters)
                    {
                        command.Parameters.AddWithValue(parameter.Key, ToSqlite(parameter.Value));
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        var result = new Result { Verb = Regex.Match(statement, @"\w+").Value.ToUpperInvariant() };
                        if (reader.FieldCount > 0)
                        {
                            DataTable schema = reader.GetSchemaTable();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                string type;
                                ColumnTypes.TryGetValue((schema.Rows[i]["BaseTableName"] + "." + schema.Rows[i]["BaseColumnName"]).ToLowerInvariant(), out type);
                                result.Names.Add(reader.GetName(i));
                                result.Types.Add(type);
                            }
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                            }
                            // A computed column takes its type from its value.
                            for (int i = 0; i < result.Types.Count; i++)
                            {
                                result.Types[i] = result.Types[i] ?? TypeOfValue(result.Rows.Count > 0 ? result.Rows[0][i] : null);
                            }
                        }
                        result.Count = reader.FieldCount > 0 ? result.Rows.Count : reader.RecordsAffected;
                        if (outputTable != null)
                        {
                            InsertRows(outputTable, result.Rows);
                            result.Names.Clear();
                        }
                        onResult(result);
                    }
                }
            }
        }

        /// <summary>OUTPUT ... INTO @table: the rows go into that table instead of to the client.</summary>
        void InsertRows(string table, List<object[]> rows)
        {
            foreach (object[] row in rows)
            {
                var names = new string[row.Length];
                using (var insert = new SqliteCommand(connection))
                {
                    for (int i = 0; i < row.Length; i++)
                    {
                        names[i] = "@v" + i;
                        insert.Parameters.AddWithValue(names[i], ToSqlite(row[i]));
                    }
                    insert.CommandText = "INSERT INTO temp.[" + table + "] VALUES (" + string.Join(", ", names) + ")";
                    insert.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        static string TypeOfValue(object value)
        {
            if (value is long)
            {
                return (long)value == (int)(long)value ? "int" : "bigint";
            }
            return value is byte[] ? "varbinary" : "nvarchar";
        }

        static object ToSqlite(object value)
        {
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is decimal)
            {
                decimal number = (decimal)value;
                return number == decimal.Truncate(number) && Math.Abs(number) <= long.MaxValue ? (object)(long)number : (double)number;
            }
            return value;
        }

        static void RecordColumnTypes(string statement)
        {
            Match table = Regex.Match(statement, @"^\s*CREATE\s+TABLE\s+(\[?dbo\]?\.)?\[?(\w+)\]?", Options);
            if (!table.Success)
            {
                return;
            }
            foreach (Match column in Regex.Matches(statement.Substring(table.Length), @"^[\s(]*\[?(\w+)\]?\s+(\w+(\s*\([^)]*\))?)", Options))
            {
                lock (ColumnTypes)
                {
                    ColumnTypes[(table.Groups[2].Value + "." + column.Groups[1].Value).ToLowerInvariant()] = column.Groups[2].Value.ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Splits a batch into statements: at a semicolon, a GO line, or a line that starts a new
        /// statement outside parentheses, as in "UPDATE ...\r\nUPDATE ..." or EF's INSERT then SELECT.
        /// </summary>
        static List<string> Split(string sql)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            int depth = 0;
            bool lineStart = true;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    int end = EndOfQuoted(sql, i);
                    current.Append(sql, i, end - i);
                    i = end - 1;
                    lineStart = false;
                    continue;
                }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i + 1 < sql.Length && sql[i + 1] != '\n')
                    {
                        i++;
                    }
                    continue;
                }
                Match go = lineStart ? GoLine.Match(sql, i) : Match.Empty;
                if (depth == 0 && (c == ';' || go.Success || (lineStart && StatementStart.IsMatch(sql, i))))
                {
                    if (current.ToString().Trim().Length > 0)
                    {
                        statements.Add(current.ToString());
                    }
                    current.Clear();
                    if (c == ';' || go.Success)
                    {
                        i += go.Success ? go.Length - 1 : 0;
                        continue;
                    }
                }
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                current.Append(c);
                lineStart = c == '\n' || (lineStart && char.IsWhiteSpace(c));
            }
            if (current.ToString().Trim().Length > 0)
            {
                statements.Add(current.ToString());
            }
            return statements;
        }

        /// <summary>Rewrites one T-SQL statement in SQLite's dialect.</summary>
        static string Translate(string sql, out string outputTable)
        {
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", Options);
            sql = Regex.Replace(sql, @"^\s*INSERT\s+(?!INTO\b)", "INSERT INTO ", Options);
            sql = Regex.Replace(sql, @"\bscope_identity\(\)", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, @"@@ROWCOUNT\b", "changes()", Options);
            // Schema: an IDENTITY(1,1) primary key becomes SQLite's rowid, and (max) is dropped.
            sql = Regex.Replace(sql, @"\S+\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", Options);
            sql = Regex.Replace(sql, @"^\s*DECLARE\s+@(\w+)\s+TABLE\b", "CREATE TEMP TABLE [$1]", Options);
            sql = Regex.Replace(sql, @"\b(FROM|JOIN)\s+@(\w+)", "$1 temp.[$2]", Options);
            // OUTPUT inserted.col [INTO @table] moves to the end as RETURNING col.
            Match output = Regex.Match(sql, @"\s+OUTPUT\s+(INSERTED\.[\w\[\]]+(\s*,\s*INSERTED\.[\w\[\]]+)*)(\s+INTO\s+@(\w+))?", Options);
            outputTable = output.Groups[4].Success ? output.Groups[4].Value : null;
            if (output.Success)
            {
                sql = sql.Remove(output.Index, output.Length) + " RETURNING " + Regex.Replace(output.Groups[1].Value, @"INSERTED\.", "", Options);
            }
            // SELECT TOP (n) becomes LIMIT n at the end of that SELECT, in a subquery too.
            Match top;
            while ((top = Regex.Match(sql, @"\bSELECT(\s+DISTINCT)?\s+TOP\s*\(?\s*(\d+|@\w+)\s*\)?", Options)).Success)
            {
                int end = EndOfQuery(sql, top.Index + top.Length);
                sql = sql.Substring(0, end) + " LIMIT " + top.Groups[2].Value + sql.Substring(end);
                sql = sql.Remove(top.Index, top.Length).Insert(top.Index, "SELECT" + top.Groups[1].Value + " ");
            }
            return sql;
        }

        /// <summary>The index of the parenthesis that closes the query at start, or the end of the text.</summary>
        static int EndOfQuery(string sql, int start)
        {
            int depth = 0;
            for (int i = start; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    i = EndOfQuoted(sql, i) - 1;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && depth-- == 0)
                {
                    return i;
                }
            }
            return sql.Length;
        }

        /// <summary>The index just after a quoted string or identifier that starts at start.</summary>
        static int EndOfQuoted(string sql, int start)
        {
            char close = sql[start] == '[' ? ']' : sql[start];
            for (int i = start + 1; i < sql.Length; i++)
            {
                if (sql[i] == close)
                {
                    // A doubled quote stands for one quote inside the string.
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        i++;
                        continue;
                    }
                    return i + 1;
                }
            }
            return sql.Length;
        }
    }

    /// <summary>SERVERPROPERTY, of which EF6 asks for EngineEdition: 3, an on-premises edition, not Azure.</summary>
    [SqliteFunction(Name = "serverproperty", Arguments = 1, FuncType = FunctionType.Scalar)]
    class ServerProperty : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            return string.Equals(Convert.ToString(args[0]), "EngineEdition", StringComparison.OrdinalIgnoreCase) ? (object)3L : null;
        }
    }
}
