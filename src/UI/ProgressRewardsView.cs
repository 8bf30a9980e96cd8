/*
 * Drives a paged rewards panel for three progression tracks, asking the local player controller
 * for one page of milestone state at a time and drawing every label, card and button from the
 * latest snapshot. Each request gets a new number in _request, and replies that do not carry the
 * current number are dropped, so closing, switching tabs or timing out discards late answers. Send
 * queues a request, SendWhenReady spaces actual sends at least 0.3 s apart, Receive stores the
 * snapshot, and Update handles the 8 s timeout, a background refresh about every 5 s and the
 * season clock. Render and its helpers rebuild the whole view from _track, _page and _snapshot.
 */
using System;using System.Linq;using System.Collections;using UnityEngine;using UnityEngine.UI;using TMPro;using SelroFen.Audio;using SelroFen.Inputs;using SelroFen.Localization;using SelroFen.Progression;
namespace SelroFen.UI{public sealed class ProgressRewardsView:MonoBehaviour{
public GameObject window,confirmation;public RectTransform frame;public CanvasGroup panelGroup;public Button entry,close,previous,next,unlock,confirm,cancel,claimAll,achievements;public TMP_Text claimAllLabel;public Button[] tabs;
public TMP_Text title,wallet,heroTitle,description,progress,timeLeft,pageLabel,message,unlockLabel,confirmationLabel;public Image heroIcon,progressFill;public RewardCardView[] cards;public ParticleSystem burst;
/// <summary>
/// Busy is true only for foreground requests, so background polls leave buttons usable. _lastSend
/// starts at -10 so the first send is not delayed by the 0.3 s spacing.
/// </summary>
NotificationBadge _claimBadge;RewardCatalog _catalog;RewardPageSnapshot _snapshot;RewardTrack _track;int _page,_request;bool _pending,_hasResponse,_backgroundRefresh;float _sentAt,_pollAt,_receivedAt,_messageUntil,_lastSend=-10;Coroutine _entrance,_outgoing;float _nextClock;bool Busy=>_pending&&!_backgroundRefresh;readonly Color _cyan=new Color(.30f,.90f,1),_gold=new Color(1,.78f,.30f);
public static ProgressRewardsView Instance{get;private set;}
bool CanSendRequest=>PlayerShardController.LocalInstance!=null;
/// <summary>
/// In batch mode the panel disables itself and never registers as Instance. Tab badges pair by
/// index with the three topics, so only the first three tabs get one. Without the catalog, Open
/// refuses to show the panel.
/// </summary>
void Awake(){if(Application.isBatchMode){gameObject.SetActive(false);return;}Instance=this;_claimBadge=NotificationBadge.Attach(claimAll,NotificationTopic.Manual);NotificationBadge.Attach(entry,NotificationTopic.RewardsAndAchievements);NotificationBadge.Attach(achievements,NotificationTopic.Achievements);var topics=new[]{NotificationTopic.Character,NotificationTopic.Feralis,NotificationTopic.Season};for(int i=0;i<tabs.Length&&i<topics.Length;i++)NotificationBadge.Attach(tabs[i],topics[i]);_catalog=Resources.Load<RewardCatalog>("Progression/RewardCatalog");
if(achievements!=null)achievements.onClick.AddListener(()=>{Close();AchievementView.Instance?.Open();});
// Unlock only opens the confirmation; the Unlock request goes out from confirm. Claim all is
// ignored until a loaded, idle snapshot reports something claimable.
entry.onClick.AddListener(Open);close.onClick.AddListener(Close);previous.onClick.AddListener(()=>ChangePage(-1));next.onClick.AddListener(()=>ChangePage(1));unlock.onClick.AddListener(()=>{confirmation.SetActive(true);RenderConfirmation();});cancel.onClick.AddListener(()=>confirmation.SetActive(false));confirm.onClick.AddListener(()=>{confirmation.SetActive(false);Send(RewardAction.Unlock);});claimAll.onClick.AddListener(()=>{if(_hasResponse&&!Busy&&_snapshot.ClaimableCount>0)Send(RewardAction.ClaimAll);});
// The loop index is copied into t and n so each listener keeps its own value. Tab i selects the
// track whose underlying value is i.
for(int i=0;i<tabs.Length;i++){int t=i;tabs[i].onClick.AddListener(()=>SelectTrack((RewardTrack)(byte)t));}for(int i=0;i<cards.Length;i++){int n=i;cards[i].claim.onClick.AddListener(()=>Claim(n));}window.SetActive(false);}
void OnEnable(){PlayerShardController.RewardsResponse+=Receive;LocalizationService.LanguageChanged+=Render;GameInputContext.Changed+=InputChanged;}
/// <summary>
/// Disabling closes the panel, which releases the rewards input context. Any switch to another
/// input profile closes an open panel.
/// </summary>
void OnDisable(){PlayerShardController.RewardsResponse-=Receive;LocalizationService.LanguageChanged-=Render;GameInputContext.Changed-=InputChanged;Close();}void OnDestroy(){if(Instance==this)Instance=null;}void InputChanged(GameInputProfile profile){if(window.activeSelf&&profile!=GameInputProfile.RewardsPanel)Close();}
/// <summary>
/// Render runs before Send so the reset state shows loading placeholders while the first Browse is
/// pending.
/// </summary>
public void Open(){if(Application.isBatchMode||window.activeSelf||!CanSendRequest||GameInputContext.BlocksGameplay||_catalog==null)return;window.SetActive(true);window.transform.SetAsLastSibling();confirmation.SetActive(false);GameInputContext.SetRewardsPanelOpen(true);_hasResponse=_pending=_backgroundRefresh=false;_page=0;_track=RewardTrack.Character;Render();Send(RewardAction.Browse);Animate();}
/// <summary>
/// Incrementing _request invalidates any reply or queued send that is still outstanding.
/// </summary>
public void Close(){if(window!=null)window.SetActive(false);if(confirmation!=null)confirmation.SetActive(false);_pending=_hasResponse=_backgroundRefresh=false;_request++;if(_outgoing!=null)StopCoroutine(_outgoing);_outgoing=null;if(_entrance!=null)StopCoroutine(_entrance);_entrance=null;GameInputContext.SetRewardsPanelOpen(false);}
/// <summary>
/// Clearing _hasResponse hides the old track's cards until the new page arrives.
/// </summary>
void SelectTrack(RewardTrack track){if(Busy||track==_track)return;_track=track;_page=0;_hasResponse=false;confirmation.SetActive(false);Render();Send(RewardAction.Browse);}
/// <summary>
/// Five entries per page: with Total 12 the last page index is 11/5 = 2. With Total 0, integer
/// division gives 0, so the page stays 0.
/// </summary>
void ChangePage(int direction){if(Busy)return;_page=Math.Clamp(_page+direction,0,Math.Max(0,(_snapshot.Total-1)/5));_hasResponse=false;Render();Send(RewardAction.Browse);}
/// <summary>
/// Indexes beyond the received entries are ignored. Only an available, unclaimed entry sends a
/// Claim with its id.
/// </summary>
void Claim(int index){if(!_hasResponse||Busy||index>=_snapshot.Entries.Length)return;var e=_snapshot.Entries[index];if(e.Available&&!e.Claimed)Send(RewardAction.Claim,e.Id);}
/// <summary>
/// A foreground send can replace a pending background one, but nothing replaces a pending
/// foreground request, and a background send never replaces another background one. A request
/// counts as background only once data has loaded, so the first Browse is always foreground.
/// </summary>
void Send(RewardAction action,string id="",bool background=false){if(!CanSendRequest||!window.activeSelf||(_pending&&(!_backgroundRefresh||background)))return;if(_outgoing!=null)StopCoroutine(_outgoing);int request=++_request;_pending=true;_backgroundRefresh=background&&_hasResponse;_sentAt=Time.unscaledTime;_outgoing=StartCoroutine(SendWhenReady(request,action,id));Render();}
/// <summary>
/// After the wait, the request number is checked again because Close or a newer Send may have
/// replaced it. The page and track sent are the values current at send time, along with the
/// revision of the last snapshot.
/// </summary>
IEnumerator SendWhenReady(int request,RewardAction action,string id){while(Time.unscaledTime<_lastSend+.30f)yield return null;if(CanSendRequest&&window.activeSelf&&request==_request){_sentAt=_lastSend=Time.unscaledTime;PlayerShardController.LocalInstance.RequestRewards(request,_page,_track,action,id,_snapshot.Revision);}_outgoing=null;}
/// <summary>
/// A failed background refresh keeps the previous snapshot and retries in 5 s. An accepted reply
/// can move _page to the page the server returned. Status text is shown only for foreground
/// replies, and a claim or unlock restarts the burst from a cleared state.
/// </summary>
void Receive(RewardPageSnapshot s){if(!window.activeSelf||s.RequestId!=_request)return;bool background=_backgroundRefresh;_pending=false;_backgroundRefresh=false;if(background&&(s.Status==RewardStatus.Invalid||s.Entries==null)){_pollAt=Time.unscaledTime+5;Render();return;}_snapshot=s;_page=s.Page;_hasResponse=s.Status!=RewardStatus.Invalid&&s.Entries!=null;_receivedAt=Time.unscaledTime;_pollAt=_receivedAt+5;if(!background){message.text=Status(s.Status);_messageUntil=Time.unscaledTime+4;}if(s.Status==RewardStatus.Claimed||s.Status==RewardStatus.Unlocked){if(burst!=null){burst.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);burst.Play(true);}FeralisAudioService.Play(s.Status==RewardStatus.Unlocked?"Game_RareLoot":"Game_ChestLoot");}Render();}
/// <summary>
/// While the entrance animation runs it controls the scale. A timeout bumps _request so a late
/// reply is ignored, then retries after 1 s for a foreground request or 5 s for a background one.
/// </summary>
void Update(){if(!window.activeSelf)return;if(_entrance==null)frame.localScale=Vector3.one*FitScale();if(!CanSendRequest){Close();return;}if(_pending&&Time.unscaledTime-_sentAt>8f){bool background=_backgroundRefresh;_pending=_backgroundRefresh=false;_request++;if(!background){message.text=L("Sin respuesta. Reintentando...","No response. Retrying...");_messageUntil=Time.unscaledTime+4;}_pollAt=Time.unscaledTime+(background?5:1);Render();}if(!_pending&&Time.unscaledTime>=_pollAt)Send(RewardAction.Browse,"",true);if(_track==RewardTrack.Season&&_hasResponse&&Time.unscaledTime>=_nextClock){_nextClock=Time.unscaledTime+1;RenderTime();}if(Time.unscaledTime>_messageUntil)message.text="";}
/// <summary>
/// Server time is estimated by adding the milliseconds since the reply arrived: ServerNow 1,000,000
/// received 2.5 s ago gives 1,002,500. Before the start it counts down to the start, then to the
/// end. Once the end has passed it disables the claim and unlock buttons, overriding Render.
/// </summary>
void RenderTime(){var now=_snapshot.ServerNow+(long)((Time.unscaledTime-_receivedAt)*1000);long delta=(_snapshot.SeasonStarts>now?_snapshot.SeasonStarts:_snapshot.SeasonEnds)-now;TimeSpan span=TimeSpan.FromMilliseconds(Math.Max(0,delta));timeLeft.text=delta<=0?L("Temporada terminada","Season ended"):(_snapshot.SeasonStarts>now?L("Comienza en ","Starts in "):L("Termina en ","Ends in "))+$"{span.Days}d {span.Hours:00}h {span.Minutes:00}m";if(delta<=0){unlock.interactable=false;claimAll.interactable=false;foreach(var c in cards)c.claim.interactable=false;}}
/// <summary>
/// The claim badge updates even while the window is closed. The objective is the requirement of the
/// catalog's last entry, or 1 for an empty track so the fill division is safe. The next milestone
/// is the lowest requirement strictly above current: with levels 5, 10 and 20 at level 10 it is 20,
/// with 10 remaining. The unlock button shows only before the season ends and is enabled only once
/// it has started.
/// </summary>
void Render(){if(_claimBadge!=null)_claimBadge.SetCount(_hasResponse?_snapshot.ClaimableCount:0);if(_catalog==null||window==null||!window.activeSelf)return;bool season=_track==RewardTrack.Season;var accent=season?_gold:_cyan;title.text=L("RECOMPENSAS DE FERALIS","FERALIS REWARDS");wallet.text=(_hasResponse?_snapshot.Gems.ToString("N0"):"--")+L(" GEMAS"," GEMS");heroTitle.text=season?L(_catalog.seasonNameSpanish,_catalog.seasonNameEnglish):(byte)_track==0?L("Tu camino como explorador","Your path as an explorer"):L("Un vinculo que crece","A growing bond");description.text=season?L("Gana EXP jugando y desbloquea los premios del pase. Una temporada, nuevas metas.","Earn EXP by playing and unlock pass rewards. A season of new goals."):(byte)_track==0?L("Sube el nivel de tu personaje. Cada hito tiene un premio esperando.","Level up your character. A reward awaits at every milestone."):L("Alcanza niveles con tus Feralis. Cada premio se reclama una sola vez por personaje.","Reach levels with your Feralis. Each reward is claimed once per character.");heroTitle.color=accent;heroIcon.sprite=season?_catalog.seasonIcon:(byte)_track==0?_catalog.characterIcon:_catalog.feralisIcon;long current=season?_snapshot.SeasonExperience:(byte)_track==0?_snapshot.CharacterLevel:_snapshot.FeralisLevel;var levels=_catalog.For(_track);long objective=levels.Length==0?1:season?levels.Last().requiredExperience:levels.Last().requiredLevel;if(_hasResponse&&levels.OrderBy(r=>season?r.requiredExperience:r.requiredLevel).FirstOrDefault(r=>(season?r.requiredExperience:r.requiredLevel)>current) is MilestoneReward upcoming){long remain=(season?upcoming.requiredExperience:upcoming.requiredLevel)-current;string reward=upcoming.items.Length>0?upcoming.items[0].item.LocalizedDisplayName+" x"+upcoming.items[0].quantity:upcoming.gems.ToString("N0")+L(" gemas"," gems");int extra=Math.Max(0,upcoming.items.Length-1)+(upcoming.items.Length>0&&upcoming.gems>0?1:0);description.text=L("Proximo: ","Next: ")+reward+(extra>0?L(" y mas"," and more"):"")+"\n"+(season?L("Faltan ","Remaining: ")+remain.ToString("N0")+" EXP":L("Nivel ","Level ")+upcoming.requiredLevel+L(" - Faltan "," - Remaining: ")+remain+L(" niveles"," levels"));}else if(_hasResponse)description.text=L("Alcanzaste todos los hitos de esta categoria.","You reached every milestone in this category.");if(_hasResponse&&_track==RewardTrack.Feralis)description.text+=L("\nUn premio por hito y personaje.","\nOne reward per milestone and character.");progress.text=!_hasResponse?L("Consultando progreso...","Loading progress..."):season?$"{current:N0} / {objective:N0} EXP":L("Nivel alcanzado: ",$"Level reached: ")+current;progressFill.fillAmount=_hasResponse?Mathf.Clamp01((float)current/objective):0;progressFill.color=accent;timeLeft.text=season?"":L("Recompensas permanentes","Permanent rewards");unlock.gameObject.SetActive(season&&_hasResponse&&!_snapshot.PassUnlocked&&_snapshot.ServerNow<_snapshot.SeasonEnds);unlock.interactable=!Busy&&_snapshot.ServerNow>=_snapshot.SeasonStarts;unlockLabel.text=_snapshot.Price==0?L("Activar gratis","Activate for free"):L("Desbloquear: ",$"Unlock: ")+_snapshot.Price+L(" gemas"," gems");for(int i=0;i<tabs.Length;i++){tabs[i].interactable=!Busy;tabs[i].image.color=i==(byte)_track?Color.white:new Color(.45f,.55f,.70f);tabs[i].GetComponentInChildren<TMP_Text>().color=i==(byte)_track?accent:Color.white;}
// Each entry is matched to a catalog milestone by id. An entry with no match hides its card.
for(int i=0;i<cards.Length;i++){var card=cards[i];bool visible=_hasResponse&&i<_snapshot.Entries.Length;card.gameObject.SetActive(visible);if(!visible)continue;var e=_snapshot.Entries[i];var r=levels.FirstOrDefault(l=>l.id==e.Id);if(r==null){card.gameObject.SetActive(false);continue;}
// The tier number counts across pages: page 1 with five cards and i = 2 gives tier 8. The action
// label is chosen in order: claimed, available, premium for a season without the pass, then
// locked.
card.level.text=season?L("ETAPA ","TIER ")+(_page*cards.Length+i+1)+"\n"+r.requiredExperience.ToString("N0")+" EXP":L("NIVEL ","LEVEL ")+r.requiredLevel;card.icon.sprite=r.items.Length>0?r.items[0].item.icon:_catalog.gemIcon;card.title.text=r.items.Length>0?r.items[0].item.LocalizedDisplayName:L("Gemas","Gems");card.quantity.text=string.Join("\n",r.items.Select(reward=>reward.item.LocalizedDisplayName+" x"+reward.quantity))+(r.gems>0?(r.items.Length>0?"\n":"")+"+"+r.gems+L(" gemas"," gems"):"");card.claim.interactable=!Busy&&e.Available&&!e.Claimed;card.actionLabel.text=e.Claimed?L("RECLAMADO","CLAIMED"):e.Available?L("RECLAMAR","CLAIM"):season&&!_snapshot.PassUnlocked?L("PREMIUM","PREMIUM"):L("BLOQUEADO","LOCKED");card.border.color=e.Claimed?new Color(.35f,.65f,.50f):e.Available?accent:new Color(.24f,.35f,.46f);card.icon.color=e.Claimed?new Color(.6f,.7f,.65f):Color.white;}
// The page count rounds up, so 12 entries over 5 cards gives 3. RenderTime runs last so that the
// season-ended state can still disable buttons enabled above.
previous.interactable=!Busy&&_hasResponse&&_page>0;next.interactable=!Busy&&_hasResponse&&(_page+1)*cards.Length<_snapshot.Total;pageLabel.text=_hasResponse?$"{_page+1} / {Math.Max(1,(_snapshot.Total+cards.Length-1)/cards.Length)}":"--";claimAll.interactable=_hasResponse&&!Busy&&_snapshot.ClaimableCount>0;claimAllLabel.text=L("Reclamar todo","Claim all")+(_hasResponse?" ("+_snapshot.ClaimableCount+")":"");if(confirmation.activeSelf)RenderConfirmation();if(season&&_hasResponse)RenderTime();}
/// <summary>
/// Confirm is enabled only when the known balance covers the price.
/// </summary>
void RenderConfirmation(){confirmationLabel.text=L("Activar el pase ",$"Activate pass ")+L(_catalog.seasonNameSpanish,_catalog.seasonNameEnglish)+"?\n\n"+L("Costo: ",$"Cost: ")+_snapshot.Price+L(" gemas\nSaldo: "," gems\nBalance: ")+_snapshot.Gems+"\n\n"+L("Conservas el progreso ganado. Los premios se reclaman antes de que termine la temporada.","Your earned progress is kept. Claim rewards before the season ends.");confirm.interactable=!Busy&&_snapshot.Gems>=_snapshot.Price;}
/// <summary>
/// Maps each reply status to its message. A claim of more than one reward shows the count, and an
/// unlisted status gives an empty string.
/// </summary>
string Status(RewardStatus status)=>status==RewardStatus.Claimed?(_snapshot.ClaimedCount>1?L("Recompensas recibidas: ",$"Rewards received: ")+_snapshot.ClaimedCount:L("Recompensa recibida!","Reward received!")):status==RewardStatus.NothingAvailable?L("No hay recompensas disponibles en esta pestana.","No rewards available in this tab."):status==RewardStatus.Unlocked?L("Pase desbloqueado!","Pass unlocked!"):status==RewardStatus.NotEnoughGems?L("Necesitas mas gemas. Consiguelas con los hitos de nivel.","More gems needed. Earn them through level milestones."):status==RewardStatus.Expired?L("La temporada no esta activa.","The season is not active."):status==RewardStatus.Stale?L("Tu progreso cambio. Ya esta actualizado.","Your progress changed. It is now updated."):status==RewardStatus.SaveFailed?L("No se pudo guardar. Tus gemas y objetos siguen intactos.","Could not save. Your gems and items are unchanged."):status==RewardStatus.AlreadyClaimed?L("Ya habias reclamado este premio.","You already claimed this reward."):status==RewardStatus.Invalid?L("Recompensas no disponibles.","Rewards unavailable."):status==RewardStatus.Locked?L("Aun no cumples los requisitos.","Requirements not met yet."):"";
/// <summary>
/// Over 0.4 s of unscaled time, the panel fades in during the first 0.22 s while the scale eases
/// with a cubic curve from 0.96 to 1 of the fit scale. Each card fades over 0.2 s, starting 0.035 s
/// after the one before. At the end the final values are set exactly and _entrance is cleared, so
/// Update resumes scaling.
/// </summary>
void Animate(){if(_entrance!=null)StopCoroutine(_entrance);_entrance=StartCoroutine(Entrance());}IEnumerator Entrance(){float t=0;while(t<.4f){t+=Time.unscaledDeltaTime;float a=Mathf.Clamp01(t/.22f);panelGroup.alpha=a;frame.localScale=Vector3.one*(FitScale()*Mathf.Lerp(.96f,1,1-Mathf.Pow(1-a,3)));for(int i=0;i<cards.Length;i++)cards[i].group.alpha=Mathf.Clamp01((t-i*.035f)/.2f);yield return null;}panelGroup.alpha=1;frame.localScale=Vector3.one*FitScale();foreach(var card in cards)card.group.alpha=1;_entrance=null;}
/// <summary>
/// The scale fits a 1540 by 910 layout into the window minus 40 px. A 1200 by 800 window gives
/// min(1160/1540, 760/910) ≈ 0.753, and the result is clamped between 0.25 and 1.
/// </summary>
static string L(string es,string en)=>LocalizationService.Select(es,en);float FitScale(){Rect r=((RectTransform)window.transform).rect;return Mathf.Clamp(Mathf.Min((r.width-40)/1540f,(r.height-40)/910f),.25f,1);}}
}
