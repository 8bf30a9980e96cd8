// Stand-in for the Unity engine: Screen, Cursor, QualitySettings, ScalableBufferManager, SystemInfo and Gizmos.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    /// <summary>The window's size in pixels; the stand-in's screen is 1920 by 1080.</summary>
    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// The project's quality levels, by name, and the current one. The names are the project's
    /// settings ("Feralis Low", "Feralis Medium", "Feralis High"); the highest is current at start.
    /// </summary>
    public static class QualitySettings
    {
        static readonly string[] s_Names = { "Feralis Low", "Feralis Medium", "Feralis High" };
        static int s_Level = s_Names.Length - 1;

        public static string[] names => (string[])s_Names.Clone();

        public static int vSyncCount { get; set; } = 1;

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            s_Level = Mathf.Clamp(index, 0, s_Names.Length - 1);
        }
    }

    /// <summary>Dynamic resolution scale, held.</summary>
    public static class ScalableBufferManager
    {
        static float s_WidthScale = 1f;
        static float s_HeightScale = 1f;

        public static void ResizeBuffers(float widthScale, float heightScale)
        {
            s_WidthScale = Mathf.Clamp(widthScale, 0.05f, 1f);
            s_HeightScale = Mathf.Clamp(heightScale, 0.05f, 1f);
        }
    }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        static string s_DeviceId;

        /// <summary>A hash of the machine's id (/etc/machine-id), or "n/a" where there is none.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId != null) return s_DeviceId;
                string machineId = null;
                foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    try
                    {
                        if (File.Exists(path)) machineId = File.ReadAllText(path).Trim();
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    if (!string.IsNullOrEmpty(machineId)) break;
                }
                if (string.IsNullOrEmpty(machineId))
                {
                    s_DeviceId = unsupportedIdentifier;
                    return s_DeviceId;
                }
                byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(machineId));
                s_DeviceId = Convert.ToHexString(hash).ToLowerInvariant();
                return s_DeviceId;
            }
        }
    }

    /// <summary>Editor drawing helpers; the stand-in has no scene view, so nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
