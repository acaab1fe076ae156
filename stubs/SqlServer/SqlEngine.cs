// Stand-in for Microsoft SQL Server: runs the T-SQL that the project sends on one SQLite file per
// database (<name>.sqlite in the data folder), translating the T-SQL forms SQLite lacks:
// sys.databases, INFORMATION_SCHEMA.TABLES, CREATE DATABASE, IDENTITY, NVARCHAR(MAX), [dbo].,
// SET FMTONLY and SET NO_BROWSETABLE (the key-info query of SqlCommandBuilder).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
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

        private readonly string Folder;
        private SqliteConnection Db;
        private string Database;
        private bool FmtOnly;
        private bool Browse;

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
            foreach (string piece in SetOption.Split(text))
            {
                string sql = piece.Trim(' ', '\t', '\r', '\n', ';');
                if (sql.Length == 0)
                {
                    continue;
                }
                string[] words = sql.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                string verb = words[0].ToUpperInvariant();
                if (verb == "SET" && words.Length == 3)
                {
                    bool on = words[2].Equals("ON", StringComparison.OrdinalIgnoreCase);
                    FmtOnly = words[1].Equals("FMTONLY", StringComparison.OrdinalIgnoreCase) ? on : FmtOnly;
                    Browse = words[1].Equals("NO_BROWSETABLE", StringComparison.OrdinalIgnoreCase) ? on : Browse;
                    continue;
                }
                try
                {
                    Statement(sql, verb, args, w, done);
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
                    else
                    {
                        w.Error(50000, ex.Message);
                    }
                    return TokenWriter.DoneError;
                }
                catch (InvalidOperationException ex)
                {
                    w.Error(50000, ex.Message);
                    return TokenWriter.DoneError;
                }
            }
            return 0;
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
            sql = Dbo.Replace(sql, "");
            if (verb == "CREATE" || verb == "ALTER")
            {
                // an identity column becomes SQLite's rowid alias, which never reuses a value
                sql = Identity.Replace(sql, "$1 INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL");
                sql = Max.Replace(sql, "(-1)");
            }
            if (Databases.IsMatch(sql))
            {
                Run("CREATE TEMP TABLE IF NOT EXISTS databases (name NVARCHAR(128) NOT NULL)");
                Run("DELETE FROM temp.databases");
                foreach (string file in Directory.GetFiles(Folder, "*.sqlite"))
                {
                    Run("INSERT INTO temp.databases VALUES (@name)", new SqliteParameter("@name", Path.GetFileNameWithoutExtension(file)));
                }
                sql = Databases.Replace(sql, "temp.databases");
            }
            if (Tables.IsMatch(sql))
            {
                Run("CREATE TEMP TABLE IF NOT EXISTS tables (TABLE_CATALOG NVARCHAR(128) NOT NULL, TABLE_SCHEMA NVARCHAR(128) NOT NULL, TABLE_NAME NVARCHAR(128) NOT NULL, TABLE_TYPE NVARCHAR(10) NOT NULL)");
                Run("DELETE FROM temp.tables");
                Run("INSERT INTO temp.tables SELECT @catalog, 'dbo', name, 'BASE TABLE' FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%'", new SqliteParameter("@catalog", Database));
                sql = Tables.Replace(sql, "temp.tables");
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
                ResultSet(r, w, done);
            }
        }

        private void ResultSet(SqliteDataReader r, TokenWriter w, byte done)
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
                columns[i] = Describe(Declared(table, s["BaseColumnName"] as string) ?? (string)s["DataTypeName"]);
                columns[i].Name = r.GetName(i);
                columns[i].Nullable = !(s["AllowDBNull"] is false);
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
            if (t.StartsWith("DATETIME2"))
            {
                return new Column { Type = 0x2A, Size = 7 };
            }
            Match size = Regex.Match(t, @"\((\d+)\)");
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
