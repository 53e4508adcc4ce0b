/*
 * Runs the generator end to end from the command line. The settings it is given are saved through
 * EnvSettings and read back into a fresh instance, so generation uses what LoadSettings returns.
 * Settings not given here come from that loaded instance. Progress is printed from T4Generator's
 * two count events, and every file in the output folder is listed afterwards.
 */
using System;
using System.IO;
using T4MVCGen.Core;

namespace Example
{
    /// <summary>
    /// Saves the generator settings it is given, loads them back and generates the controllers.
    /// Arguments: connection string, output folder, namespace, project.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            EnvSettings settings = new EnvSettings();
            settings.OutputDirectory = args[1];
            settings.Namespace = args[2];
            settings.Project = args[3];
            // The connection string, args[0], is never stored; it goes straight to Generate. Fewer
            // than four arguments throw IndexOutOfRangeException before anything is saved.
            settings.SaveSettings();

            EnvSettings loaded = new EnvSettings();
            loaded.LoadSettings();

            // The handlers must be attached before Generate runs, or its counts are not printed.
            T4Generator.DatabaseCounted += (sender, e) => Console.WriteLine("Tables found: " + e.Count);
            T4Generator.TableCounted += (sender, e) => Console.WriteLine("Tables generated: " + e.Count);
            // The stored integer becomes the boolean flag: only the value 1 means true.
            T4Generator.Generate(loaded.OutputDirectory, args[0], loaded.GrantUser, loaded.StoredProcedurePrefix,
                loaded.CreateMultipleFiles == 1, loaded.Project, loaded.Namespace, loaded.DaoSuffix, loaded.DtoSuffix);

            // AllDirectories also lists files in subfolders, such as generated controllers under
            // their own folders.
            foreach (string file in Directory.GetFiles(loaded.OutputDirectory, "*", SearchOption.AllDirectories))
            {
                Console.WriteLine(file);
            }
        }
    }
}
