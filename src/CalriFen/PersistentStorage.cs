/*
 * Keeps string key/value pairs in memory and mirrors them to a JSON file in the working directory:
 * the constructor loads the file once, and every SetValue rewrites the whole file.
 */
namespace CalriFen
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.IO;

    class PersistentStorage
    {
        private Dictionary<string, string> data;
        private readonly string filePath = "persistentstorage.json";

        public PersistentStorage()
        {
            LoadData();
        }

        public void SetValue(string key, string value)
        {
            data[key] = value;
            SaveData();
        }

        public string GetValue(string key)
        {

            // Throws KeyNotFoundException for a key that was never set or loaded; no default value
            // is returned.
            return data[key];

        }

        private void LoadData()
        {
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                data = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }
            else
            {
                // With no file yet, storage starts empty and the file is first written on the
                // first SetValue.
                data = new Dictionary<string, string>();
            }
        }

        private void SaveData()
        {
            string json = JsonConvert.SerializeObject(data, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
    }
}
