/*
 * Runs the in-game chat panel and carries chat over FishNet. After the first scene loads it
 * creates one persistent instance. Update keeps FishNet handlers registered on the current client
 * and server managers, and each loaded scene triggers a search by name for the chat widgets under
 * a HUD object. Local battle, system, chest and social reports and server deliveries all pass
 * through AddMessage. AddMessage queues them while no UI is bound, or builds a row from a template
 * that tab filters can then show or hide. Shouts are relayed by the server to other players in the
 * sender's shard, while friend and party text goes through the local player's shard controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SelroFen.Audio;
using SelroFen.Inputs;
using SelroFen.Items;
using SelroFen.Localization;
using FishNet;
using FishNet.Connection;
using FishNet.Managing.Client;
using FishNet.Managing.Server;
using FishNet.Transporting;
using SelroFen.Networking;
using SelroFen.Progression;
using SelroFen.Social;

namespace SelroFen.UI
{
    /// <summary>
    /// Singleton chat component. The negative execution order makes its callbacks run ahead of
    /// default-order scripts, so Update re-polls the network managers before ordinary components in
    /// the same frame.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class ChatService : MonoBehaviour
    {
        /// <summary>
        /// Used both as the input field's character limit and inside NormalizeMessage, so text
        /// arriving over the network is capped even though it never passed through the field.
        /// </summary>
        private const int MaximumMessageLength = 180;
        /// <summary>
        /// Caps the live row list and the pending queue alike; the oldest entry is dropped first in
        /// both.
        /// </summary>
        private const int MaximumVisibleMessages = 100;
        /// <summary>
        /// Bounds the defeated-enemy queue; it counts queue entries, so repeated defeats of one id
        /// use several slots.
        /// </summary>
        private const int MaximumTrackedDefeatedEnemies = 256;
        /// <summary>
        /// For this many seconds after a victory, damage-received reports for the same enemy id are
        /// suppressed.
        /// </summary>
        private const float DefeatedEnemyMessageGuardSeconds = 5f;
        /// <summary>
        /// Server-side minimum gap between accepted shouts from one client, compared against
        /// realtimeSinceStartup.
        /// </summary>
        private const float MinimumSendInterval = 0.5f;
        private static readonly Color ShoutColor = new Color(1f, 0.22f, 0.22f, 1f);
        private static readonly Color SystemColor = new Color(1f, 0.82f, 0.12f, 1f);
        private static readonly Color BattleVictoryColor = new Color(0.2f, 0.65f, 1f, 1f);
        private static readonly Color BattleDamageReceivedColor = new Color(1f, 0.2f, 0.22f, 1f);
        private static readonly Color BattleDamageDealtColor = new Color(0.55f, 1f, 0.08f, 1f);
        /// <summary>
        /// Chest rows reuse this colour through GetMessageColor.
        /// </summary>
        private static readonly Color BattleRewardColor = new Color(1f, 0.78f, 0.12f, 1f);
        /// <summary>
        /// Server-side: last accepted shout time per connection ClientId. Entries are never pruned
        /// individually; the whole map is cleared when the local client stops.
        /// </summary>
        private readonly Dictionary<int, float> _lastMessageTimes = new Dictionary<int, float>();
        /// <summary>
        /// Messages that arrived while no UI was bound, with the chest entry for chest rows. BindUi
        /// drains them in arrival order.
        /// </summary>
        private readonly Queue<(ChatDelivery Delivery, InventoryEntrySnapshot? ChestReward)> _pendingMessages =
            new Queue<(ChatDelivery Delivery, InventoryEntrySnapshot? ChestReward)>();
        /// <summary>
        /// Rows in creation order, so index 0 is always the oldest row and the first one evicted.
        /// </summary>
        private readonly List<GameObject> _messageRows = new List<GameObject>();
        /// <summary>
        /// Per-row type, read back by SelectView to re-filter and by RefreshLocalizedUi to relabel.
        /// Every row added here is also added to _messageRows.
        /// </summary>
        private readonly Dictionary<GameObject, ChatMessageType> _messageTypes = new Dictionary<GameObject, ChatMessageType>();
        /// <summary>
        /// Per-row conversation code; the Friend view shows a row only when this equals
        /// _friendTarget.
        /// </summary>
        private readonly Dictionary<GameObject, int> _conversations = new Dictionary<GameObject, int>();
        private string _friendName = "";
        /// <summary>
        /// Code of the selected friend; 0 means none is chosen, and SendCurrentMessage then opens
        /// the social view instead of sending.
        /// </summary>
        private int _friendTarget;
        /// <summary>
        /// Unscaled time before which friend and party sends are ignored on the client.
        /// </summary>
        private float _nextSocialSend;
        private GameObject _socialRoute;
        private Button _recipientButton;
        private Button _partyButton;
        /// <summary>
        /// Holds only chest rows that had a real entry, so a relocalization can rebuild their text;
        /// a chest row missing here is shown as empty.
        /// </summary>
        private readonly Dictionary<GameObject, InventoryEntrySnapshot> _chestRewards =
            new Dictionary<GameObject, InventoryEntrySnapshot>();
        /// <summary>
        /// Latest guard expiry per defeated enemy id. The queue below can hold older duplicates of
        /// the same id.
        /// </summary>
        private readonly Dictionary<int, float> _defeatedEnemyExpirations = new Dictionary<int, float>();
        /// <summary>
        /// Expiries are pushed in nondecreasing order, because each one is unscaled time plus a
        /// constant, so pruning can stop at the first entry that has not expired.
        /// </summary>
        private readonly Queue<(int EnemyObjectId, float Expiration)> _defeatedEnemyOrder =
            new Queue<(int EnemyObjectId, float Expiration)>();
        private WorldItemCatalog _itemCatalog;
        private ClientManager _clientManager;
        private ServerManager _serverManager;
        private TMP_InputField _input;
        private Button _sendButton;
        private ScrollRect _scrollRect;
        private RectTransform _content;
        private GameObject _messageTemplate;
        private Button _chatTabButton;
        private Button _socialTabButton;
        private Button _eventsTabButton;
        private Button _actionsTabButton;
        private Button _chestTabButton;
        private Button _settingsButton;
        private RectTransform _tabFocus;
        /// <summary>
        /// Taken once at bind time, so the focus marker keeps the same local offset under whichever
        /// tab it is moved to.
        /// </summary>
        private Vector2 _tabFocusOffset;
        private Coroutine _scrollRoutine;
        /// <summary>
        /// Stops the connected notice from appearing twice when both the connection callback and
        /// BindUi see a started client; reset when the client stops.
        /// </summary>
        private bool _connectedNoticeShown;
        /// <summary>
        /// Starts at All (the enum's zero value) until BindUi or a tab selects a view.
        /// </summary>
        private ChatView _selectedView;
        public static ChatService Instance { get; private set; }
        public static event Action SettingsRequested;
        public static event Action<bool> TypingChanged;
        /// <summary>
        /// True when the selected object or any of its ancestors has a TMP_InputField, so any
        /// focused input field counts, not only the chat box.
        /// </summary>
        public static bool IsTyping => EventSystem.current != null
                                       && EventSystem.current.currentSelectedGameObject != null
                                       && EventSystem.current.currentSelectedGameObject
                                           .GetComponentInParent<TMP_InputField>() != null;

        /// <summary>
        /// View filter chosen by the tabs. No tab bound in BindTabs selects Shout.
        /// </summary>
        private enum ChatView : byte
        {
            All,
            Shout,
            System,
            Battle,
            Chest,
            Friend,
            Party,
        }

        /// <summary>
        /// Creates the persistent chat object after the first scene has loaded, unless an instance
        /// already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (Instance != null)
            {
                return;
            }

            var service = new GameObject(nameof(ChatService));
            DontDestroyOnLoad(service);
            service.AddComponent<ChatService>();
        }

        /// <summary>
        /// A second instance destroys itself before subscribing to anything. Its OnDestroy then
        /// only removes its own handlers and leaves Instance alone because of the equality check.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            PlayerShardController.SocialChatReceived += ReceiveSocialChat;
            LocalizationService.LanguageChanged += RefreshLocalizedUi;
            ChestLootNotifications.Received += OnChestLootReceived;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void Start()
        {
            TryRegisterNetworking();
            TryBindUi();
        }

        /// <summary>
        /// Polls every frame because the FishNet managers can appear or be replaced after startup.
        /// Binding is retried only while the input field or template is missing, and never in batch
        /// mode.
        /// </summary>
        private void Update()
        {
            TryRegisterNetworking();

            if (!Application.isBatchMode && (_input == null || _messageTemplate == null))
            {
                TryBindUi();
            }
        }

        /// <summary>
        /// Mirrors Awake and TryRegisterNetworking so no static event or broadcast handler keeps
        /// pointing at a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            LocalizationService.LanguageChanged -= RefreshLocalizedUi;
            PlayerShardController.SocialChatReceived -= ReceiveSocialChat;
            ChestLootNotifications.Received -= OnChestLootReceived;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            UnbindUi();
            if (_clientManager != null)
            {
                _clientManager.UnregisterBroadcast<ChatDelivery>(OnChatDelivery);
                _clientManager.OnClientConnectionState -= OnClientConnectionState;
            }

            if (_serverManager != null)
            {
                _serverManager.UnregisterBroadcast<ChatRequest>(OnChatRequest);
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Routes the typed text by the selected view. Friend and Party views go through the
        /// player's shard controller, and every other view sends a shout. The input is cleared only
        /// after a message is actually handed off.
        /// </summary>
        public void SendCurrentMessage()
        {
            if (_input == null)
            {
                return;
            }

            string message = NormalizeMessage(_input.text);
            if (message.Length == 0)
            {
                return;
            }
            // Social sends have their own 0.65 s client throttle. A friend send with no target
            // opens the social view, and a party send needs a nonzero leader code. When no
            // SocialView exists the code is null, which counts as no party.
            if (_selectedView == ChatView.Friend || _selectedView == ChatView.Party)
            {
                if (Time.unscaledTime < _nextSocialSend)
                {
                    return;
                }
                if (_selectedView == ChatView.Friend && _friendTarget == 0)
                {
                    SocialView.Instance?.Open();
                    return;
                }
                if (_selectedView == ChatView.Party
                    && SocialView.Instance?.State.LeaderCode is null or 0)
                {
                    ReportSocialNotice(LocalizationService.Select(
                        "Primero unete a una party.", "Join a party first."));
                    return;
                }
                _nextSocialSend = Time.unscaledTime + 0.65f;
                PlayerShardController.LocalInstance?.RequestSocialChat(
                    _friendTarget,
                    _selectedView == ChatView.Party,
                    message);
                _input.SetTextWithoutNotify(string.Empty);
                _input.ActivateInputField();
                return;
            }
            // Without a started client the text stays in the field and only a local system notice
            // is added.
            if (_clientManager == null || !_clientManager.Started)
            {
                var notice = new ChatDelivery
                {
                    Type = ChatMessageType.System,
                    Message = LocalizationService.Get("chat.not_connected"),
                };
                AddMessage(notice);
                return;
            }

            var localDelivery = new ChatDelivery
            {
                Type = ChatMessageType.Shout,
                Message = message,
            };

            // The sender sees a local echo because the server removes the sender from the relay
            // set in OnChatRequest.
            AddMessage(localDelivery);
            _clientManager.Broadcast(new ChatRequest { Message = message });
            Debug.Log($"Chat: sent shout ({message.Length} characters) to the server.");
            _input.SetTextWithoutNotify(string.Empty);
            _input.ActivateInputField();
        }

        /// <summary>
        /// Server-side call that sends a normalized system line to every client through
        /// ServerManager.Broadcast. It returns silently when the server is not started or the text
        /// is empty after normalization.
        /// </summary>
        public void BroadcastSystemMessage(string message)
        {
            string normalized = NormalizeMessage(message);
            if (normalized.Length == 0 || _serverManager == null || !_serverManager.Started)
            {
                return;
            }

            _serverManager.Broadcast(new ChatDelivery
            {
                Type = ChatMessageType.System,
                Message = normalized,
            });
        }

        /// <summary>
        /// Local-only notice. Nothing happens in batch mode, when no instance exists, or for blank
        /// text.
        /// </summary>
        public static void ReportSystemNotice(string message)
        {
            if (Application.isBatchMode || string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            Instance?.AddMessage(new ChatDelivery { Type = ChatMessageType.System, Message = message });
        }

        /// <summary>
        /// Uses the skill variant of the localized line only when a skill name is given; zero or
        /// negative damage adds nothing.
        /// </summary>
        public static void ReportDamageDealt(
            string monbudName, string enemyName, int damage, string skillName = null)
        {
            if (Instance == null || damage <= 0)
            {
                return;
            }

            string message = string.IsNullOrWhiteSpace(skillName)
                ? LocalizationService.Get("battle.damage_dealt_basic", monbudName, damage, enemyName)
                : LocalizationService.Get(
                    "battle.damage_dealt_skill", monbudName, damage, enemyName, skillName);
            Instance.AddLocalBattleMessage(ChatMessageType.BattleDamageDealt, message);
        }

        /// <summary>
        /// Damage that arrives within the guard window after a victory over the same enemy id is
        /// dropped, so the log does not show hits after the win.
        /// </summary>
        public static void ReportDamageReceived(
            int enemyObjectId, string monbudName, string enemyName, int damage)
        {
            if (Instance == null || damage <= 0 || Instance.WasEnemyRecentlyDefeated(enemyObjectId))
            {
                return;
            }

            Instance.AddLocalBattleMessage(
                ChatMessageType.BattleDamageReceived,
                LocalizationService.Get("battle.damage_received", monbudName, damage, enemyName));
        }

        /// <summary>
        /// The enemy is marked before the victory line is added, so damage reports that follow are
        /// already filtered. The victory line itself is never suppressed.
        /// </summary>
        public static void ReportVictory(int enemyObjectId, string monbudName, string enemyName)
        {
            Instance?.MarkEnemyDefeated(enemyObjectId);
            Instance?.AddLocalBattleMessage(
                ChatMessageType.BattleVictory,
                LocalizationService.Get("battle.victory", monbudName, enemyName));
        }

        /// <summary>
        /// Negative ids are never guarded. Re-marking an id overwrites its expiry and enqueues a
        /// second record. For example, a defeat at t=10 and again at t=12 store 17 in the map and
        /// leave (id,15) and (id,17) in the queue.
        /// </summary>
        private void MarkEnemyDefeated(int enemyObjectId)
        {
            if (enemyObjectId < 0)
            {
                return;
            }

            PruneDefeatedEnemyHistory();
            float expiration = Time.unscaledTime + DefeatedEnemyMessageGuardSeconds;
            _defeatedEnemyExpirations[enemyObjectId] = expiration;
            _defeatedEnemyOrder.Enqueue((enemyObjectId, expiration));

            // Trims from the front until at most 256 records remain. RemoveDefeatedEnemyRecord
            // keeps a map entry that a newer record refreshed.
            while (_defeatedEnemyOrder.Count > MaximumTrackedDefeatedEnemies)
            {
                RemoveDefeatedEnemyRecord(_defeatedEnemyOrder.Dequeue());
            }
        }

        /// <summary>
        /// The expiry is inclusive, so a report at exactly the expiry time is still suppressed.
        /// </summary>
        private bool WasEnemyRecentlyDefeated(int enemyObjectId)
        {
            if (enemyObjectId < 0)
            {
                return false;
            }

            PruneDefeatedEnemyHistory();
            return _defeatedEnemyExpirations.TryGetValue(enemyObjectId, out float expiration)
                   && Time.unscaledTime <= expiration;
        }

        /// <summary>
        /// Dequeues records whose expiry has passed, stopping at the first live one.
        /// </summary>
        private void PruneDefeatedEnemyHistory()
        {
            float now = Time.unscaledTime;
            while (_defeatedEnemyOrder.Count > 0 && _defeatedEnemyOrder.Peek().Expiration < now)
            {
                RemoveDefeatedEnemyRecord(_defeatedEnemyOrder.Dequeue());
            }
        }

        /// <summary>
        /// Removes the map entry only if it is not newer than the record. With the example above,
        /// dequeuing (id,15) at t=15.1 leaves the stored 17 in place.
        /// </summary>
        private void RemoveDefeatedEnemyRecord(
            (int EnemyObjectId, float Expiration) record)
        {
            if (_defeatedEnemyExpirations.TryGetValue(record.EnemyObjectId, out float expiration)
                && expiration <= record.Expiration)
            {
                _defeatedEnemyExpirations.Remove(record.EnemyObjectId);
            }
        }

        /// <summary>
        /// Clears both collections together so the map and queue never disagree.
        /// </summary>
        private void ClearDefeatedEnemyHistory()
        {
            _defeatedEnemyExpirations.Clear();
            _defeatedEnemyOrder.Clear();
        }

        /// <summary>
        /// Zero or negative experience adds nothing.
        /// </summary>
        public static void ReportExperience(string monbudName, long amount)
        {
            if (Instance == null || amount <= 0)
            {
                return;
            }

            Instance.AddLocalBattleMessage(
                ChatMessageType.BattleReward,
                LocalizationService.Get("battle.experience", monbudName, amount));
        }

        /// <summary>
        /// Reports that experience was withheld because of a level gap; a gap of zero or less adds
        /// nothing.
        /// </summary>
        public static void ReportExperienceBlocked(string monbudName, int levelGap)
        {
            if (Instance == null || levelGap <= 0)
            {
                return;
            }

            Instance.AddLocalBattleMessage(
                ChatMessageType.BattleReward,
                LocalizationService.Get(
                    "battle.experience_blocked_level_gap", monbudName, levelGap));
        }

        /// <summary>
        /// Skips zero or negative amounts and blank item names.
        /// </summary>
        public static void ReportItemReward(string itemName, int amount)
        {
            if (Instance == null || amount <= 0 || string.IsNullOrWhiteSpace(itemName))
            {
                return;
            }

            Instance.AddLocalBattleMessage(
                ChatMessageType.BattleReward,
                LocalizationService.Get("battle.item_reward", amount, itemName));
        }

        /// <summary>
        /// Not shown in batch mode. An empty result still adds one chest row, whose null reward
        /// renders as the empty-chest text. Otherwise one row is added per entry. Chest deliveries
        /// carry no Message, because their text comes from FormatChestReward.
        /// </summary>
        private void OnChestLootReceived(ChestLootResult result)
        {
            if (Application.isBatchMode)
            {
                return;
            }
            if (result.Entries.Length == 0)
            {
                AddMessage(new ChatDelivery { Type = ChatMessageType.Chest });
            }
            foreach (InventoryEntrySnapshot entry in result.Entries)
            {
                AddMessage(new ChatDelivery { Type = ChatMessageType.Chest }, entry);
            }
        }

        /// <summary>
        /// Builds "item name xN" with the quantity in invariant digits, so a quantity of 3 gives
        /// "x3". If the catalog fails to load, the field stays null and the ??= retries on the next
        /// call.
        /// </summary>
        private string FormatChestReward(InventoryEntrySnapshot? reward)
        {
            if (reward == null)
            {
                return LocalizationService.Get("chest.empty");
            }
            _itemCatalog ??= Resources.Load<WorldItemCatalog>("Items/WorldItemCatalog");
            string item = _itemCatalog != null
                          && _itemCatalog.TryGet(reward.Value.ItemId, out WorldItemDefinition definition)
                              ? definition.LocalizedDisplayName
                              : LocalizationService.Get("item.unknown");
            return item + " x" + reward.Value.Quantity.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Drops battle lines that normalize to empty before they reach AddMessage.
        /// </summary>
        private void AddLocalBattleMessage(ChatMessageType type, string message)
        {
            string normalized = NormalizeMessage(message);
            if (normalized.Length == 0)
            {
                return;
            }

            AddMessage(new ChatDelivery { Type = type, Message = normalized });
        }

        /// <summary>
        /// A null manager from InstanceFinder keeps the existing registration. A different non-null
        /// manager has the old handlers removed before the new ones are added, so callbacks never
        /// run twice.
        /// </summary>
        private void TryRegisterNetworking()
        {
            var clientManager = InstanceFinder.ClientManager;
            if (clientManager != null && clientManager != _clientManager)
            {
                if (_clientManager != null)
                {
                    _clientManager.UnregisterBroadcast<ChatDelivery>(OnChatDelivery);
                    _clientManager.OnClientConnectionState -= OnClientConnectionState;
                }

                _clientManager = clientManager;
                _clientManager.RegisterBroadcast<ChatDelivery>(OnChatDelivery);
                _clientManager.OnClientConnectionState += OnClientConnectionState;
            }

            var serverManager = InstanceFinder.ServerManager;
            if (serverManager != null && serverManager != _serverManager)
            {
                _serverManager?.UnregisterBroadcast<ChatRequest>(OnChatRequest);
                _serverManager = serverManager;
                _serverManager.RegisterBroadcast<ChatRequest>(OnChatRequest);
            }
        }

        /// <summary>
        /// Server handler for shouts. Senders without a progression profile are ignored. A gap
        /// shorter than 0.5 s is dropped without updating the stored time, so sends at 10.0, 10.3
        /// and 10.6 give accepted, rejected and accepted. Recipients are the players in the
        /// sender's shard; with no ServerBootstrap the set is empty and nothing is sent.
        /// </summary>
        private void OnChatRequest(NetworkConnection sender, ChatRequest request, Channel channel)
        {
            if (PlayerProgressionService.Instance?.TryGetProfile(sender, out _) != true)
            {
                return;
            }
            string message = NormalizeMessage(request.Message);
            if (message.Length == 0 || _serverManager == null)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (_lastMessageTimes.TryGetValue(sender.ClientId, out float lastTime)
                && now - lastTime < MinimumSendInterval)
            {
                return;
            }

            _lastMessageTimes[sender.ClientId] = now;

            var delivery = new ChatDelivery
            {
                Type = ChatMessageType.Shout,
                Message = message,
            };

            HashSet<NetworkConnection> recipients =
                ServerBootstrap.Instance != null
                    ? ServerBootstrap.Instance.GetConnectionsInSameShard(sender)
                    : new HashSet<NetworkConnection>();

            // The sender is removed because it already added its own row when sending.
            recipients.Remove(sender);
            if (recipients.Count > 0)
            {
                _serverManager.Broadcast(recipients, delivery);
            }

            Debug.Log($"Chat: client {sender.ClientId} sent a shout to {recipients.Count} other " +
                      "player(s) in the same shard.");
        }

        /// <summary>
        /// Normalizes again on the client, so relayed text follows the same length and
        /// control-character rules. The notification sound plays only for shouts.
        /// </summary>
        private void OnChatDelivery(ChatDelivery delivery, Channel channel)
        {
            string message = NormalizeMessage(delivery.Message);
            if (message.Length == 0)
            {
                return;
            }

            delivery.Message = message;
            if (delivery.Type == ChatMessageType.Shout)
            {
                FeralisAudioService.Play("UI_ChatMessage");
            }
            AddMessage(delivery);
            Debug.Log($"Chat: received {delivery.Type} message from the server.");
        }

        /// <summary>
        /// Started shows the connected notice once per connection. Stopped wipes the rows, pending
        /// queue, defeated history, friend selection, throttles and per-client times, then returns
        /// the view to All.
        /// </summary>
        private void OnClientConnectionState(ClientConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Started && !_connectedNoticeShown)
            {
                _connectedNoticeShown = true;
                AddMessage(new ChatDelivery
                {
                    Type = ChatMessageType.System,
                    Message = LocalizationService.Get("chat.connected"),
                });
            }
            else if (args.ConnectionState == LocalConnectionState.Stopped)
            {
                _connectedNoticeShown = false;
                ClearDefeatedEnemyHistory();
                foreach (GameObject row in _messageRows)
                {
                    if (row != null)
                    {
                        Destroy(row);
                    }
                }

                _messageRows.Clear();
                _messageTypes.Clear();
                _conversations.Clear();
                _chestRewards.Clear();
                _pendingMessages.Clear();
                _friendTarget = 0;
                _friendName = "";
                _nextSocialSend = 0f;
                _lastMessageTimes.Clear();
                ShowAllMessages();
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            TryBindUi();
        }

        /// <summary>
        /// Finds the first object named GameplayHud in any loaded scene, then its direct child
        /// Chat. Does nothing in batch mode or when either object is missing.
        /// </summary>
        private void TryBindUi()
        {
            if (Application.isBatchMode)
            {
                return;
            }

            Transform hud = FindNamedTransform("GameplayHud");
            Transform chatRoot = hud != null ? FindDirectChild(hud, "Chat") : null;
            if (chatRoot == null)
            {
                return;
            }

            BindUi(chatRoot);
        }

        /// <summary>
        /// Needs an input field, a scroll rect, a Content RectTransform and a Button under the
        /// ChatInput child. If any is missing nothing is bound and Update tries again.
        /// </summary>
        private void BindUi(Transform chatRoot)
        {
            TMP_InputField input = chatRoot.GetComponentInChildren<TMP_InputField>(true);
            ScrollRect scrollRect = chatRoot.GetComponentInChildren<ScrollRect>(true);
            Transform content = FindDescendant(chatRoot, "Content");
            Transform inputRow = FindDirectChild(chatRoot, "ChatInput");
            Button sendButton = inputRow != null
                ? FindNamedComponent<Button>(inputRow, "Button")
                : null;

            if (input == null
                || scrollRect == null
                || content is not RectTransform contentRect
                || sendButton == null)
            {
                return;
            }

            // When no ChatContent row exists under Content, a code-built template is created so
            // messages can still be shown.
            Transform messageTemplate = FindDescendant(contentRect, "ChatContent");
            if (messageTemplate == null)
            {
                messageTemplate = CreateFallbackMessageTemplate(contentRect, input).transform;
                Debug.LogWarning("ChatContent was missing from the chat Content object. " +
                                 "A runtime-compatible template was created automatically.");
            }

            // Rebinding to the same field and template is skipped, so listeners are not added a
            // second time on every scene load.
            if (_input == input && _messageTemplate == messageTemplate.gameObject)
            {
                return;
            }

            // UnbindUi forgets the previous rows and maps. Rows under an old hierarchy are not
            // moved to the new one.
            UnbindUi();
            _input = input;
            _sendButton = sendButton;
            _scrollRect = scrollRect;
            _content = contentRect;
            _messageTemplate = messageTemplate.gameObject;
            BindTabs(chatRoot);

            _input.lineType = TMP_InputField.LineType.SingleLine;
            _input.characterLimit = MaximumMessageLength;
            _input.onSubmit.AddListener(OnInputSubmitted);
            _input.onSelect.AddListener(OnInputSelected);
            _input.onDeselect.AddListener(OnInputDeselected);
            _sendButton.onClick.AddListener(SendCurrentMessage);
            // The template stays inactive; AddMessage sets each copy's active state itself.
            _messageTemplate.SetActive(false);
            // Every fresh bind starts on the All tab.
            SelectView(ChatView.All, _chatTabButton);

            // Replays messages queued while unbound, in arrival order; the queue already holds at
            // most 100.
            while (_pendingMessages.Count > 0)
            {
                (ChatDelivery Delivery, InventoryEntrySnapshot? ChestReward) pending = _pendingMessages.Dequeue();
                AddMessage(pending.Delivery, pending.ChestReward);
            }

            // Covers a client that connected before the UI existed, when the connection callback
            // found no UI to write into.
            if (_clientManager != null && _clientManager.Started && !_connectedNoticeShown)
            {
                _connectedNoticeShown = true;
                AddMessage(new ChatDelivery
                {
                    Type = ChatMessageType.System,
                    Message = LocalizationService.Get("chat.connected"),
                });
            }
        }

        /// <summary>
        /// Tab, route and settings buttons are optional, so their listeners are removed with null
        /// checks. _socialRoute, _recipientButton and _partyButton are not reset here; BindTabs
        /// replaces them on the next bind.
        /// </summary>
        private void UnbindUi()
        {
            if (_input != null)
            {
                _input.onSubmit.RemoveListener(OnInputSubmitted);
                _input.onSelect.RemoveListener(OnInputSelected);
                _input.onDeselect.RemoveListener(OnInputDeselected);
            }

            if (_sendButton != null)
            {
                _sendButton.onClick.RemoveListener(SendCurrentMessage);
            }
            _chatTabButton?.onClick.RemoveListener(ShowAllMessages);
            _socialTabButton?.onClick.RemoveListener(ShowFriendMessages);
            _recipientButton?.onClick.RemoveListener(ChooseRecipient);
            _partyButton?.onClick.RemoveListener(OpenPartyChat);
            _eventsTabButton?.onClick.RemoveListener(ShowSystemMessages);
            _actionsTabButton?.onClick.RemoveListener(ShowBattleMessages);
            _chestTabButton?.onClick.RemoveListener(ShowChestMessages);
            _settingsButton?.onClick.RemoveListener(OpenSettings);

            _input = null;
            _sendButton = null;
            _scrollRect = null;
            _content = null;
            _messageTemplate = null;
            _chatTabButton = _socialTabButton = _eventsTabButton = _actionsTabButton
                = _chestTabButton = null;
            _settingsButton = null;
            _tabFocus = null;
            _messageRows.Clear();
            _messageTypes.Clear();
            _conversations.Clear();
            _chestRewards.Clear();
        }

        private void OnInputSubmitted(string value)
        {
            SendCurrentMessage();
        }

        /// <summary>
        /// Marks text entry active in the input context and tells TypingChanged subscribers; the
        /// deselect handler below reverses both.
        /// </summary>
        private static void OnInputSelected(string value)
        {
            GameInputContext.SetTextEntryActive(true);
            TypingChanged?.Invoke(true);
        }

        private static void OnInputDeselected(string value)
        {
            GameInputContext.SetTextEntryActive(false);
            TypingChanged?.Invoke(false);
        }

        /// <summary>
        /// Before any UI is bound, messages wait in a queue of at most 100. Once bound, each
        /// message becomes a copy of the template, which must contain objects named TextType and
        /// Text, or the copy is destroyed.
        /// </summary>
        private void AddMessage(
            ChatDelivery delivery, InventoryEntrySnapshot? chestReward = null)
        {
            if (_content == null || _messageTemplate == null)
            {
                _pendingMessages.Enqueue((delivery, chestReward));
                while (_pendingMessages.Count > MaximumVisibleMessages)
                {
                    _pendingMessages.Dequeue();
                }

                return;
            }

            GameObject row = Instantiate(_messageTemplate, _content, false);
            row.name = "ChatContent";

            TMP_Text label = FindNamedComponent<TMP_Text>(row.transform, "TextType");
            TMP_Text text = FindNamedComponent<TMP_Text>(row.transform, "Text");
            if (label == null || text == null)
            {
                Destroy(row);
                return;
            }

            label.text = GetMessageTypeLabel(delivery.Type);
            label.color = GetMessageColor(delivery.Type);
            // Rich text is off, so tags typed by players are shown as plain characters.
            text.richText = false;
            text.text = delivery.Type == ChatMessageType.Chest
                ? FormatChestReward(chestReward)
                : delivery.Message;
            // Only chest rows with a real entry are remembered for relocalization.
            if (delivery.Type == ChatMessageType.Chest && chestReward != null)
            {
                _chestRewards[row] = chestReward.Value;
            }
            // Battle and chest rows tint the body text; shout, system, friend and party rows keep
            // the template's text colour.
            if (IsBattleMessage(delivery.Type) || delivery.Type == ChatMessageType.Chest)
            {
                text.color = GetMessageColor(delivery.Type);
            }
            _messageTypes[row] = delivery.Type;
            _conversations[row] = delivery.Conversation;
            // Visibility follows the current view. In the Friend view a row must also belong to
            // the selected conversation.
            row.SetActive(IsVisible(delivery.Type)
                          && (_selectedView != ChatView.Friend
                              || delivery.Conversation == _friendTarget));
            _messageRows.Add(row);

            // Once the 101st row is added, the row at index 0 and its map entries are destroyed,
            // leaving 100.
            if (_messageRows.Count > MaximumVisibleMessages)
            {
                GameObject oldest = _messageRows[0];
                _messageRows.RemoveAt(0);
                _messageTypes.Remove(oldest);
                _conversations.Remove(oldest);
                _chestRewards.Remove(oldest);
                Destroy(oldest);
            }

            // Only one scroll coroutine runs at a time, so a burst of messages pins to the bottom
            // once, after the last one.
            if (_scrollRoutine != null)
            {
                StopCoroutine(_scrollRoutine);
            }

            _scrollRoutine = StartCoroutine(ScrollToBottom());
        }

        /// <summary>
        /// Rebuilds the route bar, the type labels and colours, and the chest text in the new
        /// language. Other message text stays in the language it was created in.
        /// </summary>
        private void RefreshLocalizedUi()
        {
            RefreshRoute();
            foreach (GameObject row in _messageRows)
            {
                if (row == null || !_messageTypes.TryGetValue(row, out ChatMessageType type))
                {
                    continue;
                }

                TMP_Text label = FindNamedComponent<TMP_Text>(row.transform, "TextType");
                if (label != null)
                {
                    label.text = GetMessageTypeLabel(type);
                    label.color = GetMessageColor(type);
                }

                if (type != ChatMessageType.Chest)
                {
                    continue;
                }
                TMP_Text text = FindNamedComponent<TMP_Text>(row.transform, "Text");
                if (text != null)
                {
                    text.text = FormatChestReward(
                        _chestRewards.TryGetValue(row, out InventoryEntrySnapshot reward)
                            ? reward
                            : (InventoryEntrySnapshot?)null);
                }
            }
        }

        private IEnumerator ScrollToBottom()
        {
            // Content size fitters update after the row is parented. Waiting one frame
            // lets Unity calculate the new height before pinning to the newest message.
            yield return null;
            Canvas.ForceUpdateCanvases();

            if (_content != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            }

            if (_scrollRect != null)
            {
                // A vertical normalized position of 0 is the bottom of the scroll range, where the
                // newest row sits.
                _scrollRect.verticalNormalizedPosition = 0f;
            }

            _scrollRoutine = null;
        }

        /// <summary>
        /// Tabs are optional. GetOrAddButton turns each named child into a Button, and the
        /// Tab_Focus marker is looked up under the Chat tab only.
        /// </summary>
        private void BindTabs(Transform chatRoot)
        {
            Transform tabRoot = FindDirectChild(chatRoot, "Tabs");
            if (tabRoot == null)
            {
                return;
            }

            _chatTabButton = GetOrAddButton(FindDirectChild(tabRoot, "Chat"));
            _socialTabButton = GetOrAddButton(FindDirectChild(tabRoot, "Social"));
            _eventsTabButton = GetOrAddButton(FindDirectChild(tabRoot, "Events"));
            _actionsTabButton = GetOrAddButton(FindDirectChild(tabRoot, "Actions"));
            _chestTabButton = GetOrAddButton(FindDirectChild(tabRoot, "Chest"));
            _settingsButton = GetOrAddButton(FindDirectChild(chatRoot, "Settings"));
            Transform focus = _chatTabButton != null
                ? FindDescendant(_chatTabButton.transform, "Tab_Focus")
                : null;
            _tabFocus = focus as RectTransform;
            if (_tabFocus != null)
            {
                _tabFocusOffset = _tabFocus.anchoredPosition;
            }

            _chatTabButton?.onClick.AddListener(ShowAllMessages);
            _socialTabButton?.onClick.AddListener(ShowFriendMessages);
            _eventsTabButton?.onClick.AddListener(ShowSystemMessages);
            _actionsTabButton?.onClick.AddListener(ShowBattleMessages);
            _chestTabButton?.onClick.AddListener(ShowChestMessages);
            _settingsButton?.onClick.AddListener(OpenSettings);
            // The social route bar is optional; without it the recipient and party buttons stay
            // null.
            _socialRoute = FindDirectChild(chatRoot, "SocialRoute")?.gameObject;
            _recipientButton = _socialRoute != null
                ? FindNamedComponent<Button>(_socialRoute.transform, "Recipient")
                : null;
            _partyButton = _socialRoute != null
                ? FindNamedComponent<Button>(_socialRoute.transform, "Party")
                : null;
            _recipientButton?.onClick.AddListener(ChooseRecipient);
            _partyButton?.onClick.AddListener(OpenPartyChat);
        }

        private void ShowAllMessages()
        {
            SelectView(ChatView.All, _chatTabButton);
        }

        private void ShowFriendMessages()
        {
            SelectView(ChatView.Friend, _socialTabButton);
        }

        private void ChooseRecipient()
        {
            SocialView.Instance?.Open();
        }

        /// <summary>
        /// Selects a friend conversation and switches to the Friend view, which shows only rows
        /// tagged with this code.
        /// </summary>
        public void OpenFriendChat(int code, string name)
        {
            _friendTarget = code;
            _friendName = name;
            SelectView(ChatView.Friend, _socialTabButton);
            _input?.ActivateInputField();
        }

        public void OpenPartyChat()
        {
            SelectView(ChatView.Party, _socialTabButton);
            _input?.ActivateInputField();
        }

        /// <summary>
        /// Enables the party button only while inParty is true, then refreshes the route labels.
        /// </summary>
        public void RefreshSocialRecipients(bool inParty)
        {
            if (_partyButton != null)
            {
                _partyButton.interactable = inParty;
            }
            RefreshRoute();
        }

        /// <summary>
        /// The row type follows the current view, and the row is tagged with the selected friend
        /// code so the Friend filter keeps it visible.
        /// </summary>
        public void ReportSocialNotice(string message)
        {
            AddMessage(new ChatDelivery
            {
                Type = _selectedView == ChatView.Party ? ChatMessageType.Party
                    : _selectedView == ChatView.Friend ? ChatMessageType.Friend : ChatMessageType.System,
                Conversation = _friendTarget,
                Message = message,
            });
        }

        /// <summary>
        /// The conversation is the other side's code. A message sent by us to code 42 and one
        /// received from code 42 both land in conversation 42. When no SocialView exists, the self
        /// code is 0.
        /// </summary>
        private void ReceiveSocialChat(SocialChat chat)
        {
            int selfCode = SocialView.Instance?.State.SelfCode ?? 0;
            bool mine = chat.Sender == selfCode;
            int conversation = mine ? chat.Recipient : chat.Sender;
            // The first direct message received with no friend chosen selects that conversation.
            if (!chat.Party && _friendTarget == 0)
            {
                _friendTarget = conversation;
                _friendName = mine ? chat.RecipientName : chat.SenderName;
                RefreshRoute();
            }
            // Text reads "sender > recipient: message", with the local side shown as You (or its
            // Spanish form) and "Party" as the recipient for party messages.
            AddMessage(new ChatDelivery
            {
                Type = chat.Party ? ChatMessageType.Party : ChatMessageType.Friend,
                Conversation = conversation,
                Message = (mine ? LocalizationService.Select("Tu", "You") : chat.SenderName)
                          + " > " + (chat.Party ? "Party" : mine
                              ? chat.RecipientName : LocalizationService.Select("Tu", "You"))
                          + ": " + chat.Message,
            });
            if (!mine)
            {
                FeralisAudioService.Play("UI_ChatMessage");
            }
        }

        /// <summary>
        /// Shows the route bar only in the Friend and Party views and lowers the scroll area's top
        /// edge by 48 units while it is visible. It also updates the recipient label ("name #code"
        /// or a choose prompt), the button tints and the input placeholder.
        /// </summary>
        private void RefreshRoute()
        {
            if (_socialRoute != null)
            {
                _socialRoute.SetActive(_selectedView == ChatView.Friend
                                       || _selectedView == ChatView.Party);
            }
            if (_socialRoute != null && _scrollRect != null)
            {
                RectTransform viewportRect = (RectTransform)_scrollRect.transform;
                viewportRect.offsetMax = new Vector2(
                    viewportRect.offsetMax.x, _socialRoute.activeSelf ? -48 : 0);
            }
            if (_recipientButton != null)
            {
                _recipientButton.GetComponentInChildren<TMP_Text>(true).text = _friendTarget == 0
                    ? LocalizationService.Select("Elegir amigo", "Choose friend")
                    : _friendName + " #" + _friendTarget;
            }
            if (_partyButton != null)
            {
                _partyButton.GetComponentInChildren<TMP_Text>(true).text = "Party";
            }
            if (_recipientButton != null)
            {
                _recipientButton.image.color = _selectedView == ChatView.Friend
                    ? new Color(.55f, .85f, 1f) : Color.white;
            }
            if (_partyButton != null)
            {
                _partyButton.image.color = _selectedView == ChatView.Party
                    ? new Color(.35f, 1f, .75f) : Color.white;
            }
            if (_input?.placeholder is TMP_Text placeholder)
            {
                placeholder.text = _selectedView == ChatView.Party
                    ? LocalizationService.Select("Mensaje a tu party...", "Message your party...")
                    : _selectedView == ChatView.Friend
                        ? LocalizationService.Select("Mensaje privado...", "Private message...")
                        : LocalizationService.Get("chat.placeholder");
            }
        }

        private void ShowSystemMessages()
        {
            SelectView(ChatView.System, _eventsTabButton);
        }

        private void ShowBattleMessages()
        {
            SelectView(ChatView.Battle, _actionsTabButton);
        }

        private void ShowChestMessages()
        {
            SelectView(ChatView.Chest, _chestTabButton);
        }

        private void OpenSettings()
        {
            SettingsRequested?.Invoke();
            GameInputContext.RequestSettingsOpen();
        }

        /// <summary>
        /// Moves the focus marker under the chosen tab at its saved offset, then re-filters every
        /// tracked row using the same rule as AddMessage. A row without a conversation entry is
        /// hidden in the Friend view.
        /// </summary>
        private void SelectView(ChatView view, Button selectedButton)
        {
            _selectedView = view;
            RefreshRoute();
            if (_tabFocus != null && selectedButton != null)
            {
                _tabFocus.SetParent(selectedButton.transform, false);
                _tabFocus.anchoredPosition = _tabFocusOffset;
                _tabFocus.SetAsLastSibling();
            }

            foreach (GameObject row in _messageRows)
            {
                if (row != null && _messageTypes.TryGetValue(row, out ChatMessageType type))
                {
                    row.SetActive(IsVisible(type) && (_selectedView != ChatView.Friend
                                                      || (_conversations.TryGetValue(row, out int conversation)
                                                          && conversation == _friendTarget)));
                }
            }

            if (_content != null)
            {
                // Rebuilds the layout right away so hidden rows stop taking space in the same
                // frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
            }
        }

        /// <summary>
        /// The All view shows every type, including friend and party rows from any conversation.
        /// </summary>
        private bool IsVisible(ChatMessageType type)
        {
            return _selectedView switch
            {
                ChatView.All => true,
                ChatView.Shout => type == ChatMessageType.Shout,
                ChatView.System => type == ChatMessageType.System,
                ChatView.Battle => IsBattleMessage(type),
                ChatView.Chest => type == ChatMessageType.Chest,
                ChatView.Friend => type == ChatMessageType.Friend,
                ChatView.Party => type == ChatMessageType.Party,
                _ => true,
            };
        }

        /// <summary>
        /// The four battle types share one tab, one label and body tinting.
        /// </summary>
        private static bool IsBattleMessage(ChatMessageType type)
        {
            return type is ChatMessageType.BattleVictory or ChatMessageType.BattleDamageReceived
                or ChatMessageType.BattleDamageDealt or ChatMessageType.BattleReward;
        }

        /// <summary>
        /// Friend and Party labels are chosen by language directly. Other types use localization
        /// keys, and any type not listed falls back to the shout label.
        /// </summary>
        private static string GetMessageTypeLabel(ChatMessageType type)
        {
            if (type == ChatMessageType.Friend)
            {
                return LocalizationService.Select("[Amigo]", "[Friend]");
            }
            if (type == ChatMessageType.Party)
            {
                return "[Party]";
            }
            string key = type == ChatMessageType.Chest ? "common.chest"
                : IsBattleMessage(type) ? "common.battle"
                : type == ChatMessageType.System ? "common.system" : "common.shout";
            return "[" + LocalizationService.Get(key) + "]";
        }

        /// <summary>
        /// Friend and party colours are built on each call; any type not listed, including Shout,
        /// gets ShoutColor.
        /// </summary>
        private static Color GetMessageColor(ChatMessageType type)
        {
            return type switch
            {
                ChatMessageType.System => SystemColor,
                ChatMessageType.BattleVictory => BattleVictoryColor,
                ChatMessageType.BattleDamageReceived => BattleDamageReceivedColor,
                ChatMessageType.BattleDamageDealt => BattleDamageDealtColor,
                ChatMessageType.BattleReward => BattleRewardColor,
                ChatMessageType.Chest => BattleRewardColor,
                ChatMessageType.Friend => new Color(0.85f, 0.55f, 1f),
                ChatMessageType.Party => new Color(0.25f, 0.95f, 0.75f),
                _ => ShoutColor,
            };
        }

        /// <summary>
        /// Reuses an existing Button or adds one. Colour transitions and keyboard navigation are
        /// turned off so tabs do not change on hover or arrow keys. targetGraphic stays null when
        /// the object has no Graphic.
        /// </summary>
        private static Button GetOrAddButton(Transform target)
        {
            if (target == null)
            {
                return null;
            }

            Button button = target.GetComponent<Button>();
            if (button == null)
            {
                button = target.gameObject.AddComponent<Button>();
            }
            button.targetGraphic = target.GetComponent<Graphic>();
            button.transition = Selectable.Transition.None;
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            return button;
        }

        /// <summary>
        /// Builds a hidden row under Content: top-anchored, 35 units tall to start, laid out
        /// horizontally, and fitted vertically to its preferred height. It holds the TextType and
        /// Text children that AddMessage looks for.
        /// </summary>
        private static GameObject CreateFallbackMessageTemplate(
            RectTransform content, TMP_InputField input)
        {
            var template = new GameObject(
                "ChatContent",
                typeof(RectTransform),
                typeof(HorizontalLayoutGroup),
                typeof(ContentSizeFitter))
            {
                layer = content.gameObject.layer,
            };
            template.transform.SetParent(content, false);

            RectTransform rowRect = template.GetComponent<RectTransform>();
            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            rowRect.sizeDelta = new Vector2(0f, 35f);

            var layout = template.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 5f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var fitter = template.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The label column has a preferred width of 110 units; the message column below takes
            // the remaining width and wraps.
            TMP_Text label = CreateFallbackText(
                template.transform, "TextType", input.textComponent);
            label.text = "[" + LocalizationService.Get("common.system") + "]";
            var labelLayout = label.gameObject.AddComponent<LayoutElement>();
            labelLayout.preferredWidth = 110f;
            labelLayout.minHeight = 32f;

            TMP_Text text = CreateFallbackText(
                template.transform, "Text", input.textComponent);
            text.text = string.Empty;
            text.textWrappingMode = TextWrappingModes.Normal;
            var textLayout = text.gameObject.AddComponent<LayoutElement>();
            textLayout.flexibleWidth = 1f;
            textLayout.minHeight = 32f;

            template.SetActive(false);
            return template;
        }

        /// <summary>
        /// Creates a TextMeshPro child on the parent's layer. Font, material, size and style are
        /// copied from the input field's text when it exists; alignment, colour and overflow are
        /// fixed values, and rich text and raycasts are off.
        /// </summary>
        private static TMP_Text CreateFallbackText(
            Transform parent, string objectName, TMP_Text styleSource)
        {
            var textObject = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI),
                typeof(UiTextPresentation))
            {
                layer = parent.gameObject.layer,
            };
            textObject.transform.SetParent(parent, false);

            var text = textObject.GetComponent<TextMeshProUGUI>();
            if (styleSource != null)
            {
                text.font = styleSource.font;
                text.fontSharedMaterial = styleSource.fontSharedMaterial;
                text.fontSize = styleSource.fontSize;
                text.fontStyle = styleSource.fontStyle;
            }

            text.alignment = TextAlignmentOptions.TopLeft;
            text.color = Color.white;
            text.raycastTarget = false;
            text.richText = false;
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        /// <summary>
        /// Trims the text, drops control characters such as newlines and tabs, keeps at most 180
        /// characters, then trims again in case the cut left trailing spaces. For example, "  hi\n
        /// there " becomes "hi there". Null or whitespace-only input gives an empty string.
        /// </summary>
        private static string NormalizeMessage(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim();
            var builder = new StringBuilder(Mathf.Min(trimmed.Length, MaximumMessageLength));
            foreach (char character in trimmed)
            {
                if (builder.Length >= MaximumMessageLength)
                {
                    break;
                }

                if (!char.IsControl(character) || character == ' ')
                {
                    builder.Append(character);
                }
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Searches loaded scenes in index order and each root depth-first; the first match wins.
        /// </summary>
        private static Transform FindNamedTransform(string objectName)
        {
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                Scene scene = SceneManager.GetSceneAt(index);
                if (!scene.isLoaded)
                {
                    continue;
                }

                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    Transform match = FindDescendant(root.transform, objectName);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Pre-order depth-first search that includes the root itself, so the first match in
        /// hierarchy order is returned.
        /// </summary>
        private static Transform FindDescendant(Transform root, string objectName)
        {
            if (root.name == objectName)
            {
                return root;
            }

            for (int index = 0; index < root.childCount; index++)
            {
                Transform match = FindDescendant(root.GetChild(index), objectName);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks at immediate children only and returns the first with the name.
        /// </summary>
        private static Transform FindDirectChild(Transform root, string objectName)
        {
            for (int index = 0; index < root.childCount; index++)
            {
                Transform child = root.GetChild(index);
                if (child.name == objectName)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the first descendant with the name and reads T from that object alone. It returns
        /// null when the object or the component is missing.
        /// </summary>
        private static T FindNamedComponent<T>(Transform root, string objectName)
            where T : Component
        {
            Transform match = FindDescendant(root, objectName);
            return match != null ? match.GetComponent<T>() : null;
        }
    }
}
