// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro, UnityEngine.Rendering): UI data components; nothing is laid out or drawn; not the real engine.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public Color color = new Color(1f, 1f, 1f);
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
        public float fontSize = 36f;
    }
}

// src names this namespace in a using directive only.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
