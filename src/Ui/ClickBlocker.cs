using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UIScriptingForEWP.Ui
{
    /// <summary>
    /// Transparent Screen Space - Overlay UI Canvas covering given screen rects. A click on it
    /// stops at this GameObject (GraphicRaycaster on the same Canvas) and never passes to the
    /// game below. The canvas and its panes are kept once built; unused panes are only
    /// switched off.
    /// </summary>
    internal static class ClickBlocker
    {
        private static GameObject s_root;
        private static readonly List<RectTransform> s_panes = new List<RectTransform>();

        /// <summary>
        /// Each rect is in GUI coordinates with the top left as origin; pane i follows rect i. An
        /// empty or null list hides the whole canvas without destroying it.
        /// </summary>
        public static void Cover(IList<Rect> rects)
        {
            if (rects == null || rects.Count == 0)
            {
                if (s_root != null && s_root.activeSelf)
                {
                    s_root.SetActive(false);
                }

                return;
            }

            if (s_root == null)
            {
                Build();
            }

            if (!s_root.activeSelf)
            {
                s_root.SetActive(true);
            }

            // Panes only grow; surplus ones are switched off below so later frames reuse them
            // without allocating.
            while (s_panes.Count < rects.Count)
            {
                s_panes.Add(NewPane());
            }

            for (int i = 0; i < s_panes.Count; i++)
            {
                RectTransform panel = s_panes[i];
                bool used = i < rects.Count;
                // SetActive is called only on change to avoid dirtying the canvas every frame.
                if (panel.gameObject.activeSelf != used)
                {
                    panel.gameObject.SetActive(used);
                }

                if (used)
                {
                    Rect r = rects[i];

                    // GUI y runs downward and the pane origin is bottom left, so y is flipped:
                    // with a 1080 high screen, a rect at y 100 and 200 high lands at 1080 - 100 -
                    // 200 = 780.
                    panel.anchoredPosition = new Vector2(r.x, Screen.height - r.y - r.height);
                    panel.sizeDelta = new Vector2(r.width, r.height);
                }
            }
        }

        private static void Build()
        {
            s_root = new GameObject("EWPFD_ClickBlocker");
            // It survives scene loads so the blocker keeps working after the world reloads.
            UnityEngine.Object.DontDestroyOnLoad(s_root);
            Canvas canvas = s_root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The sorting order is near the top of the range so the panes sit above the game's own
            // canvases and catch the clicks first.
            canvas.sortingOrder = 32760;
            s_root.AddComponent<GraphicRaycaster>();
        }

        private static RectTransform NewPane()
        {
            GameObject pane = new GameObject("pane", typeof(RectTransform), typeof(Image));
            pane.transform.SetParent(s_root.transform, false);
            Image image = pane.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0f); // invisible, still raycast-targeted
            image.raycastTarget = true;
            RectTransform rt = (RectTransform)pane.transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero; // bottom-left origin; Cover flips the GUI y
            rt.pivot = Vector2.zero;
            return rt;
        }
    }
}
