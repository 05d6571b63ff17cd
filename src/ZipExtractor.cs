/*
 * Defines an event-args type that carries one extraction progress report: a percentage, the bytes
 * extracted so far, the total bytes and the name of the current file. The enclosing class itself
 * has only an empty constructor.
 */
using System;

using System.Security.Cryptography;
using System.IO.Compression;

namespace MidaNia
{
    internal class ZipExtractor
    {
        public ZipExtractor()
        {
        }

        public class ZipProgressEventArgs : EventArgs
        {
            public ZipProgressEventArgs(double progress, long extracted, long total, string file)
            {
                ProgressPercentage = progress;
                BytesExtracted = extracted;
                TotalBytes = total;
                CurrentFile = file;
            }

            public double ProgressPercentage { get; }
            public long BytesExtracted { get; }
            public long TotalBytes { get; }
            public string CurrentFile { get; }
        }
    }
}
