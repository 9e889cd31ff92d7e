// Stand-in for Unity's Canvas, CanvasGroup, CanvasScaler, GraphicRaycaster and RectOffset: state only, headless.
namespace UnityEngine
{
    /// <summary>
    /// Only the overlay mode exists here; Unity's RenderMode also has ScreenSpaceCamera and
    /// WorldSpace.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    [System.Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas)), DisallowMultipleComponent]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour { }
}
