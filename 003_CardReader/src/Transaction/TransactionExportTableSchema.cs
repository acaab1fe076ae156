/*
 * Describes the export database layout: one table named "Trancactions" whose columns map names to
 * SQL type text, starting with an auto-incremented integer key. The whole collection is built in
 * the constructor and held in the inherited tables list.
 */
using System;
using System.Collections.Generic;
using CardReader.DataBase;

namespace CardReader.Transaction
{
    public class TransactionExportTableSchema : DataTableCollection
    {
        public TransactionExportTableSchema()
        {
            tables = new List<DataTableBase>();
            DataTableBase table = new DataTableBase();
            table.TableName = "Trancactions";
            // Keys are column names and values are the type text for each column. Dictionary.Add
            // throws if a name is added twice, so every name must be unique.
            Dictionary<string, string> columns = new Dictionary<string, string>();
            // This is the only key column, and the database numbers it as rows are inserted.
            columns.Add("Trancaction_ID", "INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT");
            columns.Add("KartenUID", "VARCHAR(255)");
            columns.Add("BelegNr", "VARCHAR(100)");
            columns.Add("InventarNr", "VARCHAR(100)");
            columns.Add("Terminal", "VARCHAR(50)");
            columns.Add("User", "varchar(100)");
            columns.Add("Type", "varchar(5)");
            columns.Add("TransDateTime ", "datetime");
            columns.Add("Saldo_alt ", "REAL");
            columns.Add("Saldo_neu ", "REAL");
            columns.Add("Betrag", "REAL");
            columns.Add("Vorgangszaehler", "integer");
            columns.Add("Info1", "varchar(255)");
            columns.Add("Info2", "varchar(255)");
            columns.Add("Info3", "varchar(255)");
            columns.Add("Info4", "varchar(255)");
            columns.Add("Info5", "varchar(255)");
            columns.Add("Status", "integer");
            columns.Add("WVNr", "REAL");
            columns.Add("GUID", "varchar(50)");
            columns.Add("KartenDaten1", "REAL");
            columns.Add("KartenDaten2", "REAL");
            columns.Add("KartenDaten3", "REAL");
            columns.Add("KartenDaten4", "REAL");
            columns.Add("KartenDaten5", "REAL");
            columns.Add("CashDatum", "datetime");
            columns.Add("SyncStatus", "integer");
            // The finished dictionary is handed over in one assignment after all columns are
            // added.
            table.Collumns = columns;
            tables.Add(table);
        }
    }
}
