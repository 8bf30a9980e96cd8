/*
 * Drives the local play menu. It validates the world, player name, address, port and capacity
 * fields, then asks the parent LocalGameSession to create and host a world, host a listed one or
 * join another host. Every button action goes through Run, which clears the last error, runs the
 * action and turns any exception into a localized status message. Reload fetches the current
 * account's saved worlds from the session store. Draw rebuilds the whole view from the stored
 * fields after each change, on session Changed events and on language changes.
 */
using SelroFen.Auth;
using TMPro;
using SelroFen.Localization;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;

namespace SelroFen.UI
{
    public sealed class LocalWorldMenuView : MonoBehaviour
    {
        [SerializeField] private TMP_InputField worldName, address, port, capacity, playerName;
        [SerializeField] private TMP_Text nameCount;
        [SerializeField] private Toggle allowGuests;
        [SerializeField] private Button create, join, refresh, previous, next, logout, cancel;
        [SerializeField] private Button[] worldRows;
        [SerializeField] private TMP_Text[] worldLabels;
        [SerializeField] private TMP_Text status, page, account;
        [SerializeField] private Button advanced;
        [SerializeField] private GameObject portLabel;

        private SelroFen.Networking.LocalGameSession _session;
        /// <summary>
        /// Worlds from the last successful Reload; starts empty so Draw can page it before any
        /// load, and a failed Reload keeps the previous list.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<SelroFen.Networking.LocalWorldInfo> _worlds = System.Array.Empty<SelroFen.Networking.LocalWorldInfo>();
        /// <summary>
        /// Zero-based page index; clicks or a shorter list can push it out of range, and Draw
        /// clamps it back.
        /// </summary>
        private int _page;
        private bool _advancedOpen;
        /// <summary>
        /// Validation or action failure text; when non-empty it outranks every other status line
        /// and turns the status red.
        /// </summary>
        private string _actionError = string.Empty;
        private bool _listFailed;
        /// <summary>
        /// Number of saved worlds the store reported as unreadable on the last successful list.
        /// </summary>
        private int _unreadableWorlds;

        /// <summary>
        /// Picks the Spanish or English text by the current language; Draw calls it on every
        /// redraw, so text follows a language change.
        /// </summary>
        private static string L(string es, string en) => LocalizationService.IsSpanish ? es : en;

        private void Awake()
        {
            _session = GetComponentInParent<SelroFen.Networking.LocalGameSession>();
            if (playerName != null)
            {
                // Caps typing at the identity limit, the same limit UpdateNameCount shows.
                playerName.characterLimit = LocalPlayerIdentity.MaximumNameLength;
                playerName.onValueChanged.AddListener(_ => UpdateNameCount());
            }
            // Checks run in the order world name, player name, port, capacity; the first failure
            // focuses its field and stops. The port and capacity reads short-circuit, so a bad
            // port leaves capacity unchecked.
            create.onClick.AddListener(() => Run(() =>
            {
                string worldValue = worldName.text.Trim(), nameValue = playerName != null ? playerName.text.Trim() : "";
                if (string.IsNullOrWhiteSpace(worldValue)) InvalidField(worldName, L("Ponle un nombre a tu mundo.", "Give your world a name."));
                else if (!LocalPlayerIdentity.ValidName(nameValue)) InvalidField(playerName, L("Tu nombre: 1-16 caracteres. Usa letras sin acentos, numeros, espacios, - o _.", "Your name: 1-16 characters. Use letters without accents, numbers, spaces, - or _."));
                else if (ReadPort(out ushort p) && ReadCapacity(out int c))
                {
                    // The name is stored before hosting; the world is created with the guest flag,
                    // capacity and port, and its id is hosted right away.
                    _session.SetPlayerName(nameValue);
                    _session.Host(_session.CreateWorld(worldValue, allowGuests.isOn, c, p).id);
                }
            }));
            join.onClick.AddListener(() => Run(() =>
            {
                string addressValue = address.text.Trim();
                // CheckHostName returns Unknown for empty text and for anything that is not a DNS
                // name, IPv4 or IPv6 address, such as text with a scheme.
                if (System.Uri.CheckHostName(addressValue) == System.UriHostNameType.Unknown)
                {
                    InvalidField(address, L("Escribe la IP o el nombre del equipo de tu amigo, sin https:// ni puerto.", "Enter your friend's IP or computer name, without https:// or a port."));
                    return;
                }
                // The port is read before the name; on success the session gets the trimmed name
                // and then joins.
                if (ReadPort(out ushort p) && ReadPlayerName())
                    _session.Join(addressValue, p);
            }));
            if (advanced != null)
                advanced.onClick.AddListener(() =>
                {
                    _advancedOpen = !_advancedOpen;
                    Draw();
                });
            allowGuests.onValueChanged.AddListener(_ => Draw());
            refresh.onClick.AddListener(Reload);
            // No bounds check here: Draw clamps _page, so clicking past either end redraws the
            // nearest valid page.
            previous.onClick.AddListener(() => { _page--; Draw(); });
            next.onClick.AddListener(() => { _page++; Draw(); });
            logout.onClick.AddListener(() => GetComponentInParent<SelroFen.Auth.LogoutOnQuit>()?.Logout());
            cancel.onClick.AddListener(() => _session.Leave());
            for (int i = 0; i < worldRows.Length; i++)
            {
                // Copies the loop index, since a C# for-loop variable is shared by every closure
                // made in the loop and all rows would otherwise see its final value.
                int row = i;
                worldRows[i].onClick.AddListener(() => Run(() =>
                { if (ReadPlayerName()) _session.Host(_worlds[_page * worldRows.Length + row].id); }));
            }
        }

