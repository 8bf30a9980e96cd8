/*
 * Holds the data for tutorial content: a catalog asset with a guide sprite and an ordered list of
 * chapters, each chapter with its own cards. All text is stored as Spanish and English pairs.
 */
using System;
using SelroFen.Localization;
using UnityEngine;

namespace SelroFen.UI
{
    [Serializable]
    public sealed class TutorialCopy
    {
        [TextArea] public string spanish;
        [TextArea] public string english;
        /// <summary>
        /// The language is chosen on each read, so the text follows the current language setting.
        /// </summary>
        public string Text => LocalizationService.Select(spanish, english);
        public TutorialCopy(string es, string en){spanish=es;english=en;}
    }

    [Serializable]
    public sealed class TutorialCard
    {
        public TutorialCopy title;
        public TutorialCopy body;
        public string control;
        public Sprite icon;
        public Color iconTint = Color.white;
    }

    [Serializable]
    public sealed class TutorialChapter
    {
        public TutorialCopy title;
        public TutorialCopy summary;
        public Sprite banner;
        public TutorialCard[] cards;
    }

    [CreateAssetMenu(menuName = "Feralis/UI/Tutorial Catalog")]
    public sealed class TutorialCatalog : ScriptableObject
    {
        public Sprite guide;
        public TutorialChapter[] chapters = Array.Empty<TutorialChapter>();
    }
}
