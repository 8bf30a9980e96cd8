/*
 * Animates the respawn panel in each time it is enabled and shows the active Feralis's portrait
 * and name. OnEnable restarts a 0.3s fade and scale-up, moves the panel last among its siblings so
 * it draws over them, and subscribes to roster and language changes. OnDisable removes those
 * subscriptions so a hidden panel is not refreshed.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using SelroFen.Feralis;
using SelroFen.Localization;
using SelroFen.Progression;
namespace SelroFen.UI
{
	public sealed class RespawnPanelPresentation:MonoBehaviour
	{
		[SerializeField]RectTransform card;
		[SerializeField]CanvasGroup fade;
		[SerializeField]Image portrait;
		[SerializeField]TMP_Text companionName;
		[SerializeField]Sprite fallbackPortrait;
		float _elapsed;
		const float Duration=.30f;

		void OnEnable()
		{
			if(Application.isBatchMode)return;
			_elapsed=0f; fade.alpha=0f; card.localScale=Vector3.one*.96f; transform.SetAsLastSibling();
			FeralisRosterState.Changed+=Refresh;
			LocalizationService.LanguageChanged+=Refresh;
			Refresh();
		}
		void OnDisable(){FeralisRosterState.Changed-=Refresh;LocalizationService.LanguageChanged-=Refresh;}

		void Update()
		{
			if(Application.isBatchMode||_elapsed>=Duration)return;
			_elapsed=Mathf.Min(Duration,_elapsed+Time.unscaledDeltaTime);
			// This is a cubic ease-out: at 0.15s, t is 1-0.5^3=0.875, so most of the fade happens
			// early.
			float t=1f-Mathf.Pow(1f-_elapsed/Duration,3f);
			fade.alpha=t;card.localScale=Vector3.one*Mathf.Lerp(.96f,1f,t);
		}

		void Refresh()
		{
			var members=FeralisRosterState.Members;
			// The defaults are set first, so an empty roster or a missing catalog entry shows the
			// fallback portrait and the name "Feralis".
			portrait.sprite=fallbackPortrait;
			companionName.text="Feralis";
			if(members.Length==0)return;
			int i=Mathf.Clamp(FeralisRosterState.ActiveIndex,0,members.Length-1);
			var member=members[i];
			// A null catalog or definition leaves the fallback portrait in place.
			var definition=FeralisCatalog.LoadDefault()?.LoadById(member.DefinitionId);
			if(definition!=null && definition.portraitSprite!=null) portrait.sprite=definition.portraitSprite;
			// A blank nickname keeps the default name.
			if(!string.IsNullOrWhiteSpace(member.Nickname)) companionName.text=member.Nickname;
		}
	}
}