        private void OnEnable()
        {
            if (_session == null)
                _session = GetComponentInParent<SelroFen.Networking.LocalGameSession>();
            _session.Changed += Reload;
            LocalizationService.LanguageChanged += Draw;
            // SetTextWithoutNotify does not fire onValueChanged, so the counter is refreshed
            // explicitly next.
            if (playerName != null)
                playerName.SetTextWithoutNotify(LocalPlayerIdentity.Current.DisplayName);
            UpdateNameCount();
            Reload();
        }

        private void OnDisable()
        {
            if (_session != null)
                _session.Changed -= Reload;
            LocalizationService.LanguageChanged -= Draw;
        }

        private void InvalidField(TMP_InputField field, string message)
        {
            // The port field is hidden unless network options are open, so opening them lets Draw
            // show it before it is selected and focused.
            if (field == port)
                _advancedOpen = true;
            _actionError = message;
            Draw();
            field.Select();
            field.ActivateInputField();
        }

        private void UpdateNameCount()
        {
            if (nameCount != null)
                nameCount.text = (playerName != null ? playerName.text.Length : 0) + " / " + LocalPlayerIdentity.MaximumNameLength;
        }

        private bool ReadPlayerName()
        {
            string value = playerName != null ? playerName.text.Trim() : string.Empty;
            if (!LocalPlayerIdentity.ValidName(value))
            {
                InvalidField(playerName, L("Tu nombre: 1-16 caracteres. Usa letras sin acentos, numeros, espacios, - o _.", "Your name: 1-16 characters. Use letters without accents, numbers, spaces, - or _."));
                return false;
            }
            _session.SetPlayerName(value);
            return true;
        }

        private bool ReadPort(out ushort value)
        {
            // ushort.TryParse rejects negatives and values over 65535; the extra check rejects 0.
            if (ushort.TryParse(port.text, out value) && value > 0) return true;
            InvalidField(port, L("El puerto debe ser un numero entre 1 y 65535.", "The port must be a number between 1 and 65535."));
            return false;
        }

        private bool ReadCapacity(out int value)
        {
            // Solo worlds skip the field and get a capacity of 1; when guests are allowed,
            // TryParse overwrites that 1.
            value = 1;
            if (!allowGuests.isOn) return true;
            if (int.TryParse(capacity.text, out value) && value >= 1 && value <= SelroFen.Networking.LocalWorldStore.MaximumPlayers) return true;
            InvalidField(capacity, L("Elige entre 1 y 20 jugadores.", "Choose between 1 and 20 players."));
            return false;
        }

        private void Run(System.Action action)
        {
            try
            {
                // Clearing and redrawing first removes a stale error before the action runs, so
                // only this action's failure can show.
                _actionError = string.Empty;
                Draw();
                action();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("Local world action failed: " + ex.Message);
                // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
                // they must be tested before the general IOException branch or they would get the
                // open/save message.
                _actionError = ex is System.UnauthorizedAccessException
                    ? L("No podemos acceder a tus partidas. Revisa los permisos de la carpeta de guardado.", "Your saves cannot be accessed. Check the save folder permissions.")
                    : ex is System.IO.InvalidDataException || ex is System.IO.FileNotFoundException || ex is System.IO.DirectoryNotFoundException
                        ? L("No se pudo leer esta partida. Tus archivos no se han eliminado. Pulsa Reintentar.", "This world could not be read. Your files have not been deleted. Press Retry.")
                        : ex is System.IO.IOException
                            ? L("No se pudo abrir o guardar la partida. Revisa el espacio libre y que no este abierta en otra ventana.", "Could not open or save the world. Check free space and whether it is open in another window.")
                            : L("No se pudo iniciar la partida. Intenta de nuevo desde el menu principal.", "Could not start the world. Try again from the main menu.");
                Draw();
            }
        }

