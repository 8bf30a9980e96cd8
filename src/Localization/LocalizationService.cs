/*
 * Keeps one active UI language for the whole game, stores it in Unity PlayerPrefs, and serves
 * Spanish or English text from a fixed table keyed by case-insensitive ids. The language is read
 * from preferences the first time the class is used. SetLanguage stores a new choice and then
 * raises LanguageChanged, which LocalizedText and other listeners use to fetch their strings again
 * through Get. Every string handed out passes through UiDisplayText.Normalize, and
 * TryFindKeyForDisplayedText runs the table in reverse so that existing label text can be bound to
 * a key. LocalizedText ties one TextMeshPro label to one key and keeps it current while the
 * component is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelroFen.Localization
{
    /// <summary>
    /// Static, so the language and the table are shared across the whole process; every member
    /// reads CurrentLanguage at call time and none keeps its own copy.
    /// </summary>
    public static class LocalizationService
    {
        /// <summary>
        /// Filled once from PlayerPrefs by LoadLanguage when the class is first touched; after that
        /// only SetLanguage changes it, which is why the setter is private.
        /// </summary>
        public static GameLanguage CurrentLanguage { get; private set; } = LoadLanguage();

        /// <summary>
        /// PlayerPrefs key that holds the language as its integer enum value; LoadLanguage and
        /// SetLanguage must both use this same key.
        /// </summary>
        private const string LanguagePreferenceKey = "MonbudRealms.Language";

        /// <summary>
        /// Raised with no arguments after the new language is stored; handlers read CurrentLanguage
        /// themselves. The event is static, so a handler stays referenced until it unsubscribes, as
        /// LocalizedText does in OnDisable.
        /// </summary>
        public static event Action LanguageChanged;

        public static bool IsSpanish => CurrentLanguage == GameLanguage.Spanish;

        /// <summary>
        /// Setting the language that is already active returns early: no preference is written and
        /// no LanguageChanged event fires, so a UI toggle can call this repeatedly without
        /// redrawing every label.
        /// </summary>
        public static void SetLanguage(GameLanguage language)
        {
            if (CurrentLanguage == language)
            {
                return;
            }

            // The property is updated before the event fires so that handlers calling Get see the
            // new language; the preference is saved first, so the choice is already on disk even
            // if a handler throws.
            CurrentLanguage = language;
            PlayerPrefs.SetInt(LanguagePreferenceKey, (int)language);
            PlayerPrefs.Save();
            LanguageChanged?.Invoke();
        }

        public static void SetSpanish()
        {
            SetLanguage(GameLanguage.Spanish);
        }

        public static void SetEnglish()
        {
            SetLanguage(GameLanguage.English);
        }

        /// <summary>
        /// Looks the key up without regard to case. A missing key logs a warning and returns the
        /// key itself, unnormalized, so a typo such as 'hud.bagg' shows up on screen as that text
        /// rather than as a blank label.
        /// </summary>
        public static string Get(string key)
        {
            if (!Entries.TryGetValue(key, out LocalizedEntry entry))
            {
                Debug.LogWarning($"Missing localization key '{key}'.");
                return key;
            }

            // Picks the current language's text and folds it to ASCII; most table text is already
            // ASCII, and then Normalize returns it unchanged.
            return UiDisplayText.Normalize(entry.Get(CurrentLanguage));
        }

        /// <summary>
        /// Formats the looked-up template with string.Format, so the arguments must cover every {n}
        /// placeholder or a FormatException is thrown; a missing key makes the key itself the
        /// template. The result is normalized a second time because arguments such as names can
        /// bring in non-ASCII text that the first pass never saw. Example:
        /// Get("battle.item_reward", "Potion", 3) with English active gives "You obtained Potion x
        /// 3.".
        /// </summary>
        public static string Get(string key, params object[] arguments)
        {
            return UiDisplayText.Normalize(string.Format(Get(key), arguments));
        }

        /// <summary>
        /// For text that has no table key. It returns the current language's string, or the other
        /// language's string when that one is null, empty or whitespace. Example: with Spanish
        /// active, Select("", "Dawn Ranch") returns "Dawn Ranch". If both are null the result is
        /// null, because Normalize passes null through.
        /// </summary>
        public static string Select(string spanish, string english)
        {
            var value = IsSpanish ? spanish : english;
            return UiDisplayText.Normalize(string.IsNullOrWhiteSpace(value) ? (IsSpanish ? english : spanish) : value);
        }

        /// <summary>
        /// Maps an area id to its display name. The id is trimmed and lower-cased first, so "
        /// Forest " resolves to area.forest ("Bosque" or "Forest"). Three areas come from the
        /// table; the rest use inline Select pairs, so TryFindKeyForDisplayedText cannot find them.
        /// An unknown id returns the original argument as it was, not trimmed and not normalized,
        /// and null gives an empty string.
        /// </summary>
        public static string GetAreaName(string areaId)
        {
            var id = areaId?.Trim().ToLowerInvariant() ?? string.Empty;
            switch (id)
            {
                case "town": return Get("area.town");
                case "forest": return Get("area.forest");
                case "dungeon": return Get("area.dungeon");
                case "farm": return Select("Granja del Alba", "Dawn Ranch");
                case "city": return Select("Ciudad del Horizonte", "Horizon City");
                case "industry": return Select("Complejo del Acero", "Steelworks");
                case "desert": return Select("Desierto de las Brasas", "Ember Desert");
                case "meadow": return Select("Pradera Encantada", "Enchanted Meadow");
                case "harbor": return Select("Puerto de la Ultima Marea", "Last Tide Harbor");
                default: return areaId ?? string.Empty;
            }
        }

        /// <summary>
        /// Reverse lookup used by SceneTextLocalizer. It finds the key whose Spanish or English
        /// text equals the given label text after trimming and ASCII folding, ignoring case. Each
        /// call scans the whole table in a linear pass. Because both languages are checked, a label
        /// can be bound whichever language it currently shows.
        /// </summary>
        public static bool TryFindKeyForDisplayedText(string text, out string key)
        {
            // Null, empty or whitespace text never matches, so blank labels stay unbound; key is
            // set to empty, not null.
            if (string.IsNullOrWhiteSpace(text))
            {
                key = string.Empty;
                return false;
            }

            // Normalizing here mirrors Matches, which normalizes the table side, so authored text
            // such as "Descripción" still matches the ASCII entry "Descripcion".
            var normalized = UiDisplayText.Normalize(text.Trim());
            // When several entries share a text, the entry the dictionary enumerates first wins.
            // worlds.next and common.next both hold Siguiente/Next, so either key gives the same
            // strings.
            foreach (var pair in Entries)
            {
                if (pair.Value.Matches(normalized))
                {
                    key = pair.Key;
                    return true;
                }
            }

            key = string.Empty;
            return false;
        }

        /// <summary>
        /// Immutable pair that holds one string per language.
        /// </summary>
        private readonly struct LocalizedEntry
        {
            public readonly string Spanish;
            public readonly string English;

            public LocalizedEntry(string spanish, string english)
            {
                Spanish = spanish;
                English = english;
            }

            /// <summary>
            /// Every value other than Spanish returns the English text.
            /// </summary>
            public string Get(GameLanguage language)
            {
                return language == GameLanguage.Spanish ? Spanish : English;
            }

            /// <summary>
            /// Expects a value that is already normalized. It normalizes both stored strings on
            /// every call, with no caching, and compares ignoring case, so "NEXT" matches the Next
            /// entry.
            /// </summary>
            public bool Matches(string value)
            {
                return string.Equals(value, UiDisplayText.Normalize(Spanish), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, UiDisplayText.Normalize(English), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Reads the stored language and falls back to Spanish when nothing is saved. A stored
        /// integer outside the numeric span from Spanish to English is deleted from preferences and
        /// Spanish is used, so the same value is not read again at the next launch.
        /// </summary>
        private static GameLanguage LoadLanguage()
        {
            var value = PlayerPrefs.GetInt(LanguagePreferenceKey, (int)GameLanguage.Spanish);
            if (value < (int)GameLanguage.Spanish || value > (int)GameLanguage.English)
            {
                PlayerPrefs.DeleteKey(LanguagePreferenceKey);
                return GameLanguage.Spanish;
            }

            return (GameLanguage)value;
        }

        /// <summary>
        /// The string table, keyed with OrdinalIgnoreCase so that "Area.Town" and "area.town" are
        /// the same key. A collection initializer fills it by calling Add, so a duplicated key
        /// would throw during static initialization and the whole class would fail to load. Values
        /// with {n} placeholders pair with the Get overload that takes arguments, and "\n" in a
        /// value gives a line break in the label.
        /// </summary>
        private static readonly Dictionary<string, LocalizedEntry> Entries = new Dictionary<string, LocalizedEntry>(StringComparer.OrdinalIgnoreCase)
        {
            { "loading.eyebrow", new LocalizedEntry("UN MUNDO POR DESCUBRIR", "A WORLD TO DISCOVER") },
            { "loading.tagline", new LocalizedEntry("Cada camino guarda una historia.\nRecorrela junto a tu Feralis.", "Every path holds a story.\nDiscover it with your Feralis.") },
            { "loading.tip_title", new LocalizedEntry("PARA TU AVENTURA", "FOR YOUR JOURNEY") },
            { "loading.startup", new LocalizedEntry("Preparando tu aventura...", "Preparing your adventure...") },
            { "loading.world", new LocalizedEntry("Entrando al mundo...", "Entering the world...") },
            { "loading.travel", new LocalizedEntry("Preparando la siguiente zona...", "Preparing the next area...") },
            { "loading.ready", new LocalizedEntry("Todo listo. Tu aventura continua.", "All set. Your adventure continues.") },
            { "loading.tip0", new LocalizedEntry("Abre el diario con J para seguir una mision y localizar su objetivo en el mapa.", "Open the journal with J to track a mission and locate its objective on the map.") },
            { "loading.tip1", new LocalizedEntry("Antes de explorar una zona peligrosa, busca un lugar de curacion para tu Feralis.", "Before exploring a dangerous area, find a healing spot for your Feralis.") },
            { "loading.tip2", new LocalizedEntry("Reune Data Feralis y visita al conversor para conseguir nuevos companeros.", "Collect Feralis Data and visit the converter to obtain new companions.") },
            { "respawn.eyebrow", new LocalizedEntry("FIN DEL COMBATE", "BATTLE ENDED") },
            { "respawn.title", new LocalizedEntry("TU FERALIS HA CAIDO", "YOUR FERALIS HAS FALLEN") },
            { "respawn.description", new LocalizedEntry("Volveran al punto de inicio de esta zona.\nTu Feralis revivira con 1 de vida.", "Return to this area's starting point.\nYour Feralis will revive with 1 HP.") },
            { "respawn.action", new LocalizedEntry("REVIVIR", "REVIVE") },
            { "respawn.hint", new LocalizedEntry("Busca una zona de curacion antes de volver al combate.", "Find a healing area before returning to battle.") },
            { "worlds.title", new LocalizedEntry("TUS MUNDOS FERALIS", "YOUR FERALIS WORLDS") },
            { "worlds.subtitle", new LocalizedEntry("Tu aventura. Tu mundo. Comparte la partida con tus amigos.", "Your adventure. Your world. Share it with your friends.") },
            { "worlds.continue", new LocalizedEntry("CONTINUAR PARTIDA", "CONTINUE WORLD") },
            { "worlds.create_title", new LocalizedEntry("CREAR MUNDO", "CREATE WORLD") },
            { "worlds.name", new LocalizedEntry("Nombre del mundo", "World name") },
            { "worlds.guests", new LocalizedEntry("Permitir amigos en LAN / VPN", "Allow friends over LAN / VPN") },
            { "worlds.capacity", new LocalizedEntry("Jugadores (1-20)", "Players (1-20)") },
            { "worlds.port", new LocalizedEntry("Puerto UDP", "UDP port") },
            { "worlds.create", new LocalizedEntry("Crear y jugar", "Create and play") },
            { "worlds.join_title", new LocalizedEntry("UNIRSE A UN AMIGO", "JOIN A FRIEND") },
            { "worlds.address", new LocalizedEntry("IP del anfitrion", "Host IP address") },
            { "worlds.join", new LocalizedEntry("Unirse a la partida", "Join world") },
            { "worlds.network_hint", new LocalizedEntry("Usa la IP de la misma red o de ZeroTier. El anfitrion debe tener su mundo abierto.", "Use the LAN or ZeroTier IP. The host must keep the world open.") },
            { "worlds.save_hint", new LocalizedEntry("El mundo y el progreso de todos sus jugadores se guardan en el equipo del anfitrion.", "The world and every player's progress are saved on the host's computer.") },
            { "worlds.refresh", new LocalizedEntry("Actualizar", "Refresh") },
            { "worlds.previous", new LocalizedEntry("Anterior", "Previous") },
            { "worlds.next", new LocalizedEntry("Siguiente", "Next") },
            { "worlds.logout", new LocalizedEntry("Cerrar sesion", "Sign out") },
            { "worlds.cancel", new LocalizedEntry("Cancelar conexion", "Cancel connection") },
            { "worlds.leave", new LocalizedEntry("Guardar y salir de la partida", "Save and leave world") },
            { "common.area", new LocalizedEntry("Area", "Area") },
            { "common.channel", new LocalizedEntry("Canal", "Channel") },
            { "common.completed", new LocalizedEntry("Completada", "Completed") },
            { "common.level_short", new LocalizedEntry("Nv.", "Lv.") },
            { "common.system", new LocalizedEntry("Sistema", "System") },
            { "common.shout", new LocalizedEntry("Grito", "Shout") },
            { "common.battle", new LocalizedEntry("Batalla", "Battle") },
            { "common.chest", new LocalizedEntry("Cofre", "Chest") },
            { "chest.rewards", new LocalizedEntry("Objetos recibidos", "Items received") },
            { "chest.chat_hint", new LocalizedEntry("Puedes revisarlos en Chat > Cofre", "Review these in Chat > Chest") },
            { "chest.empty", new LocalizedEntry("El cofre no contenia objetos.", "The chest contained no items.") },
            { "item.unknown", new LocalizedEntry("Objeto desconocido", "Unknown item") },
            { "area.town", new LocalizedEntry("Pueblo", "Town") },
            { "area.forest", new LocalizedEntry("Bosque", "Forest") },
            { "area.dungeon", new LocalizedEntry("Templo", "Temple") },
            { "portal.travel", new LocalizedEntry("Viajar: {0}", "Travel: {0}") },
            { "portal.reserved", new LocalizedEntry("Portal inactivo", "Dormant portal") },
            { "portal.unavailable", new LocalizedEntry("El portal no esta disponible. Acercate o espera un momento.", "Portal unavailable. Move closer or wait a moment.") },
            { "portal.failed", new LocalizedEntry("No se pudo completar el viaje. Permaneces en tu area.", "Travel could not be completed. You remain in your area.") },
            { "atlas.unavailable", new LocalizedEntry("No se pudo preparar el viaje. Intenta de nuevo en un momento.", "Your journey could not be prepared. Try again in a moment.") },
            { "atlas.combat", new LocalizedEntry("Termina el combate y espera unos segundos antes de viajar.", "Finish combat and wait a few seconds before travelling.") },
            { "atlas.defeated", new LocalizedEntry("Recuperate antes de viajar.", "Recover before travelling.") },
            { "atlas.feralis_defeated", new LocalizedEntry("Recupera a tu Feralis antes de viajar.", "Revive your Feralis before travelling.") },
            { "atlas.here", new LocalizedEntry("Ya estas en esta region.", "You are already in this region.") },
            { "atlas.compass_required", new LocalizedEntry("Necesitas la Brujula de portales. Encuentrala en recompensas de nivel o cofres.", "You need the Portal Compass. Find it in level rewards or chests.") },
            { "atlas.level_required", new LocalizedEntry("Tu personaje aun no alcanza el nivel de esta region. Consulta el atlas.", "Your character has not reached this region's level yet. Check the atlas.") },
            { "atlas.full", new LocalizedEntry("La region esta llena. Intenta viajar mas tarde.", "The region is full. Try travelling later.") },
            { "login.form_title", new LocalizedEntry("INICIAR SESION", "LOG IN") },
            { "login.username", new LocalizedEntry("Usuario", "Username") },
            { "login.password", new LocalizedEntry("Clave", "Password") },
            { "login.remember", new LocalizedEntry("Recordarme", "Remember me") },
            { "login.submit", new LocalizedEntry("Ingresar", "Log in") },
            { "login.create_account", new LocalizedEntry("Crear cuenta", "Create account") },
            { "login.recover_password", new LocalizedEntry("Recuperar clave", "Recover password") },
            { "login.initial", new LocalizedEntry("Tu aventura en Feralis te espera. Inicia sesion.", "Your Feralis adventure awaits. Log in to begin.") },
            { "login.missing_credentials", new LocalizedEntry("Escribe tu usuario y clave.", "Enter your username and password.") },
            { "login.username_required", new LocalizedEntry("Escribe tu usuario.", "Enter your username.") },
            { "login.password_required", new LocalizedEntry("Escribe tu clave.", "Enter your password.") },
            { "login.rate_limited", new LocalizedEntry("Demasiados intentos. Espera un momento.", "Too many attempts. Please wait a moment.") },
            { "login.connecting", new LocalizedEntry("Conectando...", "Connecting...") },
            { "login.authenticated", new LocalizedEntry("Preparando tu llegada...", "Preparing your arrival...") },
            { "login.game_unavailable", new LocalizedEntry("No se pudo conectar al servidor del juego.", "Could not connect to the game server.") },
            { "login.session_closed", new LocalizedEntry("Sesion cerrada.", "Session closed.") },
            { "login.auth_unavailable", new LocalizedEntry("No pudimos verificar tu cuenta. Intenta de nuevo en un momento.", "We could not verify your account. Please try again shortly.") },
            { "login.already_connected", new LocalizedEntry("Esta cuenta ya esta conectada en otro dispositivo.", "This account is already connected on another device.") },
            { "login.invalid_credentials", new LocalizedEntry("Usuario o clave incorrectos.", "Incorrect username or password.") },
            { "login.failed", new LocalizedEntry("No se pudo iniciar sesion. Intenta nuevamente.", "Login failed. Please try again.") },
            { "chat.send", new LocalizedEntry("Enviar", "Send") },
            { "chat.placeholder", new LocalizedEntry("Escribe un mensaje...", "Write a message...") },
            { "chat.press_enter", new LocalizedEntry("Presiona Enter para chatear", "Press Enter to chat") },
            { "chat.not_connected", new LocalizedEntry("No estas conectado al servidor.", "You are not connected to the server.") },
            { "chat.connected", new LocalizedEntry("Bienvenido a Feralis. Buen viaje, explorador.", "Welcome to Feralis. Safe travels, explorer.") },
            { "battle.victory", new LocalizedEntry("{0} ha vencido a {1}.", "{0} defeated {1}.") },
            { "battle.damage_received", new LocalizedEntry("{0} recibio {1} de dano de {2} con ataque basico.", "{0} received {1} damage from {2} with a basic attack.") },
            { "battle.damage_dealt_basic", new LocalizedEntry("{0} infligio {1} de dano a {2} con ataque basico.", "{0} dealt {1} damage to {2} with a basic attack.") },
            { "battle.damage_dealt_skill", new LocalizedEntry("{0} infligio {1} de dano a {2} con {3}.", "{0} dealt {1} damage to {2} with {3}.") },
            { "battle.experience", new LocalizedEntry("{0} obtuvo {1} EXP.", "{0} gained {1} EXP.") },
            { "battle.experience_blocked_level_gap", new LocalizedEntry("{0} no obtuvo EXP: el enemigo es {1} niveles menor.", "{0} gained no EXP: the enemy is {1} levels lower.") },
            { "battle.item_reward", new LocalizedEntry("Obtuviste {0} x {1}.", "You obtained {0} x {1}.") },
            { "hud.logout", new LocalizedEntry("Salir", "Log out") },
            { "hud.server_status", new LocalizedEntry("Estado del servidor", "Server status") },
            { "hud.server_good", new LocalizedEntry("Bueno", "Good") },
            { "hud.server_poor", new LocalizedEntry("Inestable", "Unstable") },
            { "hud.server_disconnected", new LocalizedEntry("Desconectado", "Disconnected") },
            { "hud.monbud_switch", new LocalizedEntry("CAMBIAR FERALIS", "SWITCH FERALIS") },
            { "hud.bag", new LocalizedEntry("[B] Mochila", "[B] Bag") },
            { "hud.attack", new LocalizedEntry("[F] Atacar", "[F] Attack") },
            { "hud.skill", new LocalizedEntry("[R] Habilidad", "[R] Skill") },
            { "hud.interact", new LocalizedEntry("[E] Interactuar", "[E] Interact") },
            { "hud.menu", new LocalizedEntry("[ESC] Menu", "[ESC] Menu") },
            { "hud.track_mission", new LocalizedEntry("[J] Seguir mision", "[J] Track Quest") },
            { "hud.missions", new LocalizedEntry("MISIONES", "MISSIONS") },
            { "inventory.quantity", new LocalizedEntry("Cantidad: {0}", "Quantity: {0}") },
            { "inventory.quest_item", new LocalizedEntry("Objeto de mision", "Mission item") },
            { "inventory.retry", new LocalizedEntry("No se pudo completar la accion. Selecciona el objeto e intenta de nuevo.", "The action could not be completed. Select the item and try again.") },
            { "inventory.confirm_discard", new LocalizedEntry("Descartar {0} objetos? No podras recuperarlos.", "Discard {0} items? You cannot recover them.") },
            { "inventory.discard_confirm", new LocalizedEntry("Confirmar descarte", "Confirm discard") },
            { "inventory.discard", new LocalizedEntry("Descartar", "Discard") },
            { "inventory.invalid_quantity", new LocalizedEntry("Elige una cantidad entre 1 y los objetos que tienes.", "Choose a quantity between 1 and the number you own.") },
            { "rarity.normal", new LocalizedEntry("Normal", "Normal") },
            { "rarity.common", new LocalizedEntry("Comun", "Common") },
            { "rarity.rare", new LocalizedEntry("Raro", "Rare") },
            { "rarity.special", new LocalizedEntry("Especial", "Special") },
            { "rarity.epic", new LocalizedEntry("Epico", "Epic") },
            { "rarity.legendary", new LocalizedEntry("Legendario", "Legendary") },
            { "common.objectives", new LocalizedEntry("Objetivos", "Objectives") },
            { "common.name", new LocalizedEntry("Nombre", "Name") },
            { "common.description", new LocalizedEntry("Descripcion", "Description") },
            { "common.close", new LocalizedEntry("Cerrar", "Close") },
            { "common.cancel", new LocalizedEntry("Cancelar", "Cancel") },
            { "common.confirm", new LocalizedEntry("Confirmar", "Confirm") },
            { "common.back", new LocalizedEntry("Volver", "Back") },
            { "common.next", new LocalizedEntry("Siguiente", "Next") },
            { "common.previous", new LocalizedEntry("Anterior", "Previous") },
            { "common.talk", new LocalizedEntry("Hablar", "Talk") },
            { "common.open", new LocalizedEntry("Abrir", "Open") },
            { "common.travel", new LocalizedEntry("Viajar", "Travel") },
            { "common.information", new LocalizedEntry("Informacion", "Information") },
            { "mission.current", new LocalizedEntry("Misiones en curso", "Current missions") },
            { "mission.finished", new LocalizedEntry("Misiones completadas", "Completed missions") },
            { "mission.events", new LocalizedEntry("Misiones de evento", "Event missions") },
            { "mission.main", new LocalizedEntry("Misiones Importantes", "Main missions") },
            { "mission.side", new LocalizedEntry("Misiones Secundarias", "Side missions") },
            { "feralis.stats", new LocalizedEntry("Estadisticas", "Stats") },
            { "feralis.health", new LocalizedEntry("Vida", "Health") },
            { "feralis.attack", new LocalizedEntry("Ataque", "Attack") },
            { "feralis.defense", new LocalizedEntry("Defensa", "Defense") },
            { "feralis.speed", new LocalizedEntry("Velocidad", "Speed") },
            { "feralis.family", new LocalizedEntry("Familia", "Family") },
            { "feralis.element", new LocalizedEntry("Elemento", "Element") },
            { "feralis.stage", new LocalizedEntry("Etapa", "Stage") },
            { "feralis.personality", new LocalizedEntry("Personalidad", "Personality") },
            { "feralis.species", new LocalizedEntry("Especie", "Species") },
            { "feralis.quality", new LocalizedEntry("Calidad", "Quality") },
            { "feralis.quality_total", new LocalizedEntry("Calidad Total", "Total Quality") },
            { "feralis.specifications", new LocalizedEntry("Especificaciones", "Specifications") },
            { "feralis.following", new LocalizedEntry("Activo", "Following") }
        };
    }

    /// <summary>
    /// Ties one TextMeshPro label to a table key, set in the Inspector or through SetKey, and
    /// rewrites the label whenever the language changes while the component is enabled.
    /// SceneTextLocalizer skips labels that carry this component, so this key is the only source of
    /// their text.
    /// </summary>
    [RequireComponent(typeof(TMPro.TMP_Text))]
    public sealed class LocalizedText : MonoBehaviour
    {
        /// <summary>
        /// An empty or whitespace key turns localization off: Refresh then leaves whatever text the
        /// label already has.
        /// </summary>
        [SerializeField] private string localizationKey = string.Empty;

        private TMPro.TMP_Text _text;

        /// <summary>
        /// Awake runs before the first OnEnable, so on first activation the label is filled here
        /// and then again in OnEnable.
        /// </summary>
        private void Awake()
        {
            _text = GetComponent<TMPro.TMP_Text>();
            Refresh();
        }

        /// <summary>
        /// Subscribes only while enabled. It refreshes at once because the language may have
        /// changed while the component was disabled and missed the event.
        /// </summary>
        private void OnEnable()
        {
            LocalizationService.LanguageChanged += Refresh;
            Refresh();
        }

        /// <summary>
        /// The event is static, so a handler left attached would keep this component referenced and
        /// would still be called after it is destroyed.
        /// </summary>
        private void OnDisable()
        {
            LocalizationService.LanguageChanged -= Refresh;
        }

        /// <summary>
        /// Can run before Awake, for example on an inactive object, which is why Refresh looks up
        /// the TMP_Text itself when _text is still null.
        /// </summary>
        public void SetKey(string key)
        {
            localizationKey = key;
            Refresh();
        }

        public void Refresh()
        {
            if (_text == null)
            {
                _text = GetComponent<TMPro.TMP_Text>();
            }

            if (!string.IsNullOrWhiteSpace(localizationKey))
            {
                _text.text = LocalizationService.Get(localizationKey);
            }
        }
    }
}
