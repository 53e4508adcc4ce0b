/*
 * Starts the in-process SQL Server server once for the class, on a free local port. Each test then
 * runs T4Generator.Generate against one database from databases.json, collecting the values of
 * both static count events. The tests check those counts and the controller files written, for a
 * database with two tables and for an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace T4MVCGen.Core.Tests
{
    public class GenerationTests
    {
        /// <summary>
        /// A static initializer runs once, before the class is first used, so both tests share one
        /// server.
        /// </summary>
        private static readonly int Port = StartStandIn();

        private static int StartStandIn()
        {
            // Port 0 makes the system pick a free port, which is read and released so the server
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string databases = Path.Combine(AppContext.BaseDirectory, "databases.json");
            // Main loops forever accepting clients, so it is left running on a pool thread.
            Task.Run(() => SqlServer.Program.Main(new[] { port.ToString(), databases }));
            // Polls up to 50 times, 100 ms apart, about 5 seconds, until a connection succeeds. If
            // none does, the port is returned anyway.
            for (int attempt = 0; attempt < 50; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return port;
        }

        private static List<int> Generate(string database, string outputDirectory, List<int> tableCounts)
        {
            List<int> databaseCounts = new List<int>();
            CountUpdate onDatabase = (sender, e) => databaseCounts.Add(e.Count);
            CountUpdate onTable = (sender, e) => tableCounts.Add(e.Count);
            T4Generator.DatabaseCounted += onDatabase;
            T4Generator.TableCounted += onTable;
            try
            {
                // Initial Catalog picks the database by name. GrantUser, the prefix and both
                // suffixes are null, and single-file output is chosen.
                T4Generator.Generate(outputDirectory, "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + database +
                    ";User Id=sa;Password=x", null, null, false, "Shop.Web", "Shop.Web.Controllers", null, null);
            }
            finally
            {
                // The events are static, so the handlers are removed even when Generate throws;
                // otherwise later calls would add to these lists.
                T4Generator.DatabaseCounted -= onDatabase;
                T4Generator.TableCounted -= onTable;
            }
            return databaseCounts;
        }

        [Fact]
        public void WritesOneControllerPerTableFromItsColumnsAndKeysAndReportsProgress()
        {
            string output = Directory.CreateTempSubdirectory().FullName;
            string controllers = Path.Combine(output, "CS", "Controllers");
            Directory.CreateDirectory(controllers);
            // The stale file lies in the folder the controllers go to. The file list checked below
            // leaves no room for it, so Generate must clear that folder.
            File.WriteAllText(Path.Combine(controllers, "StaleController.cs"), "old");
            List<int> tableCounts = new List<int>();

            List<int> databaseCounts = Generate("Shop", output, tableCounts);

            // DatabaseCounted fires once with the number of tables. TableCounted then fires after
            // each table with a running count: 1, then 2.
            Assert.Equal(new[] { 2 }, databaseCounts);
            Assert.Equal(new[] { 1, 2 }, tableCounts);
            Assert.Equal(new[] { "CustomerController.cs", "OrderController.cs" },
                Array.ConvertAll(Directory.GetFiles(controllers), Path.GetFileName).Order());
            string customer = File.ReadAllText(Path.Combine(controllers, "CustomerController.cs"));
            Assert.Contains("namespace Shop.Web.Controllers", customer);
            Assert.Contains("public class CustomerController : Controller", customer);
            Assert.Contains("IRepository<Customer>", customer);
            // The identity key is left out of what Create binds, the computed column too.
            Assert.Contains("Details(int id)", customer);
            Assert.Contains("[Bind(Include = \"Name\")] Customer entity", customer);
            string order = File.ReadAllText(Path.Combine(controllers, "OrderController.cs"));
            Assert.Contains("Details(Guid id)", order);
            // Here the Guid key, which is not an identity column, is included in what Create
            // binds.
            Assert.Contains("[Bind(Include = \"OrderId,CustomerId,Total\")] Order entity", order);
        }

        [Fact]
        public void AnEmptyDatabaseCountsNoTablesAndWritesNothing()
        {
            string output = Directory.CreateTempSubdirectory().FullName;
            List<int> tableCounts = new List<int>();

            List<int> databaseCounts = Generate("Empty", output, tableCounts);

            Assert.Equal(new[] { 0 }, databaseCounts);
            Assert.Empty(tableCounts);
            // With no tables, nothing at all is created, not even the CS/Controllers folders.
            Assert.Empty(Directory.GetFileSystemEntries(output));
        }
    }
}
