using Blaze;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine stand-in is one process-wide world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blaze.Tests
{
    /// <summary>Loads the scripts once, then starts each test in a fresh single scene.</summary>
    public abstract class EngineTest
    {
        protected EngineTest()
        {
            Engine.Load(typeof(CoroutineManager).Assembly);
            SceneManager.LoadScene("Test");
            Engine.Frame();
        }
    }
}
