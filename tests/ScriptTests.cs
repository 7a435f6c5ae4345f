/*
 * Covers several scripts on the test engine. It tests the splash screen's scene and skip timing,
 * where RenderEventListener attaches and how it forwards visibility, and how Localize and its
 * targets are wired. It also tests how an SDK wrapper passes events into a Lua table and how
 * StreamingAssets reads entries from a zipped package beside the data path. Components only wake
 * up after Engine.Frame or RunFrames, so the tests advance frames before checking.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Blaze.I18N;
using Blaze.I18N.LocalizeTargets;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Blaze.Tests
{
    public class ScriptTests : EngineTest
    {
        [Fact]
        public void SplashScreenLoadsItsSceneAndBecomesSkippable()
        {
            // Initialize runs before any SplashScreen exists. The instance is only set after the
            // first frame, when the component has started.
            SplashScreen.Initialize();
            // What the splash scene holds.
            var splash = new GameObject("Splash").AddComponent<SplashScreen>();
            splash.Duration = 1;
            Assert.Null(SplashScreen.Instance);

            Engine.Frame();
            Assert.Same(splash, SplashScreen.Instance);
            Assert.True(SceneManager.GetSceneByName(SplashScreen.SceneName).isLoaded);
            Assert.False(splash.IsSkippable);
            // With Duration 1, the test expects the screen to be skippable after 61 more frames.
            Engine.RunFrames(61);
            Assert.True(splash.IsSkippable);

            splash.Dispose();
            Assert.Null(SplashScreen.Instance);
            Assert.False(SceneManager.GetSceneByName(SplashScreen.SceneName).isLoaded);

            var marked = new GameObject("Marked").AddComponent<SplashScreen>();
            marked.Duration = 100;
            Engine.Frame();
            // Duration 100 would not be reached here, but MarkAsSkippable makes the screen
            // skippable at once.
            marked.MarkAsSkippable();
            Assert.True(marked.IsSkippable);
        }

        [Fact]
        public void RenderEventListenerSitsOnTheRendererAndForwardsVisibility()
        {
            var root = new GameObject("Root");
            var child = new GameObject("Mesh");
            child.transform.SetParent(root.transform);
            child.AddComponent<MeshRenderer>();

            // Get attaches the listener to the child that holds the renderer, not to the root it
            // was given. A second call returns the same listener.
            var listener = RenderEventListener.Get(root);
            Assert.Same(child, listener.gameObject);
            Assert.Same(listener, RenderEventListener.Get(root));

            var events = new List<string>();
            listener.BecameVisible.AddListener(() => events.Add("visible"));
            listener.BecameInvisible.AddListener(() => events.Add("invisible"));
            // SendMessage invokes the visibility callbacks directly, so no camera or rendering is
            // needed.
            child.SendMessage("OnBecameVisible");
            child.SendMessage("OnBecameInvisible");
            Assert.Equal(new[] { "visible", "invisible" }, events);
        }

        /// <summary>
        /// Counts how many times DoLocalize is applied, so the test can see how many Localize
        /// components reach it.
        /// </summary>
        private class CountingTarget : LocalizeTarget<Text>
        {
            public int Count;

            public override void DoLocalize(Localize localize) => Count++;
        }

        private class TextDescriptor : LocalizeTargetDescriptor<uGUIText>
        {
            public override bool CanLocalize(Localize localize) => true;
        }

        [Fact]
        public void LocalizeAppliesTheTargetsUnderIt()
        {
            var label = new GameObject("Label");
            var target = label.AddComponent<CountingTarget>();
            // Adding a LocalizeTarget brings a Localize component with it on the same object.
            var localize = label.GetComponent<Localize>();
            Assert.NotNull(localize);
            var nested = new GameObject("Nested");
            nested.transform.SetParent(label.transform);
            var nestedTarget = nested.AddComponent<CountingTarget>();

            Engine.Frame();
            Assert.Equal(1, target.Count);
            // The nested target is under both Localize components.
            Assert.Equal(2, nestedTarget.Count);

            // The target is not valid before the label has its own Text.
            Assert.False(target.IsValid(localize));
            var text = label.AddComponent<Text>();
            target.Target = nested.AddComponent<Text>();
            Assert.True(target.IsValid(localize));
            // The Text assigned from the nested object is not what Target holds; the label's own
            // Text is.
            Assert.Same(text, target.Target);

            // The descriptor creates a uGUIText on the object that holds the Localize component.
            var created = new TextDescriptor().CreateTarget(localize);
            Assert.IsType<uGUIText>(created);
            Assert.Same(label, created.gameObject);

            // Reads the private static flag by reflection to check that the localization manager
            // was set up along the way.
            var initialized = typeof(LocalizationManager).GetField("mIsInitialized", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True((bool)initialized.GetValue(null));
        }

        /// <summary>
        /// Exposes the protected Config and records the value it had when OnInit ran.
        /// </summary>
        private class TestSdk : SdkWrapperBase
        {
            public XLua.LuaTable InitConfig;

            protected override string ProviderName => "test";

            public XLua.LuaTable CurrentConfig => Config;

            protected override void OnInit() => InitConfig = Config;
        }

        [Fact]
        public void SdkWrapperSendsEventsToLuaOnTheMainThread()
        {
            using var lua = new NLua.Lua();
            // The Lua side keeps a list of calls and an sdk table with a config and a
            // from_sdk_wrapper callback. The callback appends "provider/event/arg" for each call.
            lua.DoString("calls = {} sdk = { config = { app = 'demo' }, from_sdk_wrapper = function(p, e, a) calls[#calls + 1] = p .. '/' .. e .. '/' .. a end }");
            var wrapper = new GameObject("Sdk").AddComponent<TestSdk>();
            wrapper.Init(new XLua.LuaTable((NLua.LuaTable)lua["sdk"]));
            Assert.Equal("demo", wrapper.InitConfig.Get<string>("app"));

            // SendToGame runs on a worker thread. Nothing reaches Lua until the next frame
            // delivers the event on the main thread.
            Task.Run(() => wrapper.SendToGame("login", "ok")).Wait();
            var calls = (NLua.LuaTable)lua["calls"];
            Assert.Empty(calls.Values);
            Engine.Frame();
            Assert.Equal(new object[] { "test/login/ok" }, calls.Values.Cast<object>());

            var errors = new List<string>();
            Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Error) errors.Add(message); };
            Application.logMessageReceived += onLog;
            // This table has no from_sdk_wrapper callback. Init logs exactly one error and leaves
            // Config null.
            lua.DoString("bare = { config = {} }");
            var bare = new GameObject("Bare").AddComponent<TestSdk>();
            bare.Init(new XLua.LuaTable((NLua.LuaTable)lua["bare"]));
            Application.logMessageReceived -= onLog;
            Assert.Single(errors);
            Assert.Null(bare.CurrentConfig);
        }

        [Fact]
        public void StreamingAssetsReadsTheEntriesUnderAssets()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            using (var zip = ZipFile.Open(folder + "/base.apk", ZipArchiveMode.Create))
            {
                foreach (var name in new[] { "assets/config.txt", "assets/ui/logo.bin", "lib/native.so" })
                {
                    using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                    writer.Write("content of " + name);
                }
            }
            // The data path points to a "Data" folder beside base.apk, and StreamingAssets finds
            // the zip from there.
            Application.dataPath = folder + "/Data";

            Assert.True(StreamingAssets.Exists("ui/logo.bin"));
            Assert.Equal("content of assets/config.txt", Encoding.UTF8.GetString(StreamingAssets.Load("config.txt")));
            // Only entries under "assets/" are visible, and names are given relative to that
            // folder.
            Assert.False(StreamingAssets.Exists("lib/native.so"));
            Assert.Null(StreamingAssets.Load("missing.txt"));
        }
    }
}
