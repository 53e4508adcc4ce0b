using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace T4MVCGen.Core.Persistence
{
    /// <summary>
    /// Keeps the entries of one type in one JSON file, an object of key to entry, in the given
    /// folder beside the running program.
    /// </summary>
    public class JsonRepository<T, TKey> : IJsonRepository<T, TKey>
    {
        private string _filePath;

        public JsonRepository(string folderName)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, folderName);
            Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, typeof(T).Name + ".json");
        }

        public TEntity Single<TEntity>(TKey key)
        {
            return ReadEntries()[key.ToString()].ToObject<TEntity>();
        }

        public void Save(T entity, TKey key)
        {
            JObject entries = ReadEntries();
            entries[key.ToString()] = JToken.FromObject(entity);
            File.WriteAllText(_filePath, entries.ToString());
        }

        private JObject ReadEntries()
        {
            if (!File.Exists(_filePath))
            {
                return new JObject();
            }
            return JObject.Parse(File.ReadAllText(_filePath));
        }
    }
}
