/*
 * Fills the gameplay HUD's minimap area name, channel label, player-population bar and
 * server-connection status. Networked player code pushes shard and population updates to it
 * through a static Instance. Awake activates the component only on the object named GameplayHud,
 * binds the UI by walking fixed child names, and subscribes to language changes so every label is
 * rebuilt in the current language. SetShard and SetPopulation store their values and redraw only
 * their own part, while Update polls connection and ping twice a second. Any UI element that is
 * not found stays null and is skipped on every refresh.
 */
using SelroFen.Core;
using SelroFen.Gameplay;
using SelroFen.Localization;
using SelroFen.Networking;
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen
{
    public sealed class CurrentShardHud : MonoBehaviour
    {
        /// <summary>
        /// A population fraction at or above these limits switches the bar from the good colour to
        /// the busy colour, then to the full colour.
        /// </summary>
        private const float BusyThreshold = 0.70f;
        private const float FullThreshold = 0.90f;
        /// <summary>
        /// Round-trip times strictly above this many milliseconds show as poor, so exactly 200
        /// still counts as good.
        /// </summary>
        private const long PoorLatencyMilliseconds = 200;

        private static readonly Color GoodColor = new Color(0.15f, 1.00f, 0.25f, 1f);
        private static readonly Color PoorColor = new Color(1.00f, 0.78f, 0.08f, 1f);
        private static readonly Color FullColor = new Color(1.00f, 0.18f, 0.14f, 1f);

        /// <summary>
        /// Optional single-line text that, when assigned in the inspector, gets the area and
        /// channel combined into one string.
        /// </summary>
        [Header("Legacy Reference")]
        [SerializeField] private TMP_Text currentShardText;

        private TMP_Text _areaNameText;
        private TMP_Text _fullMapAreaNameText;
        private TMP_Text _channelText;
        private Slider _populationSlider;
        private Image _populationFill;
        private TMP_Text _serverStatusLabel;
        private TMP_Text _serverStatusValue;

        private ShardId _currentShard;
        /// <summary>
        /// Stays false until the first SetShard, so the shard labels are left untouched before
        /// then.
        /// </summary>
        private bool _hasShard;
        private int _playerCount;
        /// <summary>
        /// Starts at 1 so a population refresh before any SetPopulation divides by 1, not 0.
        /// </summary>
        private int _maximumPlayers = 1;
        private float _nextServerStatusRefresh;
        private bool _initialized;

        public static CurrentShardHud Instance { get; private set; }

        private void Awake()
        {
            // Copies of this component on any other object switch themselves off before
            // subscribing or claiming Instance.
            if (transform.name != "GameplayHud")
            {
                enabled = false;
                return;
            }

            // Records that LanguageChanged was subscribed, so OnDestroy only unsubscribes what was
            // subscribed.
            _initialized = true;
            Instance = this;
            LocalizationService.LanguageChanged += RefreshAll;
            BindUi();
            RefreshAll();
        }

        private void Update()
        {
            // Only ping time changes continuously; this avoids rebuilding the entire HUD every frame.
            if (Time.unscaledTime < _nextServerStatusRefresh) return;
            // Unscaled time keeps the half-second polling running when the game's time scale is
            // changed or zero.
            _nextServerStatusRefresh = Time.unscaledTime + 0.5f;
            RefreshServerStatus();
        }

        private void OnDestroy()
        {
            if (_initialized) LocalizationService.LanguageChanged -= RefreshAll;
            // Clears the singleton only if it still points here, so a newer HUD stays in place.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Called by PlayerShardController on the owning client.
        /// </summary>
        public void SetShard(ShardId shard)
        {
            _currentShard = shard;
            _hasShard = true;
            RefreshShardDisplay();
        }

        public void SetPopulation(int playerCount, int maximumPlayers)
        {
            // Negative counts become 0 and a maximum below 1 becomes 1, so RefreshPopulation's
            // fraction is always defined.
            _playerCount = Mathf.Max(0, playerCount);
            _maximumPlayers = Mathf.Max(1, maximumPlayers);
            RefreshPopulation();
        }

        /// <summary>
        /// Temporary test button to request shard 0 on the current area.
        /// </summary>
        public void SwitchChannel0()
        {
            ChannelSwitchService.Instance?.RequestChannel(0);
        }

        /// <summary>
        /// Temporary test button to request shard 1 on the current area.
        /// </summary>
        public void SwitchChannel1()
        {
            ChannelSwitchService.Instance?.RequestChannel(1);
        }

        /// <summary>
        /// Temporary test button to request shard 2 on the current area.
        /// </summary>
        public void SwitchChannel2()
        {
            ChannelSwitchService.Instance?.RequestChannel(2);
        }

        private void BindUi()
        {
            // Each lookup below returns null when its parent is null, so a missing level of the
            // hierarchy leaves the deeper fields null instead of throwing.
            Transform root = transform.name == "GameplayHud" ? transform : FindDescendant(transform, "GameplayHud");
            Transform miniMap = root != null ? FindDirectChild(root, "MiniMap") : null;
            Transform areaAndChannel = miniMap != null ? FindDirectChild(miniMap, "AreaAndChannel") : null;
            Transform serverStatus = miniMap != null ? FindDirectChild(miniMap, "ServerStatus") : null;

            _areaNameText = FindDirectChild(areaAndChannel, "AreaName")?.GetComponent<TMP_Text>();
            _fullMapAreaNameText = FindDirectChild(FindDirectChild(root, "Map"), "Area")?.GetComponent<TMP_Text>();
            _channelText = FindDirectChild(areaAndChannel, "ChannelText")?.GetComponent<TMP_Text>();
            _populationSlider = FindDirectChild(areaAndChannel, "StatusSlider")?.GetComponent<Slider>();
            _populationFill = _populationSlider?.fillRect?.GetComponent<Image>();
            _serverStatusLabel = FindDirectChild(serverStatus, "Text")?.GetComponent<TMP_Text>();
            _serverStatusValue = FindDirectChild(serverStatus, "Value")?.GetComponent<TMP_Text>();

            if (_populationSlider != null)
            {
                // The slider is display-only and normalised to 0..1, so RefreshPopulation can hand
                // it the fraction directly.
                _populationSlider.interactable = false;
                _populationSlider.minValue = 0f;
                _populationSlider.maxValue = 1f;
                _populationSlider.wholeNumbers = false;
            }
        }

        private void RefreshAll()
        {
            RefreshShardDisplay();
            RefreshPopulation();
            RefreshServerStatus();
        }

        private void RefreshShardDisplay()
        {
            if (!_hasShard) return;

            string areaName = LocalizationService.GetAreaName(_currentShard.Area);
            // The label is the localized word for channel followed by the channel number. In a
            // local game it is replaced by a fixed Spanish or English phrase chosen by IsSpanish.
            string channelText = $"{LocalizationService.Get("common.channel")} {_currentShard.Channel}";
            if (LocalGameSession.Instance?.IsLocalGame == true)
                channelText = LocalizationService.IsSpanish ? "Partida local" : "Local world";

            if (_areaNameText != null) _areaNameText.text = areaName;
            if (_fullMapAreaNameText != null) _fullMapAreaNameText.text = areaName;
            if (_channelText != null) _channelText.text = channelText;
            if (currentShardText != null)
                currentShardText.text = LocalizationService.Get("common.area") + ": " + areaName + "  " + channelText;
        }

        private void RefreshPopulation()
        {
            // Example: 36 of 50 players gives 0.72, which is at least 0.70 but below 0.90, so the
            // bar uses the busy colour; 45 of 50 gives 0.90 and the full colour. Counts above the
            // maximum clamp to 1.
            float fill = Mathf.Clamp01(_playerCount / (float)_maximumPlayers);
            Color color = fill >= FullThreshold ? FullColor : fill >= BusyThreshold ? PoorColor : GoodColor;

            // SetValueWithoutNotify moves the bar without firing the slider's change callbacks.
            _populationSlider?.SetValueWithoutNotify(fill);
            if (_populationFill != null) _populationFill.color = color;
        }

        private void RefreshServerStatus()
        {
            // The label is set even when the value text is missing; everything after this needs
            // the value text.
            if (_serverStatusLabel != null) _serverStatusLabel.text = LocalizationService.Get("hud.server_status");
            if (_serverStatusValue == null) return;

            // The client counts as connected only while the FishNet ClientManager exists and has
            // started. Otherwise the value shows the disconnected text in the full colour.
            bool connected = InstanceFinder.ClientManager != null && InstanceFinder.ClientManager.Started;
            if (!connected)
            {
                _serverStatusValue.text = LocalizationService.Get("hud.server_disconnected");
                _serverStatusValue.color = FullColor;
                return;
            }

            // A missing TimeManager is read as 0 ms, which shows as good.
            long pingMilliseconds = InstanceFinder.TimeManager?.RoundTripTime ?? 0;
            bool poor = pingMilliseconds > PoorLatencyMilliseconds;
            _serverStatusValue.text = LocalizationService.Get(poor ? "hud.server_poor" : "hud.server_good");
            _serverStatusValue.color = poor ? PoorColor : GoodColor;
        }

        /// <summary>
        /// Depth-first search that checks the node itself before its children and returns the first
        /// match. Unlike FindDirectChild, it needs a non-null root.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root.name == objectName) return root;
            for (int index = 0; index < root.childCount; index++)
            {
                Transform match = FindDescendant(root.GetChild(index), objectName);
                if (match != null) return match;
            }
            return null;
        }

        /// <summary>
        /// Looks only one level down and returns the first child with the exact name. A null root
        /// returns null, which lets the lookups in BindUi be chained.
        /// </summary>
        private static Transform FindDirectChild(Transform root, string objectName)
        {
            if (root == null) return null;
            for (int index = 0; index < root.childCount; index++)
            {
                Transform child = root.GetChild(index);
                if (child.name == objectName) return child;
            }
            return null;
        }
    }
}
