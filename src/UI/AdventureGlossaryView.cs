/*
 * Shows a paged, searchable glossary with an items tab and a Feralis tab, opened from the settings
 * view. Listeners change the tab, filter, sort, page or selection, and each change ends in Render.
 * Render asks AdventureGlossaryData for the filtered list, fills the fixed pool of rows for the
 * current page and then fills the detail pane. Search input is debounced through a timestamp that
 * Update checks. LateUpdate runs fit-to-screen scaling and the animations on unscaled time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroFen.Audio;
using SelroFen.Inputs;
using SelroFen.Localization;
using SelroFen.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace SelroFen.UI { public sealed class AdventureGlossaryView : MonoBehaviour { public static AdventureGlossaryView Instance { get; private set; } public GameObject panel,details,empty; public RectTransform window,portrait; public CanvasGroup entrance,detailFade; public Button itemsTab,feralisTab,category,order,clearSearch,previous,next,close,related; public Image heroIcon,heroBorder,itemsSelected,feralisSelected; public ScrollRect detailScroll; public TMP_InputField search; public TMP_Text heading,subtitle,count,pageLabel,entryTitle,meta,description,emptyLabel,footer; public TMP_Text[] sectionTitles,sectionBodies,stats,statLabels; public GameObject statsRoot; public GlossaryRow[] rows; private AdventureGlossaryData _data; private List<GlossaryEntry> _visible=new(); private string _selection,_related; private float _searchAt=-1f,_openedAt,_selectedAt; private bool _feralis,_bound; private int _filter,_sort,_page; public bool IsOpen=>panel!=null&&panel.activeSelf; public int VisibleCount=>_visible.Count; public string SelectedKey=>_selection; private static string L(string es,string en)=>LocalizationService.Select(es,en);
/// <summary>
/// In batch mode the component disables itself before Instance is set or any listener is bound; the
/// panel is hidden in every case.
/// </summary>
private void Awake(){panel.SetActive(false);if(Application.isBatchMode){enabled=false;return;}Instance=this;Bind();LocalizationService.LanguageChanged+=LanguageChanged;}
/// <summary>
/// The category cycle length, 3 on the Feralis tab and 5 on items, matches the label arrays in
/// Render. A search edit only schedules a render 0.15 s later, which Update performs. Each row
/// lambda copies i into index so each button keeps its own slot.
/// </summary>
private void Bind(){if(_bound)return;_bound=true;itemsTab.onClick.AddListener(()=>SetTab(false));feralisTab.onClick.AddListener(()=>SetTab(true));category.onClick.AddListener(()=>{_filter=(_filter+1)%(_feralis?3:5);_page=0;Render();});order.onClick.AddListener(()=>{_sort=1-_sort;_page=0;Render();});clearSearch.onClick.AddListener(()=>search.text="");search.onValueChanged.AddListener(_=>_searchAt=Time.unscaledTime+.15f);search.onSelect.AddListener(_=>GameInputContext.SetTextEntryActive(true));search.onDeselect.AddListener(_=>GameInputContext.SetTextEntryActive(false));previous.onClick.AddListener(()=>{_page--;Render();});next.onClick.AddListener(()=>{_page++;Render();});close.onClick.AddListener(Close);related.onClick.AddListener(()=>OpenEntry(_related));for(int i=0;i<rows.Length;i++){int index=i;rows[i].button.onClick.AddListener(()=>SelectRow(index));}}
/// <summary>
/// Opens only over an open settings view while no loading screen or tutorial is showing. The data
/// is created on first open, and moving the panel last makes it draw above its siblings.
/// </summary>
public void OpenFromSettings(){if(Application.isBatchMode||LoadingScreenController.Instance?.IsLoading==true||TutorialCoordinator.Instance?.IsOpen==true||FeralisAudioSettingsView.Instance?.IsOpen!=true)return;FeralisAudioSettingsView.Instance.Close();_data??=new();EventSystem.current?.SetSelectedGameObject(null);GameInputContext.SetTextEntryActive(false);GameInputContext.SetGlossaryPanelOpen(true);panel.SetActive(true);transform.SetAsLastSibling();_openedAt=Time.unscaledTime;Render();}
public void Close()=>Close(true);
/// <summary>
/// Passing false hides the glossary without reopening the settings help screen.
/// </summary>
public void Close(bool returnToSettings){if(!IsOpen)return;panel.SetActive(false);EventSystem.current?.SetSelectedGameObject(null);GameInputContext.SetTextEntryActive(false);GameInputContext.SetGlossaryPanelOpen(false);if(returnToSettings)FeralisAudioSettingsView.Instance?.OpenHelp();}
/// <summary>
/// Closes without returning to settings during loading and while the session is starting or
/// stopping. The debounced search fires once and then goes back to the first page.
/// </summary>
private void Update(){if(!IsOpen)return;if(LoadingScreenController.Instance?.IsLoading==true||LocalGameSession.Instance?.State==LocalGameState.Stopping||LocalGameSession.Instance?.State==LocalGameState.Starting){Close(false);return;}if(_searchAt>=0&&Time.unscaledTime>=_searchAt){_searchAt=-1;_page=0;Render();}}
/// <summary>
/// Fit keeps the window inside the panel with an 18-unit margin on each side. A 1000x700 panel and
/// a 1200x800 window give min(964/1200, 664/800), about 0.80, capped at 1 and floored at 0.1. The
/// entrance fades in over 0.22 s while the scale eases from 0.97 to 1.
/// </summary>
private void LateUpdate(){if(!IsOpen)return;Vector2 available=((RectTransform)panel.transform).rect.size-new Vector2(36,36);float fit=Mathf.Min(1f,available.x/window.sizeDelta.x,available.y/window.sizeDelta.y);float entry=Mathf.Clamp01((Time.unscaledTime-_openedAt)/0.22f);entrance.alpha=entry;window.localScale=Vector3.one*Mathf.Max(.1f,fit)*Mathf.Lerp(.97f,1,1-Mathf.Pow(1-entry,3));detailFade.alpha=Mathf.Clamp01((Time.unscaledTime-_selectedAt)/.16f);portrait.localScale=Vector3.one*(1+Mathf.Sin(Time.unscaledTime*1.7f)*.012f);}
public void SetTab(bool feralis){_feralis=feralis;_filter=_sort=_page=0;_selection=null;search.SetTextWithoutNotify("");_searchAt=-1;Render();}
/// <summary>
/// The tab follows whether the entry has Feralis data. The page comes from the same unfiltered,
/// default-sorted list that Render builds: with 8 rows, index 19 lands on page 2, and a missing
/// index of -1 becomes page 0. Unknown keys change nothing.
/// </summary>
public void OpenEntry(string key){GlossaryEntry entry=_data?.Entries.FirstOrDefault(e=>e.Key==key);if(entry==null)return;_feralis=entry.Feralis!=null;_filter=_sort=_page=0;search.SetTextWithoutNotify("");_searchAt=-1;_selection=key;var browse=_data.Browse(_feralis,"",0,0);_page=Math.Max(0,browse.FindIndex(e=>e.Key==key))/rows.Length;Render();}
/// <summary>
/// Slots past the end of the filtered list are ignored.
/// </summary>
private void SelectRow(int index){int row=_page*rows.Length+index;if(row>=_visible.Count)return;_selection=_visible[row].Key;Render();}
private void LanguageChanged(){if(IsOpen)Render();}
/// <summary>
/// Pages are the ceiling of count over rows, with at least 1: 17 entries on 8 rows give 3 pages,
/// and _page is clamped after filters shrink the list. A selection that is not on this page falls
/// back to the page's first entry, which keeps the final First lookup from failing. The related
/// button stays hidden unless RenderDetails shows it.
/// </summary>
public void Render(){if(_data==null)return;_visible=_data.Browse(_feralis,search.text,_filter,_sort);int pages=Math.Max(1,(_visible.Count+rows.Length-1)/rows.Length);_page=Mathf.Clamp(_page,0,pages-1);var page=_visible.Skip(_page*rows.Length).Take(rows.Length).ToArray();if(!page.Any(e=>e.Key==_selection))_selection=page.FirstOrDefault()?.Key;for(int i=0;i<rows.Length;i++){GlossaryRow row=rows[i];row.button.gameObject.SetActive(i<page.Length);if(i>=page.Length)continue;GlossaryEntry e=page[i];row.title.text=e.Name;row.subtitle.text=(e.Feralis!=null?$"#{e.Feralis.id:000}  /  ":AdventureGlossaryData.Rarity(e.Item.rarity)+"  /  ")+_data.Category(e);row.icon.sprite=e.Icon;row.icon.enabled=e.Icon!=null;row.selected.enabled=e.Key==_selection;row.subtitle.color=e.Item!=null?AdventureGlossaryData.RarityColor(e.Item.rarity):new Color(.4f,.87f,1);}heading.text=L("GLOSARIO DE FERALIS","FERALIS CODEX");subtitle.text=L("Conoce tus recursos. Descubre a tus companeros.","Know your resources. Discover your companions.");Label(itemsTab,L("Items","Items"));Label(feralisTab,"Feralis");Label(category,L("Tipo: ","Type: ")+(_feralis?new[]{L("Todos","All"),"Normal",L("Magico","Magic")}[_filter]:new[]{L("Todos","All"),L("Usables","Usable"),L("Mision","Quest"),"Data",L("Material","Material")}[_filter]));Label(order,L("Orden: ","Sort: ")+(_feralis?(_sort==0?L("Numero","Number"):L("Nombre","Name")):(_sort==0?L("Nombre","Name"):L("Rareza","Rarity"))));search.placeholder.GetComponent<TMP_Text>().text=_feralis?L("Buscar nombre, numero, familia...","Search name, number, family..."):L("Buscar item o descripcion...","Search item or description...");itemsSelected.enabled=!_feralis;feralisSelected.enabled=_feralis;count.text=_visible.Count+L(" entradas"," entries");pageLabel.text=$"{_page+1} / {pages}";previous.interactable=_page>0;next.interactable=_page+1<pages;empty.SetActive(page.Length==0);details.SetActive(page.Length!=0);emptyLabel.text=L("No hay resultados.\nPrueba otra busqueda o elige Todos.","No results.\nTry another search or select All.");footer.text=L("Consulta libre  |  ESC: volver a Ayuda","Browse freely  |  ESC: back to Help");related.gameObject.SetActive(false);if(page.Length!=0)RenderDetails(page.First(e=>e.Key==_selection));}
/// <summary>
/// The stats strip appears only when there are exactly four stats; without it the scroll area moves
/// up and grows from 342 to 416 units. The forced layout rebuild updates the content size before
/// the view scrolls back to the top, and resetting _selectedAt restarts the detail fade.
/// </summary>
private void RenderDetails(GlossaryEntry entry){GlossaryDetails d=_data.Describe(entry);entryTitle.text=entry.Name;meta.text=d.Meta;description.text=d.Description;heroIcon.sprite=entry.Icon;heroIcon.enabled=entry.Icon!=null;heroBorder.color=entry.Item!=null?AdventureGlossaryData.RarityColor(entry.Item.rarity):new Color(.2f,.8f,1);string[] titles={d.FirstTitle,d.SecondTitle,d.ThirdTitle};string[] bodies={d.FirstBody,d.SecondBody,d.ThirdBody};for(int i=0;i<3;i++){sectionTitles[i].text=titles[i];sectionBodies[i].text=bodies[i];}statsRoot.SetActive(d.Stats.Length==4);RectTransform area=(RectTransform)detailScroll.transform;area.anchoredPosition=new Vector2(0,d.Stats.Length==4?-174:-137);area.sizeDelta=new Vector2(930,d.Stats.Length==4?342:416);for(int i=0;i<d.Stats.Length;i++)stats[i].text=d.Stats[i];string[] label={L("Vida","Health"),L("Ataque","Attack"),L("Defensa","Defense"),L("Velocidad","Speed")};for(int i=0;i<4;i++)statLabels[i].text=label[i];_related=d.RelatedKey;related.gameObject.SetActive(!string.IsNullOrEmpty(_related));Label(related,d.RelatedLabel??"");_selectedAt=Time.unscaledTime;detailScroll.StopMovement();Canvas.ForceUpdateCanvases();UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(detailScroll.content);detailScroll.verticalNormalizedPosition=1;}
private static void Label(Button button,string text)=>button.GetComponentInChildren<TMP_Text>(true).text=text;
/// <summary>
/// Only the current singleton closes and clears Instance, and it does not reopen settings.
/// </summary>
private void OnDestroy(){LocalizationService.LanguageChanged-=LanguageChanged;if(Instance==this){Close(false);Instance=null;}} }}
