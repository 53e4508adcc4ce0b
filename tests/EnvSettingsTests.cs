/*
 * Checks that every EnvSettings property survives SaveSettings and LoadSettings across two
 * separate instances, and that a later save replaces what an earlier one stored.
 */
using Xunit;

namespace T4MVCGen.Core.Tests
{
    public class EnvSettingsTests
    {
        [Fact]
        public void SavedSettingsLoadIntoANewInstanceAndASecondSaveReplacesThem()
        {
            // Each expected value differs from all the others, so a property read back into the
            // wrong field fails the comparison.
            EnvSettings saved = new EnvSettings
            {
                BaseDir = "/srv/base",
                SvnIP = "127.0.0.1",
                AppPoolName = "ShopPool",
                ProductionDir = "/srv/prod",
                Server = "127.0.0.1,14330",
                Database = "Shop",
                AuthenticationType = 2,
                Login = "sa",
                GrantUser = "web",
                StoredProcedurePrefix = "usp_",
                CreateMultipleFiles = 1,
                Project = "Shop.Web",
                Namespace = "Shop.Web.Controllers",
                DaoSuffix = "Dao",
                DtoSuffix = "Dto",
                OutputDirectory = "/tmp/out"
            };
            saved.SaveSettings();

            EnvSettings loaded = new EnvSettings();
            loaded.LoadSettings();

            // The expected and actual arrays list the properties in the same order, so each
            // position pairs one saved value with its loaded counterpart.
            Assert.Equal(
                new object[] { "/srv/base", "127.0.0.1", "ShopPool", "/srv/prod", "127.0.0.1,14330", "Shop", 2, "sa",
                    "web", "usp_", 1, "Shop.Web", "Shop.Web.Controllers", "Dao", "Dto", "/tmp/out" },
                new object[] { loaded.BaseDir, loaded.SvnIP, loaded.AppPoolName, loaded.ProductionDir, loaded.Server,
                    loaded.Database, loaded.AuthenticationType, loaded.Login, loaded.GrantUser,
                    loaded.StoredProcedurePrefix, loaded.CreateMultipleFiles, loaded.Project, loaded.Namespace,
                    loaded.DaoSuffix, loaded.DtoSuffix, loaded.OutputDirectory });

            saved.Database = "Archive";
            saved.SaveSettings();
            // The same instance is loaded again. It must then show the new value, so LoadSettings
            // overwrites fields that are already set.
            loaded.LoadSettings();

            Assert.Equal("Archive", loaded.Database);
        }
    }
}
