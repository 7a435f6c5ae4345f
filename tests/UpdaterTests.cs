/*
 * Tests Updater against a TestServer that serves a bfs layout written by each test. Each object is
 * stored under its lowercase SHA-1. An index object lists "sha1 size" lines, and indexes/<name>
 * holds that index's hash. Updaters run on their own threads, so the tests poll their State with
 * waitFor, which gives up after 30 s. Dispose stops the server and deletes the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Blaze.FileSystems;
using Xunit;
using S = Blaze.FileSystems.Updater.Statement;

namespace Blaze.Tests
{
    /// <summary>Each test serves a resource folder it writes, and leaves no updater running.</summary>
    public class UpdaterTests : IDisposable
    {
        private readonly string mDir = Path.Combine(Path.GetTempPath(), "blaze-updater-" + Guid.NewGuid().ToString("N"));
        private readonly TestServer mServer;
        private readonly FileSystem mFs;

        public UpdaterTests()
        {
            Directory.CreateDirectory(mDir + "/site/bfs");
            mServer = new TestServer(mDir + "/site");
            mFs = new FileSystem(mDir + "/local");
        }

        public void Dispose()
        {
            mServer.Dispose();
            Directory.Delete(mDir, true);
        }

        [Fact]
        public void FetchesIndexesWaitsForConfirmAndDownloadsWhatIsMissing()
        {
            // Only b is present locally. a (300000), shared (100000, counted once) and c (400000)
            // sum to the 800000 bytes to fetch.
            byte[] a = bytes(300000, 1), b = bytes(200000, 2), shared = bytes(100000, 3), c = bytes(400000, 4);
            index("ui", a, b, shared);
            index("sound", shared, c);
            // b is here already: a, shared (once) and c are missing.
            write(mFs.Root + "/objects/" + sha1(b), b);
            var u = updater(mFs, "ui", "sound");
            u.MaxParallel = 1;
            u.Start();
            // Pending means the indexes are fetched and the updater is waiting for Confirm before
            // downloading any object.
            waitFor(() => u.State == S.Pending);
            // A short pause gives any early object request time to reach the server log.
            Thread.Sleep(100);
            Assert.StartsWith("State:Pending", u.Dump());
            Assert.Equal(800000, u.GetStatistics().TotalSize);
            Assert.DoesNotContain(mServer.Requests, r => r.StartsWith("/bfs/objects/" + sha1(a)));

            u.Confirm();
            var temp = mFs.GetTempPath("worker") + "/bfs/objects";
            var most = 0;
            // Samples the worker's temp folder on each poll to find the most files it held at
            // once.
            waitFor(() => u.IsDone, () => most = Math.Max(most, Directory.Exists(temp) ? Directory.GetFiles(temp).Length : 0));
            Assert.Equal(S.Success, u.State);
            // With MaxParallel set to 1, at most one download is in flight, so at most one temp
            // file exists at a time.
            Assert.InRange(most, 0, 1);
            foreach (var o in new[] { a, b, shared, c })
            {
                Assert.Equal(o, File.ReadAllBytes(mFs.Root + "/objects/" + sha1(o)));
            }
            Assert.Equal(800000, u.GetStatistics().DownloadedSize);
            Assert.Contains("State:Success", u.Dump());
            Assert.Contains("800000/800000", u.Dump());

            var requests = mServer.Requests.Count;
            var again = updater(mFs, "ui", "sound");
            // With every object already present, a second updater succeeds without any new request
            // and has nothing to fetch.
            Assert.Equal(S.Success, run(again));
            Assert.Equal(requests, mServer.Requests.Count);
            Assert.Equal(0, again.GetStatistics().TotalSize);
        }

        [Fact]
        public void SilentSkipsConfirmAndStrictModeFailsOnAChangedObject()
        {
            var a = bytes(1000, 1);
            index("ui", a, bytes(2000, 2));
            Assert.Equal(S.Success, run(silent(mFs, "ui")));
            // Same size, other bytes: only a strict run looks inside.
            write(mFs.Root + "/objects/" + sha1(a), bytes(1000, 9));
            Assert.Equal(S.Success, run(silent(mFs, "ui")));
            var strict = silent(mFs, "ui");
            strict.StrictMode = true;
            // Strict mode hashes the local copy, finds the mismatch and fails.
            Assert.Equal(S.Fail, run(strict));
        }

        [Fact]
        public void AnObjectTheServerLacksEndsInFail()
        {
            var a = bytes(1000, 1);
            index("ui", a, bytes(500, 2));
            File.Delete(mDir + "/site/bfs/objects/" + sha1(a));
            // A worker fetching the missing object directly. The second Run, made while the first
            // is pending, returns a task for the same download.
            var worker = mFs.GetWorker("objects/" + sha1(a));
            worker.ResServer = mServer.Url;
            worker.Run();
            var second = worker.Run();
            // The worker retries after 1, 2 and 3 s, then gives up.
            Assert.Equal(S.Fail, run(silent(mFs, "ui")));
            // The other object from the index is still downloaded and passes the check.
            Assert.True(mFs.CheckObject(sha1(bytes(500, 2)), true));
            // A caller that waited on the failed download fails too.
            waitFor(() => second.IsCompleted);
            Assert.True(second.IsFaulted);
        }

        [Fact]
        public void AThirdUpdaterWaitsInTheQueueAndStartsWhenOneEnds()
        {
            index("ui", bytes(1000, 1));
            var u = Enumerable.Range(0, 5).Select(i => updater(new FileSystem(mDir + "/q" + i), "ui")).ToArray();
            // The three later updaters are silent, so they never wait for Confirm.
            u[2].Silent = u[3].Silent = u[4].Silent = true;
            u[0].Start();
            u[1].Start();
            waitFor(() => u[0].State == S.Pending && u[1].State == S.Pending);
            u[2].Start();
            u[3].Start();
            u[4].Start();
            // With u[0] and u[1] both pending, u[2] has to wait in the queue.
            Assert.Equal(S.Queued, u[2].State);
            u[3].Stop();
            Assert.Equal(S.QueuedStop, u[3].State);
            // Started again, it keeps its one place in the queue.
            u[3].Start();
            Assert.Equal(S.Queued, u[3].State);
            // Start on an updater that is already queued throws.
            Assert.Throws<InvalidOperationException>(() => u[3].Start());
            u[4].Stop();

            // A Stop while waiting for Confirm frees the slot.
            u[0].Stop();
            waitFor(() => u[2].IsDone);
            Assert.Equal(S.Success, u[2].State);
            u[1].Confirm();
            waitFor(() => u[1].IsDone && u[3].IsDone);
            // Stopped while queued, u[4] is dropped from the queue and never runs.
            waitFor(() => u[4].State == S.Idle);
            // u[4] never ran, so its file system folder was never created.
            Assert.False(Directory.Exists(mDir + "/q4"));
        }

        private Updater updater(FileSystem fs, params string[] names)
        {
            var u = new Updater(fs) { ResServer = mServer.Url };
            foreach (var name in names)
            {
                u.Add(name);
            }
            return u;
        }

        private Updater silent(FileSystem fs, string name)
        {
            var u = updater(fs, name);
            u.Silent = true;
            return u;
        }

        private static S run(Updater u)
        {
            u.Start();
            waitFor(() => u.IsDone);
            return u.State;
        }

        /// <summary>
        /// Polls every 2 ms and fails the test after 30 s. The optional action runs between checks.
        /// </summary>
        private static void waitFor(Func<bool> done, Action each = null)
        {
            var end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                each?.Invoke();
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// The bytes are (i * 7 + seed) mod 256, so buffers of the same size but different seeds
        /// hash differently.
        /// </summary>
        private static byte[] bytes(int size, int seed) => Enumerable.Range(0, size).Select(i => (byte)(i * 7 + seed)).ToArray();

        private static string sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

        private static void write(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        // Serves the objects and an index of them.
        private void index(string name, params byte[][] objects)
        {
            foreach (var o in objects)
            {
                write(mDir + "/site/bfs/objects/" + sha1(o), o);
            }
            // The index body has one "sha1 size" line per object.
            var body = Encoding.UTF8.GetBytes(string.Concat(objects.Select(o => sha1(o) + " " + o.Length + "\n")));
            write(mDir + "/site/bfs/objects/" + sha1(body), body);
            // The pointer file under indexes holds only the index object's hash.
            var pointer = Encoding.UTF8.GetBytes(sha1(body) + "\n");
            write(mDir + "/site/bfs/indexes/" + name, pointer);
        }
    }
}