        private void Reload()
        {
            _actionError = string.Empty;
            try
            {
                // Lists worlds for the signed-in account, or an empty id when no session exists;
                // the store also reports how many entries it could not read.
                _worlds = _session.Store.List(AuthState.CurrentSession?.AccountId ?? string.Empty, out _unreadableWorlds);
                _listFailed = false;
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning(ex.Message);
                // _worlds keeps the previous list; the flag disables the rows, hides paging and
                // shows the retry text.
                _listFailed = true;
            }
            Draw();
        }

        private void Draw()
        {
            bool menu = _session.State == SelroFen.Networking.LocalGameState.Idle;
            // Ceiling division with at least one page: 7 worlds over 3 rows gives (7+2)/3 = 3
            // pages, and 0 worlds still gives 1.
            int pages = Mathf.Max(1, (_worlds.Count + worldRows.Length - 1) / worldRows.Length);
            _page = Mathf.Clamp(_page, 0, pages - 1);
            for (int i = 0; i < worldRows.Length; i++)
            {
                int index = _page * worldRows.Length + i;
                // Rows past the end of the list are hidden; on the last of those 3 pages only row
                // 0, world index 6, stays visible.
                worldRows[i].gameObject.SetActive(index < _worlds.Count);
                worldRows[i].interactable = menu && !_listFailed;
                if (index < _worlds.Count)
                {
                    var world = _worlds[index];
                    // An unparseable timestamp leaves the date blank rather than failing the row.
                    string lastPlayed = System.DateTime.TryParse(world.lastPlayedUtc, out var value) ? value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : string.Empty;
                    worldLabels[i].text = world.name + "\n" + lastPlayed + "  |  " + (world.allowGuests ? L("Hasta ", "Up to ") + world.maxPlayers + L(" jugadores", " players") : L("Solo", "Solo"));
                }
            }
            // Page text priority: load failure, then an empty list with unreadable files, then an
            // empty list, then the 1-based page counter.
            page.text = _listFailed ? L("No se pudieron cargar tus partidas.", "Your worlds could not be loaded.")
                : _worlds.Count == 0 && _unreadableWorlds > 0 ? L("No se pudieron leer las partidas guardadas.", "Saved worlds could not be read.")
                : _worlds.Count == 0 ? L("Aun no tienes mundos. Crea tu primera partida.", "No worlds yet. Create your first world.")
                : string.Format("{0} / {1}", _page + 1, pages);
            // Status priority: the action error, then the session's own status, then list failure,
            // then unreadable worlds.
            status.text = !string.IsNullOrEmpty(_actionError) ? _actionError
                : !string.IsNullOrEmpty(_session.Status) ? _session.Status
                : _listFailed ? L("Revisa el acceso a tus guardados y pulsa Reintentar.", "Check access to your saves and press Retry.")
                : _unreadableWorlds > 0 ? L("Algunas partidas no se pudieron leer. Los archivos se conservaron. Pulsa Reintentar.", "Some worlds could not be read. The files were kept. Press Retry.")
                : string.Empty;
            // Red for action or list errors, amber for everything else.
            status.color = !string.IsNullOrEmpty(_actionError) || _listFailed ? new Color(1f, 0.4f, 0.4f) : new Color(1f, 0.82f, 0.35f);
            // The refresh button reads Retry whenever a list failure, unreadable worlds or an
            // action error is showing.
            refresh.GetComponentInChildren<TMP_Text>(true).text = _listFailed || _unreadableWorlds > 0 || !string.IsNullOrEmpty(_actionError) ? L("Reintentar", "Retry") : L("Actualizar", "Refresh");
            account.gameObject.SetActive(false);
            if (playerName != null)
                playerName.interactable = menu;
            // Menu controls work only while the session is Idle; capacity also needs guests
            // allowed.
            create.interactable = join.interactable = refresh.interactable = logout.interactable = menu;
            worldName.interactable = address.interactable = port.interactable = allowGuests.interactable = menu;
            capacity.interactable = menu && allowGuests.isOn;
            if (advanced != null)
            {
                advanced.interactable = menu;
                advanced.GetComponentInChildren<TMP_Text>(true).text = _advancedOpen ? L("Puerto UDP (-)", "UDP port (-)") : L("Opciones de red", "Network options");
                port.gameObject.SetActive(_advancedOpen);
                if (portLabel != null) portLabel.SetActive(false);
            }
            // Paging buttons only respond in the menu and only toward an existing page.
            previous.interactable = menu && _page > 0;
            next.interactable = menu && _page + 1 < pages;
            previous.gameObject.SetActive(pages > 1 && !_listFailed);
            next.gameObject.SetActive(pages > 1 && !_listFailed);
            cancel.gameObject.SetActive(!menu);
            logout.gameObject.SetActive(menu);
            // Cancel shows whenever the session is not Idle, but only responds while it is still
            // Starting.
            cancel.interactable = _session.State == SelroFen.Networking.LocalGameState.Starting;
        }
    }
}
