/*
 * Reads the table list of a SQL Server database and loads each table's columns, primary keys and
 * foreign keys. It then runs a T4 template once per table, writing one generated file per table.
 * All schema reading happens while a single connection is open. Output directories are created and
 * templates processed only after that connection is disposed. Two static events report progress:
 * first the total number of tables, then a running count after each file is written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using Microsoft.VisualStudio.TextTemplating;
using System.CodeDom.Compiler;
using System.Data.SqlClient;

namespace T4MVCGen.Core
{
    public static class T4Generator
    {
        /// <summary>
        /// Both events are raised with a null sender because the class is static. `DatabaseCounted`
        /// fires once with the total. `TableCounted` fires after each file with the number finished
        /// so far, e.g. 1, 2, 3 for three tables.
        /// </summary>
        public static event CountUpdate DatabaseCounted;
        public static event CountUpdate TableCounted;


        public static void Generate(string outputDirectory, string connectionString, string grantLoginName,
            string storedProcedurePrefix, bool createMultipleFiles, string projectName, string targetNamespace, string daoSuffix, string dtoSuffix)
        {
            List<Table> tableList = new List<Table>();
            string sqlDirectory;
            string csDirectory;

            // Every schema query, including those in `QueryTable`, must run inside this using
            // block, because the connection is disposed when it ends.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {

                string databaseName = Utility.FormatPascal(connection.Database);
                sqlDirectory = Path.Combine(outputDirectory, "SQL");

                csDirectory = Path.Combine(outputDirectory, "CS");

                connection.Open();

                DataTable dataTable = new DataTable();
                // Each result row must carry a `TABLE_NAME` column. That column is the only value
                // taken from it.
                SqlDataAdapter dataAdapter = new SqlDataAdapter(Utility.GetTableQuery(connection.Database), connection);
                dataAdapter.Fill(dataTable);

                foreach (DataRow dataRow in dataTable.Rows)
                {
                    Table table = new Table();
                    table.Name = (string)dataRow["TABLE_NAME"];

                    QueryTable(connection, table);
                    tableList.Add(table);
                }


            }


            // This event is raised even when no tables were found; in that case the count is 0.
            if (DatabaseCounted != null)
            {
                DatabaseCounted(null, new CountEventArgs(tableList.Count));
            }



            int tableCounted = 0;

            // With no tables, no directories are created and nothing is written.
            if (tableList.Count > 0)
            {
                string controllerDirectory = Path.Combine(csDirectory, "Controllers");
                string modelDirectory = Path.Combine(csDirectory, "Models");
                string viewDirectory = Path.Combine(csDirectory, "Views");
                string repoDirectory = Path.Combine(csDirectory, "Repositories");

                Utility.CreateSubDirectory(sqlDirectory, true);
                Utility.CreateSubDirectory(csDirectory, true);
                Utility.CreateSubDirectory(controllerDirectory, true);
                Utility.CreateSubDirectory(modelDirectory, true);
                Utility.CreateSubDirectory(viewDirectory, true);
                Utility.CreateSubDirectory(repoDirectory, true);
                // If `ProcessTemplate` throws, the loop stops. Files already written remain on
                // disk, and `TableCounted` is not raised for the failing table.
                foreach (Table table in tableList)
                {
                    ProcessTemplate("T4\\ControllerWithRepository.tt", table, projectName, targetNamespace,
                        controllerDirectory, sqlDirectory, ".cs");
                    tableCounted++;


                    if (TableCounted != null)
                    {
                        TableCounted(null, new CountEventArgs(tableCounted));
                    }
                }
            }
        }



        /// <summary>
        /// Validates the template path and fills the host with the table name, namespace and
        /// extension. It then builds a session, runs the engine and writes the output file. Only
        /// after writing does it turn any errors collected on the host into an exception.
        /// </summary>
        private static void ProcessTemplate(string templateFileName, Table table, string projectName, string targetNamespace, string csPath,
            string sqlPath, string fileExtensionValue)
        {
            if (string.IsNullOrEmpty(templateFileName))
            {
                throw new ArgumentNullException("the file name cannot be null");
            }

            // The relative template name, such as `T4\ControllerWithRepository.tt`, is resolved
            // through `Utility.ResolveFilePath` both here and when it is handed to the host.
            if (!File.Exists(Utility.ResolveFilePath(templateFileName)))
            {
                throw new FileNotFoundException("the file cannot be found");
            }

            
            //set up the host and engine
            CustomTextTemplatingHost host = new CustomTextTemplatingHost();
            //pass the host the file name
            host.TemplateFileValue = Utility.ResolveFilePath(templateFileName);
            //variables the templates require

            host.AreaName = string.Empty;
            host.ControllerRootName = table.Name;
            host.Namespace = targetNamespace;
            host.FileExtensionValue = fileExtensionValue;
            string input = File.ReadAllText(host.TemplateFile);


            IModel model = new ST4bbyModel(table.Name, targetNamespace, table);
            //pass the host a session with properties that will be available in the template directly
            ITextTemplatingSession session = new TextTemplatingSession();
            // Templates look up these session values by key. Renaming a key means changing every
            // template that reads it.
            session ["EntityName"] = table.Name;
            session["classname"] = table.Name;
            session["model"] = model;

            host.Session = session;


            Engine engine = new Engine();
            string output = engine.ProcessTemplate(input, host);

            // The file name is read from the host after processing. For example, a `csPath` of
            // `out\CS\Controllers`, a `ControllerName` of `X` and an extension of `.cs` give
            // `out\CS\Controllers\X.cs`.
            string outputFilePath = host.ControllerName;

            outputFilePath = Path.Combine(csPath, outputFilePath);
            

            //append the file extension
            outputFilePath += host.FileExtension;

            // An existing file at this path is overwritten. The file is written before errors are
            // checked, so a failed run still leaves output behind.
            File.WriteAllText(outputFilePath, output, host.FileEncoding);

            //return any errors
            StringBuilder builder = new StringBuilder();
            // All errors are concatenated with no separator into the message of a single
            // exception.
            foreach (CompilerError error in host.Errors)
            {
                builder.Append(error.ToString());
            }
            if (builder.Length > 0)
            {
                throw new Exception(builder.ToString());
            }
        }

        /// <summary>
        /// Fills the table's `Columns`, `PrimaryKeys` and `ForeignKeys` collections, in that order.
        /// It needs an already open connection. Keys are resolved against the columns loaded first.
        /// </summary>
        private static void QueryTable(SqlConnection connection, Table table)
        {
            DataTable dataTable = new DataTable();
            SqlDataAdapter dataAdapter = new SqlDataAdapter(Utility.GetColumnQuery(table.Name), connection);
            dataAdapter.SelectCommand.Parameters.AddWithValue("@TableName", table.Name);
            dataAdapter.Fill(dataTable);

            foreach (DataRow dataRow in dataTable.Rows)
            {

                Column column = new Column();
                column.Name = dataRow["COLUMN_NAME"].ToString();
                column.Type = dataRow["DATA_TYPE"].ToString();
                // `DBNull.ToString()` returns an empty string. So for non-numeric columns,
                // `Precision` and `Scale` end up empty rather than null.
                column.Precision = dataRow["NUMERIC_PRECISION"].ToString();
                column.Scale = dataRow["NUMERIC_SCALE"].ToString();

                // Character types supply `CHARACTER_MAXIMUM_LENGTH`. When that is null, for
                // example on a numeric column, `COLUMN_LENGTH` is used instead.
                if (dataRow["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value)
                {
                    column.Length = dataRow["CHARACTER_MAXIMUM_LENGTH"].ToString();
                }
                else
                {
                    column.Length = dataRow["COLUMN_LENGTH"].ToString();
                }

                // These flags are compared as text against "1". Any other value, including
                // `DBNull`, leaves the property untouched.
                if (dataRow["IS_ROWGUIDCOL"].ToString() == "1")
                {
                    column.IsRowGuidCol = true;
                }

                if (dataRow["IS_IDENTITY"].ToString() == "1")
                {
                    column.IsIdentity = true;
                }

                if (dataRow["IS_COMPUTED"].ToString() == "1")
                {
                    column.IsComputed = true;
                }

                table.Columns.Add(column);
            }

            // Key names are matched to the `Column` objects already loaded, so `PrimaryKeys` holds
            // those same instances. A name with no matching column is skipped.
            DataTable primaryKeyDataTable = Utility.GetPrimaryKeyList(connection, table.Name);

            foreach (DataRow dataRow in primaryKeyDataTable.Rows)
            {
                string name = dataRow["COLUMN_NAME"].ToString();

                foreach (Column column in table.Columns)
                {
                    if (column.Name == name)
                    {
                        table.PrimaryKeys.Add(column);
                        break;
                    }
                }
            }

            DataTable foreignKeyDataTable = Utility.GetForeignKeyList(connection, table.Name);

            // Rows are grouped by constraint name. For example, two rows with the same `FK_NAME`
            // and the columns A and B produce one entry whose list is {A, B}, in row order.
            foreach (DataRow dataRow in foreignKeyDataTable.Rows)
            {
                string name = dataRow["FK_NAME"].ToString();
                string columnName = dataRow["FKCOLUMN_NAME"].ToString();

                if (!table.ForeignKeys.ContainsKey(name))
                {
                    table.ForeignKeys.Add(name, new List<Column>());
                }

                ICollection<Column> foreignKeyColumns = table.ForeignKeys[name];

                foreach (Column column in table.Columns)
                {
                    if (column.Name == columnName)
                    {
                        foreignKeyColumns.Add(column);
                        break;
                    }
                }
            }
        }
    }
}
