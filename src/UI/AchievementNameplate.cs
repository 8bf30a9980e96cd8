/*
 * Draws a player nameplate: the name, plus a title, badge, wings and underline when the catalog
 * gives the achievement a prestige above zero. Present loads the AchievementCatalog from Resources
 * on first use, then skips all work when its inputs match the previous call. Otherwise it sizes
 * the plate to the wider of the two texts and places the decorations around that width.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SelroFen.Progression;
using SelroFen.Localization;

namespace SelroFen.UI
{
    public sealed class AchievementNameplate : MonoBehaviour
    {
        public TMP_Text playerName;
        public TMP_Text title;
        public Image badge;
        public Image leftWing;
        public Image rightWing;
        public Image underline;
        private AchievementCatalog _catalog;
        private string _key;

        /// <summary>
        /// Maps prestige ranks 1 to 5 to fixed colours; any other rank, including 0 for an
        /// achievement missing from the catalog, gets white.
        /// </summary>
        public static Color Tint(int rank)
        {
            switch (rank)
            {
                case 1: return new Color(0.86f, 0.67f, 0.42f);
                case 2: return new Color(0.65f, 0.87f, 1f);
                case 3: return new Color(1f, 0.79f, 0.30f);
                case 4: return new Color(0.8f, 0.56f, 1f);
                case 5: return new Color(0.3f, 1f, 0.94f);
                default: return Color.white;
            }
        }

        public void Present(string username, string achievement, bool selected = false)
        {
            if (_catalog is null) _catalog = Resources.Load<AchievementCatalog>("Progression/AchievementCatalog");
            // The key includes the value LocalizationService.Select returns, so a change in that
            // value redraws the plate even when name, achievement and selection are the same.
            string key = username+"|"+achievement+"|"+LocalizationService.Select("es","en")+"|"+selected;
            if (key == _key) return; _key = key;
            var def = _catalog?.Find(achievement); bool prestige = def != null && def.prestige > 0;
            // Rich text is off, so tags typed into a username show as literal characters.
            playerName.richText=false; playerName.text=username; playerName.color= selected ? new Color(1f,.86f,.45f) : Color.white;
            title.text = prestige ? def.Title : "";
            title.color = Tint(def != null ? def.prestige : 0);
            // Example: a name 200 wide and a title 100 wide give 224, which lies inside the 144 to
            // 360 clamp; an empty name and title give 24, raised to 144.
            float width = Mathf.Clamp(Mathf.Max(playerName.GetPreferredValues(username).x, title.GetPreferredValues(title.text).x) + 24f, 144f, 360f);
            ((RectTransform)transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            playerName.rectTransform.sizeDelta = new Vector2(width,28); title.rectTransform.sizeDelta = new Vector2(width,24);
            // Badge and underline need prestige 1 or more; the wings need prestige 2 or more.
            badge.enabled = prestige; leftWing.enabled = rightWing.enabled = prestige && def.prestige >= 2; underline.enabled = prestige;
            badge.sprite = _catalog?.badge; leftWing.sprite = _catalog?.wingLeft; rightWing.sprite = _catalog?.wingRight; badge.color=Color.white; leftWing.color=rightWing.color=underline.color=Tint(def != null ? def.prestige : 0); badge.rectTransform.anchoredPosition=new Vector2(-width*.5f-18,15); leftWing.rectTransform.anchoredPosition=new Vector2(-width*.5f-16,-5); rightWing.rectTransform.anchoredPosition=new Vector2(width*.5f+16,-5); underline.rectTransform.sizeDelta=new Vector2(width*.65f,2);
        }
    }
}
