/*
 * Opens a top-down island map with the M key or through OpenMap. The first open renders the area
 * once from an overhead orthographic camera into a texture and builds the UI around it, with fixed
 * pins for landmarks and shuttle stops whose labels are placed to avoid overlap. After that only
 * the player arrow and the casino and dealer dots move, repositioned every frame while the map is
 * open. Opening and closing go through the UiFocus stack like other full-screen panels.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WeedGame.Audio;
using WeedGame.Casino;
using WeedGame.Dealer;
using WeedGame.Interaction;
using WeedGame.Player;
using WeedGame.World;

namespace WeedGame.UI
{
    /// <summary>[M] opens a top-down map: rendered from above through the same
    /// pipeline, with a player arrow and landmark pins.
    /// Built lazily, needs no scene changes.</summary>
    public class MapUI : MonoBehaviour
    {
        /// <summary>
        /// Half the side of the square world area the map shows, in world units; used both as the
        /// orthographic size and by ToMap, so the picture and the pins line up.
        /// </summary>
        const float Half = 170f;
        /// <summary>
        /// World x and z of the map's centre; the y component holds world z.
        /// </summary>
        static readonly Vector2 Center = new Vector2(25, 60);

        GameObject root;
        RenderTexture map;
        RectTransform mapRect;
        RectTransform playerArrow;
        RectTransform dealerDot;
        RectTransform casinoDot;
        bool open;
        /// <summary>
        /// Set in Awake so the static OpenMap can reach the bootstrapped object.
        /// </summary>
        static MapUI instance;

        /// <summary>
        /// Runs after the first scene loads and creates one persistent MapUI unless the scene
        /// already has one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<MapUI>() != null) return;
            DontDestroyOnLoad(new GameObject("MapUI").AddComponent<MapUI>().gameObject);
        }

        void Awake() => instance = this;

        /// <summary>
        /// Entry point for other code, with the same guards as the M key; does nothing before Awake
        /// has run or while the map is already open.
        /// </summary>
        public static void OpenMap()
        {
            if (instance != null && !instance.open && PlayerInteractor.Local != null && !UiFocus.IsOpen)
                instance.Open();
        }

        void Update()
        {
            // Without a local player the map is forced shut and the M key is ignored.
            if (PlayerInteractor.Local == null) { if (open) Close(); return; }
            var kb = Keyboard.current;
            if (kb != null && kb.mKey.wasPressedThisFrame)
            {
                // M always closes an open map, but opens it only when no other panel holds UI
                // focus.
                if (open) Close(); else if (!UiFocus.IsOpen) Open();
            }
            if (open) UpdateMarkers();
        }

        void OnDestroy()
        {
            if (map != null) map.Release();
        }

        void Open()
        {
            // Build runs only on the first open; root stays set afterwards, so later opens reuse
            // the same snapshot and pins.
            if (root == null) Build();
            open = true;
            root.SetActive(true);
            UiFocus.Push(this, Close);
            GameAudio.Play("click", 0.5f, 1f);
        }

        void Close()
        {
            // The guard lets both the M key and the focus stack call Close without a second Pop.
            if (!open) return;
            open = false;
            if (root != null) root.SetActive(false);
            UiFocus.Pop(this);
        }

        /// <summary>
        /// Maps world x,z to 0..1 across the square centred on Center with side 2*Half, e.g. x 25,
        /// z 60 gives (0.5, 0.5) and x -145 gives u 0; points outside the square fall outside 0..1.
        /// </summary>
        Vector2 ToMap(float x, float z) => new Vector2((x - (Center.x - Half)) / (2 * Half), (z - (Center.y - Half)) / (2 * Half));

        void RenderMap()
        {
            // A single snapshot: the camera below is destroyed after one render, so the texture
            // never updates and moving things are shown by UI markers instead.
            map = new RenderTexture(1024, 1024, 24, RenderTextureFormat.ARGB32) { name = "IslandMap" };
            var go = new GameObject("MapCamera");
            var cam = go.AddComponent<Camera>();
            cam.orthographic = true;
            // orthographicSize is half the view height, so the square texture covers 2*Half world
            // units each way, the same square ToMap uses.
            cam.orthographicSize = Half;
            cam.transform.position = new Vector3(Center.x, 320f, Center.y);
            // Pitched 90 degrees to look straight down, so texture up is world +z and right is
            // world +x, matching ToMap; from y 320 with far clip 800 the view reaches down to y
            // -480.
            cam.transform.rotation = Quaternion.Euler(90, 0, 0);
            cam.nearClipPlane = 1;
            cam.farClipPlane = 800;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.16f, 0.40f, 0.55f);
            cam.targetTexture = null; // output goes through the render request below
            cam.allowHDR = false;
            cam.allowMSAA = false;
            // Post-processing is off for this top-down camera, and fog is
            // switched off while it renders.
            var data = go.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            data.renderPostProcessing = false;
            data.renderShadows = true;
            var wasFog = RenderSettings.fog;
            RenderSettings.fog = false;
            var req = new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest { destination = map };
            // Prefer the pipeline's render request, which writes into map; otherwise fall back to
            // a direct camera render.
            if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(cam, req))
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam, req);
            else
                cam.Render();
            // The scene's fog setting is restored right after the one-shot render.
            RenderSettings.fog = wasFog;
            Destroy(go);
        }

        void Build()
        {
            // Rendered first so the texture exists when the RawImage below is given it.
            RenderMap();
            var rootRect = UiFactory.NewRect("MapUI", UiFactory.Overlay.transform);
            root = rootRect.gameObject;
            UiFactory.Stretch(rootRect);
            root.AddComponent<Image>().color = UiTheme.Scrim;

            var card = UiFactory.MakePanel(rootRect, "Card", UiFactory.PanelColor);
            UiFactory.Place(card.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(900, 980));

            var title = UiFactory.MakeLabel(card.transform, "Sunset Island  -  [M] close", 34, TextAnchor.MiddleCenter, UiFactory.AccentColor);
            UiFactory.Place(title.rectTransform, new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -8), new Vector2(860, 48));

            mapRect = UiFactory.NewRect("Map", card.transform);
            UiFactory.Place(mapRect, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 20), new Vector2(880, 880));
            mapRect.gameObject.AddComponent<RawImage>().texture = map;

            // Pin positions are read once here, so a landmark that later moves keeps its pin at
            // the old spot.
            foreach (var landmark in MapLandmark.All)
            {
                if (landmark.GetComponentInParent<CasinoBoat>(true) != null) continue; // the boat gets its own live dot
                var p = landmark.transform.position;
                AddLabel(landmark.Label, ToMap(p.x, p.z), landmark.Color, false);
            }
            foreach (var stop in BusStop.All)
            {
                var p = stop.transform.position;
                AddLabel("Shuttle: " + stop.StopName, ToMap(p.x, p.z), new Color(.5f, .8f, 1f), true);
            }

            // The live markers are created after all pins, so as later siblings they draw on top
            // of them.
            var dDealer = UiFactory.MakePanel(mapRect, "Dealer", new Color(.3f, 1f, .3f));
            dealerDot = dDealer.rectTransform;
            dealerDot.sizeDelta = new Vector2(18, 18);
            UiFactory.Place(UiFactory.MakeLabel(dealerDot, "Dealer", 20, TextAnchor.MiddleLeft, UiTheme.Teal).rectTransform,
                new Vector2(1, .5f), new Vector2(0, .5f), new Vector2(6, 0), new Vector2(120, 24));
            var dCasino = UiFactory.MakePanel(mapRect, "Casino", new Color(1, .45f, .5f));
            casinoDot = dCasino.rectTransform;
            casinoDot.sizeDelta = new Vector2(16, 16);
            UiFactory.Place(UiFactory.MakeLabel(casinoDot, "The Lucky Tide", 20, TextAnchor.MiddleLeft, new Color(1, .6f, .65f)).rectTransform,
                new Vector2(1, .5f), new Vector2(0, .5f), new Vector2(6, 0), new Vector2(200, 24));

            var arrow = UiFactory.MakePanel(mapRect, "You", new Color(1, .25f, .25f));
            playerArrow = arrow.rectTransform;
            playerArrow.sizeDelta = new Vector2(16, 26);
            UiFactory.Place(UiFactory.MakeLabel(playerArrow, "You", 22, TextAnchor.MiddleLeft, Color.white).rectTransform,
                new Vector2(1, .5f), new Vector2(0, .5f), new Vector2(8, 0), new Vector2(80, 26));

            // Built hidden; Open activates it.
            root.SetActive(false);
        }

        /// <summary>
        /// Map-pixel rectangles of labels already placed; each AddLabel scores its candidates
        /// against these, so landmarks, added first, get first pick of clean spots.
        /// </summary>
        readonly List<Rect> placedLabels = new List<Rect>();

        void AddLabel(string text, Vector2 uv, Color color, bool stop)
        {
            var dot = UiFactory.MakePanel(mapRect, "Dot", color).rectTransform;
            dot.anchorMin = dot.anchorMax = uv;
            dot.sizeDelta = stop ? new Vector2(12, 12) : new Vector2(8, 8);

            // Labels anchor at the dot and extend either way from it, so one
            // that reaches past the map edge spills outside the card. Try a few
            // placements and keep the one that overlaps least with what's
            // already down and stays on the map; a shuttle stop label without a
            // clean spot is dropped (its dot stays), a landmark label is placed
            // at the best spot found.
            int fontSize = stop ? 17 : 20;
            // Label size is estimated from character count, half a font size per character, e.g.
            // "Dock" at size 20 gives w = 4*20*0.5+6 = 46 and h = 24.
            Vector2 mapPx = uv * mapRect.sizeDelta;
            float w = text.Length * fontSize * 0.5f + 6f;
            float h = fontSize + 4f;
            (Vector2 offset, TextAnchor align)[] options =
            {
                (new Vector2(8 + w / 2f, 0), TextAnchor.MiddleLeft),
                (new Vector2(-8 - w / 2f, 0), TextAnchor.MiddleRight),
                (new Vector2(0, 6 + h / 2f), TextAnchor.MiddleCenter),
                (new Vector2(0, -6 - h / 2f), TextAnchor.MiddleCenter),
                (new Vector2(6 + w / 2f, 4 + h / 2f), TextAnchor.MiddleLeft),
                (new Vector2(6 + w / 2f, -4 - h / 2f), TextAnchor.MiddleLeft),
                (new Vector2(-6 - w / 2f, 4 + h / 2f), TextAnchor.MiddleRight),
                (new Vector2(-6 - w / 2f, -4 - h / 2f), TextAnchor.MiddleRight),
            };
            // Options are tried in preference order: right, left, above, below, then the four
            // diagonals; ties keep the earlier option since only a strictly lower cost replaces
            // best.
            int best = 0;
            float bestCost = float.MaxValue;
            for (int i = 0; i < options.Length; i++)
            {
                var centre = mapPx + options[i].offset;
                var r = new Rect(centre.x - w / 2f, centre.y - h / 2f, w, h);
                float cost = 0f;
                foreach (var o in placedLabels)
                {
                    float ox = Mathf.Min(r.xMax, o.xMax) - Mathf.Max(r.xMin, o.xMin);
                    float oy = Mathf.Min(r.yMax, o.yMax) - Mathf.Max(r.yMin, o.yMin);
                    // Cost adds the overlapping area with every placed label.
                    if (ox > 0 && oy > 0) cost += ox * oy;
                }
                // Leaving the map costs half the label's area, e.g. 46*24*0.5 = 552 for the label
                // above, so a small overlap can still beat going off the edge.
                if (r.xMin < 0 || r.xMax > mapRect.sizeDelta.x || r.yMin < 0 || r.yMax > mapRect.sizeDelta.y)
                    cost += w * h * 0.5f;
                if (cost < bestCost) { bestCost = cost; best = i; }
                // A zero-cost spot can't be beaten, so the search stops at the first one.
                if (cost <= 0) break;
            }
            if (stop && bestCost > 0) return;
            var placedAt = mapPx + options[best].offset;
            // Only kept labels are recorded, so a dropped stop label doesn't block later ones.
            placedLabels.Add(new Rect(placedAt.x - w / 2f, placedAt.y - h / 2f, w, h));

            var label = UiFactory.MakeLabel(dot, text, fontSize, options[best].align, color);
            // Overflow keeps text from being cut off when the width estimate is too small.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The label is a child of the dot, so the same offset used in scoring positions it
            // relative to the dot's centre.
            UiFactory.Place(label.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), options[best].offset, new Vector2(w, h));
            var sh = label.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, .9f);
            sh.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>
        /// Called every frame while open; reads live positions of the player, the casino boat and
        /// the dealer.
        /// </summary>
        void UpdateMarkers()
        {
            var p = PlayerInteractor.Local;
            if (p == null) return;
            var pos = p.transform.position;
            playerArrow.anchorMin = playerArrow.anchorMax = ToMap(pos.x, pos.z);
            // Map +y follows world +z, so the negated yaw turns the arrow with
            // the player's facing.
            playerArrow.localRotation = Quaternion.Euler(0, 0, -p.transform.eulerAngles.y);

            var boat = CasinoBoat.Instance;
            // The casino dot shows only while a boat exists and the schedule is open; otherwise it
            // is hidden rather than left at a stale spot.
            bool boatUp = boat != null && CasinoSchedule.IsOpen;
            casinoDot.gameObject.SetActive(boatUp);
            if (boatUp)
            {
                var b = boat.transform.position;
                casinoDot.anchorMin = casinoDot.anchorMax = ToMap(b.x, b.z);
            }

            var dealer = DealerNpc.Instance;
            // The dealer dot follows the same rule, shown only while the dealer exists and reports
            // itself available.
            bool dealerUp = dealer != null && dealer.IsAvailable;
            dealerDot.gameObject.SetActive(dealerUp);
            if (dealerUp)
            {
                var d = dealer.transform.position;
                dealerDot.anchorMin = dealerDot.anchorMax = ToMap(d.x, d.z);
            }
        }
    }
}
