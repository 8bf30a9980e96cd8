using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace SelroFen.UI
{public sealed class SocialButtonMotion:MonoBehaviour,IPointerEnterHandler,IPointerExitHandler{public RectTransform visual;bool _hover;float _amount;public void OnPointerEnter(PointerEventData e)=>_hover=true;public void OnPointerExit(PointerEventData e)=>_hover=false;void Update(){if(visual==null)return;_amount=Mathf.Lerp(_amount,_hover?1:0,1-Mathf.Exp(-Time.unscaledDeltaTime*14));visual.localScale=Vector3.one*(1+_amount*.035f);}void OnDisable(){_hover=false;_amount=0;if(visual!=null)visual.localScale=Vector3.one;}}}
