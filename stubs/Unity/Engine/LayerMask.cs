// Stand-in for the Unity engine: the LayerMask struct and its layer names.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;

        static readonly string[] s_LayerNames = CreateLayerNames();

        static string[] CreateLayerNames()
        {
            // Names come from this fixed table, not from project settings as in Unity, so a layer
            // named only in the project gives -1 here.
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            // The game's own layers, as its project settings name them.
            names[8] = "MinimapIcons";
            names[9] = "MinimapHidden";
            return names;
        }

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask = default;
            mask.m_Mask = intVal;
            return mask;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++)
            {
                if (s_LayerNames[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
