/*
 * Draws a rock-paper-scissors round from a snapshot: the choice buttons, both picks once revealed,
 * the round outcome and the rule text. Choose reports 0 for rock, 1 for paper and 2 for scissors.
 * Render tracks the snapshot's token and revision so the reveal animation restarts only for a
 * newly revealed state. Update then grows the two pick images from 10% to full size over 0.28s.
 */
using SelroFen.Challenges;
using SelroFen.Localization;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SelroFen.UI
{
	public sealed class RpsBoardView:MonoBehaviour
	{
		public MemoryCardView[] choices; public TMP_Text[] choiceLabels; public TMP_Text playerLabel,opponentLabel,outcome,rule;
		public Image playerChoice,opponentChoice; public Sprite hidden; public Action<int> Choose;
		/// <summary>
		/// _revealAt starts far in the past so the pick images are at full scale before any reveal.
		/// </summary>
		string _token; int _revision=-1; float _revealAt=-10f;
		void Awake(){ for(int i=0;i<choices.Length;i++){int choice=i;choices[i].button.onClick.AddListener(()=>Choose?.Invoke(choice));} }
		/// <summary>
		/// Any value other than 0 or 1 is labelled Scissors.
		/// </summary>
		public static string Label(int choice)=>choice==0?LocalizationService.Select("Piedra","Rock"):choice==1?LocalizationService.Select("Papel","Paper"):LocalizationService.Select("Tijeras","Scissors");
		public void Render(RpsChallengeDefinition definition,ChallengeSnapshot snapshot,bool available)
		{
			// A state counts as revealed only with exactly two entries and a non-negative player
			// pick; Visible[0] is the player and Visible[1] the opponent.
			bool revealed=snapshot.Visible!=null && snapshot.Visible.Length==2 && snapshot.Visible[0]>=0;
			int player=revealed?snapshot.Visible[0]:-1, opponent=revealed?snapshot.Visible[1]:-1;
			// The reveal restarts only when the token or revision differs and the state is
			// revealed, so rendering the same snapshot again does not replay it.
			if((_token!=snapshot.Token||_revision!=snapshot.Revision)&&revealed)_revealAt=Time.unscaledTime;
			_token=snapshot.Token; _revision=snapshot.Revision;
			playerChoice.sprite=revealed?definition.Icon(player):hidden; opponentChoice.sprite=revealed?definition.Icon(opponent):hidden;
			playerLabel.text=LocalizationService.Select("TU ELECCION","YOUR CHOICE"); opponentLabel.text=LocalizationService.Select("EL GUARDIAN","THE KEEPER");
			bool playable=snapshot.Status==ChallengeStatus.Playing;
			// Each button's key is i+1, and the player's revealed pick is highlighted.
			for(int i=0;i<choices.Length;i++) { choices[i].Render(i+1,definition.Icon(i),revealed&&i==player,available&&playable,false); choiceLabels[i].text=Label(i); }
			// A positive result means the player won the round, zero is a draw and a negative
			// value is the keeper's point.
			int result=revealed?RpsChallengeSession.Compare(player,opponent):0;
			outcome.text=!revealed?LocalizationService.Select("Elige tu jugada","Choose your move"):result==0?LocalizationService.Select("EMPATE","DRAW"):result>0?LocalizationService.Select("GANAS LA RONDA","YOU WIN THE ROUND"):LocalizationService.Select("PUNTO PARA EL GUARDIAN","POINT TO THE KEEPER");
			outcome.color=!revealed||result==0?new Color(.3f,.85f,1f):result>0?new Color(1f,.8f,.3f):new Color(1f,.5f,.4f);
			rule.text=revealed?Label(player)+" / "+Label(opponent):LocalizationService.Select("Piedra vence a tijeras. Tijeras vence a papel. Papel vence a piedra.","Rock beats scissors. Scissors beats paper. Paper beats rock.");
		}
		/// <summary>
		/// This is a cubic ease-out: at 0.14s, t=0.5 and e=0.875, so the scale is about 0.89.
		/// </summary>
		void Update(){float t=Mathf.Clamp01((Time.unscaledTime-_revealAt)/.28f),e=1-Mathf.Pow(1-t,3);playerChoice.rectTransform.localScale=opponentChoice.rectTransform.localScale=Vector3.one*Mathf.Lerp(.1f,1,e);}
		/// <summary>
		/// Clearing the token and revision makes the next enable treat the first revealed snapshot
		/// as new.
		/// </summary>
		void OnDisable(){_revision=-1;_token=null;_revealAt=-10;}
	}
}
