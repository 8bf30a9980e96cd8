// Stand-in for FishNet: the scene load and unload requests (SceneLoadData, SceneUnloadData and their parts).
using UnityEngine.SceneManagement;

namespace FishNet.Managing.Scened
{
    /// <summary>Which scenes a load replaces. Only None is carried out in this stand-in (nothing is replaced).</summary>
    public enum ReplaceOption : byte
    {
        All = 0,
        OnlineOnly = 1,
        None = 2,
    }

    /// <summary>Names a scene to load or unload.</summary>
    public class SceneLookupData
    {
        public string Name = string.Empty;
        public int Handle;

        public SceneLookupData(string name)
        {
            Name = name ?? string.Empty;
        }
    }

    /// <summary>The scene to make active once loading ends.</summary>
    public class PreferredScene
    {
        public SceneLookupData Client;
        public SceneLookupData Server;

        public PreferredScene(SceneLookupData lookupData)
        {
            Client = lookupData;
            Server = lookupData;
        }
    }

    public class LoadOptions
    {
        /// <summary>Unload a connection scene once no connection is left in it.</summary>
        public bool AutomaticallyUnload = true;
    }

    public class SceneLoadData
    {
        public SceneLookupData[] SceneLookupDatas = new SceneLookupData[0];
        public ReplaceOption ReplaceScenes = ReplaceOption.None;
        public LoadOptions Options = new LoadOptions();
        public PreferredScene PreferredActiveScene;

        public SceneLoadData(string sceneName)
        {
            SceneLookupDatas = new[] { new SceneLookupData(sceneName) };
        }

        public SceneLoadData(SceneLookupData sceneLookupData)
        {
            SceneLookupDatas = new[] { sceneLookupData };
        }
    }

    public class SceneUnloadData
    {
        public SceneLookupData[] SceneLookupDatas = new SceneLookupData[0];

        public SceneUnloadData(string sceneName)
        {
            SceneLookupDatas = new[] { new SceneLookupData(sceneName) };
        }
    }

    /// <summary>What a load event is about; AsServer tells the server's load from the local client's.</summary>
    public class LoadQueueData
    {
        public readonly bool AsServer;

        internal LoadQueueData(bool asServer)
        {
            AsServer = asServer;
        }
    }

    public readonly struct SceneLoadStartEventArgs
    {
        public readonly LoadQueueData QueueData;

        internal SceneLoadStartEventArgs(LoadQueueData queueData)
        {
            QueueData = queueData;
        }
    }

    public readonly struct SceneLoadPercentEventArgs
    {
        public readonly LoadQueueData QueueData;
        public readonly float Percent;

        internal SceneLoadPercentEventArgs(LoadQueueData queueData, float percent)
        {
            QueueData = queueData;
            Percent = percent;
        }
    }

    public readonly struct SceneLoadEndEventArgs
    {
        public readonly LoadQueueData QueueData;
        public readonly Scene[] LoadedScenes;

        internal SceneLoadEndEventArgs(LoadQueueData queueData, Scene[] loadedScenes)
        {
            QueueData = queueData;
            LoadedScenes = loadedScenes;
        }
    }
}
