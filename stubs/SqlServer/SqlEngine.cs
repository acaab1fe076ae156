// Stand-in for Microsoft SQL Server: runs the T-SQL that the project sends on one SQLite file per
// database (<name>.sqlite in the data folder), translating the T-SQL forms SQLite lacks:
// sys.databases, INFORMATION_SCHEMA.TABLES, CREATE DATABASE, IDENTITY, NVARCHAR(MAX), [dbo].,
// SET FMTONLY and SET NO_BROWSETABLE (the key-info query of SqlCommandBuilder), stored procedures
// (CREATE PROCEDURE keeps the text in the database; a call binds the parameters and runs the body's
// statements), sysobjects with object_id and OBJECTPROPERTY, getdate, isnull, TOP, ^=, N'' and 0x
// literals, CONVERT(datetime, ..., 120), SCOPE_IDENTITY and SET @variable = expression (an output
// parameter). Result columns are named as the select list writes them; COUNT gives INT and SUM of
// a DECIMAL column DECIMAL, as in SQL Server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlEngine : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private static readonly Regex SetOption = new Regex(@"(\bSET\s+\w+\s+(?:ON|OFF)\b)", Options);
        private static readonly Regex CreateDatabase = new Regex(@"^CREATE\s+DATABASE\s+(?:\[((?:[^\]]|\]\])+)\]|(\w+))", Options);
        private static readonly Regex Identity = new Regex(@"(\[[^\]]+\]|\w+)\s+[^,(]*?\bIDENTITY\s*\(\s*1\s*,\s*1\s*\)", Options);
        private static readonly Regex Max = new Regex(@"\(\s*MAX\s*\)", Options);
        private static readonly Regex Dbo = new Regex(@"(\[dbo\]|\bdbo)\s*\.", Options);
        private static readonly Regex Databases = new Regex(@"\bsys\.databases\b", Options);
        private static readonly Regex Tables = new Regex(@"\bINFORMATION_SCHEMA\.TABLES\b", Options);
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:(?:\[dbo\]|dbo)\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", Options | RegexOptions.Singleline);
        private static readonly Regex ProcedureParameter = new Regex(@"(@\w+)\s+(\w+)(?:\s*\([^)]*\))?(?:\s*=\s*(N?'(?:[^']|'')*'|[-\w.]+))?", Options);
        private static readonly Regex ColumnName = new Regex(@"^(?:\[?\w+\]?\.)?\[?(\w+)\]?$", Options);
        private static readonly Regex SysObjects = new Regex(@"\bsysobjects\b", Options);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s+(\d+)\s+(.*)$", Options | RegexOptions.Singleline);
        private static readonly Regex ConvertDate = new Regex(@"\bCONVERT\s*\(\s*datetime\s*,\s*('(?:[^']|'')*')\s*,\s*120\s*\)", Options);
        private static readonly Regex ScopeIdentity = new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", Options);
        private static readonly Regex IsNull = new Regex(@"\bisnull\s*\(", Options);
        private static readonly Regex XorAssign = new Regex(@"(\w+)\s*\^=\s*(\d+)", Options);
        private static readonly Regex Hex = new Regex(@"\b0x([0-9A-F]+)\b", Options);
        // COUNT(...) AS name and SUM(column) AS name, typed in the result as SQL Server types them
        private static readonly Regex Aggregate = new Regex(@"\b(count|sum)\s*\(\s*(?:\w+\.)?\[?(\w+|\*)\]?\s*\)\s+(?:as\s+)?\[?(\w+)\]?", Options);
        // SET @variable = expression, as a batch sets an output parameter
        private static readonly Regex Assignment = new Regex(@"^SET\s+(@\w+)\s*=\s*(.*)$", Options | RegexOptions.Singleline);
        // T-SQL ends a number at the first letter ("1and"), SQLite refuses it
        private static readonly Regex NumberWord = new Regex(@"(?<![\w.])(?!0x)(\d+)(?=[A-Za-z_])", Options);

        private readonly string Folder;
        private SqliteConnection Db;
        private string Database;
        private bool FmtOnly;
        private bool Browse;
        private readonly Dictionary<string, long> Procedures = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> Objects = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public SqlEngine(string folder)
        {
            Folder = folder;
        }

        public static string FileOf(string folder, string database)
        {
            return Path.Combine(folder, database + ".sqlite");
        }

        /// <summary>datetime2 values are kept as sortable text with 7 decimals, so = compares exactly.</summary>
        public static string DateText(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
        }

        public bool Open(string database)
        {
            string path = FileOf(Folder, database);
            if (database.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(path))
            {
                return false;
            }
            Db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite }.ToString());
            Db.Open();
            // getdate gives local time with seven decimals, while SQL Server's getdate is a
            // datetime rounded to about three milliseconds.
            Db.CreateFunction("getdate", () => DateText(DateTime.Now), false);
            Db.CreateFunction("datetext", (string text) => DateText(DateTime.Parse(text, CultureInfo.InvariantCulture)));
            // object_id and OBJECTPROPERTY see only the ids read by the last query on sysobjects;
            // before one, every name gives NULL, unlike SQL Server.
            Db.CreateFunction("object_id", (string name) => Objects.TryGetValue(ObjectName(name), out long id) ? id : (long?)null);
            Db.CreateFunction("objectproperty", (long? id, string property) => property.Equals("IsProcedure", StringComparison.OrdinalIgnoreCase) && id.HasValue && Procedures.ContainsValue(id.Value) ? 1 : 0);
            // a column is named as the query writes it, as SQL Server does: "h.betrag" gives betrag
            Run("PRAGMA short_column_names = OFF");
            Run("CREATE TABLE IF NOT EXISTS __procedures (id INTEGER PRIMARY KEY AUTOINCREMENT, name NVARCHAR(128) NOT NULL UNIQUE COLLATE NOCASE, text NVARCHAR(-1) NOT NULL)");
            Database = database;
            return true;
        }

        public void Reset()
        {
            FmtOnly = false;
            Browse = false;
        }

        /// <summary>
        /// Runs the statements of one batch, each ending in a DONE token with DONE_MORE; stops at the
        /// first error and returns DONE_ERROR for the closing DONE, else 0.
        /// </summary>
        public ushort Execute(string text, List<SqliteParameter> args, TokenWriter w, byte done)
        {
            text = StripComments(text);
            Match procedure = CreateProcedure.Match(text);
            if (procedure.Success)
            {
                // CREATE PROCEDURE is a batch of its own: the rest of the text is its body
                return Guarded(w, () =>
                {
                    if (!FmtOnly)
                    {
                        Run("INSERT INTO __procedures (name, text) VALUES (@name, @text)", new SqliteParameter("@name", procedure.Groups[1].Value), new SqliteParameter("@text", text));
                    }
                    w.Done(done, TokenWriter.DoneMore, 0, -1);
                });
            }
            foreach (string piece in SetOption.Split(text))
            {
                foreach (string statement in Split(piece))
                {
                    string sql = statement.Trim(' ', '\t', '\r', '\n', ';');
                    if (sql.Length == 0)
                    {
                        continue;
                    }
                    string[] words = sql.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    string verb = words[0].ToUpperInvariant();
                    // Any other ON/OFF option, NOCOUNT among them, is taken and ignored; under SQL
                    // Server, NOCOUNT ON leaves the row counts out of DONE tokens.
                    if (verb == "SET" && words.Length == 3)
                    {
                        bool on = words[2].Equals("ON", StringComparison.OrdinalIgnoreCase);
                        FmtOnly = words[1].Equals("FMTONLY", StringComparison.OrdinalIgnoreCase) ? on : FmtOnly;
                        Browse = words[1].Equals("NO_BROWSETABLE", StringComparison.OrdinalIgnoreCase) ? on : Browse;
                        continue;
                    }
                    // The first error ends the batch; SQL Server goes on to the next statement
                    // after a statement-level error such as a constraint violation.
                    ushort status = Guarded(w, () => Statement(sql, verb, args, w, done));
                    if (status != 0)
                    {
                        return status;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs a stored procedure: the arguments are bound to its declared parameters (those not
        /// given take their default), then the statements of its body run in order.
        /// </summary>
        public ushort Call(string name, List<SqliteParameter> args, TokenWriter w)
        {
            string text;
            using (SqliteCommand cmd = Command("SELECT text FROM __procedures WHERE name = @name", new[] { new SqliteParameter("@name", ObjectName(name)) }))
            {
                text = cmd.ExecuteScalar() as string;
            }
            if (text == null)
            {
                w.Error(2812, $"Could not find stored procedure '{name}'.");
                return TokenWriter.DoneError;
            }
            Match procedure = CreateProcedure.Match(text);
            List<SqliteParameter> bound = new List<SqliteParameter>();
            foreach (Match p in ProcedureParameter.Matches(procedure.Groups[2].Value))
            {
                string parameter = p.Groups[1].Value;
                SqliteParameter arg = args.Find(a => ("@" + a.ParameterName.TrimStart('@')).Equals(parameter, StringComparison.OrdinalIgnoreCase));
                if (arg == null && !p.Groups[3].Success)
                {
                    w.Error(201, $"Procedure or function '{procedure.Groups[1].Value}' expects parameter '{parameter}', which was not supplied.");
                    return TokenWriter.DoneError;
                }
                // a text given for an integer parameter is converted to it, as SQL Server does
                long number;
                object value = arg == null ? Literal(p.Groups[3].Value) : arg.Value is string given && Regex.IsMatch(p.Groups[2].Value, "^(BIG|SMALL|TINY)?INT$|^BIT$", Options) && long.TryParse(given, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : arg.Value;
                bound.Add(new SqliteParameter(parameter, value));
            }
            foreach (SqliteParameter arg in args)
            {
                if (!bound.Exists(b => b.ParameterName.Equals("@" + arg.ParameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase)))
                {
                    w.Error(8145, $"{arg.ParameterName} is not a parameter for procedure {procedure.Groups[1].Value}.");
                    return TokenWriter.DoneError;
                }
            }
            ushort status = Execute(procedure.Groups[3].Value, bound, w, TokenWriter.DoneInProcToken);
            // what the body set goes back to the arguments, for those given as output parameters
            foreach (SqliteParameter arg in args)
            {
                // Assigned for every argument given, whether or not the procedure declares it
                // OUTPUT, which SQL Server requires for a value to come back.
                arg.Value = bound.Find(b => b.ParameterName.Equals("@" + arg.ParameterName.TrimStart('@'), StringComparison.OrdinalIgnoreCase)).Value;
            }
            return status;
        }

        private static object Literal(string text)
        {
            if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return DBNull.Value;
            }
            if (text.EndsWith("'"))
            {
                return text.Substring(text.IndexOf('\'') + 1, text.Length - text.IndexOf('\'') - 2).Replace("''", "'");
            }
            return text.Contains('.') ? double.Parse(text, CultureInfo.InvariantCulture) : (object)long.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>The bare name of an object: [dbo].[name] gives name.</summary>
        private static string ObjectName(string name)
        {
            name = Dbo.Replace(name, "");
            return name.Trim('[', ']');
        }

        /// <summary>Runs one step; an error goes to the client as an ERROR token and gives DONE_ERROR.</summary>
        private static ushort Guarded(TokenWriter w, System.Action step)
        {
            try
            {
                step();
                return 0;
            }
            catch (SqliteException ex)
            {
                Match table = Regex.Match(ex.Message, @"no such table: ([^']+)");
                Match column = Regex.Match(ex.Message, @"duplicate column name: ([^']+)");
                if (table.Success)
                {
                    w.Error(208, $"Invalid object name '{table.Groups[1].Value}'.");
                }
                else if (column.Success)
                {
                    w.Error(2705, $"Column names in each table must be unique. Column name '{column.Groups[1].Value}' is specified more than once.");
                }
                else if (ex.Message.Contains("UNIQUE constraint failed: __procedures"))
                {
                    w.Error(2714, "There is already an object with this name in the database.");
                }
                else
                {
                    // Other SQLite errors go out as number 50000, the number SQL Server gives to
                    // messages raised by RAISERROR with a text.
                    w.Error(50000, ex.Message);
                }
            }
            catch (InvalidOperationException ex)
            {
                w.Error(50000, ex.Message);
            }
            return TokenWriter.DoneError;
        }

        /// <summary>The text without its -- comments; literals are left as they are.</summary>
        private static string StripComments(string text)
        {
            StringBuilder result = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (!quoted && text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
                {
                    while (i < text.Length && text[i] != '\n')
                    {
                        i++;
                    }
                }
                if (i < text.Length)
                {
                    quoted ^= text[i] == '\'';
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }

        /// <summary>The statements of a batch: split at the semicolons outside literals and parentheses.</summary>
        private static List<string> Split(string text)
        {
            List<string> statements = new List<string>();
            int depth = 0;
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (c == '(' || c == ')'))
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (!quoted && depth == 0 && c == ';')
                {
                    statements.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            statements.Add(text.Substring(start));
            return statements;
        }

        /// <summary>The T-SQL forms that SQLite writes otherwise; literals are left as they are.</summary>
        private static string Translate(string sql)
        {
            sql = ConvertDate.Replace(sql, "datetext($1)");
            Match top = Top.Match(sql);
            if (top.Success)
            {
                // Only a plain number right after the first SELECT is taken; SQL Server's TOP (n)
                // passes through unchanged.
                sql = top.Groups[1].Value + top.Groups[3].Value + " LIMIT " + top.Groups[2].Value;
            }
            StringBuilder result = new StringBuilder();
            string[] parts = sql.Split('\'');
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                if (i % 2 == 0)
                {
                    // a literal's N prefix ends this part
                    if (i + 1 < parts.Length && Regex.IsMatch(part, @"(?<!\w)N$"))
                    {
                        part = part.Substring(0, part.Length - 1);
                    }
                    part = NumberWord.Replace(part, "$1 ");
                    part = Hex.Replace(part, "X'$1'");
                    part = IsNull.Replace(part, "ifnull(");
                    part = ScopeIdentity.Replace(part, "last_insert_rowid()");
                    part = XorAssign.Replace(part, "$1 = (($1 | $2) - ($1 & $2))");
                }
                result.Append(i > 0 ? "'" : "").Append(part);
            }
            return result.ToString();
        }

        private void Statement(string sql, string verb, List<SqliteParameter> args, TokenWriter w, byte done)
        {
            Match create = CreateDatabase.Match(sql);
            if (create.Success)
            {
                string name = create.Groups[1].Success ? create.Groups[1].Value.Replace("]]", "]") : create.Groups[2].Value;
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || File.Exists(FileOf(Folder, name)))
                {
                    throw new InvalidOperationException($"Database '{name}' already exists or is not a valid name.");
                }
                if (!FmtOnly)
                {
                    // an empty file is an empty SQLite database
                    File.WriteAllBytes(FileOf(Folder, name), new byte[0]);
                }
                w.Done(done, TokenWriter.DoneMore, 0, -1);
                return;
            }
            sql = Translate(Dbo.Replace(sql, ""));
            if (verb == "CREATE" || verb == "ALTER")
            {
                // an identity column becomes SQLite's rowid alias, which never reuses a value
                sql = Identity.Replace(sql, "$1 INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL");
                sql = Max.Replace(sql, "(-1)");
            }
            if (Databases.IsMatch(sql))
            {
                // Only a name column, with one row per .sqlite file in the folder; SQL Server's
                // sys.databases has many more columns.
                Run("CREATE TEMP TABLE IF NOT EXISTS databases (name NVARCHAR(128) NOT NULL)");
                Run("DELETE FROM temp.databases");
                foreach (string file in Directory.GetFiles(Folder, "*.sqlite"))
                {
                    Run("INSERT INTO temp.databases VALUES (@name)", new SqliteParameter("@name", Path.GetFileNameWithoutExtension(file)));
                }
                sql = Databases.Replace(sql, "temp.databases");
            }
            if (SysObjects.IsMatch(sql))
            {
                // procedures (xtype P) and tables (U); object_id and OBJECTPROPERTY read the same ids
                Run("CREATE TEMP TABLE IF NOT EXISTS sysobjects (id INTEGER NOT NULL, name NVARCHAR(128) NOT NULL, xtype NVARCHAR(2) NOT NULL)");
                Run("DELETE FROM temp.sysobjects");
                Run("INSERT INTO temp.sysobjects SELECT id, name, 'P' FROM main.__procedures");
                Run("INSERT INTO temp.sysobjects SELECT 1000000 + rowid, name, 'U' FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name <> '__procedures'");
                Procedures.Clear();
                Objects.Clear();
                using (SqliteCommand cmd = Command("SELECT id, name, xtype FROM temp.sysobjects", new SqliteParameter[0]))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        Objects[r.GetString(1)] = r.GetInt64(0);
                        if (r.GetString(2) == "P")
                        {
                            Procedures[r.GetString(1)] = r.GetInt64(0);
                        }
                    }
                }
                sql = SysObjects.Replace(sql, "temp.sysobjects");
            }
            if (Tables.IsMatch(sql))
            {
                Run("CREATE TEMP TABLE IF NOT EXISTS tables (TABLE_CATALOG NVARCHAR(128) NOT NULL, TABLE_SCHEMA NVARCHAR(128) NOT NULL, TABLE_NAME NVARCHAR(128) NOT NULL, TABLE_TYPE NVARCHAR(10) NOT NULL)");
                Run("DELETE FROM temp.tables");
                // Only tables are listed, all under schema dbo; SQL Server also lists views here,
                // with TABLE_TYPE VIEW.
                Run("INSERT INTO temp.tables SELECT @catalog, 'dbo', name, 'BASE TABLE' FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name <> '__procedures'", new SqliteParameter("@catalog", Database));
                sql = Tables.Replace(sql, "temp.tables");
            }
            Match assignment = Assignment.Match(sql);
            if (assignment.Success)
            {
                SqliteParameter variable = args.Find(a => ("@" + a.ParameterName.TrimStart('@')).Equals(assignment.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                if (variable == null)
                {
                    throw new InvalidOperationException($"Must declare the scalar variable \"{assignment.Groups[1].Value}\".");
                }
                using (SqliteCommand cmd = Command("SELECT " + assignment.Groups[2].Value, args))
                {
                    variable.Value = FmtOnly ? variable.Value : cmd.ExecuteScalar() ?? DBNull.Value;
                }
                w.Done(done, TokenWriter.DoneMore, 0, -1);
                return;
            }
            if (verb != "SELECT")
            {
                int count = FmtOnly ? 0 : Run(sql, args.ToArray());
                ushort command = (ushort)(verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0);
                w.Done(done, TokenWriter.DoneMore, command, command != 0 && !FmtOnly ? count : -1);
                return;
            }
            using (SqliteCommand cmd = Command(sql, args))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                ResultSet(r, w, done, sql);
            }
        }

        private void ResultSet(SqliteDataReader r, TokenWriter w, byte done, string sql)
        {
            DataTable schema = r.GetSchemaTable();
            List<object[]> rows = new List<object[]>();
            while (!FmtOnly && r.Read())
            {
                object[] values = new object[r.FieldCount];
                r.GetValues(values);
                rows.Add(values);
            }
            List<string> tables = new List<string>();
            Column[] columns = new Column[r.FieldCount];
            for (int i = 0; i < columns.Length; i++)
            {
                DataRow s = schema.Rows[i];
                string table = s["BaseTableName"] as string;
                if (!string.IsNullOrEmpty(table) && !tables.Contains(table))
                {
                    tables.Add(table);
                }
                columns[i] = Describe(Declared(table, s["BaseColumnName"] as string) ?? AggregateType(sql, r.GetName(i)) ?? (string)s["DataTypeName"]);
                columns[i].Name = ColumnName.Replace(Written(sql, r.GetName(i)), "$1");
                // an outer join gives NULL in a NOT NULL column too
                columns[i].Nullable = !(s["AllowDBNull"] is false) || rows.Exists(v => v[i] is DBNull);
                columns[i].Identity = s["IsAutoIncrement"] is true;
                columns[i].Key = s["IsKey"] is true;
                columns[i].Table = string.IsNullOrEmpty(table) ? 0 : tables.IndexOf(table) + 1;
                columns[i].BaseColumn = s["BaseColumnName"] as string;
            }
            w.ColMetadata(columns);
            if (Browse)
            {
                w.BrowseInfo(tables, columns);
            }
            foreach (object[] values in rows)
            {
                w.Row(columns, values);
            }
            w.Done(done, TokenWriter.DoneMore, 0xC1, FmtOnly ? -1 : rows.Count);
        }

        /// <summary>The declared type of a table column with its size, as NVARCHAR(50); null for an expression.</summary>
        private string Declared(string table, string column)
        {
            if (string.IsNullOrEmpty(table))
            {
                return null;
            }
            using (SqliteCommand cmd = Command("SELECT type FROM pragma_table_info(@table) WHERE name = @column", new[] { new SqliteParameter("@table", table), new SqliteParameter("@column", column) }))
            {
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// A column's name as the select list writes it (SQLite answers a column's declared name,
        /// SQL Server the name as written: "select status" gives "status").
        /// </summary>
        private static string Written(string sql, string name)
        {
            Match list = Regex.Match(sql, @"^\s*SELECT\b(.*?)\bFROM\b", Options | RegexOptions.Singleline);
            Match written = Regex.Match(list.Success ? list.Groups[1].Value : "", @"(?<![\w@])" + Regex.Escape(name) + @"(?!\w)", Options);
            return written.Success ? written.Value : name;
        }

        /// <summary>
        /// COUNT gives INT; SUM of a DECIMAL(p,s) column gives DECIMAL(38,s); null for any other
        /// column.
        /// </summary>
        private string AggregateType(string sql, string name)
        {
            foreach (Match m in Aggregate.Matches(sql))
            {
                if (!m.Groups[3].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (m.Groups[1].Value.Equals("count", StringComparison.OrdinalIgnoreCase))
                {
                    return "INT";
                }
                using (SqliteCommand cmd = Command("SELECT p.type FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.name = @column COLLATE NOCASE", new[] { new SqliteParameter("@column", m.Groups[2].Value) }))
                {
                    Match scale = Regex.Match(cmd.ExecuteScalar() as string ?? "", @"^(?:DECIMAL|NUMERIC)\s*\(\s*\d+\s*,\s*(\d+)\s*\)", Options);
                    return scale.Success ? "DECIMAL(38," + scale.Groups[1].Value + ")" : null;
                }
            }
            return null;
        }

        /// <summary>The TDS type of a column from its declared type (SQLite's INTEGER, TEXT for expressions).</summary>
        private static Column Describe(string declared)
        {
            string t = declared.ToUpperInvariant();
            if (t == "INTEGER" || t.StartsWith("BIGINT"))
            {
                return new Column { Type = 0x26, Size = 8 };
            }
            if (t.StartsWith("INT"))
            {
                return new Column { Type = 0x26, Size = 4 };
            }
            if (t.StartsWith("BIT"))
            {
                return new Column { Type = 0x68, Size = 1 };
            }
            // DATE goes out as the same type as DATETIME, with a time part; SQL Server sends date
            // as a type of its own.
            if (t.StartsWith("DATETIME") || t == "DATE")
            {
                return new Column { Type = 0x2A, Size = 7 };
            }
            Match size = Regex.Match(t, @"\((\d+)\)");
            Match scale = Regex.Match(t, @"\(\s*(\d+)\s*,\s*(\d+)\s*\)");
            if (t.StartsWith("DECIMAL") || t.StartsWith("NUMERIC"))
            {
                return new Column { Type = 0x6A, Precision = (byte)(scale.Success ? int.Parse(scale.Groups[1].Value) : 18), Scale = (byte)(scale.Success ? int.Parse(scale.Groups[2].Value) : 0) };
            }
            if (t == "REAL" || t.StartsWith("FLOAT"))
            {
                return new Column { Type = 0x6D, Size = 8 };
            }
            if (t.Contains("BINARY"))
            {
                return new Column { Type = 0xA5, Size = size.Success ? int.Parse(size.Groups[1].Value) : 8000 };
            }
            // VARCHAR and CHAR also go out as Unicode text at two bytes a character, where SQL
            // Server sends them as single-byte types.
            return new Column { Type = 0xE7, Size = t.Contains("(-1)") ? 0xFFFF : size.Success ? int.Parse(size.Groups[1].Value) * 2 : 8000 };
        }

        private SqliteCommand Command(string sql, IEnumerable<SqliteParameter> args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, Db);
            foreach (SqliteParameter p in args)
            {
                cmd.Parameters.AddWithValue(p.ParameterName, p.Value);
            }
            return cmd;
        }

        private int Run(string sql, params SqliteParameter[] args)
        {
            using (SqliteCommand cmd = Command(sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            if (Db != null)
            {
                Db.Dispose();
            }
        }
    }
}
