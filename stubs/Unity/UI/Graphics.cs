// Stand-in for the Unity engine: the UI graphics (Graphic, MaskableGraphic, Image, RawImage, RectMask2D), which hold what is set and draw nothing.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private CanvasRenderer _canvasRenderer;

        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        // The nearest canvas at or above this object.
        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null) _canvasRenderer = GetComponent<CanvasRenderer>();
                if (_canvasRenderer == null) _canvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                return _canvasRenderer;
            }
        }

        // Nothing is drawn, so nothing needs rebuilding.
        public virtual void SetAllDirty() { }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        [SerializeField] private float _fillAmount = 1f;

        public Sprite sprite;
        public Type type = Type.Simple;
        public bool preserveAspect;

        public float fillAmount
        {
            get { return _fillAmount; }
            set { _fillAmount = Mathf.Clamp01(value); }
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class RectMask2D : UIBehaviour { }
}
