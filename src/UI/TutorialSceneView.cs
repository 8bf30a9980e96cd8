/*
 * Drives the tutorial scene's reader: a paged list of chapter buttons, a fixed row of card buttons
 * for the current chapter, a detail area for the selected card, and a glove marker that glides to
 * that card. The selection methods and Advance change _chapter, _card and _chapterPage and then
 * call Refresh, which redraws everything from the catalog. Update only animates the fade-in and
 * the glove. Closing and finishing go through TutorialCoordinator, which unloads the scene.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SelroFen.Audio;
using SelroFen.Localization;
using SelroFen.Networking;

namespace SelroFen.UI
{
    // Muestra los capítulos y lleva un guante guía de tarjeta en tarjeta.
    public sealed class TutorialSceneView : MonoBehaviour
    {
        [SerializeField] private TutorialCatalog catalog;
        [SerializeField] private TMP_Text title, summary, detailTitle, detailBody, control, progress, nextLabel, footer, readingNote;
        [SerializeField] private Image banner, detailIcon;
        [SerializeField] private Button[] chapters, cards;
        [SerializeField] private TMP_Text[] chapterLabels, cardLabels;
        [SerializeField] private Image[] cardIcons;
        [SerializeField] private Button previous, next, close, chapterPrevious, chapterNext;
        [SerializeField] private TMP_Text chapterPage;
        int _chapterPage;
        [SerializeField] private RectTransform glove;
        [SerializeField] private CanvasGroup entrance;

        int _chapter, _card;
        float _openedAt;
        Vector2 _gloveOffset, _glovePosition;

        void Awake()
        {
            if (Application.isBatchMode) { gameObject.SetActive(false); return; }
            // Copying index into selected gives each listener its own value; chapter buttons map
            // to absolute chapters through the page, so with 4 buttons, button 2 on page 1 selects
            // chapter 6.
            for (int index = 0; index < chapters.Length; index++) { int selected = index; chapters[index].onClick.AddListener(() => SelectChapter(_chapterPage * chapters.Length + selected)); }
            for (int index = 0; index < cards.Length; index++) { int selected = index; cards[index].onClick.AddListener(() => SelectCard(selected)); }
            // Back steps to the previous card, or, on a chapter's first card, to the first card of
            // the previous chapter, since SelectChapter resets the card to 0.
            previous.onClick.AddListener(() => { if (_card > 0) SelectCard(_card - 1); else SelectChapter(_chapter - 1); });
            if (chapterPrevious != null) chapterPrevious.onClick.AddListener(() => ChangeChapterPage(-1));
            if (chapterNext != null) chapterNext.onClick.AddListener(() => ChangeChapterPage(1));
            next.onClick.AddListener(Advance);
            close.onClick.AddListener(() => TutorialCoordinator.Instance?.Close());
            _glovePosition = glove.anchoredPosition;
            // The glove's offset from the first card is kept and later applied to whichever card
            // is selected, so it sits at the same relative spot on each.
            _gloveOffset = _glovePosition - cards[0].transform.GetComponent<RectTransform>().anchoredPosition;
            // The fade-in in Update counts from this moment.
            _openedAt = Time.unscaledTime;
            LocalizationService.LanguageChanged += Refresh;
            Refresh();
        }

        /// <summary>
        /// The step sound plays only when the requested index differs from the current one, checked
        /// before clamping; the card resets to 0 and the page jumps to the one holding the chapter.
        /// </summary>
        public void SelectChapter(int index) { if (index != _chapter) FeralisAudioService.Play("UI_TutorialStep"); _chapter = Mathf.Clamp(index, 0, catalog.chapters.Length - 1); _card = 0; _chapterPage = _chapter / chapters.Length; Refresh(); }
        public void SelectCard(int index) { _card = Mathf.Clamp(index, 0, catalog.chapters[_chapter].cards.Length - 1); Refresh(); }
        /// <summary>
        /// The last page is (chapters - 1) / buttons in integer division: 10 chapters over 4
        /// buttons give pages 0 to 2.
        /// </summary>
        void ChangeChapterPage(int step) { _chapterPage = Mathf.Clamp(_chapterPage + step, 0, (catalog.chapters.Length - 1) / chapters.Length); Refresh(); }
        public void PreviewChapter(int chapter, int card = 0)
        {
            // The chapter is set first because SelectChapter resets the card, and the card clamp
            // uses that chapter's card count.
            SelectChapter(chapter);
            SelectCard(card);
        }

        void Advance()
        {
            // Moves through the cards, then to the next chapter's first card, and after the last
            // card of the last chapter closes the tutorial.
            if (_card < catalog.chapters[_chapter].cards.Length - 1) { SelectCard(_card + 1); return; }
            if (_chapter == catalog.chapters.Length - 1) { TutorialCoordinator.Instance?.Close(); return; }
            SelectChapter(_chapter + 1);
        }

        void Refresh()
        {
            // Nothing is drawn for a missing or empty catalog.
            if (catalog == null || catalog.chapters.Length == 0) return;
            var chapter = catalog.chapters[_chapter]; var card = chapter.cards[_card];
            title.text = chapter.title.Text; summary.text = chapter.summary.Text; banner.sprite = chapter.banner;
            detailTitle.text = card.title.Text; detailBody.text = card.body.Text; detailIcon.sprite = card.icon; detailIcon.enabled = card.icon != null; detailIcon.color = card.iconTint; control.text = card.control;
            // Two-digit padding: chapter 3 of 12 reads 03 / 12.
            progress.text = $"{_chapter + 1:00} / {catalog.chapters.Length:00}";
            previous.interactable = _chapter > 0 || _card > 0;
            // On the final card of the final chapter the next button reads as finishing, matching
            // Advance closing the tutorial there.
            bool last = _chapter == catalog.chapters.Length - 1 && _card == chapter.cards.Length - 1;
            nextLabel.text = LocalizationService.Select(last ? "Terminar guia" : "Siguiente", last ? "Finish guide" : "Next");
            footer.text = LocalizationService.Select("Selecciona una tarjeta para descubrir mas.  |  ESC: volver", "Select a card to learn more.  |  ESC: back");
            if (LocalGameSession.Instance != null && LocalGameSession.Instance.State == LocalGameState.Playing) readingNote.text = LocalizationService.Select("Tu partida sigue activa.\nBusca un lugar seguro para leer.", "Your world keeps running.\nFind a safe place to read.");
            else readingNote.text = LocalizationService.Select("A tu ritmo.\nVuelve a cualquier tema cuando lo necesites.", "At your own pace.\nReturn to any topic whenever you need it.");
            // Buttons past the last chapter are hidden on the final page; the selected chapter is
            // highlighted only while its page is shown.
            for (int index = 0; index < chapters.Length; index++) { int absolute = _chapterPage * chapters.Length + index; chapters[index].gameObject.SetActive(absolute < catalog.chapters.Length); if (absolute < catalog.chapters.Length) { chapterLabels[index].text = $"{absolute + 1:00}   {catalog.chapters[absolute].title.Text}"; chapters[index].image.color = absolute == _chapter ? new Color(.04F, .5F, .8F) : new Color(.025F, .1F, .17F); } }
            if (chapterPage != null) chapterPage.text = $"{_chapterPage + 1} / {(catalog.chapters.Length - 1) / chapters.Length + 1}";
            if (chapterPrevious != null) chapterPrevious.interactable = _chapterPage > 0;
            // A next page exists while chapters remain after this page: page 1 with 4 buttons and
            // 10 chapters gives 8 < 10.
            if (chapterNext != null) chapterNext.interactable = (_chapterPage + 1) * chapters.Length < catalog.chapters.Length;
            // Every card button is filled from the current chapter, and the selected card gets the
            // lighter highlight.
            for (int index = 0; index < cards.Length; index++) { var item = chapter.cards[index]; cardLabels[index].text = item.title.Text; cardIcons[index].sprite = item.icon; cardIcons[index].color = item.iconTint; cards[index].image.color = index == _card ? new Color(.06F, .43F, .65F) : new Color(.025F, .13F, .22F); }
        }

        void Update()
        {
            float time = Time.unscaledTime;
            // Fades in over 0.25 s of unscaled time counted from Awake.
            entrance.alpha = Mathf.Clamp01((time - _openedAt) / 0.25F);
            Vector2 target = cards[_card].transform.GetComponent<RectTransform>().anchoredPosition + _gloveOffset;
            // Frame-rate independent smoothing: at 60 fps each frame covers about 18% of the
            // remaining distance to the selected card.
            _glovePosition = Vector2.Lerp(_glovePosition, target, 1F - Mathf.Exp(-12F * Time.unscaledDeltaTime));
            // Adds a vertical bob of up to 7 units and a tilt of up to 3 degrees on top of the
            // smoothed position.
            glove.anchoredPosition = _glovePosition + new Vector2(0F, Mathf.Sin(time * 3F) * 7F);
            glove.localRotation = Quaternion.Euler(0F, 0F, Mathf.Sin(time * 2F) * 3F);
        }

        void OnDestroy() { LocalizationService.LanguageChanged -= Refresh; }
    }
}
