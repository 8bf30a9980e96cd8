// Stand-in for FishNet: the networked SceneManager (global and connection scenes, load events, SceneConnections).
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace FishNet.Managing.Scened
{
    /// <summary>
    /// Loads scenes through Unity's SceneManager (additively), one request at a time, over frames.
    /// The server's events (AsServer true) come first, then the local client's (AsServer false)
    /// when it is among the connections, then the connections are added to SceneConnections.
    /// Global scenes hold every authenticated connection, and joining connections too.
    /// </summary>
    public sealed class SceneManager : MonoBehaviour
    {
        [NonSerialized] private NetworkManager _networkManager;
        [NonSerialized] private readonly Queue<Func<IEnumerator>> _queue = new Queue<Func<IEnumerator>>();
        [NonSerialized] private readonly List<string> _globalScenes = new List<string>();
        [NonSerialized] private readonly HashSet<string> _autoUnloadScenes = new HashSet<string>(StringComparer.Ordinal);
        [NonSerialized] private bool _processing;
        [NonSerialized] private int _queueDepth;

        public event Action OnQueueStart;
        public event Action OnQueueEnd;
        public event Action<SceneLoadStartEventArgs> OnLoadStart;
        public event Action<SceneLoadPercentEventArgs> OnLoadPercentChange;
        public event Action<SceneLoadEndEventArgs> OnLoadEnd;

        /// <summary>The connections in each loaded scene, as the server knows them.</summary>
        public Dictionary<Scene, HashSet<NetworkConnection>> SceneConnections { get; } = new Dictionary<Scene, HashSet<NetworkConnection>>();

        internal void Initialize(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>Loads scenes for every connection, now and joining later.</summary>
        public void LoadGlobalScenes(SceneLoadData sceneLoadData)
        {
            if (!CanRequest(sceneLoadData == null ? null : sceneLoadData.SceneLookupDatas))
                return;
            _queue.Enqueue(() => Load(sceneLoadData, null));
            ProcessQueue();
        }

        /// <summary>Loads scenes for one connection.</summary>
        public void LoadConnectionScenes(NetworkConnection connection, SceneLoadData sceneLoadData)
        {
            if (connection == null || !CanRequest(sceneLoadData == null ? null : sceneLoadData.SceneLookupDatas))
                return;
            _queue.Enqueue(() => Load(sceneLoadData, connection));
            ProcessQueue();
        }

        /// <summary>Takes one connection out of scenes; a scene no connection is left in is unloaded (unless global).</summary>
        public void UnloadConnectionScenes(NetworkConnection connection, SceneUnloadData sceneUnloadData)
        {
            if (connection == null || !CanRequest(sceneUnloadData == null ? null : sceneUnloadData.SceneLookupDatas))
                return;
            _queue.Enqueue(() => Unload(sceneUnloadData.SceneLookupDatas, connection));
            ProcessQueue();
        }

        private bool CanRequest(SceneLookupData[] lookups)
        {
            if (_networkManager == null || !_networkManager.IsServerStarted)
            {
                Debug.LogWarning("Scenes cannot be loaded or unloaded because the server is not active.");
                return false;
            }
            if (lookups == null || lookups.Length == 0)
            {
                Debug.LogWarning("No scenes were named to load or unload.");
                return false;
            }
            return true;
        }

        private void ProcessQueue()
        {
            if (_processing)
                return;
            _processing = true;
            BeginQueue();
            StartCoroutine(RunQueue());
        }

        private IEnumerator RunQueue()
        {
            while (_queue.Count > 0)
            {
                IEnumerator step = _queue.Dequeue()();
                while (true)
                {
                    object current;
                    try
                    {
                        if (!step.MoveNext())
                            break;
                        current = step.Current;
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                        break;
                    }
                    yield return current;
                }
            }
            _processing = false;
            EndQueue();
        }

        private void BeginQueue()
        {
            _queueDepth++;
            if (_queueDepth == 1)
                NetworkManager.Raise(OnQueueStart);
        }

        private void EndQueue()
        {
            _queueDepth = Math.Max(0, _queueDepth - 1);
            if (_queueDepth == 0)
                NetworkManager.Raise(OnQueueEnd);
        }

        /// <summary>
        /// ReplaceScenes is never read here, so a load only adds scenes and unloads none. In
        /// FishNet, a load with ReplaceOption All or OnlineOnly also unloads the scenes it
        /// replaces.
        /// </summary>
        private IEnumerator Load(SceneLoadData data, NetworkConnection connection)
        {
            if (!_networkManager.IsServerStarted)
                yield break;

            bool global = connection == null;
            LoadQueueData serverQueue = new LoadQueueData(true);
            NetworkManager.Raise(OnLoadStart, new SceneLoadStartEventArgs(serverQueue));

            List<Scene> scenes = new List<Scene>();
            List<string> names = Names(data.SceneLookupDatas);
            for (int i = 0; i < names.Count; i++)
            {
                string sceneName = names[i];
                Scene scene = UnitySceneManager.GetSceneByName(sceneName);
                if (!(scene.IsValid() && scene.isLoaded))
                {
                    // A scene is loaded once, in this Unity process, and no client loads anything
                    // on its own side. In FishNet, each client loads its scenes itself after the
                    // server tells it to.
                    AsyncOperation operation = UnitySceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
                    if (operation != null)
                        yield return operation;
                    scene = UnitySceneManager.GetSceneByName(sceneName);
                    if (!global && (data.Options == null || data.Options.AutomaticallyUnload))
                        _autoUnloadScenes.Add(sceneName);
                }
                if (scene.IsValid())
                {
                    scenes.Add(scene);
                    if (!SceneConnections.ContainsKey(scene))
                        SceneConnections[scene] = new HashSet<NetworkConnection>();
                }
                else
                {
                    Debug.LogWarning($"Scene '{sceneName}' could not be loaded.");
                }
                NetworkManager.Raise(OnLoadPercentChange, new SceneLoadPercentEventArgs(serverQueue, (i + 1f) / names.Count));
            }

            SceneLookupData preferred = data.PreferredActiveScene != null ? data.PreferredActiveScene.Server : null;
            if (preferred != null && !string.IsNullOrWhiteSpace(preferred.Name))
            {
                Scene active = UnitySceneManager.GetSceneByName(preferred.Name);
                if (active.IsValid() && active.isLoaded)
                    UnitySceneManager.SetActiveScene(active);
            }

            if (global)
            {
                foreach (string sceneName in names)
                {
                    if (!_globalScenes.Contains(sceneName))
                        _globalScenes.Add(sceneName);
                    _autoUnloadScenes.Remove(sceneName);
                }
            }

            Scene[] loaded = scenes.ToArray();
            NetworkManager.Raise(OnLoadEnd, new SceneLoadEndEventArgs(serverQueue, loaded));

            List<NetworkConnection> connections = new List<NetworkConnection>();
            if (global)
            {
                foreach (NetworkConnection candidate in _networkManager.ServerManager.Connections)
                {
                    if (candidate.IsActive && candidate.IsAuthenticated)
                        connections.Add(candidate);
                }
            }
            else if (connection.IsActive)
            {
                connections.Add(connection);
            }

            NetworkConnection local = _networkManager.ClientManager.ConnectionSelf;
            if (_networkManager.LocalClientReady && connections.Contains(local))
                RaiseClientLoad(loaded);

            foreach (Scene scene in loaded)
            {
                if (!scene.IsValid() || !SceneConnections.TryGetValue(scene, out HashSet<NetworkConnection> members))
                    continue;
                foreach (NetworkConnection member in connections)
                {
                    if (member.IsActive)
                        members.Add(member);
                }
            }
        }

        private IEnumerator Unload(SceneLookupData[] lookups, NetworkConnection connection)
        {
            foreach (string sceneName in Names(lookups))
            {
                Scene scene = UnitySceneManager.GetSceneByName(sceneName);
                if (!scene.IsValid())
                    continue;
                if (SceneConnections.TryGetValue(scene, out HashSet<NetworkConnection> members))
                    members.Remove(connection);
                if (_globalScenes.Contains(sceneName) || (members != null && members.Count > 0))
                    continue;
                yield return UnloadScene(scene);
            }
        }

        private IEnumerator UnloadScene(Scene scene)
        {
            SceneConnections.Remove(scene);
            _autoUnloadScenes.Remove(scene.name);
            if (!scene.isLoaded)
                yield break;
            AsyncOperation operation = UnitySceneManager.UnloadSceneAsync(scene);
            if (operation != null)
                yield return operation;
        }

        /// <summary>
        /// The local client's three load events are raised back to back, with the percent set
        /// straight to 1 and no loading of its own. In FishNet, the client raises them while it
        /// loads the scenes, and the percent rises as the loading goes on.
        /// </summary>
        private void RaiseClientLoad(Scene[] scenes)
        {
            LoadQueueData clientQueue = new LoadQueueData(false);
            NetworkManager.Raise(OnLoadStart, new SceneLoadStartEventArgs(clientQueue));
            NetworkManager.Raise(OnLoadPercentChange, new SceneLoadPercentEventArgs(clientQueue, 1f));
            NetworkManager.Raise(OnLoadEnd, new SceneLoadEndEventArgs(clientQueue, scenes));
        }

        /// <summary>
        /// A connection was authenticated: it loads the global scenes (the local client raises its
        /// load events), is added to them, and has loaded its start scenes on both sides.
        /// </summary>
        internal void ClientAuthenticated(NetworkConnection connection, bool isLocalClient)
        {
            List<Scene> scenes = new List<Scene>();
            foreach (string sceneName in _globalScenes)
            {
                Scene scene = UnitySceneManager.GetSceneByName(sceneName);
                if (scene.IsValid() && scene.isLoaded)
                    scenes.Add(scene);
            }

            if (isLocalClient && scenes.Count > 0)
            {
                BeginQueue();
                RaiseClientLoad(scenes.ToArray());
                EndQueue();
            }
            if (!connection.IsActive)
                return;
            connection.SetLoadedStartScenes(false);

            foreach (Scene scene in scenes)
            {
                if (!SceneConnections.TryGetValue(scene, out HashSet<NetworkConnection> members))
                {
                    members = new HashSet<NetworkConnection>();
                    SceneConnections[scene] = members;
                }
                if (connection.IsActive)
                    members.Add(connection);
            }
            if (connection.IsActive)
                connection.SetLoadedStartScenes(true);
        }

        /// <summary>A connection left: it leaves every scene; emptied scenes loaded with AutomaticallyUnload are unloaded.</summary>
        internal void ClientDisconnected(NetworkConnection connection)
        {
            List<Scene> emptied = new List<Scene>();
            foreach (KeyValuePair<Scene, HashSet<NetworkConnection>> pair in SceneConnections)
            {
                if (pair.Value.Remove(connection) && pair.Value.Count == 0 && _autoUnloadScenes.Contains(pair.Key.name))
                    emptied.Add(pair.Key);
            }
            if (emptied.Count == 0 || !_networkManager.IsServerStarted)
                return;
            foreach (Scene scene in emptied)
            {
                Scene target = scene;
                _queue.Enqueue(() => UnloadScene(target));
            }
            ProcessQueue();
        }

        internal void ServerStopped()
        {
            SceneConnections.Clear();
            _globalScenes.Clear();
            _autoUnloadScenes.Clear();
        }

        private static List<string> Names(SceneLookupData[] lookups)
        {
            List<string> names = new List<string>();
            if (lookups == null)
                return names;
            foreach (SceneLookupData lookup in lookups)
            {
                if (lookup != null && !string.IsNullOrWhiteSpace(lookup.Name) && !names.Contains(lookup.Name))
                    names.Add(lookup.Name);
            }
            return names;
        }
    }
}
