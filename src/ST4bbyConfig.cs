/*
 * Holds fixed generator settings and builds a SQL Server connection string from them.
 * GetConnectionString starts from a trusted-connection string. It switches to a SQL-login string
 * when a user name is set, and otherwise reads a named connection string from the nearest
 * app.config or web.config. That file is found by walking up from the host's template file, so
 * Host must be assigned before the lookup runs.
 */
using System.Configuration;
using System.IO;

namespace T4MVCGen.Core
{
    public class ST4bbyConfig
    {
        private string NameSpaceName = "ProjectT.Web";

        private string ServerName = ".\\sqlexpress";
        private string DatabaseName = "ProjectT";
        private string SqlAuth_Username = "sa";
        private string SqlAuth_Password = "<password>";
        private string Config_ConnectionName = "ApplicationServices";
        
        // {0}: server name
        // {1}: database name
        // {2}: SQL Server login
        // {3}: SQL Server password
        private string SqlAuthConnectionString = "Data Source={0};Initial Catalog={1};User Id={2};Password={3};";
        // {0}: server name
        // {1}: database name
        private string TrustedConnectionString = "Data Source={0};Initial Catalog={1};Integrated Security=SSPI;";

        private const string ExcludeTablesRegex = "aspnet_*";
        private const string IncludeTablesRegex = "";
        private const string FileNameFormat = "{database}.{table}.cs";
        private const bool UsePartialClass = false;
        private const bool UseSchemaForNamespace = false;
        private const string NameOfStaticConstructor = "";
        private const string ClassInheritFrom = "";
        private const string TargetPath = "Models";
        
        // private fields
        private int recurseCount = 0;
        private CustomTextTemplatingHost _host;
        
        private bool ConfigIsValid()
        {
            return !string.IsNullOrWhiteSpace(NameSpaceName) &&
                   !string.IsNullOrWhiteSpace(ServerName) &&
                   !string.IsNullOrWhiteSpace(DatabaseName);
        }

        private string GetConnectionString()
        {
            // Default result, kept only when both the user name and the connection name are blank.
            // Example: server .\sqlexpress and database ProjectT give "Data
            // Source=.\sqlexpress;Initial Catalog=ProjectT;Integrated Security=SSPI;".
            var conn = string.Format(TrustedConnectionString, ServerName, DatabaseName);

            // use SQL auth with username or config connection
            if (!string.IsNullOrWhiteSpace(SqlAuth_Username))
            {
                // A SQL login takes priority over the configured connection name.
                conn = string.Format(SqlAuthConnectionString, ServerName, DatabaseName, SqlAuth_Username, SqlAuth_Password);
            }
            else if (!string.IsNullOrWhiteSpace(Config_ConnectionName))
            {
                ExeConfigurationFileMap configMapping = new ExeConfigurationFileMap();
                // Receives the full path of the config file found by the search, so
                // OpenMappedExeConfiguration opens that file directly.
                configMapping.ExeConfigFilename = GetRootProjectDirectory();
                
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configMapping, ConfigurationUserLevel.None);
                
                conn = config.ConnectionStrings.ConnectionStrings[Config_ConnectionName].ConnectionString;
            }

            return conn;
        }

        /// <summary>
        /// The first call passes a null root, which resets the depth counter and starts from the
        /// template file. Each level looks for app.config, then web.config, and recurses into the
        /// parent directory when neither exists, for up to 100 levels.
        /// </summary>
        private string GetRootProjectDirectory(string root, CustomTextTemplatingHost Host)
        {
            recurseCount++;
            if (root == null)
            {
                recurseCount = 0;
                root = Host.TemplateFile;
            }

            var parentDir = Path.GetDirectoryName(root);
            var configFile = Directory.GetFiles(parentDir, "app.config", SearchOption.TopDirectoryOnly);
            if (configFile.Length == 0)
                configFile = Directory.GetFiles(parentDir, "web.config", SearchOption.TopDirectoryOnly);
            
            if (configFile.Length == 0)
            {
                // only go 100 levels up
                if (recurseCount < 100)
                    return GetRootProjectDirectory(Directory.GetParent(parentDir).FullName, Host);
            }

            // Directory.GetFiles already prefixes each match with parentDir, so for an absolute
            // path Path.Combine returns configFile[0] unchanged.
            return Path.Combine(parentDir, configFile[0]);
        }

        private string GetRootProjectDirectory()
        {
            return GetRootProjectDirectory(null, Host);
        }

        internal CustomTextTemplatingHost Host {
            get { return _host; }
            set { _host = value; }
        }
    }
}
