using UnityEngine;

namespace SelroFen.Visuals
{
    /// <summary>
    /// Durable settings for the game renderer.
    ///
    /// These choose the application's existing Low/Medium/High graphics
    /// contracts. They deliberately do not expose arbitrary Unity shadow,
    /// resolution, culling, or frame-queue parameters: the product has exactly
    /// three named graphics tiers. Display pacing is a separate requested
    /// setting and Unity still chooses the nearest frame rate its driver can
    /// deliver.
    /// </summary>
    public sealed class FeralisGraphicsSettings : MonoBehaviour
    {
        public static FeralisGraphicsSettings Instance { get; private set; }
        public const string QualityKey = "Feralis.Graphics.Quality";
        public const string FrameKey = "Feralis.Graphics.FrameLimit";
        public const string SyncKey = "Feralis.Graphics.VSync";
        public static readonly string[] QualityNames =
        {
            "Feralis Low", "Feralis Medium", "Feralis High"
        };
        /// <summary>
        /// -1 means uncapped, using Unity's convention for targetFrameRate.
        /// </summary>
        public static readonly int[] FrameLimits = { 30, 60, 120, -1 };

        public int Tier { get; private set; }
        public int FrameLimit { get; private set; }
        public bool VSync { get; private set; }
        public event System.Action Changed;

        /// <summary>
        /// These startup values are recorded here.
        /// </summary>
        private int _originalQuality;
        private int _originalSync;
        private int _originalFrameLimit;

        /// <summary>
        /// Runs before BeforeSceneLoad, so Install never sees a stale instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Play Mode can disable domain reload, preserving this static across
            // runs. The reference belongs to the previous scene domain.
            Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            // Creates the single settings object before the first scene loads; headless builds get
            // none.
            if (Application.isBatchMode || Instance != null) return;
            new GameObject("FeralisGraphicsSettings")
                .AddComponent<FeralisGraphicsSettings>();
        }

        private void Awake()
        {
            // Copies placed in scenes destroy themselves, keeping one instance across scene loads.
            if (Application.isBatchMode || Instance != null)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            DontDestroyOnLoad(gameObject);
            _originalQuality = QualitySettings.GetQualityLevel();
            _originalSync = QualitySettings.vSyncCount;
            _originalFrameLimit = Application.targetFrameRate;

            // Stored values outside the known tiers or limits fall back to Medium and 60 fps
            // rather than failing.
            Tier = PlayerPrefs.GetInt(QualityKey, 1);
            if (Tier < 0 || Tier >= QualityNames.Length) Tier = 1;
            FrameLimit = PlayerPrefs.GetInt(FrameKey, 60);
            if (System.Array.IndexOf(FrameLimits, FrameLimit) < 0) FrameLimit = 60;
            // Only an exact stored 1 enables VSync.
            VSync = PlayerPrefs.GetInt(SyncKey, 0) == 1;
            ApplyQuality();
            ApplyPacing();
        }

        public void SetTier(int tier)
        {
            if (tier < 0 || tier >= QualityNames.Length || tier == Tier) return;
            int previous = Tier;
            Tier = tier;
            // If the named tier is absent from the project's quality list, the previous tier stays
            // and nothing is saved or announced.
            if (!ApplyQuality())
            {
                Tier = previous;
                return;
            }
            // Pacing is reapplied because changing the quality level can reset vSyncCount to that
            // level's own value.
            ApplyPacing();
            Save();
            Changed?.Invoke();
        }

        public void SetFrameLimit(int limit)
        {
            if (System.Array.IndexOf(FrameLimits, limit) < 0 || FrameLimit == limit) return;
            FrameLimit = limit;
            ApplyPacing();
            Save();
            Changed?.Invoke();
        }

        public void SetVSync(bool enabled)
        {
            if (VSync == enabled) return;
            VSync = enabled;
            ApplyPacing();
            Save();
            Changed?.Invoke();
        }

        private bool ApplyQuality()
        {
            // Tiers resolve by quality level name, not index, so reordering the project's quality
            // list leaves them intact.
            int level = System.Array.IndexOf(QualitySettings.names, QualityNames[Tier]);
            if (level < 0)
            {
                Debug.LogError("Missing Feralis graphics tier: " + QualityNames[Tier]);
                return false;
            }
            if (QualitySettings.GetQualityLevel() != level)
                QualitySettings.SetQualityLevel(level, true);
            return true;
        }

        private void ApplyPacing()
        {
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // With VSync on, the frame cap is lifted and the display paces
            // rendering; the cap applies again once VSync is turned off.
            Application.targetFrameRate = VSync ? -1 : FrameLimit;
        }

        private void Save()
        {
            PlayerPrefs.SetInt(QualityKey, Tier);
            PlayerPrefs.SetInt(FrameKey, FrameLimit);
            PlayerPrefs.SetInt(SyncKey, VSync ? 1 : 0);
            PlayerPrefs.Save();
        }

        private void OnDestroy()
        {
            // A destroyed duplicate must not clear the live instance.
            if (Instance != this) return;
            Instance = null;
        }
    }
}
