/*
 * DataTable base class that also carries the SQL needed to create the table and to add columns to
 * it later.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace BrameTia.SQL
{
    public abstract class SQLTable : DataTable
    {
        private SqlConnection DBConnection { get; set; }

        /// <summary>
        /// Combines the table name, with ] doubled, and the subclass's TableDefinition into one
        /// CREATE TABLE statement.
        /// </summary>
        public string CreateCommand
        {
            get
            {
                return $"CREATE TABLE[dbo].[{TableName.Replace("]", "]]")}] {TableDefinition}";
            }
        }

        /// <summary>
        /// Only the prefix; a subclass appends a column definition and passes the text to
        /// AddColumn.
        /// </summary>
        public string CreateColumnCommand
        {
            get
            {
                return $"ALTER TABLE [dbo].[{TableName.Replace("]", "]]")}] ADD";
            }
        }

        protected string TableDefinition { private get; set; }

        public SQLTable(string tablename) : base(tablename)
        {
        }

        /// <summary>
        /// Stores the connection AddColumn uses, so it must be called before any AddColumn.
        /// </summary>
        public virtual void AddColumns(SqlConnection dbconnection)
        {
            DBConnection = dbconnection;
        }

        /// <summary>
        /// Any error, for example a column that already exists, gives false instead of an
        /// exception.
        /// </summary>
        protected bool AddColumn(string sqlcommandtext)
        {
            using (SqlCommand command = new SqlCommand())
            {
                try
                {
                    command.Connection = DBConnection;
                    command.CommandText = sqlcommandtext;
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        protected void SetPrimaryKey(string columnname)
        {
            PrimaryKey = new DataColumn[1] { Columns[columnname] };
        }

        protected void SetAutoIncrement(string columnname)
        {
            DataColumn col = Columns[columnname];
            col.AutoIncrement = true;
            col.AutoIncrementSeed = 1;
            col.AutoIncrementStep = 1;
        }

        /// <summary>
        /// Indexes rows by position in the table, not by the Id column.
        /// </summary>
        protected DataRow GetRow(int id)
        {
            return Rows[id];
        }
    }
}
