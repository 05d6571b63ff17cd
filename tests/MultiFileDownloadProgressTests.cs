/*
 * These tests cover MultiFileDownloadProgress, which turns each file's percent reports into one
 * combined byte count over the grand total and passes it to an IProgress. They check that the
 * latest percent of each file is summed and that reports inside the minimum interval are held
 * back. They also check that ForceReport sends the held value and that the sum stays exact when
 * eight threads report at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace MidaNia.Tests
{
    public class MultiFileDownloadProgressTests
    {
        // Takes the reports as they are passed on, on the caller's thread
        private class Recorder : IProgress<(long downloaded, long total)>
        {
            public readonly List<(long downloaded, long total)> Reports = new List<(long downloaded, long total)>();

            public void Report((long downloaded, long total) value)
            {
                // The lock is needed because the concurrent test may call Report from several
                // threads at once.
                lock (Reports)
                {
                    Reports.Add(value);
                }
            }
        }

        [Fact]
        public void SumsEachFilesLatestPercentOverTheTotal()
        {
            var recorder = new Recorder();
            // TimeSpan.Zero lets every report through, so each Report call adds exactly one entry.
            var multiProgress = new MultiFileDownloadProgress(3000, recorder, TimeSpan.Zero);
            var first = multiProgress.CreateFileProgress(1000);
            var second = multiProgress.CreateFileProgress(2000);

            first.Report(50);
            second.Report(25);
            first.Report(100);

            // 50% of 1000 gives 500. Adding 25% of 2000 gives 500 + 500 = 1000. When the first
            // file reaches 100%, its 500 becomes 1000, so the sum is 1500.
            Assert.Equal(new[] { (500L, 3000L), (1000L, 3000L), (1500L, 3000L) }, recorder.Reports);
        }

        [Fact]
        public void HoldsBackReportsWithinTheIntervalUntilForceReport()
        {
            var recorder = new Recorder();
            var multiProgress = new MultiFileDownloadProgress(1000, recorder, TimeSpan.FromHours(1));
            var file = multiProgress.CreateFileProgress(1000);

            file.Report(10);
            file.Report(60);
            // The first report goes out, but 60 arrives within the hour-long interval and is held
            // back.
            Assert.Equal(new[] { (100L, 1000L) }, recorder.Reports);

            multiProgress.ForceReport();
            // ForceReport sends the current sum whatever the interval: 60% of 1000 gives 600.
            Assert.Equal(new[] { (100L, 1000L), (600L, 1000L) }, recorder.Reports);
        }

        [Fact]
        public void SumStaysRightWhenFilesReportAtOnce()
        {
            var recorder = new Recorder();
            var multiProgress = new MultiFileDownloadProgress(8000, recorder, TimeSpan.FromHours(1));
            var files = Enumerable.Range(0, 8).Select(_ => multiProgress.CreateFileProgress(1000)).ToList();

            var start = new Barrier(files.Count);
            var threads = files.Select(file => new Thread(() =>
            {
                start.SignalAndWait();
                // Each thread climbs 1 to 100 two thousand times, which gives many overlapping
                // updates, and every thread ends at 100%.
                for (int round = 0; round < 2000; round++)
                    for (int percent = 1; percent <= 100; percent++)
                        file.Report(percent);
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            multiProgress.ForceReport();

            // Every file's last percent is 100, so the forced final report must be 8 × 1000 = 8000
            // if no update was lost.
            Assert.Equal((8000L, 8000L), recorder.Reports.Last());
        }
    }
}
