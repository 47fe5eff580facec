// Stand-in for UnityEngine.SceneManagement: loaded scenes, each holding its root objects. The
// host loads scenes; the example and tests create them through SceneManager.CreateScene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly Loaded data;
        internal Scene(Loaded data) { this.data = data; }
        internal List<GameObject> Roots => data?.Roots ?? new List<GameObject>();

        public string name => data?.Name;
        public int handle => data?.Handle ?? 0;
        public bool isLoaded => data is { Unloaded: false };
        public bool IsValid() { return data is not null; }
        public GameObject[] GetRootGameObjects() { return Roots.Where(root => root).ToArray(); }

        internal sealed class Loaded(string name, int handle)
        {
            public readonly string Name = name;
            public readonly int Handle = handle;
            public readonly List<GameObject> Roots = new();
            public bool Unloaded;
        }
    }

    public static class SceneManager
    {
        private static int lastHandle = 1;
        private static readonly List<Scene.Loaded> scenes = new() { new("Untitled", lastHandle) };
        private static Scene.Loaded active = scenes[0];
        internal static readonly Scene DontDestroyOnLoadScene = new(new("DontDestroyOnLoad", -1));

        public static int sceneCount => scenes.Count;
        public static Scene GetSceneAt(int index) { return new Scene(scenes[index]); }
        public static Scene GetActiveScene() { return new Scene(active); }

        /// <summary>Adds an empty loaded scene and makes it the active one; no handle is given twice.</summary>
        public static Scene CreateScene(string name)
        {
            var scene = new Scene.Loaded(name, ++lastHandle);
            scenes.Add(scene);
            active = scene;
            return new Scene(scene);
        }

        /// <summary>Unloads a scene and destroys what it holds; the first loaded scene left
        /// becomes active.</summary>
        public static void UnloadScene(Scene scene)
        {
            var loaded = scenes.FirstOrDefault(item => item.Handle == scene.handle);
            if (loaded is null) return;
            foreach (var root in loaded.Roots.ToArray()) Object.Destroy(root);
            loaded.Unloaded = true;
            scenes.Remove(loaded);
            if (scenes.Count == 0) scenes.Add(new("Untitled", ++lastHandle));
            if (active == loaded) active = scenes[0];
        }
    }
}
