using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// Resets the engine stand-in before each test and points the persistent data path at a
    /// temporary folder.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string dataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            EngineHost.Reset();
            UnityEngine.Random.InitState(1);
            EngineHost.PersistentDataPath = dataPath;
        }

        public void Dispose()
        {
            EngineHost.Reset();
            if (Directory.Exists(dataPath))
            {
                Directory.Delete(dataPath, true);
            }
        }

        /// <summary>Lays out a scene as a scene file would and loads it.</summary>
        protected static void Load(Action layout, string sceneName = "Test")
        {
            EngineHost.RegisterScene(sceneName, layout);
            EngineHost.LoadScene(sceneName);
        }

        /// <summary>Adds a component and sets its serialized fields, as a scene file does.</summary>
        protected static T Add<T>(GameObject gameObject, params (string field, object value)[] fields) where T : Component
        {
            T component = gameObject.AddComponent<T>();
            foreach ((string field, object value) in fields)
            {
                EngineHost.Set(component, field, value);
            }

            return component;
        }
    }
}
