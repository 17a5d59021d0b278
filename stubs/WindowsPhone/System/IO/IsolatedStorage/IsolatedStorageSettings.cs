// Stand-in for System.IO.IsolatedStorage.IsolatedStorageSettings of Windows Phone: the app's key/value
// settings. Save writes them to "__ApplicationSettings" in the app's isolated store (each value with its
// type, by DataContractSerializer), and the first use after a start reads them back.
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// One shared instance, made and loaded on first use of ApplicationSettings, keeps the settings
    /// in a dictionary in memory, and changes there reach the store only when Save runs. Save
    /// writes each non-null value as XML text together with its assembly-qualified type name, and
    /// Load rebuilds each value from that pair, skipping any entry whose type no longer resolves.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings";
        static IsolatedStorageSettings _applicationSettings;
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        [DataContract]
        class Entry
        {
            [DataMember] public string Key;
            [DataMember] public string Type;
            [DataMember] public string Value;
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (typeof(IsolatedStorageSettings))
                {
                    if (_applicationSettings == null)
                    {
                        _applicationSettings = new IsolatedStorageSettings();
                        _applicationSettings.Load();
                    }
                    return _applicationSettings;
                }
            }
        }

        public object this[string key]
        {
            get { lock (_values) return _values[key]; }
            set { lock (_values) _values[key] = value; }
        }

        public int Count { get { lock (_values) return _values.Count; } }

        public ICollection<string> Keys { get { lock (_values) return new List<string>(_values.Keys); } }

        public bool Contains(string key) { lock (_values) return _values.ContainsKey(key); }

        public void Add(string key, object value) { lock (_values) _values.Add(key, value); }

        public bool Remove(string key) { lock (_values) return _values.Remove(key); }

        public void Clear() { lock (_values) _values.Clear(); }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (_values)
            {
                if (_values.TryGetValue(key, out object v) && v is T)
                {
                    value = (T)v;
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        public void Save()
        {
            var entries = new List<Entry>();
            lock (_values)
            {
                foreach (var pair in _values)
                {
                    if (pair.Value == null) continue;
                    var sw = new StringWriter();
                    using (var xw = XmlWriter.Create(sw))
                        new DataContractSerializer(pair.Value.GetType()).WriteObject(xw, pair.Value);
                    entries.Add(new Entry { Key = pair.Key, Type = pair.Value.GetType().AssemblyQualifiedName, Value = sw.ToString() });
                }
            }
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(FileName, FileMode.Create))
                new DataContractSerializer(typeof(List<Entry>)).WriteObject(stream, entries);
        }

        void Load()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName)) return;
                List<Entry> entries;
                using (var stream = store.OpenFile(FileName, FileMode.Open))
                    entries = (List<Entry>)new DataContractSerializer(typeof(List<Entry>)).ReadObject(stream);
                foreach (var e in entries)
                {
                    var type = System.Type.GetType(e.Type);
                    if (type == null) continue;
                    using (var xr = XmlReader.Create(new StringReader(e.Value)))
                        _values[e.Key] = new DataContractSerializer(type).ReadObject(xr);
                }
            }
        }
    }
}
