/*
 * Drives a paged Feralis collection screen whose data lives on the server. Every change (search
 * text, filter, sort, page or an action such as favorite, rename, awaken, summon or feed) becomes
 * one request sent through the local PlayerShardController. Only one request is in flight at a
 * time, and it is tagged with an incrementing id so that late replies can be dropped. Receive
 * stores the returned page snapshot, keeps the selection on the same instance id where it can, and
 * calls Render, which redraws the list and then RenderDetails for the selected entry's tabs. Bind
 * must run before anything renders or reacts, since Update, Render and RenderDetails do nothing
 * until it has.
 */
using System;
using System.Collections;
using System.Linq;
using SelroFen.Feralis;
using SelroFen.Inputs;
using SelroFen.Items;
using SelroFen.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SelroFen.UI
{
    public sealed class FeralisManagerView : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned references. Row buttons, tabs and tab labels are indexed together, so
        /// tabs needs at least as many entries as tabLabels.
        /// </summary>
        public TMP_InputField search, nickname;
        public Button all, favorites, sort, previousPage, nextPage, close, favorite, awaken, confirm, cancel, rename;
        public Button[] tabs = Array.Empty<Button>();
        public TMP_Text page, message, empty, requirements, confirmation, auxiliaryTitle, auxiliaryBody;
        public TMP_Text[] tabLabels = Array.Empty<TMP_Text>();
        public Image magicPortrait, auxiliaryIcon;
        public FeralisManagerRow[] rows = Array.Empty<FeralisManagerRow>();
        public GameObject[] detailRoots = Array.Empty<GameObject>();
        public GameObject confirmRoot, auxiliaryRoot, previewRoot;
        public Button itemUse;
        public TMP_Text itemUseLabel, managerTitle;
        public Image favoriteIcon;
        public Sprite favoriteOn, favoriteOff;
        /// <summary>
        /// _request is the id of the newest request. A reply or a queued coroutine whose id differs
        /// from it is ignored.
        /// </summary>
        FeralisTeamPanelController _owner;
        SelroFen.Progression.FeralisManagerPage _snapshot;
        FeralisAwakeningCatalog _awakening;
        FeralisCatalog _definitions;
        bool _bound, _pending, _favorites;
        int _request, _page, _sort, _tab;
        /// <summary>
        /// _lastSend starts at -10 so the first send never waits out the 0.3 s spacing. A _searchAt
        /// below zero means no browse is queued, and _pollAt is when the next automatic refresh may
        /// fire.
        /// </summary>
        float _lastSend = -10f, _sentAt, _pollAt, _searchAt = -1f;
        /// <summary>
        /// _confirmId remembers which entry a confirmation dialog was opened for. _itemId is the
        /// food chosen by the Items tab.
        /// </summary>
        string _selectedId = "", _itemId, _confirmId = "";
        SelroFen.Progression.FeralisManagerAction _confirmationAction;
        public bool HasResponse { get; private set; }
        public int SelectedIndex { get; private set; }
        public int VisibleCount => _snapshot.Entries?.Length ?? 0;
        public bool SelectedIsActive => TryGetEntry(out SelroFen.Progression.FeralisManagerEntry entry) && entry.IsActive;
        public bool Pending => _pending;

        /// <summary>
        /// The owner is replaced on every call, but listeners are attached only on the first call,
        /// so calling Bind again never stacks duplicate handlers.
        /// </summary>
        public void Bind(FeralisTeamPanelController owner)
        {
            _owner = owner;
            if (_bound) return;
            _bound = true;
            _definitions = FeralisCatalog.LoadDefault();
            _awakening = Resources.Load<FeralisAwakeningCatalog>("Feralis/FeralisAwakening");
            // Typing resets to the first page and pushes the browse 0.35 s into the future on each
            // keystroke, so a request goes out only after typing pauses.
            search.onValueChanged.AddListener(_ => { _page = 0; _searchAt = Time.unscaledTime + 0.35f; });
            // Flags text entry while a field has focus, presumably so game input does not react to
            // typed keys.
            search.onSelect.AddListener(_ => GameInputContext.SetTextEntryActive(true));
            search.onDeselect.AddListener(_ => GameInputContext.SetTextEntryActive(false));
            nickname.onSelect.AddListener(_ => GameInputContext.SetTextEntryActive(true));
            nickname.onDeselect.AddListener(_ => GameInputContext.SetTextEntryActive(false));
            rename.onClick.AddListener(()=>Send(SelroFen.Progression.FeralisManagerAction.Rename, nickname.text));
            all.onClick.AddListener(()=>Filter(false)); favorites.onClick.AddListener(()=>Filter(true));
            // Sort cycles through 0, 1 and 2 (level, name, quality, per the label in Render) and
            // restarts at page 0.
            sort.onClick.AddListener(()=>{_sort=(_sort+1)%3;_page=0;QueueBrowse();});
            previousPage.onClick.AddListener(()=>{_page=Math.Max(0,_page-1);QueueBrowse();});
            nextPage.onClick.AddListener(()=>{_page++;QueueBrowse();});
            // The close button is optional and is only wired when it has been assigned.
            if(close)close.onClick.AddListener(()=>_owner.Hide());
            favorite.onClick.AddListener(()=>Send(SelroFen.Progression.FeralisManagerAction.Favorite));
            awaken.onClick.AddListener(()=>ShowConfirmation(SelroFen.Progression.FeralisManagerAction.Awaken));
            cancel.onClick.AddListener(()=>confirmRoot.SetActive(false));
            // The action is sent only if the selection is still the entry the dialog was opened
            // for. The dialog closes either way.
            confirm.onClick.AddListener(()=>{if(_confirmId==_selectedId)Send(_confirmationAction);confirmRoot.SetActive(false);});
            // idx is copied per iteration so that each closure captures its own row index rather
            // than the loop variable.
            for (int i = 0; i < rows.Length; i++) { int idx = i; rows[i].button.onClick.AddListener(()=>Select(idx)); rows[i].favoriteButton.onClick.AddListener(()=>{Select(idx);Send(SelroFen.Progression.FeralisManagerAction.Favorite);}); }
            for (int i = 0; i < tabs.Length; i++) { int idx = i; tabs[i].onClick.AddListener(()=>{ _tab=idx; Render(); _owner.RefreshManagerSelection(); }); }
            // Feeding needs the selected Feralis to be out and a food id chosen by the Items tab.
            itemUse.onClick.AddListener(()=>{if(SelectedIsActive && !string.IsNullOrEmpty(_itemId))Send(SelroFen.Progression.FeralisManagerAction.Feed,_itemId);});
        }

        void OnEnable()
        {
            // In batch mode no events are subscribed, so the view never receives replies or
            // inventory and language updates.
            if (Application.isBatchMode) return;
            PlayerShardController.ManagerResponse += Receive;
            InventoryState.Changed += RenderDetails;
            LocalizationService.LanguageChanged += Render;
        }

        void OnDisable()
        {
            PlayerShardController.ManagerResponse -= Receive;
            InventoryState.Changed -= RenderDetails;
            LocalizationService.LanguageChanged -= Render;
            // Bumping _request makes any reply or coroutine still in flight stale, and clearing
            // _pending lets the next Open send at once.
            _pending = false; _request++; HasResponse = false;
            // Releases the text-entry flag if the view is hidden while a field still has focus.
            if ((search && search.isFocused) || (nickname && nickname.isFocused)) GameInputContext.SetTextEntryActive(false);
            if (confirmRoot) confirmRoot.SetActive(false);
        }

        public void Open(string selectedId)
        {
            // Incrementing _request here discards replies meant for an earlier opening.
            _selectedId = selectedId; HasResponse = false; _pending = false; _request++;
            // _page of -1 goes out with the first browse. Receive then replaces it with
            // snapshot.Page, and the label clamps it so it shows page 1.
            _snapshot = default; _page = -1; _favorites = false; search.SetTextWithoutNotify("");
            confirmRoot.SetActive(false); message.text = L("Consultando tu coleccion...","Loading your collection...");
            QueueBrowse(); Render();
        }
        /// <summary>
        /// Changing the filter returns to page 0 and queues a browse.
        /// </summary>
        void Filter(bool value) { _favorites = value; _page = 0; QueueBrowse(); }
        /// <summary>
        /// Queues a browse 0.05 s ahead instead of sending now, so Update applies the pending and
        /// spacing checks.
        /// </summary>
        void QueueBrowse() { _searchAt = Time.unscaledTime + 0.05f; Render(); }
        void Update()
        {
            if (!_bound) return;
            var rect = transform as RectTransform;
            var parentRect = rect != null ? rect.parent as RectTransform : null;
            if (parentRect != null)
            {
                // Scales the view down to fit its parent with a 24 px margin and never enlarges
                // it. For a 1208x700 parent, 1184/1640 is about 0.722 and 676/880 about 0.768, so
                // the scale is 0.722. Max(1, …) keeps the scale positive on a tiny parent.
                float scale = Mathf.Min(1f, Mathf.Max(1f, parentRect.rect.width - 24f) / 1640f, Mathf.Max(1f, parentRect.rect.height - 24f) / 880f);
                // Writes the scale only when it changes by more than 0.001, which avoids touching
                // the transform every frame.
                if (Mathf.Abs(rect.localScale.x - scale) > 0.001f) rect.localScale = Vector3.one * scale;
            }
            // After 8 s without a reply the request is abandoned. Setting _pollAt to infinity
            // together with clearing HasResponse stops automatic polling until a new reply
            // arrives.
            if (_pending && Time.unscaledTime - _sentAt > 8f) { _pending = false; HasResponse = false; message.text = L("Sin respuesta. Cierra y vuelve a abrir para actualizar.","No response. Close and reopen to refresh."); _pollAt = float.PositiveInfinity; Render(); }
            // A queued browse fires only when it is due, nothing is in flight, and 0.3 s have
            // passed since the last send.
            if (!_pending && _searchAt >= 0f && Time.unscaledTime >= _searchAt && Time.unscaledTime - _lastSend >= .3f) { _searchAt = -1f; Send(SelroFen.Progression.FeralisManagerAction.Browse); }
            else if (!_pending && HasResponse && Time.unscaledTime > _pollAt && !confirmRoot.activeSelf && !nickname.isFocused && !search.isFocused) Send(SelroFen.Progression.FeralisManagerAction.Browse);
        }

        void Send(SelroFen.Progression.FeralisManagerAction action, string name = "")
        {
            // Requests made while one is pending are dropped rather than queued.
            if (_pending || PlayerShardController.LocalInstance == null) return;
            // Actions other than Browse need a received page with a valid selection.
            if (action != SelroFen.Progression.FeralisManagerAction.Browse && (!HasResponse || !TryGetEntry(out SelroFen.Progression.FeralisManagerEntry snapshot))) return;
            _pending = true; _sentAt = Time.unscaledTime; _request++;
            // Page, query, filter, sort and selection are captured now, so later UI changes do not
            // alter this request. The favorite flag passed is the inverse of the entry's current
            // flag, or false with no selection. Both revision counters in effect at this moment go
            // with it.
            StartCoroutine(SendWhenReady(_request, _page, search.text, _favorites, _sort, action, _selectedId, name, TryGetEntry(out SelroFen.Progression.FeralisManagerEntry selected) && !selected.Favorite, _snapshot.Revision, InventoryState.Revision));
            Render();
        }
        IEnumerator SendWhenReady(int requestId, int pageIndex, string query, bool onlyFavorites, int order, SelroFen.Progression.FeralisManagerAction action, string id, string value, bool isFavorite, long revision, long inventoryRevision)
        {
            // Spaces sends at least 0.3 s apart in real time. If the last send was at 10.0 and it
            // is now 10.1, the request waits 0.2 s.
            float remaining = _lastSend + 0.3f - Time.unscaledTime;
            if (remaining > 0f) yield return new WaitForSecondsRealtime(remaining);
            // Gives up if the view was hidden or a newer request replaced this one during the
            // wait.
            if (!isActiveAndEnabled || requestId != _request) yield break;
            // _sentAt is reset to the real send time, so the 8 s timeout starts from the actual
            // send.
            _sentAt = _lastSend = Time.unscaledTime;
            PlayerShardController.LocalInstance?.RequestFeralisManager(requestId,pageIndex,query,onlyFavorites,order,action,id,value,isFavorite,revision,inventoryRevision);
        }
        public void Receive(SelroFen.Progression.FeralisManagerPage snapshot)
        {
            // Drops replies for any request other than the newest one.
            if (!isActiveAndEnabled || snapshot.RequestId != _request) return;
            _pending = false; _snapshot = snapshot; _page = snapshot.Page; HasResponse = true; _pollAt = Time.unscaledTime + 5f;
            // Keeps the same Feralis selected across pages and refreshes. If it is gone, FindIndex
            // gives -1 and the clamp picks the first entry. An empty page gives index 0 and an
            // empty selected id.
            SelectedIndex = Array.FindIndex(snapshot.Entries ?? Array.Empty<SelroFen.Progression.FeralisManagerEntry>(), e => e.Member.InstanceId == _selectedId);
            SelectedIndex = Mathf.Clamp(SelectedIndex, 0, Math.Max(0, VisibleCount - 1));
            _selectedId = VisibleCount > 0 ? snapshot.Entries[SelectedIndex].Member.InstanceId : "";
            // Turns the server status into a localized message. Ready clears it, and any status
            // not listed gets the generic failure text.
            message.text = snapshot.Status switch { SelroFen.Progression.FeralisManagerStatus.Saved=>L("Cambios guardados.","Changes saved."),SelroFen.Progression.FeralisManagerStatus.Ready=>"",SelroFen.Progression.FeralisManagerStatus.Stale=>L("La coleccion cambio. Ya esta actualizada; vuelve a intentarlo.","Collection refreshed. Please try again."),SelroFen.Progression.FeralisManagerStatus.Busy=>L("Termina el combate o la comida y recupera a tu Feralis.","Finish combat or feeding and recover your Feralis."),SelroFen.Progression.FeralisManagerStatus.LevelRequired=>L("Todavia no alcanza el nivel requerido.","Required level not reached yet."),SelroFen.Progression.FeralisManagerStatus.MissingItems=>L("Faltan materiales para el despertar.","Missing awakening materials."),SelroFen.Progression.FeralisManagerStatus.SaveFailed=>L("No se pudo guardar. No se consumieron materiales.","Save failed. Materials were not consumed."),_=>L("No se pudo completar la operacion.","The operation could not be completed.") };
            Render(); _owner.RefreshManagerSelection();
            // After a FoodOffered reply the whole panel is hidden, once the reply has been
            // rendered.
            if (snapshot.Status == SelroFen.Progression.FeralisManagerStatus.FoodOffered) _owner.Hide();
        }
        public bool TryGetEntry(out SelroFen.Progression.FeralisManagerEntry entry)
        {
            // Valid only when a reply has arrived and the index falls inside the current page's
            // entries.
            if (HasResponse && SelectedIndex >= 0 && SelectedIndex < VisibleCount) { entry = _snapshot.Entries[SelectedIndex]; return true; }
            entry = default; return false;
        }
        public void Select(int index)
        { if (_pending || index < 0 || index >= VisibleCount) return; SelectedIndex = index; _selectedId = _snapshot.Entries[index].Member.InstanceId; confirmRoot.SetActive(false); Render(); _owner.RefreshManagerSelection(); }
        /// <summary>
        /// Moving past either end stays on the edge entry. With an empty page, Select rejects index
        /// 0.
        /// </summary>
        public void Step(int direction) { Select(Mathf.Clamp(SelectedIndex+direction,0,Math.Max(0,VisibleCount-1))); }
        /// <summary>
        /// A Feralis that is already out cannot be summoned again. Summoning always asks for
        /// confirmation first.
        /// </summary>
        public void Summon() { if (!_pending && !SelectedIsActive) ShowConfirmation(SelroFen.Progression.FeralisManagerAction.Summon); }
        public void Rename(string value)=>Send(SelroFen.Progression.FeralisManagerAction.Rename,value);
        /// <summary>
        /// The awaken dialog reuses requirements.text as last built by RenderDetails.
        /// SetAsLastSibling draws the dialog above its siblings.
        /// </summary>
        void ShowConfirmation(SelroFen.Progression.FeralisManagerAction action) { if (_pending || !TryGetEntry(out _)) return; _confirmationAction=action; _confirmId=_selectedId; confirmation.text=action==SelroFen.Progression.FeralisManagerAction.Awaken ? L("Despertar magico permanente\n\n","Permanent magical awakening\n\n")+requirements.text+L("\n\nSeguira siendo tu companero: conservara su nombre, progreso y colores Prismaticos.","\n\nStill your companion: its name, progress and Prismatic colors will stay with it.") : L("Sacar este Feralis y guardar al que te acompana?","Bring out this Feralis and store your current companion?"); confirmRoot.SetActive(true); confirmRoot.transform.SetAsLastSibling(); }
        void Render()
        {
            if (!_bound) return;
            managerTitle.text = L("GESTOR DE FERALIS", "FERALIS MANAGER");
            if (search.placeholder is TMP_Text searchPlaceholder) searchPlaceholder.text = L("Buscar Feralis...", "Search Feralis...");
            confirm.GetComponentInChildren<TMP_Text>().text = L("Confirmar", "Confirm");
            cancel.GetComponentInChildren<TMP_Text>().text = L("Cancelar", "Cancel");
            // Pages hold 10 entries, so the count rounds up. A total of 23 gives (23+9)/10 = 3
            // pages, and a total of 0 still shows "1 / 1".
            page.text=$"{Math.Max(0,_page)+1} / {Math.Max(1,(_snapshot.Total+9)/10)}\n"+L("Coleccion: ","Collection: ")+_snapshot.Total.ToString();
            // Next is enabled only while more entries follow this page. On page 2 of 23 entries,
            // 30 < 23 is false.
            previousPage.interactable=!_pending&&HasResponse&&_page>0; nextPage.interactable=!_pending&&HasResponse&&(_page+1)*10<_snapshot.Total;
            // The button for the filter already in use is disabled, and every filter control is
            // locked while a request is pending.
            all.interactable=!_pending&&_favorites; favorites.interactable=!_pending&&!_favorites; sort.interactable=!_pending;
            sort.GetComponentInChildren<TMP_Text>().text = L("Orden: ", "Sort: ") + (_sort == 0 ? L("Nivel", "Level") : _sort == 1 ? L("Nombre", "Name") : L("Calidad", "Quality"));
            all.GetComponentInChildren<TMP_Text>().text=L("Todos","All"); favorites.GetComponentInChildren<TMP_Text>().text=L("Favoritos","Favorites");
            string[] tabNames = { "Lista de Feralis", "Informacion", "Habilidades", "Items" };
            string[] tabEnglish = { "Feralis list", "Information", "Skills", "Items" };
            for (int i=0;i<tabLabels.Length;i++) { tabLabels[i].text=L(tabNames[i],tabEnglish[i]); tabs[i].targetGraphic.color=i==_tab?new Color(.035f,.32f,.68f):new Color(.015f,.065f,.12f); }
            // The empty label doubles as the loading indicator until the first reply arrives.
            empty.gameObject.SetActive(VisibleCount==0||!HasResponse); empty.text=!HasResponse?L("Cargando coleccion...","Loading collection..."):L("No hay Feralis con estos filtros.","No Feralis match these filters.");
            // Shows one row per entry on the page and hides the rest. The portrait is disabled
            // when the definition has no sprite, and the highlight follows SelectedIndex.
            for(int i=0;i<rows.Length;i++){bool active=HasResponse&&i<VisibleCount;rows[i].gameObject.SetActive(active);if(!active)continue;var e=_snapshot.Entries[i];var definition=_definitions.LoadById(e.Member.DefinitionId);rows[i].portrait.sprite=definition!=null?definition.portraitSprite:null;rows[i].portrait.enabled=rows[i].portrait.sprite!=null;rows[i].title.text=e.Member.Nickname;rows[i].subtitle.text=L("Nv. ","Lv. ")+e.Member.Level+(e.IsActive?L(" - Afuera"," - Following"):"")+(e.Member.Appearance.isShiny?L(" - Prismatico"," - Prismatic"):"");rows[i].favoriteIcon.sprite=e.Favorite?favoriteOn:favoriteOff;rows[i].favoriteIcon.color=e.Favorite?new Color(1f,.85f,.3f):new Color(.5f,.68f,.8f);rows[i].selected.SetActive(i==SelectedIndex);rows[i].button.interactable=!_pending;rows[i].favoriteButton.interactable=!_pending;rows[i].button.targetGraphic.color=i==SelectedIndex?new Color(.025f,.22f,.42f):new Color(.015f,.055f,.105f);}
            RenderDetails();
        }
        /// <summary>
        /// Also runs on each inventory change, which keeps material counts and food availability
        /// current without a new request.
        /// </summary>
        public void RenderDetails()
        {
            // The awaken and feed buttons are reset to off here and re-enabled below only when
            // their conditions hold. With no selection the details hide and the nickname field is
            // cleared.
            if(!_bound)return; bool has=TryGetEntry(out var e);foreach(var root in detailRoots)root.SetActive(has);previewRoot.SetActive(has&&_tab==0);favorite.interactable=rename.interactable=has&&!_pending;awaken.interactable=false;auxiliaryRoot.SetActive(has&&_tab>0);itemUse.gameObject.SetActive(false);if(!has){nickname.SetTextWithoutNotify("");return;}
            // A focused nickname field is left alone, so polling does not overwrite text being
            // typed.
            var member=e.Member;var definition=_definitions.LoadById(member.DefinitionId);if(!nickname.isFocused)nickname.SetTextWithoutNotify(member.Nickname);
            favoriteIcon.sprite=e.Favorite?favoriteOn:favoriteOff;favoriteIcon.color=e.Favorite?new Color(1f,.85f,.3f):Color.white;
            var recipe=_awakening!=null?_awakening.Find(member.DefinitionId):null;
            // Shows the awakened form's portrait when a recipe exists, otherwise the current
            // form's portrait.
            magicPortrait.sprite=recipe!=null?recipe.target.portraitSprite:definition!=null?definition.portraitSprite:null;
            magicPortrait.enabled=magicPortrait.sprite!=null;
            if(recipe!=null){
                bool requirementsMet=member.Level>=recipe.minimumLevel;requirements.text=L("Nivel requerido: ","Required level: ")+recipe.minimumLevel;
                // Costs naming the same item are summed as long before comparing. Lines of 3 and 2
                // of one item need 5, so holding 4 shows "4/5" and blocks awakening.
                foreach(var group in recipe.costs.GroupBy(c=>c.item.itemId)){long amount=Quantity(group.Key);long needed=group.Sum(c=>(long)c.quantity);requirementsMet&=amount>=needed;requirements.text+="\n"+group.First().item.LocalizedDisplayName+$"  {amount}/{needed}";}
                // Awakening also needs the Feralis to have health above zero.
                awaken.interactable=!_pending&&requirementsMet&&member.CurrentHealth>0;
            }else requirements.text=definition!=null&&definition.evolutionStage==1?L("Forma magica alcanzada","Magical form attained"):L("Esta forma no tiene un despertar disponible.","No awakening is available for this form.");
            awaken.GetComponentInChildren<TMP_Text>().text=L("Despertar magico","Magical awakening");
            auxiliaryIcon.enabled=false;
            // The Information tab lists name, level, personality and whether the appearance is
            // Prismatic.
            if(_tab==1){auxiliaryTitle.text=L("Informacion","Information");auxiliaryBody.text=definition?.displayName+$"\n\n"+L("Nivel: ","Level: ")+member.Level+"\n\n"+L("Personalidad: ","Personality: ")+member.Personality+"\n\n"+(member.Appearance.isShiny?L("Prismatico - +5% de atributos\nColores unicos conservados al despertar.","Prismatic - +5% stats\nUnique colors preserved through awakening."):L("Apariencia normal","Normal appearance"));}
            else if(_tab==2){var skill=definition!=null?SelroFen.Skills.FeralisSkillCatalog.FindSkill(member.DefinitionId,member.Level,definition.evolutionStage):null;auxiliaryTitle.text=skill!=null?L(skill.displayNameSpanish,skill.displayNameEnglish):L("Habilidades","Skills");auxiliaryIcon.sprite=skill?.icon;auxiliaryIcon.enabled=auxiliaryIcon.sprite!=null;auxiliaryBody.text=skill==null?L("No hay habilidad desbloqueada para este nivel y forma.","No skill unlocked for this level and form."):L(skill.descriptionSpanish,skill.descriptionEnglish)+$"\n\n"+L("Potencia extra: ","Bonus power: ")+skill.power+$"%\n"+L("Recarga: ","Cooldown: ")+skill.cooldownSeconds+" s\n"+L("Alcance: ","Range: ")+skill.range;}
            else if(_tab==3){auxiliaryTitle.text=L("Alimentacion","Feeding");var catalog=Resources.Load<WorldItemCatalog>("Items/WorldItemCatalog");var food=catalog!=null?catalog.definitions.FirstOrDefault(d=>d!=null&&(d.FoodBehavior?.IsValid??false) && Quantity(d.itemId)>0):null;_itemId=food?.itemId;auxiliaryIcon.sprite=food?.icon;auxiliaryIcon.enabled=auxiliaryIcon.sprite!=null;auxiliaryBody.text=food!=null?food.LocalizedDisplayName+" x"+Quantity(food.itemId)+"\n\n"+food.UseSummary:L("No tienes comida para Feralis en el inventario.","You have no Feralis food in your inventory.");if(!e.IsActive)auxiliaryBody.text+=L("\n\nSaca este Feralis para alimentarlo.","\n\nBring this Feralis out to feed it.");itemUse.gameObject.SetActive(food!=null);itemUse.interactable=e.IsActive&&!_pending;itemUseLabel.text=L("Alimentar","Feed");}
        }
        /// <summary>
        /// Returns the Quantity of the first inventory entry whose ItemId matches.
        /// </summary>
        static long Quantity(string id) { var e=InventoryState.Entries.FirstOrDefault(x=>x.ItemId==id);return e.Quantity; }
        /// <summary>
        /// Chooses the Spanish or the English text through LocalizationService.
        /// </summary>
        static string L(string es, string en) => LocalizationService.Select(es,en);
    }
}
