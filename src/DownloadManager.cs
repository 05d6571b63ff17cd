/*
 * Describes files to download, merges per-file download percentages into one throttled byte count,
 * and loads assemblies that the executable carries as manifest resources.
 * MultiFileDownloadProgress hands out one IProgress<double> per file and folds each report into a
 * shared total under a lock. EmbeddedAssemblyLoader.Initialize must run before any embedded
 * assembly is needed: it decodes a name-to-resource map, writes some resources beside the
 * executable, and hooks AssemblyResolve so the rest are loaded from resource bytes on first
 * request and then cached.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using K4os.Hash.xxHash;

namespace MidaNia
{
    /// <summary>
    /// Plain data holder for a file's name, its size in bytes and a hash string, with no logic of
    /// its own.
    /// </summary>
    public class DownloadFile {
        public string name;
        public long size;
        public string hash;
    }

    // Sums the files' download percents into one (downloaded, total) report, passed on at most once per interval
    public class MultiFileDownloadProgress
    {
        /// <summary>
        /// Sum of all files' sizes as given by the caller; it is passed through unchanged as the
        /// total in every report.
        /// </summary>
        private readonly long totalSize;
        private readonly IProgress<(long downloaded, long total)> totalProgress;
        private readonly TimeSpan interval;
        /// <summary>
        /// Not started until the first report, so the very first update is always passed on,
        /// whatever the interval.
        /// </summary>
        private readonly Stopwatch sinceLastReport = new Stopwatch();
        private readonly object syncRoot = new object();
        private long downloaded;

        public MultiFileDownloadProgress(long totalSize, IProgress<(long downloaded, long total)> totalProgress, TimeSpan interval)
        {
            this.totalSize = totalSize;
            this.totalProgress = totalProgress;
            this.interval = interval;
        }

        /// <summary>
        /// Each file gets its own tracker holding its last byte count; the size given here should
        /// be that file's size, so that its 100% equals its full byte count.
        /// </summary>
        public IProgress<double> CreateFileProgress(long size)
        {
            return new FileProgress(this, size);
        }

        /// <summary>
        /// Passes the current total on at once, ignoring the interval, for example after the last
        /// file finishes, so a final value that throttling held back still goes out.
        /// </summary>
        public void ForceReport()
        {
            lock (syncRoot)
            {
                PassOn();
            }
        }

        /// <summary>
        /// Adds only the change since this file's previous report, so repeated reports are not
        /// counted twice and a lower percent lowers the total: a file at 300 bytes that now reports
        /// 500 adds 200. The lock stops concurrent files from interleaving this read-modify-write.
        /// </summary>
        private void Update(FileProgress file, long bytes)
        {
            lock (syncRoot)
            {
                downloaded += bytes - file.bytes;
                file.bytes = bytes;
                // With a 200 ms interval and updates 50 ms apart, only about one in four is passed
                // on; the skipped bytes still count and appear in the next report.
                if (!sinceLastReport.IsRunning || sinceLastReport.Elapsed >= interval)
                {
                    PassOn();
                }
            }
        }

        private void PassOn()
        {
            sinceLastReport.Restart();
            totalProgress.Report((downloaded, totalSize));
        }

        private class FileProgress : IProgress<double>
        {
            private readonly MultiFileDownloadProgress owner;
            private readonly long size;
            internal long bytes;

            internal FileProgress(MultiFileDownloadProgress owner, long size)
            {
                this.owner = owner;
                this.size = size;
            }

            public void Report(double percent)
            {
                // Percent is on a 0 to 100 scale: a 2,000-byte file at 25.0 gives 2000 * 25 / 100
                // = 500 bytes, and the cast truncates toward zero.
                owner.Update(this, (long)(size * percent / 100));
            }
        }
    }

    class EmbeddedAssemblyLoader
    {
        /// <summary>
        /// Assemblies already resolved, keyed like resourceNames; it is also the lock object for
        /// ResolveAssembly.
        /// </summary>
        private static readonly Hashtable loadedAssemblies = new Hashtable();
        /// <summary>
        /// Maps an assembly name to its manifest resource name; Initialize fills it once and it is
        /// only read afterwards.
        /// </summary>
        private static readonly Hashtable resourceNames = new Hashtable();

        internal static void Initialize()
        {
            string encodedMap = "ﾴￋﾐﾌ\uFFD1ﾷﾞﾌﾗ\uFFD1ﾇﾇﾷﾞﾌﾗￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￎ\uFFD1ￏ\uFFD1ￇ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂￌￍﾜﾛￊￋￌￆￊￏￊ\uFFC8ﾜﾚﾜￌﾟﾕﾮﾝﾨﾎﾧﾕￋﾋﾲﾅﾛￆﾰﾷﾾﾊ\uFFC8ﾋￋﾒﾾￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾽﾊﾙﾙﾚﾍﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￋ\uFFD1ￏ\uFFD1ￌ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾜﾜ\uFFC8ﾝￎￌﾙﾙﾜﾛￍﾛﾛﾛￊￎﾟﾅﾐﾯﾺﾑﾱﾒﾫￎￏﾪﾹﾦﾳﾊﾧﾺﾶﾹﾦￊﾘￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾲﾚﾒﾐﾍﾆￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￋ\uFFD1ￏ\uFFD1ￎ\uFFD1ￍￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾜﾜ\uFFC8ﾝￎￌﾙﾙﾜﾛￍﾛﾛﾛￊￎﾟﾴﾶﾮﾍﾕￌ\uFFC8ﾬﾷﾊﾰￏﾨￋﾈﾯﾒﾜﾍﾶﾖﾮￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾱﾊﾒﾚﾍﾖﾜﾌ\uFFD1ﾩﾚﾜﾋﾐﾍﾌￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂￋ\uFFD1ￎ\uFFD1ￋ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾝￏￌﾙￊﾙ\uFFC8ﾙￎￎﾛￊￏﾞￌﾞﾟﾹﾑ\uFFD0ﾲﾵﾺￋￏﾪ\uFFC9ￍￋﾘﾸﾯﾽ\uFFC8ﾆﾗﾨﾛﾮￂￂﾟﾬﾆﾌﾋﾚﾒ\uFFD1ﾭﾊﾑﾋﾖﾒﾚ\uFFD1ﾼﾐﾒﾏﾖﾓﾚﾍﾬﾚﾍﾉﾖﾜﾚﾌ\uFFD1ﾪﾑﾌﾞﾙﾚￓ\uFFDFﾩﾚﾍﾌﾖﾐﾑￂ\uFFC9\uFFD1ￏ\uFFD1ￏ\uFFD1ￏￓ\uFFDFﾼﾊﾓﾋﾊﾍﾚￂﾑﾚﾊﾋﾍﾞﾓￓ\uFFDFﾯﾊﾝﾓﾖﾜﾴﾚﾆﾫﾐﾔﾚﾑￂﾝￏￌﾙￊﾙ\uFFC8ﾙￎￎﾛￊￏﾞￌﾞﾟﾘﾹﾦﾉﾆﾶﾴﾳﾑﾔﾲﾶﾾﾝￎﾍﾾﾦ\uFFC9ﾧﾎﾘￂￂ";
            char[] chars = encodedMap.ToCharArray();
            int index = 0;
            while (index < chars.Length)
            {
                chars[index] = (char)~chars[index];
                index++;
            }
            string map = new string(chars);
            // After decoding, the entries alternate: an even index holds an assembly name and the
            // next one its resource name, so the loop steps by two.
            string[] entries = map.Split('`');
            for (int position = 0; position < entries.Length; position+=2)
            {
                // A resource name beginning with "~" marks a file to write next to the executable
                // rather than load on demand; the number between the leading "~" and the next "~"
                // is the expected file size in bytes.
                if (entries[position + 1].StartsWith("~"))
                {
                    try
                    {
                        int lastTilde = entries[position + 1].IndexOf('~', 1);
                        int expectedSize = int.Parse(entries[position + 1].Substring(1, lastTilde - 1), System.Globalization.CultureInfo.InvariantCulture);
                        Assembly executingAssembly = Assembly.GetExecutingAssembly();
                        string targetPath = Path.Combine(Path.GetDirectoryName(executingAssembly.Location), entries[position]);
                        // The file is rewritten only if it is missing or its length differs from
                        // the expected size; a file of matching length is kept as it is, whatever
                        // its contents.
                        if (!File.Exists(targetPath) || new FileInfo(targetPath).Length != expectedSize)
                        {
                            string[] manifestNames = executingAssembly.GetManifestResourceNames();
                            for (int i = 0; i < manifestNames.Length; i++)
                            {
                                string manifestName = manifestNames[i];
                                if (manifestName == entries[position + 1])
                                {
                                    Stream resourceStream = executingAssembly.GetManifestResourceStream(manifestName);
                                    byte[] data = ReadStream(resourceStream);
                                    FileStream output = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
                                    try { output.Write(data, 0, data.Length); }
                                    finally { output.Dispose(); }
                                    resourceStream.Close();
                                }
                            }
                        }
                    }
                    catch { }
                    // Any failure here, such as bad size text or an unwritable folder, is
                    // swallowed, and the entry is never added to resourceNames.
                    continue;
                }
                // Other entries are only recorded, and their bytes are read when the runtime first
                // asks for the assembly; a repeated name overwrites the earlier mapping.
                EmbeddedAssemblyLoader.resourceNames[entries[position]] = entries[position + 1];
            }
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
        }

        /// <summary>
        /// Writes data to fileName plus extension in a folder under the user's temp path, keeps an
        /// existing file of the same length, and returns the full path.
        /// </summary>
        private static string ExtractToTemp(byte[] data, string folderName, string fileName, string extension)
        {
            folderName = Path.Combine(Path.GetTempPath(), folderName);
            string targetPath = Path.Combine(folderName, fileName + extension);
            if (!File.Exists(targetPath) || data.Length != new FileInfo(targetPath).Length)
            {
                Directory.CreateDirectory(folderName);
                FileStream output = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
                output.Write(data, 0, data.Length);
                output.Close();
            }
            return targetPath;
        }

        private static bool NamesMatch(string requestedName, string knownName)
        {
            try
            {
                string[] requestedParts;
                String[] knownParts;
                requestedParts = requestedName.Split(',');
                knownParts = knownName.Split(',');
                for (int i = 0; i < requestedParts.Length; i++)
                {
                    requestedParts[i] = requestedParts[i].Trim();
                }
                for (int i = 0; i < knownParts.Length; i++)
                {
                    knownParts[i] = knownParts[i].Trim();
                }
                foreach (String part in requestedParts)
                {
                    bool found = false;
                    for (int j = 0; j < knownParts.Length; j++)
                    {
                        if (String.Equals(part, knownParts[j], StringComparison.CurrentCultureIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly result;
            string requestedName, resourceName, key = null;
            Assembly executingAssembly;
            byte[] assemblyData;
            byte[] symbolData;
            bool loadFromFile;
            string simpleName, assemblyPath;
            // The whole lookup and load runs under one lock, so two threads asking for the same
            // assembly load it once and share the cached result.
            lock (EmbeddedAssemblyLoader.loadedAssemblies)
            {
                result = null;
                requestedName = args.Name;
                resourceName = string.Empty;
                foreach (object entry in EmbeddedAssemblyLoader.resourceNames.Keys)
                {
                    key = (string)entry;
                    // The first matching key wins: a cached assembly returns at once, and
                    // otherwise the loop stops with that key's resource name.
                    if (NamesMatch(requestedName, key))
                    {
                        result = (Assembly)EmbeddedAssemblyLoader.loadedAssemblies[key];
                        if (result != null)
                        {
                            return result;
                        }
                        resourceName = (string)EmbeddedAssemblyLoader.resourceNames[key];
                        break;
                    }
                }
                if (resourceName.Length == 0)
                {
                    return null;
                }
                executingAssembly = Assembly.GetExecutingAssembly();
                foreach (String manifestName in executingAssembly.GetManifestResourceNames())
                {
                    if (manifestName == resourceName)
                    {
                        Stream assemblyStream = executingAssembly.GetManifestResourceStream(manifestName);
                        assemblyData = ReadStream(assemblyStream);
                        symbolData = null;
                        try
                        {
                            // Symbols are looked for in a resource named like the assembly
                            // resource plus "#"; resourceName keeps that "#" from here on,
                            // including as the temp folder name below.
                            resourceName = resourceName + "#";
                            foreach (String symbolName in executingAssembly.GetManifestResourceNames())
                            {
                                if (symbolName == resourceName)
                                {
                                    Stream symbolStream = executingAssembly.GetManifestResourceStream(symbolName);
                                    symbolData = ReadStream(symbolStream);
                                }
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                        loadFromFile = false;
                        try
                        {
                            if (symbolData == null)
                            {
                                // Loading from bytes keeps the assembly off disk; if the symbols
                                // are rejected, it is loaded again without them.
                                result = System.Reflection.Assembly.Load(assemblyData);
                            }
                            else
                            {
                                try
                                {
                                    result = System.Reflection.Assembly.Load(assemblyData, symbolData);
                                }
                                catch (System.Exception)
                                {
                                    result = System.Reflection.Assembly.Load(assemblyData);
                                }
                            }
                        }
                        catch (System.IO.FileLoadException)
                        {
                            loadFromFile = true;
                        }
                        catch (BadImageFormatException)
                        {
                            loadFromFile = true;
                        }
                        // Only a FileLoadException or BadImageFormatException from the byte load
                        // leads here: the bytes, and the symbols if any, are written to a temp
                        // folder and loaded by path instead.
                        if (loadFromFile)
                        {
                            simpleName = GetSimpleName(requestedName);
                            assemblyPath = ExtractToTemp(assemblyData, resourceName, simpleName, ".dll");
                            if (symbolData != null)
                            {
                                ExtractToTemp(symbolData, resourceName, simpleName, ".pdb");
                            }
                            result = Assembly.LoadFile(assemblyPath);
                        }
                        EmbeddedAssemblyLoader.loadedAssemblies[key] = result;
                        return result;
                    }
                }
                // The map named a resource the executable does not contain; nothing is cached, so
                // the search repeats on the next request.
                return null;
            }
        }

        private static string GetSimpleName(string assemblyName)
        {
            int commaIndex = assemblyName.IndexOf(',');
            if (commaIndex >= 0)
            {
                assemblyName = assemblyName.Substring(0, commaIndex);
            }
            return assemblyName;
        }

        // Reads the whole resource stream
        private static byte[] ReadStream(Stream stream)
        {
            // Copies from the stream's current position to its end and returns the bytes; the
            // stream itself is left open for the caller to close.
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
