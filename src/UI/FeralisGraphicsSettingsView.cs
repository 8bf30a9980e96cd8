/*
 * Shows and edits the shared FeralisGraphicsSettings. Buttons call SetTier, SetFrameLimit and
 * SetVSync on the instance fetched in OnEnable. Refresh redraws markers, colors and localized
 * texts whenever the settings or the language change. While no instance exists, the buttons do
 * nothing and Refresh returns early.
 */
using System; using TMPro; using UnityEngine; using UnityEngine.UI; using SelroFen.Localization; using SelroFen.Visuals;
namespace SelroFen.UI {
 public sealed class FeralisGraphicsSettingsView : MonoBehaviour {
  public Button[] qualityButtons, frameButtons; public Image[] qualityMarkers; public Button syncButton;
  public TMP_Text syncValue, summary, frameNote, unlimitedLabel;
  private FeralisGraphicsSettings _settings;
  /// <summary>
  /// Each quality button passes its own index as the tier, and each frame button passes the
  /// FrameLimits entry at its position. Both are copied into locals so every listener keeps its own
  /// value. The sync button flips the current VSync.
  /// </summary>
  private void Awake(){ for(int i=0;i<qualityButtons.Length;i++){int tier=i;qualityButtons[i].onClick.AddListener(()=>_settings?.SetTier(tier));} for(int i=0;i<frameButtons.Length;i++){int limit=FeralisGraphicsSettings.FrameLimits[i];frameButtons[i].onClick.AddListener(()=>_settings?.SetFrameLimit(limit));} syncButton.onClick.AddListener(()=>{if(_settings!=null)_settings.SetVSync(!_settings.VSync);}); }
  /// <summary>
  /// The instance is looked up on every enable, and Refresh runs at once so the view is current
  /// when shown.
  /// </summary>
  private void OnEnable(){_settings=FeralisGraphicsSettings.Instance;if(_settings!=null)_settings.Changed+=Refresh;LocalizationService.LanguageChanged+=Refresh;Refresh();}
  private void OnDisable(){if(_settings!=null)_settings.Changed-=Refresh;LocalizationService.LanguageChanged-=Refresh; }
  private void Refresh(){if(_settings==null)return;
   for(int i=0;i<qualityButtons.Length;i++)qualityMarkers[i].enabled=i==_settings.Tier;
   // Frame limit buttons are locked while VSync is on, and the button matching the current limit
   // gets a cyan normal color.
   for(int i=0;i<frameButtons.Length;i++){frameButtons[i].interactable=!_settings.VSync;var c=frameButtons[i].colors;c.normalColor=FeralisGraphicsSettings.FrameLimits[i]==_settings.FrameLimit?new Color(0.45f,.9f,1f):Color.white;frameButtons[i].colors=c;}
   syncValue.text=LocalizationService.Select(_settings.VSync?"Activada":"Desactivada",_settings.VSync?"On":"Off");
   unlimitedLabel.text=LocalizationService.Select("Sin limite","Unlimited");
   frameNote.text=LocalizationService.Select(_settings.VSync?"La pantalla controla los FPS. Desactiva VSync para usar un limite.":"Un limite estable reduce el consumo y la temperatura.",_settings.VSync?"Your display controls FPS. Turn VSync off to set a limit.":"A steady frame limit reduces power use and heat.");
   // Summaries are picked by Tier, so tiers 0, 1 and 2 map to low, medium and high.
   string[] es={"Bajo: menos sombras y efectos, con renderizado al 70%.","Medio: equilibrio entre detalle y rendimiento, al 85%.","Alto: renderizado al 100%, mas detalle y sombras mas lejanas."};
   string[] en={"Low: fewer shadows and effects, rendering at 70%.","Medium: balanced detail and performance, rendering at 85%.","High: rendering at 100%, more detail and longer shadow range."};summary.text=LocalizationService.Select(es[_settings.Tier],en[_settings.Tier]);}
 }
}
