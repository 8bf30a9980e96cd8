using System;
using UnityEngine;

namespace SelroFen.Auth
{
    /// <summary>
    /// Returns a stable non-secret device identifier.
    /// Falls back to a UUID stored in PlayerPrefs when the system identifier is unavailable.
    /// </summary>
    public static class DeviceIdProvider
    {
        private const string PlayerPrefsKey = "SelroFen.DeviceId";

        public static string GetDeviceId()
        {
            var systemId = SystemInfo.deviceUniqueIdentifier;
            // Some platforms report an unsupported-identifier value instead of an empty string;
            // both fall through to the stored id.
            if (!string.IsNullOrWhiteSpace(systemId) &&
                !string.Equals(systemId, SystemInfo.unsupportedIdentifier, StringComparison.OrdinalIgnoreCase))
            {
                return systemId;
            }

            var id = PlayerPrefs.GetString(PlayerPrefsKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(id))
            {
                return id;
            }

            // Generated once and saved at once so later calls and restarts return the same id.
            id = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString(PlayerPrefsKey, id);
            PlayerPrefs.Save();
            return id;
        }
    }
}
