/*
 * Translates plain TextMeshPro labels that have no LocalizedText. A single persistent instance,
 * created before the first scene loads, scans every label after each scene load. It binds each
 * label whose current text matches a table entry to that entry's key, and rewrites those labels
 * from their keys whenever the language changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelroFen.Localization
{
    [DefaultExecutionOrder(-1000)]
    public sealed class SceneTextLocalizer : MonoBehaviour
    {
        /// <summary>
        /// Skipped in batch mode or when an instance already exists; DontDestroyOnLoad keeps the
        /// one localizer across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (Application.isBatchMode || FindAnyObjectByType<SceneTextLocalizer>() != null)
            {
                return;
            }

            var host = new GameObject(nameof(SceneTextLocalizer));
            DontDestroyOnLoad(host);
            host.AddComponent<SceneTextLocalizer>();
        }

        private readonly Dictionary<TMP_Text, string> _boundTexts = new Dictionary<TMP_Text, string>();

        private void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            LocalizationService.LanguageChanged += Refresh;
        }

        private void Start()
        {
            Rebind();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            LocalizationService.LanguageChanged -= Refresh;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Rebind();
        }

        /// <summary>
        /// Bindings are rebuilt from scratch on each load. Matching accepts either language, so
        /// labels that were already translated bind again correctly.
        /// </summary>
        private void Rebind()
        {
            _boundTexts.Clear();
            foreach (var label in FindObjectsByType<TMP_Text>(FindObjectsInactive.Include))
            {
                if (UiTextPresentation.IsEditableText(label))
                {
                    continue;
                }

                if (label.GetComponent<UiTextPresentation>() == null)
                {
                    label.gameObject.AddComponent<UiTextPresentation>();
                }

                if (label.GetComponent<LocalizedText>() != null)
                {
                    continue;
                }

                if (LocalizationService.TryFindKeyForDisplayedText(label.text, out var key))
                {
                    _boundTexts[label] = key;
                }
            }

            Refresh();
        }

        private void Refresh()
        {
            foreach (var pair in _boundTexts)
            {
                // Destroyed labels compare equal to null through Unity's operator, so stale
                // bindings are skipped.
                if (pair.Key != null)
                {
                    pair.Key.text = LocalizationService.Get(pair.Value);
                }
            }
        }
    }
}
