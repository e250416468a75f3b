/*
 * Keeps a small key/value map in memory and persists it as one JSON file holding a version number
 * and the values. The map is loaded once in the constructor. Get and Contains read it under a
 * lock, while Set and Remove change it and rewrite the whole file under the same lock. A file that
 * cannot be read, or has the wrong shape, yields an empty map, and the next save moves that file
 * aside instead of overwriting it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace JalbeTo
{
    internal sealed class NativeJsonStorage
    {
        /// <summary>
        /// Load accepts only files whose version equals this value; any other version counts as
        /// damaged.
        /// </summary>
        private const int FormatVersion = 1;
        private readonly object _gate = new object();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string _directory;
        private readonly string _path;
        private Dictionary<string, object> _values;
        /// <summary>
        /// Non-null only after a failed load, when it names the backup path File.Replace uses on
        /// the next save. It is cleared once that save succeeds, so later saves keep no backup.
        /// </summary>
        private string _damagedPath;

        internal NativeJsonStorage(string directory)
        {
            _directory = directory ?? throw new ArgumentNullException("directory");
            _path = Path.Combine(_directory, "storage.json");
            _values = Load();
        }

        internal static NativeJsonStorage ForCurrentChannel()
        {
            return new NativeJsonStorage(Path.Combine(ChannelIdentity.DataRoot, "NativeStorage"));
        }

        internal bool Contains(string key)
        {
            ValidateKey(key);
            lock (_gate) { return _values.ContainsKey(key); }
        }

        internal object Get(string key)
        {
            ValidateKey(key);
            lock (_gate) { object value; return _values.TryGetValue(key, out value) ? value : null; }
        }

        internal void Set(string key, object value)
        {
            ValidateKey(key);
            lock (_gate)
            {
                _values[key] = value;
                SaveLocked();
            }
        }

        internal bool Remove(string key)
        {
            ValidateKey(key);
            lock (_gate)
            {
                bool removed = _values.Remove(key);
                if (removed) { SaveLocked(); }
                return removed;
            }
        }

        private Dictionary<string, object> Load()
        {
            try
            {
                if (!File.Exists(_path)) { return new Dictionary<string, object>(); }
                Dictionary<string, object> document = _serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(_path, Encoding.UTF8));
                object version;
                object values;
                Dictionary<string, object> loaded;
                if (document == null || !document.TryGetValue("version", out version) || Convert.ToInt32(version) != FormatVersion
                    || !document.TryGetValue("values", out values) || (loaded = values as Dictionary<string, object>) == null)
                {
                    throw new InvalidDataException("Native JSON storage format is invalid.");
                }
                return loaded;
            }
            catch (Exception exception)
            {
                // Preserve the damaged file for diagnosis and continue with an empty isolated state.
                Trace.TraceWarning("Native JSON storage load failed: {0}", exception.GetType().Name);
                _damagedPath = _path + "." + Guid.NewGuid().ToString("N") + ".damaged";
                return new Dictionary<string, object>();
            }
        }

        private void SaveLocked()
        {
            Directory.CreateDirectory(_directory);
            // Writes a uniquely named temporary file first and then swaps it in, so a failed write
            // leaves the existing file intact; the finally block deletes the temporary file if the
            // swap did not consume it.
            string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                string document = _serializer.Serialize(new Dictionary<string, object>
                {
                    ["version"] = FormatVersion,
                    ["values"] = _values
                });
                File.WriteAllText(temporary, document, new UTF8Encoding(false));
                if (File.Exists(_path)) { File.Replace(temporary, _path, _damagedPath); }
                else { File.Move(temporary, _path); }
                _damagedPath = null;
            }
            finally
            {
                if (File.Exists(temporary)) { File.Delete(temporary); }
            }
        }

        /// <summary>
        /// Keys must be non-blank and at most 256 characters; anything else throws the code the
        /// bridge forwards to the page.
        /// </summary>
        private static void ValidateKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || key.Length > 256) { throw new ArgumentException("INVALID_STORAGE_KEY"); }
        }
    }
}
