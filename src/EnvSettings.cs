/*
 * Holds a flat set of string and integer settings and stores them as one record in a JSON
 * repository under the fixed key "settings". SaveSettings hands the whole current instance to the
 * repository, and LoadSettings reads a stored instance back and copies each of its sixteen public
 * values onto this one. Both calls go through getRepository, which picks the injected repository
 * when one is set and otherwise builds a default one. Until LoadSettings runs, strings are null
 * and integers are zero.
 */
using System;
using T4MVCGen.Core.Persistence;

namespace T4MVCGen.Core
{
    public class EnvSettings
    {
        //These are database.fields for the iis settings
        private const string AppDataFolder = "App_Data";
        private string _baseDir;
        private string _svnIP;
        private string _appPoolName;
        private string _productionDir;

        //These are database.fields for the generator settings
        private string _server;
        private string _database;
        private int _authenticationType;
        private string _login;
        private string _grantUser;
        private string _storedProcedurePrefix;
        private int _createMultipleFiles;
        private string _project;
        private string _namespace;
        private string _daoSuffix;
        private string _dtoSuffix;
        private string _outputDirectory;

        /// <summary>
        /// Optional repository override. When it is left null, getRepository falls back to a
        /// default JsonRepository, so no setup call is needed before loading or saving.
        /// </summary>
        private IJsonRepository<EnvSettings, string> _repository;

        public string BaseDir
        {
            get { return _baseDir; }
            set { _baseDir = value; }
        }

        public string SvnIP
        {
            get { return _svnIP; }
            set { _svnIP = value; }
        }

        public string AppPoolName
        {
            get { return _appPoolName; }
            set { _appPoolName = value; }
        }

        public string ProductionDir
        {
            get { return _productionDir; }
            set { _productionDir = value; }
        }

        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        public string Database
        {
            get { return _database; }
            set { _database = value; }
        }

        public int AuthenticationType
        {
            get { return _authenticationType; }
            set { _authenticationType = value; }
        }

        public string Login
        {
            get { return _login; }
            set { _login = value; }
        }

        public string GrantUser
        {
            get { return _grantUser; }
            set { _grantUser = value; }
        }

        public string StoredProcedurePrefix
        {
            get { return _storedProcedurePrefix; }
            set { _storedProcedurePrefix = value; }
        }

        public int CreateMultipleFiles
        {
            get { return _createMultipleFiles; }
            set { _createMultipleFiles = value; }
        }

        public string Project
        {
            get { return _project; }
            set { _project = value; }
        }

        public string Namespace
        {
            get { return _namespace; }
            set { _namespace = value; }
        }

        public string DaoSuffix
        {
            get { return _daoSuffix; }
            set { _daoSuffix = value; }
        }

        public string DtoSuffix
        {
            get { return _dtoSuffix; }
            set { _dtoSuffix = value; }
        }

        public string OutputDirectory
        {
            get { return _outputDirectory; }
            set { _outputDirectory = value; }
        }

        /// <summary>
        /// Private, so it can only be read or set inside this class. getRepository reads it to
        /// choose between the injected repository and the default one.
        /// </summary>
        private IJsonRepository<EnvSettings, string> Repository
        {
            get { return _repository; }
            set { _repository = value; }
        }

        /// <summary>
        /// Overwrites every public value on this instance with the stored record. The stored
        /// instance's repository is not copied, so this object keeps its own. Each copy
        /// dereferences settings, so a null result from Single would throw NullReferenceException
        /// on the first assignment.
        /// </summary>
        public void LoadSettings()
        {
            var repository = getRepository();
            // The key must match the one SaveSettings uses, or a save followed by a load would
            // read a different record.
            EnvSettings settings = repository.Single<EnvSettings>("settings");

            BaseDir = settings.BaseDir;
            SvnIP = settings.SvnIP;
            AppPoolName = settings.AppPoolName;
            ProductionDir = settings.ProductionDir;
            Server = settings.Server;
            Database = settings.Database;
            AuthenticationType = settings.AuthenticationType;
            Login = settings.Login;
            GrantUser = settings.GrantUser;
            StoredProcedurePrefix = settings.StoredProcedurePrefix;
            CreateMultipleFiles = settings.CreateMultipleFiles;
            Project = settings.Project;
            Namespace = settings.Namespace;
            DaoSuffix = settings.DaoSuffix;
            DtoSuffix = settings.DtoSuffix;
            OutputDirectory = settings.OutputDirectory;
        }

        public void SaveSettings()
        {

            var repository = getRepository();
            // Stores this whole instance under the same "settings" key that LoadSettings reads
            // back.
            repository.Save(this, "settings");
        }

        /// <summary>
        /// When no repository is injected, this builds a new JsonRepository over the App_Data
        /// folder name on each call without storing it in _repository. A load and a save may
        /// therefore each use a separate instance.
        /// </summary>
        private IJsonRepository<EnvSettings, string> getRepository() {
            if (Repository == null)
            {
                return new JsonRepository<EnvSettings, string>(AppDataFolder);
            } else {
                return Repository;
            }
        }
    }
}
