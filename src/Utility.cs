/*
 * Static helpers for the generator's SQL Server work through System.Data.SqlClient. They build the
 * INFORMATION_SCHEMA queries for tables and columns and run the sp_pkeys and sp_fkeys catalog
 * procedures into DataTables. They also prepare output folders, resolve paths against the program
 * folder and turn names into Pascal case.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace T4MVCGen.Core
{
    public static class Utility
    {
        public static string GetTableQuery(string databaseName)
        {
            // A closing bracket is doubled so the name stays inside its brackets. For example,
            // "My]Db" becomes "[My]]Db]". Only base tables are listed, so views are excluded, and
            // they come sorted by name.
            return "SELECT TABLE_NAME FROM [" + databaseName.Replace("]", "]]") + "].INFORMATION_SCHEMA.TABLES " +
                "WHERE TABLE_TYPE = 'BASE TABLE' ORDER BY TABLE_NAME";
        }

        /// <summary>
        /// The table name is read from the parameter @TableName, which the caller adds.
        /// </summary>
        public static string GetColumnQuery(string tableName)
        {
            // Rows come back in ORDINAL_POSITION order, the order of the table's definition.
            // COL_LENGTH is in bytes, so an nvarchar(50) column gives 100, while
            // CHARACTER_MAXIMUM_LENGTH gives 50.
            return "SELECT COLUMN_NAME, DATA_TYPE, NUMERIC_PRECISION, NUMERIC_SCALE, CHARACTER_MAXIMUM_LENGTH, " +
                "COL_LENGTH(TABLE_NAME, COLUMN_NAME) AS COLUMN_LENGTH, " +
                "COLUMNPROPERTY(OBJECT_ID(TABLE_NAME), COLUMN_NAME, 'IsRowGuidCol') AS IS_ROWGUIDCOL, " +
                "COLUMNPROPERTY(OBJECT_ID(TABLE_NAME), COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY, " +
                "COLUMNPROPERTY(OBJECT_ID(TABLE_NAME), COLUMN_NAME, 'IsComputed') AS IS_COMPUTED " +
                "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName ORDER BY ORDINAL_POSITION";
        }

        public static DataTable GetPrimaryKeyList(SqlConnection connection, string tableName)
        {
            // sp_pkeys returns one row per primary-key column of the table.
            return ExecuteCatalogProcedure(connection, "sp_pkeys", "@table_name", tableName);
        }

        public static DataTable GetForeignKeyList(SqlConnection connection, string tableName)
        {
            // The table is passed as @fktable_name, so the rows are the keys by which this table
            // refers to others, not the keys that refer to it.
            return ExecuteCatalogProcedure(connection, "sp_fkeys", "@fktable_name", tableName);
        }

        public static void CreateSubDirectory(string path, bool deleteExisting)
        {
            // The whole existing tree is deleted recursively, but only when asked. Otherwise
            // existing contents are kept, and CreateDirectory does nothing for a folder that
            // already exists.
            if (deleteExisting && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
        }

        public static string ResolveFilePath(string path)
        {
            // Backslashes become the platform's separator. For example, "Templates\Controller.tt"
            // becomes "Templates/Controller.tt" under the program folder on Linux.
            return Path.Combine(AppContext.BaseDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
        }

        public static string FormatPascal(string name)
        {
            StringBuilder builder = new StringBuilder();
            // Underscores, spaces and hyphens split the words, and empty pieces are dropped. Only
            // each word's first letter is uppercased: "order_line-item" gives "OrderLineItem", and
            // "ORDER_id" gives "ORDERId". A name made only of separators gives "".
            foreach (string word in name.Split(new[] { '_', ' ', '-' }, StringSplitOptions.RemoveEmptyEntries))
            {
                builder.Append(char.ToUpperInvariant(word[0])).Append(word.Substring(1));
            }
            return builder.ToString();
        }

        private static DataTable ExecuteCatalogProcedure(SqlConnection connection, string procedureName,
            string parameterName, string tableName)
        {
            DataTable dataTable = new DataTable();
            // Fill opens a closed connection itself and closes it again afterwards. An already
            // open connection is left open.
            SqlDataAdapter dataAdapter = new SqlDataAdapter(procedureName, connection);
            dataAdapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            dataAdapter.SelectCommand.Parameters.AddWithValue(parameterName, tableName);
            dataAdapter.Fill(dataTable);
            return dataTable;
        }
    }
}
