/*
 * Builds the mission journal panel. It filters the client's mission catalog by state, category,
 * area and search text, lists the matches as reused rows, and shows the selected mission's details
 * and objective steps. Awake wires every control to change a filter field and call Render, and
 * Render does nothing until Awake has finished. Render rebuilds the list, keeps or replaces the
 * selection, then calls RenderDetails for the one selected mission. The selected id lives in
 * `_selected`, is sent to MissionHudController whenever Render or Select replaces it, and is the
 * id the track and guide buttons act on.
 */
using System.Collections.Generic;
using System.Linq;
using SelroFen.Inputs;
using SelroFen.Missions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class MissionJournalView : MonoBehaviour
    {
        /// <summary>
        /// Per-mission art looked up by mission id: it supplies the area id used by the region
        /// filter, the banner, per-objective portraits and areas, and the fallback and experience
        /// icons.
        /// </summary>
        [SerializeField] private MissionJournalCatalog art;
        [SerializeField] private RectTransform listContent;
        [SerializeField] private RectTransform objectiveContent;
        [SerializeField] private GameObject rowTemplate;
        [SerializeField] private GameObject objectiveTemplate;
        [SerializeField] private GameObject detailsRoot;
        [SerializeField] private GameObject emptyRoot;
        [SerializeField] private TMP_InputField search;
        [SerializeField] private Button[] filters;
        [SerializeField] private Button category, region, track, guide, close;
        [SerializeField] private TMP_Text title, meta, description, reward, status, counter, emptyText;
        [SerializeField] private TMP_Text requirements, feedback, targetInfo;
        [SerializeField] private Image banner, portrait, rewardIcon, progressFill;
        [SerializeField] private ScrollRect detailScroll, listScroll;
        [SerializeField] private TMP_Text heading, subtitle, searchPlaceholder, rewardHeading, objectivesHeading;

        /// <summary>
        /// Loaded once in Awake from Resources; while it is null Render returns without drawing
        /// anything.
        /// </summary>
        MissionCatalog _catalog;
        /// <summary>
        /// Row and objective pools only grow; entries beyond the current count are deactivated and
        /// reused on later renders instead of being destroyed.
        /// </summary>
        readonly List<GameObject> _rows = new(), _objectives = new();
        /// <summary>
        /// An empty string means nothing is selected. Render replaces any id that is not in the
        /// filtered list with the first visible mission.
        /// </summary>
        string _selected = string.Empty;
        /// <summary>
        /// Index of the pressed filter button: 1 keeps Active or Completed missions, 2 keeps
        /// Claimed ones, and 0 or any other value keeps all.
        /// </summary>
        int _filter;
        /// <summary>
        /// 0 means any category; otherwise a mission matches when its category's byte value equals
        /// this minus one, so 2 matches byte value 1.
        /// </summary>
        int _category;
        /// <summary>
        /// Index into Areas, where 0 means any area; the region button cycles it through 0 to 3,
        /// reaching "", town, forest and dungeon.
        /// </summary>
        int _region;
        /// <summary>
        /// Set as the last step of Awake. In batch mode it stays false, so Render remains a no-op.
        /// </summary>
        bool _bound;
        static readonly Color Accent = new(.18f, .82f, 1f), Muted = new(.57f, .7f, .8f);

        static string L(string es, string en) => Localization.LocalizationService.Select(es, en);

        void Awake()
        {
            // In batch mode the view disables itself before loading or wiring anything.
            if (Application.isBatchMode) { enabled = false; return; }
            _catalog = Resources.Load<MissionCatalog>("Missions/MissionCatalog");
            search.onValueChanged.AddListener(_ => Render(true));
            // Text entry is flagged active while the search field has focus. OnDisable clears the
            // flag so closing the panel mid-typing does not leave it set.
            search.onSelect.AddListener(_ => GameInputContext.SetTextEntryActive(true));
            search.onDeselect.AddListener(_ => GameInputContext.SetTextEntryActive(false));
            for (var i = 0; i < filters.Length; i++)
            {
                // Each button's lambda needs its own copy of the loop index; capturing `i`
                // directly would give every button the final value.
                var index = i;
                filters[i].onClick.AddListener(() => { _filter = index; Render(true); });
            }
            // Both cycle buttons wrap after 3 back to 0, which is the "All" entry in their labels.
            category.onClick.AddListener(() => { _category = (_category + 1) % 4; Render(true); });
            region.onClick.AddListener(() => { _region = (_region + 1) % 4; Render(true); });
            close.onClick.AddListener(MissionHudController.HideMissionPanel);
            track.onClick.AddListener(() =>
            {
                // A failed TrackMission changes nothing. On success Render runs without a scroll
                // reset, so the track button label switches to the tracking text.
                if (!MissionHudController.TrackMission(_selected)) return;
                feedback.text = L("Mision fijada en el HUD.", "Mission pinned to the HUD.");
                Render(false);
            });
            guide.onClick.AddListener(() =>
            {
                // Only a failure writes feedback; a successful guide leaves the panel untouched.
                if (!MissionHudController.GuideJournalMission(_selected))
                    feedback.text = L("El destino no esta disponible en esta zona. Consulta la region del objetivo.",
                        "This destination is not available in this area. Check the objective's region.");
            });
            _bound = true;
        }

        void OnEnable() => Render();
        void OnDisable() => GameInputContext.SetTextEntryActive(false);

        /// <summary>
        /// `resetScroll` moves only the list to the top. The detail scroll is reset separately
        /// whenever the selection is replaced.
        /// </summary>
        public void Render(bool resetScroll = false)
        {
            if (!_bound || _catalog == null || MissionService.Instance == null) return;
            var service = MissionService.Instance;
            heading.text = L("DIARIO DE MISIONES", "MISSION JOURNAL");
            subtitle.text = L("Explora. Ayuda. Deja tu huella.", "Explore. Help. Leave your mark.");
            searchPlaceholder.text = L("Buscar mision...", "Search missions...");
            rewardHeading.text = L("RECOMPENSA", "REWARD");
            objectivesHeading.text = L("OBJETIVOS", "OBJECTIVES");
            // The query is trimmed, and an empty query matches every mission.
            var query = (search.text ?? string.Empty).Trim();
            // Filters run in order: null entries, state and category, area, then search. The area
            // test uses the art entry's areaId, so a mission with no art entry passes only when
            // `_region` is 0. The search is a case-insensitive substring match on the localized
            // name or description. Results sort by StatePriority, so Active comes before
            // Completed, Available, Locked and then all others such as Claimed, and ties are
            // ordered by MinimumLevel.
            var missions = _catalog.Missions.Where(d => d != null)
                .Where(d =>
                {
                    var state = service.GetClientMissionState(d.MissionId);
                    var matchesFilter = _filter switch { 1 => state == MissionState.Active || state == MissionState.Completed, 2 => state == MissionState.Claimed, _ => true };
                    return matchesFilter && (_category == 0 || (byte)d.Category == _category - 1);
                })
                .Where(d => _region == 0 || art.Find(d.MissionId)?.areaId == Areas[_region])
                .Where(d => query.Length == 0 || d.LocalizedDisplayName.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    d.LocalizedDescription.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(d => StatePriority(service.GetClientMissionState(d.MissionId)))
                .ThenBy(d => d.MinimumLevel).ToList();
            // When the current selection was filtered out, the first visible mission becomes
            // selected, or the empty string if none are visible. Feedback is cleared and the HUD
            // is told about the new selection.
            var selectedFiltered = missions.Any(d => d.MissionId == _selected);
            if (!selectedFiltered)
            {
                _selected = missions.FirstOrDefault()?.MissionId ?? string.Empty;
                feedback.text = string.Empty;
                MissionHudController.SelectJournalMission(_selected);
            }
            // The pool is grown just enough to hold every match.
            while (_rows.Count < missions.Count)
                _rows.Add(Instantiate(rowTemplate, listContent, false));
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                row.SetActive(i < missions.Count);
                if (i >= missions.Count) continue;
                var definition = missions[i];
                var state = service.GetClientMissionState(definition.MissionId);
                row.name = "Journal_" + definition.MissionId;
                Text(row, "Title").text = definition.LocalizedDisplayName;
                Text(row, "Meta").text = L("Nv. ", "Lv. ") + definition.MinimumLevel + "  |  " + StateLabel(state);
                row.transform.Find("Icon").GetComponent<Image>().sprite = definition.Icon != null ? definition.Icon : art.fallbackIcon;
                row.GetComponent<Image>().color = definition.MissionId == _selected ? new Color(.09f, .3f, .46f) : new Color(.025f, .09f, .16f);
                // Rows are reused, so old listeners must be removed first. Otherwise one click
                // would also select missions bound to this row in earlier renders.
                var button = row.GetComponent<Button>(); button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => Select(definition.MissionId));
            }
            for (var i = 0; i < filters.Length; i++) filters[i].GetComponent<Image>().color = i == _filter ? new Color(.1f, .5f, .72f) : new Color(.08f, .18f, .29f);
            // Filter labels are written to indexes 0 to 2, so at least three filter buttons are
            // expected.
            Label(filters[0]).text = L("Todas", "All"); Label(filters[1]).text = L("En curso", "In progress"); Label(filters[2]).text = L("Terminadas", "Finished");
            Label(category).text = L("Tipo: ", "Type: ") + new[] { L("Todos", "All"), L("Principal", "Main"), L("Secundaria", "Side"), L("Evento", "Event") }[_category];
            Label(region).text = L("Region: ", "Region: ") + AreaLabel(Areas[_region]);
            counter.text = missions.Count + (missions.Count == 1 ? L(" mision", " mission") : L(" misiones", " missions"));
            var visible = missions.Count > 0;
            detailsRoot.SetActive(visible); emptyRoot.SetActive(!visible);
            emptyText.text = L("No hay misiones con estos filtros.\nPrueba otra busqueda o selecciona Todas.",
                "No missions match these filters.\nTry another search or select All.");
            // First cannot miss here: `_selected` was either found in `missions` or replaced with
            // its first entry. With nothing visible, both action buttons are disabled instead.
            if (visible) RenderDetails(missions.First(d => d.MissionId == _selected));
            else { track.interactable = false; guide.interactable = false; }
            if (resetScroll)
                listScroll.verticalNormalizedPosition = 1f;
            if (!selectedFiltered)
            {
                // Forcing a canvas update first lets the layout take the new detail content's size
                // before the scroll is moved to the top.
                Canvas.ForceUpdateCanvases();
                detailScroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Selecting the id that is already selected still clears feedback, notifies the HUD and
        /// re-renders, but keeps the detail scroll position.
        /// </summary>
        void Select(string id)
        {
            var selectionChanged = _selected != id;
            _selected = id;
            feedback.text = string.Empty;
            MissionHudController.SelectJournalMission(id);
            // `_selected` is already in the list at this point, so Render keeps it rather than
            // picking the first mission.
            Render();
            if (selectionChanged)
            {
                Canvas.ForceUpdateCanvases();
                detailScroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Fills the detail pane and objective rows for one mission. It combines the definition,
        /// the client snapshot if there is one, and the art entry.
        /// </summary>
        void RenderDetails(MissionDefinition d)
        {
            var service = MissionService.Instance; var state = service.GetClientMissionState(d.MissionId);
            // When `clientKnown` is false, the snapshot fields are guarded out of every use below.
            var clientKnown = service.ClientMissions.TryGetValue(d.MissionId, out var snap);
            var entry = art.Find(d.MissionId);
            title.text = d.LocalizedDisplayName; description.text = d.LocalizedDescription;
            meta.text = AreaLabel(entry?.areaId) + "  /  " + L("Nivel ", "Level ") + d.MinimumLevel + "  /  " + CategoryLabel(d.Category);
            banner.sprite = entry?.banner; banner.enabled = banner.sprite != null;
            portrait.sprite = d.Icon != null ? d.Icon : art.fallbackIcon; status.text = StateLabel(state);
            status.color = state == MissionState.Claimed ? new Color(.35f, .95f, .6f) : Accent;
            reward.text = d.ExperienceReward.ToString("N0") + " EXP"; rewardIcon.sprite = art.experienceIcon;
            requirements.gameObject.SetActive(d.PrerequisiteMissions.Count > 0);
            requirements.text = d.PrerequisiteMissions.Count == 0 ? string.Empty :
                L("Antes: ", "Before: ") + string.Join(", ", d.PrerequisiteMissions.Where(p => p != null).Select(p => p.LocalizedDisplayName));
            // Tracking needs a client snapshot that is not yet completed. Guiding only excludes
            // Locked and Claimed missions.
            track.interactable = clientKnown && !snap.Completed;
            guide.interactable = state != MissionState.Locked && state != MissionState.Claimed;
            Label(track).text = MissionHudController.TrackedMissionId == d.MissionId ? L("En seguimiento", "Tracking") : L("Seguir mision", "Track mission");
            Label(guide).text = L("Ver en mapa", "Show on map");
            // Completed and Claimed missions show full progress, and missions without a snapshot
            // show none. Otherwise progress is the finished objectives plus the current fraction,
            // divided by the objective count. For example, 4 objectives with ObjectiveIndex 1,
            // Progress 3 and RequiredAmount 6 gives (1 + 0.5) / 4 = 0.375. Max(1, …) prevents
            // division by zero.
            var objectiveProgress = state == MissionState.Claimed || state == MissionState.Completed ? 1f :
                !clientKnown ? 0f : (snap.ObjectiveIndex + Mathf.Clamp01(snap.Progress / (float)Mathf.Max(1, snap.RequiredAmount))) / Mathf.Max(1, d.Objectives.Count);
            progressFill.fillAmount = objectiveProgress;
            while (_objectives.Count < d.Objectives.Count) _objectives.Add(Instantiate(objectiveTemplate, objectiveContent, false));
            for (var i = 0; i < _objectives.Count; i++)
            {
                var row = _objectives[i]; row.SetActive(i < d.Objectives.Count); if (i >= d.Objectives.Count) continue;
                var index = i;
                var objective = d.Objectives[i];
                // Objectives before the snapshot's index count as done, and the one at the index
                // is current unless the mission is completed.
                var done = state == MissionState.Claimed || state == MissionState.Completed || clientKnown && i < snap.ObjectiveIndex;
                var current = clientKnown && !snap.Completed && i == snap.ObjectiveIndex;
                Text(row, "Title").text = (i + 1) + ". " + objective.LocalizedDescription;
                // The current step shows live snapshot progress, while a pending step shows the
                // definition's required amount.
                Text(row, "Meta").text = done ? L("Completado", "Complete") : current ? L("En curso  ", "In progress  ") + snap.Progress + " / " + snap.RequiredAmount : L("Pendiente  ", "Pending  ") + objective.RequiredAmount;
                var objectiveArt = entry?.objectives.FirstOrDefault(o => o.objectiveId == objective.ObjectiveId);
                row.transform.Find("Icon").GetComponent<Image>().sprite = objectiveArt?.portrait != null ? objectiveArt.portrait : art.fallbackIcon;
                row.GetComponent<Image>().color = current ? new Color(.05f, .22f, .3f) : new Color(.025f, .08f, .13f);
                Text(row, "Meta").color = done ? new Color(.35f, .9f, .6f) : current ? Accent : Muted;
                var objectiveButton = row.GetComponent<Button>(); objectiveButton.onClick.RemoveAllListeners();
                // Clicking a step shows its number, area and description, and swaps the portrait
                // to the step's art. If that art is missing it falls back to the mission icon,
                // then the fallback icon.
                objectiveButton.onClick.AddListener(() =>
                {
                    targetInfo.text = L("Paso ", "Step ") + (index + 1) + "  |  " + AreaLabel(objectiveArt?.areaId) + "\n" + objective.LocalizedDescription;
                    portrait.sprite = objectiveArt?.portrait != null ? objectiveArt.portrait :
                        d.Icon != null ? d.Icon : art.fallbackIcon;
                });
            }
            // This runs after the loop, so each render replaces any earlier step text with the
            // prompt.
            targetInfo.text = L("Selecciona un objetivo para ver su destino.", "Select an objective to inspect its destination.");
        }

        static TMP_Text Text(GameObject root, string name) => root.transform.Find(name).GetComponent<TMP_Text>();
        /// <summary>
        /// A lower value sorts first in the journal list; Claimed and any unlisted state share the
        /// last place.
        /// </summary>
        static int StatePriority(MissionState state) => state switch { MissionState.Active => 0, MissionState.Completed => 1, MissionState.Available => 2, MissionState.Locked => 3, _ => 4 };
        static TMP_Text Label(Button button) => button.GetComponentInChildren<TMP_Text>(true);
        /// <summary>
        /// Entry 0 is the no-filter slot. AreaLabel turns it, null and any unknown id into "All".
        /// </summary>
        static readonly string[] Areas = { "", "town", "forest", "dungeon", "farm", "city", "industry", "desert", "meadow", "harbor" };
        public static string AreaLabel(string id) => id switch { "town" => L("Pueblo", "Town"), "forest" => L("Bosque", "Forest"), "dungeon" => L("Templo", "Temple"), "farm" => L("Granja", "Farm"), "city" => L("Ciudad", "City"), "industry" => L("Industrias", "Industries"), "desert" => L("Desierto", "Desert"), "meadow" => L("Pradera encantada", "Enchanted Meadow"), "harbor" => L("Puerto", "Harbor"), _ => L("Todas", "All") };
        static string CategoryLabel(MissionCategory category) => category switch { MissionCategory.Main => L("Principal", "Main"), MissionCategory.Side => L("Secundaria", "Side"), _ => L("Evento", "Event") };
        static string StateLabel(MissionState state) => state switch { MissionState.Active => L("En curso", "In progress"), MissionState.Completed => L("Lista para entregar", "Ready to turn in"), MissionState.Claimed => L("Completada", "Completed"), MissionState.Available => L("Disponible", "Available"), _ => L("Bloqueada", "Locked") };
    }
}
