/*
 * Resolves assembly load requests for the current AppDomain by serving libraries stored inside the
 * executing assembly as Deflate-compressed manifest resources. Attach hooks ResolveAssembly onto
 * AssemblyResolve once. Each request first checks a cache of names already found unresolvable,
 * then reuses a loaded assembly with the same simple name and culture, and only then inflates the
 * embedded bytes and loads them, adding symbols when a matching symbol resource is registered. The
 * name-to-resource dictionaries are filled in the static constructor and read without locking;
 * only the null cache is locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads at once.
        /// </summary>
        private static readonly object nullCacheLock = new object();
        /// <summary>
        /// Keys are full requested names that had no embedded resource, so repeat requests return
        /// null at once without rescanning loaded assemblies; the bool values are never read.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a null culture to "", the Name of the invariant culture, so a request without
        /// culture matches a culture-neutral loaded assembly.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Version and public key token are ignored: a request for any version of an assembly is
        /// satisfied by a loaded one with the same simple name and culture, both compared
        /// case-insensitively.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (String.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    && String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }


        /// <summary>
        /// Keys are lowercase simple names, optionally prefixed by a culture name and a dot,
        /// matching the lookup key built in ReadFromEmbeddedResources; values are manifest resource
        /// names.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Only two assemblies have symbol entries, so the rest load without debug symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("restsharp", "costura.restsharp.dll.compressed");
            assemblyNames.Add("system.diagnostics.diagnosticsource", "costura.system.diagnostics.diagnosticsource.dll.compressed");
            assemblyNames.Add("system.drawing.common", "costura.system.drawing.common.dll.compressed");
            assemblyNames.Add("system.linq.dynamic.core", "costura.system.linq.dynamic.core.dll.compressed");
            symbolNames.Add("system.linq.dynamic.core", "costura.system.linq.dynamic.core.pdb.compressed");
            assemblyNames.Add("system.reactive", "costura.system.reactive.dll.compressed");
            assemblyNames.Add("system.runtime.compilerservices.unsafe", "costura.system.runtime.compilerservices.unsafe.dll.compressed");
            assemblyNames.Add("system.threading.tasks.extensions", "costura.system.threading.tasks.extensions.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            var bytesRead = 0;

            while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Names ending in ".compressed" are inflated completely into a MemoryStream rewound to
        /// position 0, giving a seekable stream with a known Length that ReadStream depends on.
        /// Other names return the raw resource stream.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (Stream stream = executingAssembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the name has no entry, which ReadFromEmbeddedResources treats as not
        /// embedded.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, so the stream must be seekable, like the
        /// MemoryStream from LoadStream.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Lowercased to match the dictionary keys: "System.ValueTuple" becomes
            // "system.valuetuple", and the same request with culture "de" becomes
            // "de.system.valuetuple".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                    return null;

                assemblyData = ReadStream(stream);
            }

            // Symbols are looked up only after the assembly bytes were found, and are loaded
            // together with them.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Returning null tells the runtime this handler could not supply the assembly.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            // Caching the miss before the retargetable fallback means a later request for the same
            // name returns null immediately, even if Assembly.Load succeeded this time.
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }
        /// <summary>
        /// Is 0 until the first Attach call and 1 afterwards.
        /// </summary>
        private static int isAttached;

        public static void Attach()
        {
            // Interlocked.Exchange sets the flag atomically, so repeated or concurrent Attach
            // calls subscribe the handler only once.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
