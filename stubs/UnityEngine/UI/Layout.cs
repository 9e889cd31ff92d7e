// Stand-in for Unity's uGUI layout components: settings only, no layout engine.
namespace UnityEngine.UI
{
    /// <summary>
    /// Children are never positioned or sized by these groups here, whereas Unity's layout groups
    /// arrange them from these settings.
    /// </summary>
    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount }
        public Vector2 cellSize = new Vector2(100, 100), spacing;
        public Constraint constraint = Constraint.Flexible;
        public int constraintCount = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1;
    }

    [RequireComponent(typeof(RectTransform)), DisallowMultipleComponent]
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize = 2 }
        public FitMode horizontalFit = FitMode.Unconstrained, verticalFit = FitMode.Unconstrained;
    }

    public static class LayoutRebuilder
    {
        /// <summary>No layout engine in the stand-in: nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
