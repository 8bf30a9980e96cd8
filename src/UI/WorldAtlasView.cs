/*
 * Shows the world atlas panel for choosing a region and a landmark and requesting compass travel
 * there. Buttons, the E key over the full minimap, or OpenDestination open it, and it closes
 * itself during loading screens. Selection state lives in a selected region index, an optional
 * destination landmark and a confirm flag. Render rebuilds every label from that state and resets
 * confirmation whenever travel becomes impossible. Travel needs two presses: the first arms
 * confirmation, the second sends the request.
 */
using System;
using System.Linq;
using SelroFen.Gameplay;
using SelroFen.Localization;
using SelroFen.Items;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SelroFen.UI
{
    public sealed class WorldAtlasView : MonoBehaviour
    {
        public GameObject panel; public RectTransform frame; public CanvasGroup entrance;
        public Button entry, back, travel; public Button[] regions;
        public TMP_Text title, regionName, description, connections, notice, travelLabel;
        public Image preview;
        public AtlasMapSurface mapSurface;
        /// <summary>
        /// Last awakened instance, cleared on destroy only if it still points here.
        /// </summary>
        public static WorldAtlasView Instance { get; private set; }
        public bool IsOpen => panel != null && panel.activeInHierarchy;
        AtlasLandmark _destination;
        /// <summary>
        /// Without a local player the current area counts as "town".
        /// </summary>
        string CurrentArea => PlayerShardController.LocalInstance?.Shard.Area ?? "town";
        /// <summary>
        /// _opened holds the unscaled time the panel opened, which drives the entrance animation.
        /// </summary>
        WorldAtlasCatalog _catalog; int _selected; bool _confirm; float _opened;

        void Awake()
        {
            Instance = this;
            _catalog = Resources.Load<WorldAtlasCatalog>("World/WorldAtlas"); panel.SetActive(false);
            entry.onClick.AddListener(Open); back.onClick.AddListener(Close); travel.onClick.AddListener(Travel);
            // Each lambda captures its own copy of the index, so every button selects its own
            // region.
            for (int index = 0; index < regions.Length; index++) { int captured = index; regions[index].onClick.AddListener(() => Select(captured)); }
        }

        /// <summary>
        /// Language, inventory and level changes re-render, since they affect labels, the compass
        /// check and level gates.
        /// </summary>
        void OnEnable() { LocalizationService.LanguageChanged += Render; InventoryState.Changed += Render; TamerProgressState.Changed += Render; }
        void OnDisable() {
            LocalizationService.LanguageChanged -= Render; InventoryState.Changed -= Render; TamerProgressState.Changed -= Render;
            if (panel != null) panel.SetActive(false);
            _confirm = false;
        }
        void OnDestroy() { if (Instance == this) Instance = null; }

        public void Open()
        {
            if (_catalog == null || _catalog.regions.Length == 0) return;
            // An area not in the catalog gives -1, which falls back to the first region.
            _selected = Math.Max(0, Array.FindIndex(_catalog.regions, r => r.id == CurrentArea));
            _confirm = false; _destination = null;
            // Moving to last sibling draws the panel above its siblings.
            panel.SetActive(true); panel.transform.SetAsLastSibling(); _opened = Time.unscaledTime; Render();
        }
        public void Close() { panel.SetActive(false); _confirm = false; }
        public void Select(int index) { if (index < 0 || index >= _catalog.regions.Length) return; _selected = index; _confirm = false; _destination = null; Render(); }

        void LateUpdate()
        {
            if (!IsOpen)
            {
                // Pressing E while the full minimap is open opens the atlas.
                if (MinimapController.Instance?.IsFullMapOpen == true
                    && (Keyboard.current?.eKey.wasPressedThisFrame == true)) Open();
            }
            if (!IsOpen) return;
            if (LoadingScreenController.Instance?.IsLoading == true) { Close(); MinimapController.Instance?.CloseFullMap(); return; }
            // The frame is scaled to fit the panel minus a 32-pixel margin, never above 1 and
            // never below 0.1.
            var available = ((RectTransform)panel.transform).rect.size - new Vector2(32f, 32f);
            float fit = Mathf.Max(0.1f, Mathf.Min(1f, available.x / frame.sizeDelta.x, available.y / frame.sizeDelta.y));
            // Cubic ease-out over 0.22 seconds. At 0.11 seconds elapsed is 0.5, motion is 0.875
            // and the scale factor is about 0.996.
            float elapsed = Mathf.Clamp01((Time.unscaledTime - _opened) / 0.22f), motion = 1f - Mathf.Pow(1f - elapsed, 3f);
            frame.localScale = Vector3.one * fit * Mathf.Lerp(0.97f, 1f, motion); entrance.alpha = motion;
        }

        bool HasCompass => InventoryState.Entries.Any(e => e.ItemId == "portal_compass" && e.Quantity > 0);
        void Travel()
        {
            if (!HasCompass || PlayerShardController.LocalInstance == null) return;
            var region = _catalog.regions[_selected];
            // The required level is the higher of the region's and the destination's minimum.
            if (_destination == null || !_destination.travelDestination || TamerProgressState.Level < Math.Max(region.minimumLevel, _destination.minimumLevel)) return;
            // The first valid press only arms confirmation and re-renders the prompt.
            if (!_confirm) { _confirm = true; Render(); return; }
            _confirm = false; MinimapController.Instance?.CloseFullMap();
            PlayerShardController.LocalInstance.RequestAtlasTravel(region.id, _destination.id);
        }

        void Render()
        {
            if (!IsOpen || _catalog == null) return;
            title.text = L("ATLAS DE FERALIS", "FERALIS ATLAS");
            back.GetComponentInChildren<TMP_Text>().text = L("Volver al mapa", "Back to map");
            var region = _catalog.regions[_selected];
            regionName.text = region.Name;
            description.text = L($"Nivel {region.minimumLevel} - {region.maximumLevel}", $"Level {region.minimumLevel} - {region.maximumLevel}") + "\n" + region.Description;
            preview.sprite = region.map; preview.enabled = region.map != null;
            mapSurface.Show(region, SelectLandmark); mapSurface.Select(_destination);
            // A chosen destination replaces the region's level range and description.
            if (_destination != null) description.text = _destination.Name + "\n" + _destination.Description;
            connections.text = L("Rutas conectadas: ", "Connected routes: ") + string.Join("  /  ", region.connections.Select(id => _catalog.Find(id)?.Name ?? id));
            for (int i = 0; i < regions.Length; i++)
            {
                // Buttons beyond the catalog's region count are hidden.
                bool active = i < _catalog.regions.Length; regions[i].gameObject.SetActive(active);
                if (!active) continue;
                var item = _catalog.regions[i]; regions[i].GetComponentInChildren<TMP_Text>().text = item.Name + "\n<size=70%>" + L("Nivel ", "Level ") + item.minimumLevel + " - " + item.maximumLevel + (item.id == CurrentArea ? L("  |  Estas aqui", "  |  You are here") : "") + "</size>";
                regions[i].image.color = i == _selected ? new Color(.4f, .95f, 1f) : new Color(.48f, .62f, .76f);
            }
            int needed = Math.Max(region.minimumLevel, _destination?.minimumLevel ?? region.minimumLevel);
            bool levelOk = TamerProgressState.Level >= needed;
            bool destination = _destination?.travelDestination == true;
            // Confirmation is dropped as soon as any travel condition fails, so a later press must
            // confirm again.
            if (!destination || !HasCompass || !levelOk) _confirm = false;
            // Messages follow priority: missing destination, then level, then compass, then
            // confirmation prompt, then the default hint.
            notice.text = !destination ? L("Click derecho en el mapa para elegir tu destino.", "Right-click the map to choose your destination.")
                : !levelOk ? L($"Alcanza el nivel {needed}. Tu nivel: {TamerProgressState.Level}.", $"Reach level {needed}. Your level: {TamerProgressState.Level}.")
                : !HasCompass ? LocalizationService.Get("atlas.compass_required")
                : _confirm ? L("Viajar a ", "Travel to ") + _destination.Name + "?"
                : L("La brujula no se consume. Viaja fuera de combate.", "The compass is reusable. Travel outside combat.");
            travelLabel.text = !destination ? L("Selecciona un destino", "Select a destination")
                : !levelOk ? L($"Requiere nivel {needed}", $"Requires level {needed}")
                : !HasCompass ? L("Falta la brujula", "Compass required") : _confirm ? L("Confirmar viaje", "Confirm travel") : L("Viajar con brujula", "Travel with compass");
            travel.interactable = destination && HasCompass && levelOk && PlayerShardController.LocalInstance != null;
        }
        public void SelectLandmark(AtlasLandmark point)
        {
            _destination = point; _confirm = false; Render();
        }
        public void OpenDestination(string area, string pointId)
        {
            // An unknown area leaves the region Open chose, with no destination.
            Open(); int index = Array.FindIndex(_catalog.regions, r => r.id == area);
            if (index < 0) return; Select(index);
            var point = _catalog.regions[index].FindDestination(pointId);
            if (point != null) SelectLandmark(point);
        }
        /// <summary>
        /// Returns one of the Spanish and English strings, as chosen by the localization service.
        /// </summary>
        static string L(string es, string en) => LocalizationService.Select(es, en);
    }
}
