// Stand-in for the Unity engine: UnityEngine.SceneManagement (scenes by name; loading makes an empty scene).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle => m_Handle;

        internal SceneManager.SceneData Data => SceneManager.Find(m_Handle);

        public string name => Data?.name;
        public string path => Data?.path;
        public int buildIndex => Data != null ? Data.buildIndex : -1;
        public bool isLoaded => Data != null && Data.isLoaded;

        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            if (Data == null) return roots.ToArray();
            foreach (GameObject go in GameObject.s_All)
            {
                if (!go.m_Destroyed && !go.m_IsPrefab && go.transform.parent == null && go.m_SceneHandle == m_Handle) roots.Add(go);
            }
            return roots.ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
        {
            List<string> scenes = SceneManager.s_BuildScenes;
            return buildIndex >= 0 && buildIndex < scenes.Count ? scenes[buildIndex] : string.Empty;
        }
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            internal int handle;
            internal string name;
            internal string path;
            internal int buildIndex;
            internal bool isLoaded;
        }

        /// <summary>
        /// Unlike Unity, which starts in the scene at build index 0, play begins in an empty scene
        /// with this name, made on first use by whichever query runs first.
        /// </summary>
        const string InitialSceneName = "Boot";

        // Loaded (or loading) scenes, in load order; the DontDestroyOnLoad scene is kept apart.
        static readonly List<SceneData> s_Scenes = new List<SceneData>();
        static SceneData s_DontDestroyOnLoad;
        static int s_ActiveHandle;
        static int s_NextHandle = 1;
        static readonly List<Action> s_Pending = new List<Action>();

        internal static readonly List<string> s_BuildScenes = new List<string>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// The scenes "in the build settings", by name or path, set by the host. While none are set,
        /// every scene name counts as loadable.
        /// </summary>
        public static void SetBuildScenes(params string[] scenePaths)
        {
            s_BuildScenes.Clear();
            s_BuildScenes.AddRange(scenePaths);
        }

        internal static bool IsInBuild(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return false;
            if (s_BuildScenes.Count == 0) return true;
            return BuildIndexOf(nameOrPath) >= 0;
        }

        static int BuildIndexOf(string nameOrPath)
        {
            for (int i = 0; i < s_BuildScenes.Count; i++)
            {
                string entry = s_BuildScenes[i];
                if (entry == nameOrPath || Path.GetFileNameWithoutExtension(entry) == nameOrPath) return i;
            }
            return -1;
        }

        public static int sceneCountInBuildSettings => s_BuildScenes.Count;

        static void EnsureInitialScene()
        {
            if (s_Scenes.Count > 0 || s_ActiveHandle != 0) return;
            SceneData initial = NewScene(InitialSceneName);
            initial.isLoaded = true;
            s_ActiveHandle = initial.handle;
        }

        static SceneData NewScene(string nameOrPath)
        {
            string sceneName = Path.GetFileNameWithoutExtension(nameOrPath);
            // A bare name gets an invented path under Assets/Scenes, whereas Unity reports the
            // scene asset's real path.
            SceneData data = new SceneData
            {
                handle = s_NextHandle++,
                name = sceneName,
                path = nameOrPath.Contains("/") ? nameOrPath : "Assets/Scenes/" + sceneName + ".unity",
                buildIndex = BuildIndexOf(nameOrPath)
            };
            s_Scenes.Add(data);
            return data;
        }

        internal static SceneData Find(int handle)
        {
            if (handle == 0) return null;
            if (s_DontDestroyOnLoad != null && s_DontDestroyOnLoad.handle == handle) return s_DontDestroyOnLoad;
            foreach (SceneData data in s_Scenes)
            {
                if (data.handle == handle) return data;
            }
            return null;
        }

        internal static int ActiveSceneHandle
        {
            get
            {
                EnsureInitialScene();
                return s_ActiveHandle;
            }
        }

        internal static int DontDestroyOnLoadHandle
        {
            get
            {
                if (s_DontDestroyOnLoad == null)
                {
                    s_DontDestroyOnLoad = new SceneData
                    {
                        handle = s_NextHandle++,
                        name = "DontDestroyOnLoad",
                        path = "DontDestroyOnLoad",
                        buildIndex = -1,
                        isLoaded = true
                    };
                }
                return s_DontDestroyOnLoad.handle;
            }
        }

        public static int sceneCount
        {
            get
            {
                EnsureInitialScene();
                return s_Scenes.Count;
            }
        }

        public static Scene GetActiveScene() => new Scene(ActiveSceneHandle);

        public static bool SetActiveScene(Scene scene)
        {
            SceneData data = Find(scene.handle);
            if (data == null || !data.isLoaded || data == s_DontDestroyOnLoad) return false;
            SetActive(data.handle);
            return true;
        }

        static void SetActive(int handle)
        {
            int previous = s_ActiveHandle;
            if (previous == handle) return;
            s_ActiveHandle = handle;
            Raise(() => activeSceneChanged?.Invoke(new Scene(previous), new Scene(handle)));
        }

        public static Scene GetSceneAt(int index)
        {
            EnsureInitialScene();
            if (index < 0 || index >= s_Scenes.Count) throw new ArgumentException("The scene index is out of range.");
            return new Scene(s_Scenes[index].handle);
        }

        public static Scene GetSceneByName(string name)
        {
            EnsureInitialScene();
            foreach (SceneData data in s_Scenes)
            {
                if (data.name == name || data.path == name) return new Scene(data.handle);
            }
            return default;
        }

        public static Scene GetSceneByPath(string scenePath)
        {
            EnsureInitialScene();
            foreach (SceneData data in s_Scenes)
            {
                if (data.path == scenePath || data.name == scenePath) return new Scene(data.handle);
            }
            return default;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData data = Find(scene.handle);
            if (go == null || data == null || !data.isLoaded) throw new ArgumentException("Scene to move to is invalid or not loaded.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene.");
            go.MoveToScene(data.handle);
        }

        /// <summary>A new empty loaded scene, at once (no sceneLoaded event, as in Unity).</summary>
        public static Scene CreateScene(string sceneName)
        {
            EnsureInitialScene();
            SceneData data = NewScene(sceneName);
            data.isLoaded = true;
            return new Scene(data.handle);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            LoadSceneAsync(sceneName, mode);
        }

        /// <summary>Makes an empty scene of that name; it finishes loading at the start of the next frame.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            EnsureInitialScene();
            if (string.IsNullOrEmpty(sceneName) || !IsInBuild(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            SceneData data = NewScene(sceneName);
            AsyncOperation operation = new AsyncOperation();
            // Progress is set to 0.9 at once in this stub, while in Unity it rises as the scene
            // loads.
            operation.SetProgress(0.9f);
            s_Pending.Add(() => FinishLoad(data, mode, operation));
            return operation;
        }

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_BuildScenes.Count)
            {
                Debug.LogError("Scene with build index " + sceneBuildIndex + " couldn't be loaded.");
                return null;
            }
            return LoadSceneAsync(s_BuildScenes[sceneBuildIndex], mode);
        }

        static void FinishLoad(SceneData data, LoadSceneMode mode, AsyncOperation operation)
        {
            if (!s_Scenes.Contains(data)) return;
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData other in s_Scenes.ToArray())
                {
                    if (other != data && other.isLoaded) UnloadNow(other);
                }
            }
            data.isLoaded = true;
            if (mode == LoadSceneMode.Single || Find(s_ActiveHandle) == null) SetActive(data.handle);
            Raise(() => sceneLoaded?.Invoke(new Scene(data.handle), mode));
            operation.Complete();
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData data = Find(scene.handle);
            if (data == null || !data.isLoaded || data == s_DontDestroyOnLoad) return null;
            int loaded = 0;
            foreach (SceneData d in s_Scenes)
            {
                if (d.isLoaded) loaded++;
            }
            if (loaded <= 1)
            {
                Debug.LogWarning("Unloading the last loaded scene " + data.name + " is not supported.");
                return null;
            }
            AsyncOperation operation = new AsyncOperation();
            s_Pending.Add(() =>
            {
                if (s_Scenes.Contains(data)) UnloadNow(data);
                operation.Complete();
            });
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        static void UnloadNow(SceneData data)
        {
            Scene scene = new Scene(data.handle);
            foreach (GameObject root in scene.GetRootGameObjects()) Object.DestroyImmediate(root);
            data.isLoaded = false;
            s_Scenes.Remove(data);
            if (s_ActiveHandle == data.handle)
            {
                SceneData next = s_Scenes.Find(s => s.isLoaded);
                if (next != null) SetActive(next.handle);
            }
            Raise(() => sceneUnloaded?.Invoke(scene));
        }

        static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Finishes the loads and unloads asked for during the previous frame.</summary>
        internal static void CompletePendingOperations()
        {
            if (s_Pending.Count == 0) return;
            Action[] pending = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (Action action in pending) action();
        }

        internal static void Reset()
        {
            s_Scenes.Clear();
            s_DontDestroyOnLoad = null;
            s_ActiveHandle = 0;
            s_Pending.Clear();
        }
    }
}
