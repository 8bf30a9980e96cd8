/*
 * Holds the widget references for one reward card and scales the card up 3.5% while it is hovered
 * and its claim button is interactable. The scale is eased toward its target each frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SelroFen.Localization;
namespace SelroFen.UI
{
	public sealed class RewardCardView : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
	{
		public TMP_Text level,title,quantity,actionLabel;
		public Image icon,border;
		public Button claim;
		public CanvasGroup group;
		bool _hover;
		public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData data)=>_hover=true;
		public void OnPointerExit(UnityEngine.EventSystems.PointerEventData data)=>_hover=false;
		/// <summary>
		/// Resets hover and scale so the card does not reappear enlarged.
		/// </summary>
		void OnDisable(){ _hover=false; transform.localScale=Vector3.one; }
		/// <summary>
		/// The factor 1-exp(-14*dt) is frame-rate independent: at 60fps it closes about 21% of the
		/// remaining gap per frame.
		/// </summary>
		void Update(){ transform.localScale=Vector3.Lerp(transform.localScale,Vector3.one*((_hover&&claim.interactable)?1.035f:1f),1-Mathf.Exp(-14*Time.unscaledDeltaTime)); }
	}
}
