// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): objects, components,
// asset bundles and coroutines, only as far as the plugin, the example and the tests use them.
// An asset bundle is a JSON file: an array of assets, each with "$type" (the full type name) and
// its fields; "$id"/"$ref" link assets within one file. A file that is no such JSON is no bundle.
// EngineLoop is the stand-in's own frame loop, which the engine runs by itself in the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        public static T Instantiate<T>(T original) where T : Object
        {
            var clone = (T)original.MemberwiseClone();
            if (clone is GameObject go)
                go.CloneComponents();
            return clone;
        }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        [JsonProperty] private List<Component> components = new();

        public GameObject() { }
        public GameObject(string name) { this.name = name; }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type)!;
            components.Add(component);
            component.gameObject = this;
            component.Send("Awake");
            return component;
        }

        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        internal void CloneComponents()
        {
            components = components.Select(c => Instantiate(c)).ToList();
            AdoptComponents(default);
            components.ForEach(c => c.Send("Awake"));
            components.ForEach(c => c.Send("Start"));
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void AdoptComponents(System.Runtime.Serialization.StreamingContext _) => components.ForEach(c => c.gameObject = this);
    }

    public class Component : Object
    {
        [JsonIgnore] public GameObject gameObject = null!;

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    /// <summary>Finishes on the frame after it starts.</summary>
    public class AsyncOperation
    {
        private readonly int _doneFrame = EngineLoop.Frame + 1;
        public bool isDone => EngineLoop.Frame >= _doneFrame;
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal string Path = "";
        public AssetBundle? assetBundle => AssetBundle.LoadFromFile(Path);
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object[] allAssets { get; internal set; } = Array.Empty<Object>();
    }

    public class AssetBundle : Object
    {
        private static readonly JsonSerializerSettings Settings = new() { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new TypeByName() };
        private Object[]? _assets;

#nullable disable annotations // null when the file is no bundle, as in Unity's unannotated API
        public static AssetBundle LoadFromFile(string path)
#nullable restore annotations
        {
            try
            {
                return new AssetBundle { name = System.IO.Path.GetFileName(path), _assets = JsonConvert.DeserializeObject<Object[]>(File.ReadAllText(path), Settings) };
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                return null;
            }
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new() { Path = path };

        public Object[] LoadAllAssets() => _assets ?? Array.Empty<Object>();
        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets().OfType<T>().ToArray();
        public AssetBundleRequest LoadAllAssetsAsync() => new() { allAssets = LoadAllAssets() };

        public void Unload(bool unloadAllLoadedObjects) => _assets = null;

        private class TypeByName : DefaultSerializationBinder
        {
            public override Type BindToType(string? assemblyName, string typeName) =>
                AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null) ?? base.BindToType(assemblyName, typeName);
        }
    }

    /// <summary>
    /// The stand-in's frame loop: each Step is one frame, in which every running coroutine goes on
    /// until it waits. Yielding null waits a frame, an AsyncOperation until it is done, a
    /// CustomYieldInstruction while it keeps waiting, and an IEnumerator runs nested.
    /// </summary>
    public static class EngineLoop
    {
        public static int Frame { get; private set; }
        private static readonly List<Routine> Routines = new();

        public static void StartCoroutine(IEnumerator routine) => Routines.Add(new Routine(routine));

        /// <summary>Runs one frame; true while a coroutine is still running.</summary>
        private static bool Step()
        {
            Frame++;
            foreach (Routine routine in Routines.ToArray())
            {
                if (!routine.Resume())
                    Routines.Remove(routine);
            }
            return Routines.Count > 0;
        }

        /// <summary>Steps frames until no coroutine runs; false when some still run after maxFrames.</summary>
        public static bool RunUntilIdle(int maxFrames = 1000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (!Step())
                    return true;
            }
            return false;
        }

        private sealed class Routine
        {
            private readonly Stack<IEnumerator> _stack = new();
            private object? _wait;

            public Routine(IEnumerator routine) => _stack.Push(routine);

            /// <summary>Goes on until the routine waits (true) or has ended (false).</summary>
            public bool Resume()
            {
                if (_wait is AsyncOperation { isDone: false } or CustomYieldInstruction { keepWaiting: true })
                    return true;
                try
                {
                    while (_stack.Count > 0)
                    {
                        if (!_stack.Peek().MoveNext())
                        {
                            _stack.Pop();
                            continue;
                        }
                        _wait = _stack.Peek().Current;
                        if (_wait is IEnumerator nested)
                            _stack.Push(nested);
                        else
                            return true;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"[Error  :     Unity] Coroutine stopped: {e}");
                }
                return false;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new() { name = "MainMenu3" };

        public static Scene GetActiveScene() => _active;
        public static void LoadScene(string sceneName) => _active = new Scene { name = sceneName };
    }
}
