// Stand-in for the phone's isolated storage (System.IO.IsolatedStorage): the app's files and settings in a real folder.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageException : Exception
    {
        public IsolatedStorageException(string message) : base(message)
        {
        }
    }

    public sealed class IsolatedStorageFile : IDisposable
    {
        /// <summary>Host/tests: the real folder that holds the store.</summary>
        public static string RootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "IsolatedStore");

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            Directory.CreateDirectory(RootPath);
            return new IsolatedStorageFile();
        }

        /// <summary>The real path of a store path; `\` and `/` both separate folders.</summary>
        internal static string Resolve(string path)
        {
            return Path.Combine(RootPath, path.Replace('\\', '/').TrimStart('/'));
        }

        public bool FileExists(string path)
        {
            return File.Exists(Resolve(path));
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(Resolve(path));
        }

        public void CreateDirectory(string path)
        {
            Directory.CreateDirectory(Resolve(path));
        }

        public void DeleteFile(string path)
        {
            if (!FileExists(path))
            {
                throw new IsolatedStorageException("Unable to delete file.");
            }
            File.Delete(Resolve(path));
        }

        public void DeleteDirectory(string path)
        {
            if (!DirectoryExists(path) || Directory.EnumerateFileSystemEntries(Resolve(path)).Any())
            {
                throw new IsolatedStorageException("Unable to delete directory.");
            }
            Directory.Delete(Resolve(path));
        }

        public string[] GetFileNames(string searchPattern)
        {
            return Find(searchPattern, Directory.GetFiles);
        }

        public string[] GetDirectoryNames(string searchPattern)
        {
            return Find(searchPattern, Directory.GetDirectories);
        }

        private static string[] Find(string searchPattern, Func<string, string, string[]> find)
        {
            string full = Resolve(searchPattern);
            string folder = Path.GetDirectoryName(full);
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return find(folder, Path.GetFileName(full)).Select(Path.GetFileName).ToArray();
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode)
        {
            return new IsolatedStorageFileStream(path, mode, this);
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access)
        {
            return new IsolatedStorageFileStream(path, mode, access, this);
        }

        public IsolatedStorageFileStream CreateFile(string path)
        {
            return new IsolatedStorageFileStream(path, FileMode.Create, this);
        }

        /// <summary>
        /// Disposing does nothing in this stub, so the store stays usable afterwards, while the
        /// real IsolatedStorageFile is closed by Dispose and later calls on it throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        public IsolatedStorageFileStream(string path, FileMode mode, IsolatedStorageFile isf)
            : this(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, isf)
        {
        }

        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, IsolatedStorageFile isf)
            : base(Check(path, mode), mode, access, FileShare.ReadWrite | FileShare.Delete)
        {
        }

        private static string Check(string path, FileMode mode)
        {
            string full = IsolatedStorageFile.Resolve(path);
            if (!Directory.Exists(Path.GetDirectoryName(full))
                || (mode == FileMode.Open || mode == FileMode.Truncate) && !File.Exists(full))
            {
                throw new IsolatedStorageException("Operation not permitted on IsolatedStorageFileStream.");
            }
            return full;
        }
    }

    /// <summary>The app's settings: live objects, written to `__ApplicationSettings` in the store on Save() and at exit.</summary>
    public sealed class IsolatedStorageSettings
    {
        private static readonly object settingsLock = new object();
        private static IsolatedStorageSettings applicationSettings;

        private readonly string file;
        private readonly Dictionary<string, object> values;

        static IsolatedStorageSettings()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                IsolatedStorageSettings settings = applicationSettings;
                if (settings != null)
                {
                    settings.Save();
                }
            };
        }

        private IsolatedStorageSettings(string file)
        {
            this.file = file;
            values = new Dictionary<string, object>();
            if (File.Exists(file))
            {
                // First line: the values' types; then the values as DataContract XML.
                string[] parts = File.ReadAllText(file).Split(new[] { '\n' }, 2);
                Type[] types = parts[0].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(n => Type.GetType(n, true)).ToArray();
                using (XmlReader reader = XmlReader.Create(new StringReader(parts[1])))
                {
                    values = (Dictionary<string, object>)new DataContractSerializer(typeof(Dictionary<string, object>), types).ReadObject(reader);
                }
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (settingsLock)
                {
                    if (applicationSettings == null)
                    {
                        applicationSettings = new IsolatedStorageSettings(Path.Combine(IsolatedStorageFile.RootPath, "__ApplicationSettings"));
                    }
                    return applicationSettings;
                }
            }
        }

        /// <summary>Host/tests: drops the settings in memory without saving; the next use reads the file again.</summary>
        public static void Reset()
        {
            lock (settingsLock)
            {
                applicationSettings = null;
            }
        }

        // The phone saves at exit from another thread than the app's: each use takes the lock.
        public object this[string key]
        {
            get { lock (values) { return values[key]; } }
            set { lock (values) { values[key] = value; } }
        }

        public bool Contains(string key)
        {
            lock (values)
            {
                return values.ContainsKey(key);
            }
        }

        public bool Remove(string key)
        {
            lock (values)
            {
                return values.Remove(key);
            }
        }

        public void Save()
        {
            lock (values)
            {
                Write();
            }
        }

        private void Write()
        {
            Type[] types = values.Values.Where(v => v != null).Select(v => v.GetType()).Distinct().ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (StreamWriter writer = new StreamWriter(file))
            {
                writer.WriteLine(string.Join("|", types.Select(t => t.AssemblyQualifiedName)));
                writer.Flush();
                new DataContractSerializer(typeof(Dictionary<string, object>), types).WriteObject(writer.BaseStream, values);
            }
        }
    }
}
