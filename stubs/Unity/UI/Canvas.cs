// Stand-in for the Unity engine: Canvas, CanvasGroup and CanvasRenderer, which hold what is set and draw nothing.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public int sortingOrder;

        // The top-most canvas above this one (this canvas when none is above it).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Transform parent = transform.parent;
                while (parent != null)
                {
                    Canvas above = parent.GetComponent<Canvas>();
                    if (above != null) root = above;
                    parent = parent.parent;
                }
                return root;
            }
        }

        // Nothing is drawn, so there is nothing to bring up to date.
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;

        public void SetAlpha(float alpha) { _alpha = alpha; }
    }
}
