// Stand-in for the engine (UnityEngine): not the real engine; a plain replacement that lets the mod run.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        public int buildIndex { get; internal set; }
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in GameObject.live)
                if (go.scene.handle == handle && go.transform.parent == null) roots.Add(go);
            return roots.ToArray();
        }
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        static Scene active = new Scene { handle = nextHandle++, buildIndex = -1 };
        public static Action<int> SceneBuilder;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static int sceneCountInBuildSettings { get; set; }

        public static Scene GetActiveScene() => active;

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        /// <summary>
        /// Loading is synchronous here: the old root objects are destroyed at once, and
        /// SceneBuilder and sceneLoaded run inside this call. Unity's LoadScene finishes the load
        /// in the next frame.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (GameObject go in GameObject.live.ToArray())
                    if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) Object.Destroy(go);
            active = new Scene { handle = nextHandle++, buildIndex = sceneBuildIndex };
            SceneBuilder?.Invoke(sceneBuildIndex);
            sceneLoaded?.Invoke(active, mode);
        }
    }
}
