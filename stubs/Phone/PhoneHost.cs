// Stand-in for the phone: each run of the app gets its own load context (fresh static state, as a new
// process on the phone would), its isolated storage stays in one folder between runs, and its HTTP goes
// through the given proxy (the Sites stand-in).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Loader;

namespace Phone
{
    public sealed class PhoneHost : IDisposable
    {
        private readonly string storage;
        private readonly string directory = AppContext.BaseDirectory;
        private Type runtime;

        public PhoneHost(string storage, Uri proxy)
        {
            this.storage = Path.GetFullPath(storage);
            if (proxy != null)
            {
                WebRequest.DefaultWebProxy = new WebProxy(proxy);
                HttpClient.DefaultProxy = new WebProxy(proxy);
            }
        }

        private class RunContext : AssemblyLoadContext
        {
            private readonly string directory;

            public RunContext(string directory)
            {
                this.directory = directory;
            }

            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(directory, name.Name + ".dll");
                return File.Exists(path) && !name.Name.StartsWith("System.", StringComparison.Ordinal) ? LoadFromAssemblyPath(path) : null;
            }
        }

        private object Call(string method, params object[] args)
        {
            try
            {
                return runtime.GetMethod(method).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Starts the app, at its start page or at a tile's page.</summary>
        public string Launch(string uri = null)
        {
            Quit();
            RunContext context = new RunContext(directory);
            using (context.EnterContextualReflection())
            {
                runtime = context.LoadFromAssemblyPath(Path.Combine(directory, "WindowsPhone.dll")).GetType("Microsoft.Phone.PhoneRuntime");
                return (string)Call("Launch", Path.Combine(directory, "TXTReader.dll"), storage, uri);
            }
        }

        /// <summary>One command of the user's; `launch [TILE]`, `tiles` and `quit` are the phone's own.</summary>
        public string Do(string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 2);
            switch (words[0])
            {
                case "launch":
                    if (words.Length == 1) return Launch();
                    string tile = Tiles().Split('\n').FirstOrDefault(t => t.StartsWith(words[1] + " ", StringComparison.Ordinal) || t.Contains(" " + words[1] + " "));
                    if (tile == null) return "no tile " + words[1];
                    string uri = tile.Substring(tile.IndexOf(" /", StringComparison.Ordinal) + 1);
                    return Launch(uri == "/" ? null : uri);
                case "tiles":
                    return Tiles();
                case "quit":
                    Quit();
                    return "(the app closed)";
            }
            if (runtime == null) return "(the app is not running: `launch` starts it)";
            return (string)Call("Do", command);
        }

        private string Tiles()
        {
            if (runtime != null) return (string)Call("Tiles");
            string file = storage.TrimEnd('/', '\\') + ".tiles";
            string[] lines = File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).ToArray() : new string[0];
            return "0 READU /" + string.Concat(lines.Select((l, i) => "\n" + (i + 1) + " " + l.Replace('\t', ' ')));
        }

        public void Quit()
        {
            if (runtime == null) return;
            Call("Quit");
            runtime = null;
        }

        public void Dispose()
        {
            Quit();
        }
    }
}
