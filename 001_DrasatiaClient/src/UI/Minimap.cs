/*
 * Draws a corner minimap and a toggleable world map from one top-down orthographic camera that
 * renders on demand into two render textures, with fog turned off for each capture. LateUpdate
 * runs the overlay each frame. It toggles the big panel on M, re-renders the minimap texture every
 * few frames around the player, and places markers for quest areas, the Soul Stone, creatures,
 * NPCs and the player. Markers come from shared pools of Image and Text components. Each frame the
 * pool counters are reset, the markers are placed on the minimap and, if it is open, on the world
 * map, and any pooled items left over are disabled.
 */
using System.Linq;
using System.Collections.Generic;
using Drasatia.Client.Game;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;

namespace Drasatia.Client.UI
{
    /// HUD minimap + full world map. The World Map is rendered once by an
    /// orthographic camera (fog off) straight at the map's render texture;
    /// dots and names are later UI (player facing / world) rotation.
    public sealed class Minimap : MonoBehaviour
    {
        /// <summary>
        /// Half-width in world units of the square the minimap shows; it becomes the camera's
        /// orthographicSize, so 45 covers a 90×90 area.
        /// </summary>
        public float radius = 45f;
        /// <summary>
        /// Half-width of the world map around worldCenter, used both for the camera size and for
        /// scaling big-map markers.
        /// </summary>
        public float worldHalf = 110f;
        public Vector3 worldCenter = Vector3.zero;
        public string title = "ASCHENHAIN";
        /// <summary>
        /// The minimap texture is re-rendered on every Nth LateUpdate; values below 1 are treated
        /// as 1.
        /// </summary>
        public int every = 3;

        private GameWorld _world;
        private Camera _mapCam;
        private RenderTexture _smallRt, _bigRt;
        private RectTransform _root, _small, _big, _smallIcons, _bigIcons;
        private GameObject _bigPanel;
        private Text _coords;
        /// <summary>
        /// Counts LateUpdate calls so the minimap render can be skipped between multiples of every.
        /// </summary>
        private int _frame;

        /// <summary>
        /// Image and Text pools are shared by both map layers; _used and _usedText count how many
        /// have been handed out in the current frame.
        /// </summary>
        private readonly List<Image> _pool = new();
        private int _used;
        private readonly List<Text> _textPool = new();
        private int _usedText;
        /// <summary>
        /// Procedural sprites are built once on first use and shared by every Minimap instance.
        /// </summary>
        private static Sprite _dot, _arrow, _ring;

        /// <summary>
        /// False before Build has created the panel.
        /// </summary>
        public bool BigOpen => _bigPanel != null && _bigPanel.activeSelf;

        /// <summary>
        /// Opening the panel also re-renders the world map texture.
        /// </summary>
        public void ShowBig(bool open)
        {
            _bigPanel.SetActive(open);
            if (open) RenderBig();
        }

        void Start()
        {
            _world = GameWorld.Instance;
            // Both targets are square, matching the square view of the orthographic camera; 16 is
            // the depth-buffer bit count.
            _smallRt = new RenderTexture(384, 384, 16) { name = "MinimapSmall" };
            _bigRt = new RenderTexture(1024, 1024, 16) { name = "MinimapBig" };

            _mapCam = new GameObject("MinimapCamera").AddComponent<Camera>();
            _mapCam.orthographic = true;
            _mapCam.clearFlags = CameraClearFlags.SolidColor;
            _mapCam.backgroundColor = new Color(0.08f, 0.09f, 0.10f);
            // The clip range starts 1 unit below the camera and reaches 400 units below it. For
            // the minimap (camera 150 above the player) that is down to 250 below the player; for
            // the big map (200 above worldCenter) it is down to 200 below.
            _mapCam.nearClipPlane = 1f;
            _mapCam.farClipPlane = 400f;
            // Pitching 90° looks straight down with no yaw, so world +Z lands at the top of the
            // image, matching the N label and the Z→UI-Y mapping in PlaceIcons.
            _mapCam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            // A disabled camera draws only when Render is called, so the minimap and world map are
            // captured only when this script asks for them.
            _mapCam.enabled = false;               // manual rendering only
            var uacd = _mapCam.gameObject.AddComponent<UniversalAdditionalCameraData>();
            uacd.renderShadows = false;
            uacd.renderPostProcessing = false;

            // Build must run first so the RawImages exist; the world map texture is then captured
            // once up front.
            Build();
            RenderBig();   // static — rendered once per level
        }

