// Stand-in for the Unity engine: GUIUtility (the system clipboard, kept in memory).
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
