/*
 * Draws one puzzle challenge (echo, intruder, census, treasure or beacons) from its definition and
 * a ChallengeSnapshot, and reports taps back through the Choose callback. Render picks the prompt
 * and feedback text, places tile cells in a grid from the snapshot's Visible ids, and places
 * choice buttons in a row from PuzzleChoices. PuzzleCellView draws each cell, gives it a short
 * scale pulse whenever its key changes, and enlarges it slightly on hover. Tiles and choice
 * buttons both report their own zero-based index, so the receiver of Choose has to know which row
 * is active.
 */
using System;
using System.Linq;
using SelroFen.Challenges;
using SelroFen.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SelroFen.UI
{
	public sealed class PuzzleBoardView : MonoBehaviour
	{
		public PuzzleCellView[] tiles, choices;
		public TMP_Text prompt, feedback;
		public Image target;
		public Sprite hidden, beacon, treasure;
		/// <summary>
		/// Receives the index of the tapped tile or choice; while it is null, taps do nothing.
		/// </summary>
		public Action<int> Choose;
		void Awake()
		{
			// The loop index is copied into cell so each closure keeps its own value; capturing i
			// directly would make every button report the final loop value.
			for (int i=0;i<tiles.Length;i++)
			{ int cell=i; tiles[i].button.onClick.AddListener(()=>Choose?.Invoke(cell)); }
			for (int i=0;i<choices.Length;i++)
			{ int cell=i; choices[i].button.onClick.AddListener(()=>Choose?.Invoke(cell)); }
		}
		static string L(string es,string en)=>LocalizationService.Select(es,en);
		public void Render(PuzzleChallengeDefinition definition, ChallengeSnapshot state, bool enabledInput)
		{
			// Returns null when no species in the definition has the given id.
			Sprite Portrait(int id)=>definition.species.FirstOrDefault(x=>x.id==id)?.portraitSprite;
			bool echo=definition.kind==PuzzleKind.Echo,census=definition.kind==PuzzleKind.Census,treasure=definition.kind==PuzzleKind.Treasure,beacons=definition.kind==PuzzleKind.Beacons;
			// Input is accepted only while the snapshot is Playing, so Revealing or finished
			// states lock every cell regardless of enabledInput.
			bool input=enabledInput && state.Status==ChallengeStatus.Playing;
			// Null arrays become empty, so the loops below simply hide every tile and choice.
			int[] shown=state.Visible??Array.Empty<int>(), options=state.PuzzleChoices??Array.Empty<int>();
			target.gameObject.SetActive(census); target.sprite=Portrait(state.PuzzleTarget);
			// The echo prompt shows progress, for example "Repeat the order: 2/5" when
			// PuzzleProgress is 2 and five ids are shown; any kind not matched here falls through
			// to the beacon text.
			prompt.text=definition.kind==PuzzleKind.Echo?(state.Status==ChallengeStatus.Revealing?L("Observa el orden. Despues se ocultara.","Study the order. It will disappear."):L("Repite el orden: "+state.PuzzleProgress+"/"+shown.Length,"Repeat the order: "+state.PuzzleProgress+"/"+shown.Length)):definition.kind==PuzzleKind.Intruder?L("Encuentra al Feralis diferente.","Find the different Feralis."):definition.kind==PuzzleKind.Census?L("Cuantos Feralis como este puedes contar?","How many Feralis like this can you count?"):definition.kind==PuzzleKind.Treasure?L("Busca el tesoro. Cada numero es una pista.","Find the treasure. Each number is a clue."):L("Enciende los nueve faros.","Light all nine beacons.");
			// For treasure, PuzzleTarget is read as the last clue's step count rather than a
			// species id; PuzzleFeedback 2 is a miss, 1 is a hit, and any other value clears the
			// text.
			feedback.text=treasure?(state.PuzzleProgress==0?L("Elige una casilla para descubrir la primera pista.","Choose a tile to reveal the first clue."):L("Ultima pista: "+state.PuzzleTarget+" pasos hasta el tesoro.","Last clue: "+state.PuzzleTarget+" steps to the treasure.")):beacons?L("Cada toque cambia ese faro y sus vecinos en cruz.","Each tap toggles that beacon and its cross-shaped neighbors."):state.PuzzleFeedback==2?L("Casi! Respira y prueba el nuevo reto.","Almost! Take a breath and try the new puzzle."):state.PuzzleFeedback==1?L("Bien visto, Domador!","Well spotted, Tamer!"):string.Empty;
			feedback.color=state.PuzzleFeedback==2?new Color(1,.6f,.4f):new Color(.65f,.87f,1);
			for (int i=0;i<tiles.Length;i++)
			{ PuzzleCellView tile=tiles[i]; tile.gameObject.SetActive(i<shown.Length);
				// Beacons use a 3-column grid and other kinds use 4, centred on x=0. For beacons,
				// i=4 lands in column 1, row 1, giving x=(1-1)*190=0 and y=140-140=0; for echo,
				// i=5 gives x=(1-1.5)*178=-89 and y=120-110=10.
				if(i<shown.Length)
				{ int id=shown[i], columns=beacons?3:4; float x=(i%columns-(columns-1)*.5f)*(beacons?190f:178f), y=(beacons?140f:(echo?120f:155f))-(i/columns)*(beacons?140:110);
					((RectTransform)tile.transform).anchoredPosition=new Vector2(x,y);
					// Treasure id 0 is the found treasure and every other treasure id uses the
					// hidden sprite; outside treasure and beacons, id 0 also means hidden.
					Sprite cardSprite=treasure?(id==0?this.treasure:hidden):beacons?this.beacon:id==0?hidden:Portrait(id);
					// A negative treasure id is an unrevealed tile and shows no text, while a
					// positive id is a clue number; beacon id 1 is lit; echo tiles show their
					// 1-based order.
					string text=treasure?(id<0?string.Empty:id==0?L("TESORO","TREASURE"):id.ToString()):beacons?(id==1?L("LUZ","LIT"):L("APAGADO","UNLIT")):echo?(i+1).ToString():string.Empty;
					// Matched produces the gold highlight for lit beacons, the found treasure and
					// echo steps already repeated.
					bool matched=beacons?id==1:treasure?id==0:echo&&i<state.PuzzleProgress;
					// Tiles are clickable only for intruder, beacons and unrevealed treasure tiles
					// (id<0), since echo and census are answered through the choice buttons;
					// revealed clues render as numbers and unlit beacons are dimmed.
					tile.Render(id,cardSprite,text,matched,input&&!echo&&!census&&(!treasure||id<0),treasure&&id>0,beacons&&!matched);
				}
			}
			// Choices appear only for echo and census, in a row at y=-185 centred on zero: i=0
			// sits at x=-267 and i=3 at x=267. Census choices show the number with no portrait,
			// and echo choices show the species portrait.
			for(int i=0;i<choices.Length;i++)
			{ var button=choices[i]; button.gameObject.SetActive((echo||census)&&i<options.Length); if(button.gameObject.activeSelf){ ((RectTransform)button.transform).anchoredPosition=new Vector2((i-1.5f)*178f,-185); button.Render(options[i],census?null:Portrait(options[i]),census?options[i].ToString():string.Empty,false,input,census);} }
		}
	}
	public sealed class PuzzleCellView : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
	{
		public Button button; public Image portrait, back, border; public TMP_Text label; public RectTransform visual;
		/// <summary>
		/// _key starts at int.MinValue so the first Render always pulses; _pulse is the unscaled
		/// time at which the current pulse ends.
		/// </summary>
		bool _hover; int _key=int.MinValue; float _pulse;
		/// <summary>
		/// With numeric set, the label is centred and large and the portrait is hidden; otherwise
		/// the label is a caption below the portrait. The back image is always hidden.
		/// </summary>
		public void Render(int key,Sprite sprite,string text,bool lit,bool canClick, bool numeric=false, bool dim=false)
		{ button.interactable=canClick; portrait.sprite=sprite; portrait.enabled=sprite!=null && !numeric;
			portrait.color=dim?new Color(.3f,.4f,.5f):Color.white; back.enabled=false;
			label.enabled=!string.IsNullOrEmpty(text); label.text=text; label.rectTransform.anchoredPosition=numeric?Vector2.zero:new Vector2(0,-39);
			label.rectTransform.sizeDelta=numeric?new Vector2(150,65):new Vector2(130,30);
			label.fontSizeMin=numeric?32:16; label.fontSizeMax=numeric?40:22; label.fontSize=numeric?40:22;
			label.color=lit?new Color(1,.86f,.45f):new Color(.75f,.85f,.95f); border.color=lit?new Color(1,.78f,.3f):new Color(.18f,.65f,.88f);
			// The pulse restarts only when the key changes, so re-rendering the same id every
			// frame does not keep retriggering it.
			if(_key!=key)
			{ _pulse=Time.unscaledTime+.18f; _key=key; }
		}
		/// <summary>
		/// settle falls from 1 to 0 over 0.18s, adding up to 6% scale, and hover adds 3.5% only
		/// while the button is interactable; unscaled time keeps this animating while the game is
		/// paused.
		/// </summary>
		void Update()
		{ float settle=Mathf.Max(0,_pulse-Time.unscaledTime)/.18f, scale=1+settle*.06f+(_hover&&button.interactable?.035f:0); visual.localScale=Vector3.Lerp(visual.localScale,Vector3.one*scale,Time.unscaledDeltaTime*18); }
		public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e)=>_hover=true;
		public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)=>_hover=false;
		/// <summary>
		/// Clears hover and the key so a re-enabled cell is not stuck enlarged and pulses again on
		/// its next Render.
		/// </summary>
		void OnDisable(){ _hover=false; _key=int.MinValue; visual.localScale=Vector3.one; }
	}
}
