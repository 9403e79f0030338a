/*
 * Resolves assemblies that the runtime cannot find by loading them from this assembly's manifest
 * resources. Attach hooks ResolveAssembly into AppDomain.AssemblyResolve. On each failed lookup,
 * ResolveAssembly first consults a cache of names already known to be missing. It then reuses a
 * loaded assembly with the same simple name and culture. Otherwise it maps the lowercase name to a
 * resource, inflates it if its name ends in ".compressed", and loads it, with symbols when a
 * symbol resource is also mapped. Names that cannot be found are cached so later lookups return
 * null at once.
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
        /// This lock guards nullCache because AssemblyResolve can fire on several threads at the
        /// same time.
        /// </summary>
        static object nullCacheLock = new object();
        /// <summary>
        /// Keys are the full requested names exactly as received, including version and key
        /// details, so a different version of a missing name is looked up again.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lowercase simple name to its manifest resource name. All keys here are
        /// culture-neutral.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Only the "costura" entry has a symbol resource. Every other assembly is loaded without
        /// symbols.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            {
                assemblyNames.Add("costura", "costura.costura.dll.compressed");
                symbolNames.Add("costura", "costura.costura.pdb.compressed");
            }
            {
                assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            }
            {
                assemblyNames.Add("brarovo.front.api.cloudapi.client", "costura.brarovo.front.api.cloudapi.client.dll.compressed");
            }
            {
                assemblyNames.Add("system.drawing.common", "costura.system.drawing.common.dll.compressed");
            }
            {
                assemblyNames.Add("system.reactive", "costura.system.reactive.dll.compressed");
            }
            {
                assemblyNames.Add("system.runtime.compilerservices.unsafe", "costura.system.runtime.compilerservices.unsafe.dll.compressed");
            }
            {
                assemblyNames.Add("system.threading.tasks.extensions", "costura.system.threading.tasks.extensions.dll.compressed");
            }
            {
                assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
            }

        }

        /// <summary>
        /// Returns an empty string for a null culture, so a null culture and the invariant culture
        /// compare as equal.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Version is ignored here: a loaded assembly matches if its simple name and culture name
        /// are equal, ignoring case.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies) 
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
        /// For example, a neutral "Newtonsoft.Json" becomes "newtonsoft.json". With culture "de-DE"
        /// it would become "de-de.newtonsoft.json", which has no entry in these dictionaries.
        /// </summary>
        static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var path = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name)) 
            {
                path = (CultureToString(requestedAssemblyName.CultureInfo) + "." + path).ToLowerInvariant();
            }
            return path;
        }

        /// <summary>
        /// Copies in 81920-byte chunks until Read returns 0.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            var read = 0;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A DeflateStream has no Length, so compressed resources are inflated fully into a
        /// MemoryStream. That stream is rewound to position 0 so that ReadStream can size its
        /// buffer and read from the start.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = currentAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }

            // Resources not ending in ".compressed" are returned as the raw manifest stream.
            return currentAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the name has no mapping. Callers treat that null as "not embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName)) 
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Allocates stream.Length bytes and fills them with a single Read call.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];                
            stream.Read(buffer, 0, buffer.Length);                
            return buffer;
        }

        /// <summary>
        /// Returns null only when no assembly resource is mapped. A mapped symbol resource is
        /// optional and changes only which Assembly.Load overload runs.
        /// </summary>
        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyResourceName = GetAssemblyResourceName(requestedAssemblyName);
            
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyResourceName)) 
            {
                if (stream == null) 
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, assemblyResourceName))
            {
                // We check for the existence of the stream before using it as it's
                // optional (since sometimes there are no symbols).
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// The resolution order is: cached misses, then already loaded assemblies, then embedded
        /// resources. The existing-assembly check comes first so the same name is not loaded twice
        /// into the domain.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var name = e.Name;
            var requestedAssemblyName = new AssemblyName(name);

            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(name))
                {
                    return null;
                }
            }

            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            
            // A miss is recorded before any fallback, so the next request for this exact name
            // returns null without searching again.
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[name] = true;
                }
                
                // The resolver won't get hit again if we load the reference.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This loads by name through the normal binder only for retargetable
                    // references. Other misses return null.
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Set to 1 by the first call to Attach and never reset.
        /// </summary>
        static int isAttached;

        public static void Attach(bool subscribe)
        {
            // Interlocked.Exchange lets only the first call proceed, even across threads. If that
            // first call passes false, the handler is never subscribed, because every later call
            // returns here.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += ResolveAssembly;
            }
        }
    }
}
