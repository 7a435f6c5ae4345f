/*
 * Drives the asset loaders through the test engine, in both sync and async mode where a loader
 * supports them. Loaders come from AssetLoaderPool.Get, keyed by a URI, and go back with Put. The
 * tests check that Put unloads bundles and scenes, and that a loader put back while still waiting
 * never completes. Web loaders fetch from a TestServer on loopback. Run pumps frames until a
 * condition holds and fails the test if Engine.RunUntil gives up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Blaze.Loaders;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Blaze.Tests
{
    public class LoaderTests : EngineTest, IDisposable
    {
        private static readonly LoadAssetMode[] Modes = { LoadAssetMode.Sync, LoadAssetMode.Async };
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp folder. The
        /// constructor points the Application paths into it and Dispose deletes it.
        /// </summary>
        private readonly string mDir = Directory.CreateTempSubdirectory().FullName;

        public LoaderTests()
        {
            Application.persistentDataPath = Dir("persistent");
            Application.streamingAssetsPath = Dir("streaming");
            Application.temporaryCachePath = Dir("cache");
        }

        public void Dispose() => Directory.Delete(mDir, true);

        /// <summary>
        /// Directory.CreateDirectory succeeds when the folder already exists, so calling Dir twice
        /// with the same name returns the same path.
        /// </summary>
        private string Dir(string name) => Directory.CreateDirectory(Path.Combine(mDir, name)).FullName;

        /// <summary>
        /// Writes the file into the shared "www" folder and starts a server rooted there. The
        /// caller owns the server and must dispose it.
        /// </summary>
        private TestServer Serve(string file, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(Dir("www"), file), bytes);
            return new TestServer(Dir("www"));
        }

        /// <summary>
        /// CallerFilePath fills in the path of this source file at compile time. The sample image
        /// is therefore found relative to the tests folder, whatever the working directory is.
        /// </summary>
        private static byte[] Png([CallerFilePath] string self = "") =>
            File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(self), "../examples/BlurExample/sample.png"));

        private static void Run(Func<bool> done) => Assert.True(Engine.RunUntil(done, 20));

        private static T Start<T>(T loader, LoadAssetMode mode) where T : AssetLoaderBase
        {
            loader.Mode = mode;
            loader.Start();
            // Start checks that a sync loader finishes inside Start, while an async one is still
            // pending when Start returns.
            Assert.Equal(mode == LoadAssetMode.Sync, loader.IsDone);
            return loader;
        }

        [Fact]
        public void MemoryBundleLoadsSyncAndAsyncAndUnloads()
        {
            foreach (var mode in Modes)
            {
                var loader = Start(AssetLoaderPool.Get<MemoryAssetBundleLoader>("m").SetBytes(new byte[] { 1, 2 }), mode);
                var progress = new List<float>();
                Run(() => { progress.Add(loader.Progress); return loader.IsDone; });
                // Only async mode reports a progress strictly between 0 and 1. A sync loader is
                // already done at the first sample.
                Assert.Equal(mode == LoadAssetMode.Async, progress.Any(p => p > 0 && p < 1));
                var bundle = loader.AssetBundle;
                Assert.True(loader.IsOk && bundle != null);
                AssetLoaderPool.Put(loader);
                // Put disposes the loader and unloads its bundle. The bundle reference then
                // compares equal to null through Unity's object equality.
                Assert.True(loader.IsDisposed && bundle == null);
            }

            // This loader is put back after one frame of waiting. Ten further frames pass and it
            // still isn't done, so the pending load was dropped.
            var waiting = AssetLoaderPool.Get<MemoryAssetBundleLoader>("m").SetBytes(new byte[] { 1 }).AsAsync().FluentStart();
            Engine.Frame();
            AssetLoaderPool.Put(waiting);
            Engine.RunFrames(10);
            Assert.False(waiting.IsDone);
        }

        [Fact]
        public void StreamBundleLoadsAndDisposeStopsTheWait()
        {
            foreach (var mode in Modes)
            {
                var loader = Start(AssetLoaderPool.Get<StreamAssetBundleLoader>("s").SetStream(new MemoryStream(new byte[] { 1 })), mode);
                Run(() => loader.IsDone);
                var bundle = loader.AssetBundle;
                Assert.True(loader.IsOk && bundle != null);
                AssetLoaderPool.Put(loader);
                Assert.True(bundle == null);
            }

            var waiting = AssetLoaderPool.Get<StreamAssetBundleLoader>("s").SetStream(new MemoryStream(new byte[] { 1 })).AsAsync().FluentStart();
            Engine.Frame();
            AssetLoaderPool.Put(waiting);
            Engine.RunFrames(10);
            Assert.False(waiting.IsDone);
        }

        [Fact]
        public void SceneLoadsFromBundleAndPutUnloadsBoth()
        {
            File.WriteAllBytes(Path.Combine(Application.streamingAssetsPath, "level"), new byte[] { 1 });
            foreach (var mode in Modes)
            {
                // Async runs load the scene as single and sync runs load it additively. Only
                // single mode unloads the "Test" scene, as the next assertion expects.
                var single = mode == LoadAssetMode.Async;
                var loader = AssetLoaderPool.Get<SceneLoader>("level:Level");
                if (single) loader.AsSingle(); else loader.AsAdditive();
                Start(loader, mode);
                Run(() => loader.IsDone && SceneManager.GetSceneByName("Level").isLoaded);
                Assert.Equal(1f, loader.Progress);
                Assert.Equal("Level", ((Scene)loader.Result).name);
                Assert.Equal(single, !SceneManager.GetSceneByName("Test").isLoaded);

                // Getting the "level" bundle loader and putting it back at once leaves the bundle
                // loaded while the scene loader still uses it. Only putting back the scene loader
                // disposes it.
                var bundleLoader = AssetLoaderPool.Get<AssetBundleLoader>("level");
                AssetLoaderPool.Put(bundleLoader);
                Assert.True(bundleLoader.AssetBundle != null);
                AssetLoaderPool.Put(loader);
                Assert.False(SceneManager.GetSceneByName("Level").IsValid());
                Assert.True(bundleLoader.IsDisposed && bundleLoader.AssetBundle == null);
            }

            // A missing bundle fails the scene; put back early or after a failure, the bundle loader goes back too.
            var exceptions = new List<string>();
            // Collects any exception logged while scene loaders are put back. The test expects
            // none, whether the put comes early or after a failure.
            Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
            Application.logMessageReceived += onLog;
            foreach (var uri in new[] { "none:Level", "level:Level" })
            {
                var loader = AssetLoaderPool.Get<SceneLoader>(uri).AsAsync().FluentStart();
                Engine.Frame();
                // The bundle name is the part of the URI before the colon. "none" is a bundle that
                // does not exist; "level" is the one written above.
                var bundleLoader = AssetLoaderPool.Get<AssetBundleLoader>(uri.Split(':')[0]);
                AssetLoaderPool.Put(bundleLoader);
                // With the missing bundle, the scene loader is put back only after it has failed.
                // With "level", it is put back one frame in, while still waiting.
                if (uri.StartsWith("none")) Run(() => loader.IsDone);
                AssetLoaderPool.Put(loader);
                Engine.RunFrames(10);
                Assert.True(bundleLoader.IsDisposed && !SceneManager.GetSceneByName("Level").IsValid());
                // Only the failed load ends done with an error. The loader put back early never
                // completes.
                Assert.Equal(uri.StartsWith("none"), loader.IsDone && loader.Error != null);
            }
            Application.logMessageReceived -= onLog;
            Assert.Empty(exceptions);
        }

        [Fact]
        public void WebRequestLoaderDownloadsOnePerFrameAndRetries()
        {
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "p.txt"), "persistent");
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "s.txt"), "streaming");
            using var server = Serve("w.txt", Encoding.UTF8.GetBytes("web"));
            // The relative names "p.txt" and "s.txt" resolve to the persistent and streaming
            // folders, as the expected contents below show.
            var loaders = new[] { server.Url + "/w.txt", "p.txt", "s.txt" }
                .Select(uri => AssetLoaderPool.Get<UnityWebRequestLoader>(uri).FluentStart()).ToArray();
            // One request starts per frame: after frame i, exactly i loaders hold a
            // UnityWebRequest.
            for (var i = 1; i <= 3; i++)
            {
                Engine.Frame();
                Assert.Equal(i, loaders.Count(l => l.UnityWebRequest != null));
            }
            Run(() => loaders.All(l => l.IsDone));
            Assert.Equal(new[] { "web", "persistent", "streaming" }, loaders.Select(l => Encoding.UTF8.GetString(l.Bytes)));

            // Each wait runs from a failed try (its request dropped) until the next request starts.
            var waits = new List<float>();
            // failedAt is 0 before the first request and -1 while a request is live. It holds
            // Time.time once that request is dropped, and the next live request records the gap as
            // a wait.
            float failedAt = 0;
            var failing = AssetLoaderPool.Get<UnityWebRequestLoader>(server.Url + "/none").FluentStart();
            Run(() =>
            {
                if (failing.UnityWebRequest == null && failedAt < 0) failedAt = Time.time;
                if (failing.UnityWebRequest != null && failedAt > 0) waits.Add(Time.time - failedAt);
                if (failing.UnityWebRequest != null) failedAt = -1;
                return failing.IsDone;
            });
            // Four tries against the missing path give waits of 1, 2 and 3 seconds before the
            // loader reports failure.
            Assert.Equal(new[] { 1, 2, 3 }, waits.Select(w => (int)Math.Round(w)));
            Assert.Equal(4, server.Requests.Count(r => r == "/none"));
            Assert.True(!failing.IsOk && failing.Error != null);
        }

        [Fact]
        public void TextureLoaderDecodesPng()
        {
            using var server = Serve("p.png", Png());
            var loader = AssetLoaderPool.Get<UnityWebRequestTextureLoader>(server.Url + "/p.png").FluentStart();
            Run(() => loader.IsDone);
            // The sample image is 64 by 48 pixels.
            Assert.Equal((64, 48), (loader.Texture2D.width, loader.Texture2D.height));
        }

        [Fact]
        public void WebImageDownloadsThenReadsItsCache()
        {
            var server = Serve("p.png", Png());
            // The "?x" query makes a separate URL, so its cache file name differs from the plain
            // one.
            string url = server.Url + "/p.png", uncached = url + "?x", missing = server.Url + "/none.png";
            LoadImage(url, LoadAssetMode.Async, true);
            Assert.True(File.Exists(CacheFile(url)));
            // With caching turned off, the download still succeeds but no cache file is written.
            LoadImage(uncached, LoadAssetMode.Async, true, false);
            Assert.False(File.Exists(CacheFile(uncached)));
            var failed = LoadImage(missing, LoadAssetMode.Async, false);
            Assert.True(failed.Error != null && !File.Exists(CacheFile(missing)));
            // Once the server is stopped, these loads can only succeed from the cache file written
            // by the first load.
            server.Dispose();
            foreach (var mode in Modes)
            {
                LoadImage(url, mode, true);
            }
        }

        private static WebImageLoader LoadImage(string url, LoadAssetMode mode, bool ok, bool cache = true)
        {
            var loader = Start(AssetLoaderPool.Get<WebImageLoader>(url).SetCache(cache), mode);
            Run(() => loader.IsDone);
            Assert.Equal(ok, loader.IsOk);
            Assert.Equal(ok, loader.Sprite != null);
            if (ok) Assert.Equal((64, 48), (loader.Texture2D.width, loader.Texture2D.height));
            AssetLoaderPool.Put(loader);
            return loader;
        }

        /// <summary>
        /// Builds the cache path the tests expect: the lowercase hex MD5 of the URL's ASCII bytes,
        /// under "webimage" in the temporary cache folder.
        /// </summary>
        private static string CacheFile(string url) => Path.Combine(Application.temporaryCachePath, "webimage",
            Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(url))).ToLowerInvariant());
    }
}
