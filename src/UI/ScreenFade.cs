/*
 * Fades the screen to black, runs a callback under full black, then fades back, one transition at
 * a time. It lazily creates a persistent object with a top overlay canvas and a full-screen black
 * image. A coroutine raises the image's alpha to 1 over fadeSeconds, runs the callback, waits two
 * frames, and lowers the alpha back to 0. Transition ignores calls made while a fade is running,
 * so their callbacks are dropped, not queued.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace WeedGame.UI
{
    /// <summary>
    /// One-shot black fade: fade to black, run the swap under full black,
    /// fade back in.
    /// </summary>
    public class ScreenFade : MonoBehaviour
    {
        static ScreenFade instance;
        Image cover;
        /// <summary>
        /// Stays set for the whole coroutine, including the callback and the settle frames.
        /// </summary>
        bool running;

        /// <summary>True while a fade is being carried out.</summary>
        public static bool IsRunning => instance != null && instance.running;

        /// <summary>
        /// Creates the persistent fader on first use.
        /// </summary>
        static ScreenFade Instance
        {
            get
            {
                if (instance != null)
                    return instance;
                instance = new GameObject("ScreenFade").AddComponent<ScreenFade>();
                DontDestroyOnLoad(instance.gameObject);
                return instance;
            }
        }

        /// <summary>Fades out, runs <paramref name="atBlack"/> under full black, fades in.</summary>
        public static void Transition(System.Action atBlack, float fadeSeconds = 0.22f)
        {
            var i = Instance;
            if (i.running)
                return;
            i.StartCoroutine(i.Run(atBlack, fadeSeconds));
        }

        /// <summary>
        /// Sorting order 500 draws the cover above overlay canvases with a lower order, and
        /// raycastTarget false keeps it from blocking input.
        /// </summary>
        void EnsureCover()
        {
            if (cover != null)
                return;
            var canvasGo = new GameObject("FadeCanvas");
            canvasGo.transform.SetParent(transform, false);
            var c = canvasGo.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 500;
            var imgGo = new GameObject("Cover", typeof(RectTransform), typeof(Image));
            imgGo.transform.SetParent(canvasGo.transform, false);
            var rt = (RectTransform)imgGo.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            cover = imgGo.GetComponent<Image>();
            cover.color = new Color(0f, 0f, 0f, 0f);
            cover.raycastTarget = false;
        }

        IEnumerator Run(System.Action atBlack, float seconds)
        {
            running = true;
            EnsureCover();
            float t = 0f;
            // With seconds at zero or below, the loop is skipped and the cover jumps straight to
            // black without a division.
            while (t < seconds)
            {
                cover.color = new Color(0f, 0f, 0f, t / seconds);
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            cover.color = Color.black;
            // A throwing callback is logged instead of ending the coroutine, so the fade-in still
            // runs and running is cleared; otherwise the screen would stay black and later
            // transitions would be ignored.
            try
            {
                atBlack?.Invoke();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
            yield return null;
            yield return null; // let the swap settle under the black
            t = 0f;
            while (t < seconds)
            {
                cover.color = new Color(0f, 0f, 0f, 1f - t / seconds);
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            // The loop exits before t reaches seconds, so full transparency is set explicitly.
            cover.color = new Color(0f, 0f, 0f, 0f);
            running = false;
        }
    }
}
