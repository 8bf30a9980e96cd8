using SelroFen.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SelroFen.Host
{
    /// <summary>
    /// Places into the tutorial scene (TutorialCoordinator.SceneName) what its scene file holds:
    /// a canvas with the guide, a TutorialSceneView showing the shipped TutorialCatalog four
    /// chapters a page and two cards a chapter. The stand-in loads scenes empty; this fills the
    /// tutorial scene each time it loads.
    /// </summary>
    public static class TutorialScene
    {
        /// <summary>Where the guide's chapters are, under Resources.</summary>
        public const string CatalogPath = "Tutorial/TutorialCatalog";

        /// <summary>
        /// Fills the tutorial scene when it loads from now on. Safe to call again: the handler
        /// is never added twice.
        /// </summary>
        public static void Install()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name == TutorialCoordinator.SceneName)
                Fill(scene);
        }

        /// <summary>The scene's canvas with the guide view, moved into the scene and woken there.</summary>
        public static void Fill(Scene scene)
        {
            GameObject canvas = new GameObject("TutorialCanvas", typeof(RectTransform));
            canvas.SetActive(false);
            canvas.AddComponent<Canvas>();
            HudViews.Build<TutorialSceneView>(canvas.transform, view =>
            {
                SerializedFields.Set(view, "catalog", Resources.Load<TutorialCatalog>(CatalogPath));
                HudViews.Keep(view, "chapters", 4);
                HudViews.Keep(view, "chapterLabels", 4);
                HudViews.Keep(view, "cards", 2);
                HudViews.Keep(view, "cardLabels", 2);
                HudViews.Keep(view, "cardIcons", 2);
            });
            SceneManager.MoveGameObjectToScene(canvas, scene);
            canvas.SetActive(true);
        }
    }
}
