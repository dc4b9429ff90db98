// Stand-in for the phone's IsolatedStorageSettings: the application's settings kept in a file of
// its own IsolatedStorageFile, saved by Save() and when the program ends, read back at the next start.
using System.Collections.Generic;
using System.IO;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings";
        static IsolatedStorageSettings applicationSettings;
        Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                {
                    applicationSettings = new IsolatedStorageSettings();
                    applicationSettings.Load();
                    // The phone saves the application's settings when it closes
                    AppDomain.CurrentDomain.ProcessExit += (sender, args) => applicationSettings.Save();
                }
                return applicationSettings;
            }
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException.
        /// </summary>
        public object this[string key]
        {
            get { lock (values) return values[key]; }
            set { lock (values) values[key] = value; }
        }

        void Load()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName)) return;
                using (BinaryReader reader = new BinaryReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
                {
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        string key = reader.ReadString();
                        switch (reader.ReadChar())
                        {
                            case 'i': values[key] = reader.ReadInt32(); break;
                            case 'b': values[key] = reader.ReadBoolean(); break;
                            default: values[key] = reader.ReadString(); break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps int, bool and string values; others are stored as their text.
        /// </summary>
        public void Save()
        {
            lock (values)
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (BinaryWriter writer = new BinaryWriter(store.OpenFile(FileName, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(values.Count);
                foreach (KeyValuePair<string, object> pair in values)
                {
                    writer.Write(pair.Key);
                    if (pair.Value is int) { writer.Write('i'); writer.Write((int)pair.Value); }
                    else if (pair.Value is bool) { writer.Write('b'); writer.Write((bool)pair.Value); }
                    else { writer.Write('s'); writer.Write(Convert.ToString(pair.Value)); }
                }
            }
        }
    }
}
