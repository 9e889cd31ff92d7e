/*
 * Shows a camera-facing player name and a temporary chat bubble as child TextMesh objects, each
 * with an offset dark shadow copy. Create adds the component and calls Build, so the text objects
 * exist before SetName or ShowBubble use them. Each LateUpdate turns the tag to the camera's
 * rotation, fades everything as the camera distance grows from 20 to 28 units, and clears the
 * bubble once its time is up, fading it over its last 0.8 seconds. SetSpeaking only stores the
 * tint, which appears at the next LateUpdate.
 */
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace WeedGame.Avatar
{
    /// <summary>
    /// Billboarded player name + transient world chat bubble.
    /// </summary>
    public class NameTag : MonoBehaviour
    {
        private const float MaxDistance = 28f;
        private TextMesh nameFront;
        private TextMesh nameShadow;
        private TextMesh bubbleFront;
        private TextMesh bubbleShadow;
        /// <summary>
        /// Time.time at which the current bubble is cleared.
        /// </summary>
        private float bubbleUntil;
        private Color baseNameColor = Color.white;
        private Camera cam;

        /// <summary>Factory: attaches a new tag child to the given parent at the given height.</summary>
        public static NameTag Create(Transform parent, float height)
        {
            var go = new GameObject("NameTag");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            var tag = go.AddComponent<NameTag>();
            tag.Build();
            return tag;
        }

        private TextMesh MakeText(string label, float size, Color color, Vector3 offset)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = offset;
            var tm = go.AddComponent<TextMesh>();
            tm.font = UI.UiFactory.Font;
            tm.fontSize = 64;
            tm.characterSize = size;
            tm.anchor = TextAnchor.LowerCenter;
            tm.alignment = TextAlignment.Center;
            tm.color = color;
            // Rich text is off, so tags in player-supplied names and chat are shown literally.
            tm.richText = false;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = UI.UiFactory.Font.material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return tm;
        }

        private void Build()
        {
            // The tag copies the camera's rotation, so local +Z points away from the camera and
            // the 0.004 z offset puts each shadow just behind its text.
            nameShadow = MakeText("NameShadow", 0.020f, new Color(0f, 0f, 0f, 0.7f), new Vector3(0.006f, -0.006f, 0.004f));
            nameFront = MakeText("Name", 0.020f, Color.white, Vector3.zero);
            bubbleShadow = MakeText("BubbleShadow", 0.016f, new Color(0f, 0f, 0f, 0.7f), new Vector3(0.005f, 0.270f, 0.004f));
            bubbleFront = MakeText("Bubble", 0.016f, new Color(1f, 0.97f, 0.75f), new Vector3(0f, 0.276f, 0f));
            bubbleShadow.text = string.Empty;
            bubbleFront.text = string.Empty;
        }

        /// <summary>Tints the name green while the player is speaking.</summary>
        public void SetSpeaking(bool speaking)
        {
            baseNameColor = speaking ? new Color(0.55f, 1f, 0.55f) : Color.white;
        }

        public void SetName(string text)
        {
            if (nameFront == null) return;
            nameFront.text = text;
            nameShadow.text = text;
        }

        /// <summary>Shows a speech bubble above the avatar; text wraps at about 26 characters per line.</summary>
        public void ShowBubble(string text, float seconds = 6f)
        {
            // The bubble stays until Time.time reaches bubbleUntil; a new call replaces the text
            // and restarts the timer.
            string wrapped = Wrap(text, 26);
            bubbleFront.text = wrapped;
            bubbleShadow.text = wrapped;
            bubbleUntil = Time.time + seconds;
        }

        public void SetVisible(bool visible) => gameObject.SetActive(visible);

        /// <summary>
        /// Greedy wrap on single spaces: a word moves to a new line when it would push the count
        /// past width. The separating space is not counted in the check, so a line can reach width
        /// + 1 characters, and a word longer than width stays whole on its own line.
        /// </summary>
        private static string Wrap(string text, int width)
        {
            var sb = new StringBuilder();
            int line = 0;
            foreach (string word in text.Split(' '))
            {
                if (line + word.Length > width && line > 0)
                {
                    sb.Append('\n');
                    line = 0;
                }
                else if (line > 0)
                {
                    sb.Append(' ');
                    line++;
                }
                sb.Append(word);
                line += word.Length;
            }
            return sb.ToString();
        }

        private void LateUpdate()
        {
            // The cached camera is replaced when it is destroyed or disabled, so the tag follows
            // whichever camera is currently tagged main.
            if (cam == null || !cam.isActiveAndEnabled) cam = Camera.main;
            if (cam == null) return;

            // billboard: match the camera's rotation so the text plane faces it
            transform.rotation = cam.transform.rotation;

            float dist = Vector3.Distance(cam.transform.position, transform.position);
            // Fully opaque within 20 units, fading linearly to invisible at 28; at 24 units fade
            // is 0.5.
            float fade = Mathf.Clamp01((MaxDistance - dist) / 8f);
            var c = baseNameColor;
            c.a = fade;
            nameFront.color = c;
            SetAlpha(nameShadow, 0.7f, fade);

            if (bubbleFront.text.Length > 0)
            {
                if (Time.time >= bubbleUntil)
                {
                    bubbleFront.text = string.Empty;
                    bubbleShadow.text = string.Empty;
                }
                else
                {
                    // The bubble fades only over its last 0.8 seconds, scaled by the distance
                    // fade; 0.4 seconds left at close range gives alpha 0.5.
                    float t = Mathf.Clamp01((bubbleUntil - Time.time) / 0.8f) * fade;
                    SetAlpha(bubbleFront, 1f, t);
                    SetAlpha(bubbleShadow, 0.7f, t);
                }
            }
        }

        /// <summary>
        /// Only alpha changes, so the shadow stays black and the text keeps its colour.
        /// </summary>
        private static void SetAlpha(TextMesh tm, float baseAlpha, float mul)
        {
            var c = tm.color;
            c.a = baseAlpha * mul;
            tm.color = c;
        }
    }
}