        /// <summary>
        /// Both render textures are released here.
        /// </summary>
        void OnDestroy()
        {
            if (_smallRt != null) _smallRt.Release();
            if (_bigRt != null) _bigRt.Release();
        }

        // --------------------------------------------------------- UI build

        private void Build()
        {
            var canvasGo = new GameObject("MapUI", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            // The canvas renders through the main camera at 0.12 units in front of it.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = 0.12f;
            canvas.sortingOrder = 10;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();
            _root = (RectTransform)canvasGo.transform;

            // --- overlay minimap
            var mm = UiKit.Rect("Minimap", _root);
            // Anchored and pivoted at the top-right corner, then pulled 22 px in from both edges.
            mm.anchorMin = mm.anchorMax = new Vector2(1f, 1f);
            mm.pivot = new Vector2(1f, 1f);
            mm.sizeDelta = new Vector2(250, 250);
            mm.anchoredPosition = new Vector2(-22, -22);
            var frame = mm.gameObject.AddComponent<Image>();
            frame.sprite = Dot(); frame.color = UiKit.PanelEdge;

            // The mask is inset 5 px on each side, so the round frame image behind it shows as a
            // 5-px rim; the icon layer inside is therefore 240×240.
            var mask = UiKit.Anchor(UiKit.Rect("Mask", mm), Vector2.zero, Vector2.one,
                new Vector2(5, 5), new Vector2(-5, -5));
            var maskImg = mask.gameObject.AddComponent<Image>();
            maskImg.sprite = Dot();
            // The circular Dot sprite clips the map and icons to a disc without being drawn
            // itself.
            mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            var mapLayer = UiKit.Anchor(UiKit.Rect("Map", mask), Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            var small = mapLayer.gameObject.AddComponent<RawImage>();
            small.texture = _smallRt;
            small.raycastTarget = false;
            // _small points at the mask rect, not at the RawImage layer.
            _small = mask;

            // Icons share the mask's full rect, so their (0,0) is the minimap centre, which is
            // where the player sits.
            _smallIcons = UiKit.Anchor(UiKit.Rect("Icons", mask), Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);

            // North marker on the rim
            var nLabel = UiKit.Label(mm, "N", 16, UiKit.Accent, FontStyle.Bold,
                TextAnchor.MiddleCenter);
            // Sits centred on the top edge, 2 px down.
            nLabel.rectTransform.anchorMin = nLabel.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            nLabel.rectTransform.sizeDelta = new Vector2(30, 24);
            nLabel.rectTransform.anchoredPosition = new Vector2(0, -2);
            nLabel.gameObject.AddComponent<Outline>().effectColor = Color.black;

            // Coordinates under the minimap
            _coords = UiKit.Label(mm, "", 12, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleCenter);
            // Centred on the bottom edge and pushed 12 px below it.
            _coords.rectTransform.anchorMin = _coords.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _coords.rectTransform.sizeDelta = new Vector2(200, 20);
            _coords.rectTransform.anchoredPosition = new Vector2(0, -12);
            _coords.gameObject.AddComponent<Outline>().effectColor = Color.black;

            // --- big map (hidden, toggle with M)
            var panel = UiKit.PanelBox("WorldMap", _root, null, true).rectTransform;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(860, 900);
            _bigPanel = panel.gameObject;

            // The header strip spans the panel's width, from 40 px to 8 px below its top edge.
            var head = UiKit.Label(panel, title.ToUpperInvariant() + "  (M)",
                18, UiKit.Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            UiKit.Anchor(head.rectTransform, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(0, -40), new Vector2(0, -8));

            var bigMapLayer = UiKit.Anchor(UiKit.Rect("Map", panel),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            // The 820×820 map is shifted 18 px down so it clears the header inside the 860×900
            // panel.
            bigMapLayer.sizeDelta = new Vector2(820, 820);
            bigMapLayer.anchoredPosition = new Vector2(0, -18);
            var big = bigMapLayer.gameObject.AddComponent<RawImage>();
            big.texture = _bigRt;
            big.raycastTarget = false;
            _big = bigMapLayer;

            _bigIcons = UiKit.Anchor(UiKit.Rect("Icons", bigMapLayer), Vector2.zero, Vector2.one,
                Vector2.zero, Vector2.zero);
            // The panel starts hidden; BigOpen reads this active state.
            _bigPanel.SetActive(false);
        }

        // --------------------------------------------------------- sprites

        private static Sprite Dot()
        {
            // Alpha is (1 − d)·20 clamped, where d is the distance from the centre over 32. The
            // disc is therefore opaque out to d = 0.95 and fades to 0 at the rim; for example, d =
            // 0.97 gives 0.6.
            if (_dot != null) return _dot;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32, 32)) / 32f;
                t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((1f - d) * 20f)));
            }
            t.Apply();
            return _dot = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        private static Sprite Ring()
        {
            if (_ring != null) return _ring;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32, 32)) / 32f;
                // The band peaks at d = 0.85 (clamped to 1) and reaches 0 at d = 0.75 and 0.95,
                // giving a ring about 3 px thick.
                float band = (1f - Mathf.Abs(d - 0.85f) * 10f) * 1.5f;
                t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(band) * (d < 1 ? 1f : 0f)));
            }
            t.Apply();
            return _ring = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        private static Sprite Arrow()  // points +Y ("north")
        {
            if (_arrow != null) return _arrow;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // nx runs from −0.5 to 0.5 across the texture and ny from 0 to 1 upward. The fill
                // is a triangle with its apex at ny = 0.95 and a base 0.87 wide at ny = 0.08. A
                // second triangle is cut from the base, leaving an arrowhead with a notch.
                float nx = (x + 0.5f) / 64f - 0.5f, ny = (y + 0.5f) / 64f;
                bool a = ny > 0.08f && ny < 0.95f && Mathf.Abs(nx) < (0.95f - ny) * 0.5f &&
                         !(ny < 0.30f && Mathf.Abs(nx) < (0.30f - ny) * 1.2f);
                t.SetPixel(x, y, a ? Color.white : new Color(1, 1, 1, 0));
            }
            t.Apply();
            return _arrow = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        // --------------------------------------------------------- world map

        private void RenderSmall(Vector3 center)
        {
            // The camera hovers 150 units above the given centre; for the minimap this is the
            // player position.
            _mapCam.orthographicSize = radius;
            _mapCam.transform.position = new Vector3(center.x, center.y + 150f, center.z);
            _mapCam.targetTexture = _smallRt;
            RenderWithoutFog();
        }

        private void RenderBig()
        {
            // The world map is framed by worldCenter and worldHalf, not by the player.
            _mapCam.orthographicSize = worldHalf;
            _mapCam.transform.position = new Vector3(worldCenter.x, worldCenter.y + 200f, worldCenter.z);
            _mapCam.targetTexture = _bigRt;
            RenderWithoutFog();
        }

        private void RenderWithoutFog()
        {
            // We want the world's extent, not its fog.
            bool fog = RenderSettings.fog;
            // RenderSettings.fog is global, so it is turned off only around this single Render and
            // restored straight after.
            RenderSettings.fog = false;
            _mapCam.Render();
            RenderSettings.fog = fog;
        }

        // --------------------------------------------------------- overlay

        void LateUpdate()
        {
            // Nothing updates until GameWorld has a player, because every marker position is
            // computed relative to map centres and the player.
            if (_world == null || _world.Player == null) return;

            // The M key is ignored while UiKit reports text input.
            var kb = UiKit.Typing ? null : Keyboard.current;
            if (kb != null && kb.mKey.wasPressedThisFrame)
            {
                _bigPanel.SetActive(!_bigPanel.activeSelf);
                if (BigOpen) RenderBig();
            }

            var p = _world.Player.transform.position;
            // With every = 3, the minimap texture is re-rendered on frames 3, 6, 9 and so on,
            // while markers still move every frame.
            if (++_frame % Mathf.Max(1, every) == 0) RenderSmall(p);

            // Shows world X and Z rounded to whole units, e.g. "12, -40".
            _coords.text = $"{p.x:0}, {p.z:0}";

            // Icons: rebuild each frame from the reused pool
            _used = 0;
            // Counters are reset before placing markers. After both layers are filled, every pool
            // entry past the counters is disabled, so markers from the previous frame that were
            // not reused disappear.
            _usedText = 0;
            PlaceIcons(_smallIcons, p, radius, true);
            if (BigOpen)
                PlaceIcons(_bigIcons, worldCenter, worldHalf, false);

            for (int i = _used; i < _pool.Count; i++) _pool[i].enabled = false;
            for (int i = _usedText; i < _textPool.Count; i++) _textPool[i].enabled = false;
        }

        /// <summary>
        /// Converts world positions into anchored positions on the given layer and places pooled
        /// markers. clipCircle picks the round minimap test over the rectangular world-map test.
        /// </summary>
        private void PlaceIcons(RectTransform layer, Vector3 center, float half, bool clipCircle)
        {
            int level = _world.Sheet.Level;
            var size = layer.rect.size;

            // X and Z offsets from centre are scaled so that half world units span half the layer.
            // For example, on the 240-px minimap with radius 45, a point 22.5 units east lands 60
            // px right.
            Vector2 ToMap(Vector3 w) => new Vector2(
                (w.x - center.x) / half * size.x / 2f,
                (w.z - center.z) / half * size.y / 2f);

            bool Visible(Vector2 u)
            {
                if (!clipCircle) return Mathf.Abs(u.x) < size.x / 2f && Mathf.Abs(u.y) < size.y / 2f;
                // The circle test keeps a 4-px margin inside the rim, e.g. a radius of 116 px on
                // the 240-px minimap.
                return u.magnitude < size.x / 2f - 4f;
            }

            // Explore-quest areas as a ring
            foreach (var area in FindAreas())
            {
                // Only areas the quest log currently wants explored are drawn.
                if (!_world.Quests.WantsExplore(area.areaId)) continue;
                var u = ToMap(area.transform.position);
                // Converts the area radius into an on-map diameter. For example, radius 10 on the
                // 820-px world map with worldHalf 110 gives about 74.5 px; the size never drops
                // below 18 px.
                float px = area.radius / half * size.x / 2f * 2f;
                if (Visible(u))
                    Icon(layer, Ring(), u, new Vector2(Mathf.Max(18, px), Mathf.Max(18, px)),
                        new Color(0.4f, 0.75f, 1f, 0.9f));
            }

            // Soul Stone (waypoint)
            var stone = Object.FindFirstObjectByType<Drasatia.Client.Game.SoulStone>();
            // Only the first SoulStone found in the scene is marked.
            if (stone != null)
            {
                var u = ToMap(stone.transform.position);
                if (Visible(u)) Icon(layer, Dot(), u, new Vector2(12, 12), new Color(0.4f, 0.85f, 1f));
            }

            // Creatures (red markers) and allies (green)
            foreach (var unit in _world.Views)
            {
                // Skips the player, dead units and units with no Creature data. Units with a
                // non-zero OwnerId are drawn green and the rest red.
                if (unit == _world.Player || unit.Unit.IsDead || unit.Unit.Creature == null) continue;
                var u = ToMap(unit.transform.position);
                if (Visible(u))
                    Icon(layer, Dot(), u,
                        new Vector2(7, 7), unit.Unit.OwnerId != 0
                            ? new Color(0.5f, 0.9f, 0.6f) : new Color(0.9f, 0.2f, 0.15f));
            }

            // NPCs, with their quest marker
            foreach (var npc in _world.Npcs)
            {
                var u = ToMap(npc.transform.position);
                if (!Visible(u)) continue;
                // Only the '!' and '?' markers get a label, drawn 12 px above the NPC dot.
                char mark = _world.Quests.MarkerFor(npc.Def.Id, level);
                Icon(layer, Dot(), u, new Vector2(9, 9), new Color(1f, 0.9f, 0.5f));
                if (mark == '!' || mark == '?')
                    Label(layer, mark.ToString(), u + new Vector2(0, 12),
                        new Color(1f, 0.82f, 0.25f));
            }

            // Player arrow on top
            var tr = _world.Player.transform;
            // The arrow is placed without the visibility test. On the minimap it is always at
            // (0,0), the player being the centre; it is placed last so it draws over all other
            // markers.
            var pu = ToMap(tr.position);
            var arrow = Icon(layer, Arrow(), pu, new Vector2(20, 20), Color.white);
            // Yaw turns clockwise seen from above, while a UI Z rotation turns counter-clockwise,
            // hence the sign flip.
            arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, -tr.eulerAngles.y);
        }

        /// <summary>
        /// Quest areas are searched for once, on first use, and the array is reused for the
        /// component's lifetime.
        /// </summary>
        private QuestArea[] FindAreas() =>
            _areas ??= UnityEngine.Object.FindObjectsByType<QuestArea>(
                UnityEngine.FindObjectsSortMode.None);
        private QuestArea[] _areas;

        /// <summary>
        /// Reuses the next pooled Image or creates one. It then resets every property a previous
        /// use could have changed, including rotation, because a reused entry may have been last
        /// frame's player arrow.
        /// </summary>
        private Image Icon(RectTransform layer, Sprite sprite, Vector2 pos, Vector2 size, Color color)
        {
            Image img;
            if (_used < _pool.Count) img = _pool[_used];
            else
            {
                img = UiKit.Rect("Icon", layer).gameObject.AddComponent<Image>();
                img.raycastTarget = false;
                _pool.Add(img);
            }
            _used++;
            // An entry used on the other map layer last frame is moved here; worldPositionStays
            // false keeps its anchored layout local to the new layer.
            if (img.transform.parent != layer) img.transform.SetParent(layer, false);
            img.enabled = true;
            img.sprite = sprite;
            img.color = color;
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
            rt.localRotation = Quaternion.identity;
            // Moving to the last sibling makes draw order follow call order within the layer.
            rt.SetAsLastSibling();
            return img;
        }

        /// <summary>
        /// Text counterpart of Icon. New labels get a black outline, and text and color are set on
        /// every reuse.
        /// </summary>
        private void Label(RectTransform layer, string text, Vector2 pos, Color color)
        {
            Text t;
            if (_usedText < _textPool.Count) t = _textPool[_usedText];
            else
            {
                t = UiKit.Label(layer, "", 18, color, FontStyle.Bold, TextAnchor.MiddleCenter);
                t.raycastTarget = false;
                t.gameObject.AddComponent<Outline>().effectColor = Color.black;
                _textPool.Add(t);
            }
            _usedText++;
            // As with Icon, a pooled label may be moved between the minimap and world map layers.
            if (t.transform.parent != layer) t.transform.SetParent(layer, false);
            t.enabled = true;
            t.text = text;
            t.color = color;
            var rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(24, 24);
            rt.anchoredPosition = pos;
            t.rectTransform.SetAsLastSibling();
        }
    }
}
