using System.Collections.Generic;
using System.Linq;
using Drasatia.Client.Game;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasatia.Client.UI
{
    /// <summary>
    /// Die Anzeige im Spiel: Banner, schwebende Texte, Tod und Wiederbelebung, Leben und Ressource
    /// von Spieler und Ziel, die Hotbar und Tasche/Ausrüstung (I). German.
    /// </summary>
    public sealed class Hud : MonoBehaviour
    {
        GameWorld _world;
        PlayerController _pc;
        Camera _cam;
        RectTransform _root, _equipList, _bagList;
        Text _banner, _death, _player, _target, _gold, _info;
        Image _playerHp, _playerRes, _targetHp, _targetRes;
        GameObject _targetBox, _bag;
        Gear _gear;
        float _bannerLeft;
        readonly List<Text> _slots = new List<Text>();
        readonly List<(Text text, Vector3 pos, float age)> _floats = new List<(Text, Vector3, float)>();

        // In der Reihenfolge von ItemSlot.
        static readonly string[] SlotNames =
            { "Kopf", "Schultern", "Brust", "Hände", "Gürtel", "Beine", "Füße", "Hals", "Ring 1", "Ring 2", "Waffenhand", "Nebenhand" };

        void Start()
        {
            _world = GameWorld.Instance;
            _pc = Object.FindFirstObjectByType<PlayerController>();
            _cam = Camera.main;
            Build();
            _world.Banner += text => { _banner.text = text; _bannerLeft = 4f; };
            _world.FloatingText += Float;
            _world.PlayerDeathChanged += dead => _death.gameObject.SetActive(dead);
            _gear = _world.Sheet.Gear;
            _gear.Changed += OnGearChanged;
        }

        void OnGearChanged() { if (_bag.activeSelf) ShowBag(); }

        // Die Ausrüstung gehört der Sitzung und überdauert diese Szene.
        void OnDestroy() { if (_gear != null) _gear.Changed -= OnGearChanged; }

        void Build()
        {
            var go = UiKit.Canvas("HUD", transform, _cam, 0.15f, 4);
            _root = (RectTransform)go.transform;

            _banner = UiKit.Label(_root, "", 26, UiKit.Accent, FontStyle.Bold, TextAnchor.MiddleCenter);
            UiKit.Anchor(_banner.rectTransform, new Vector2(0.2f, 0.84f), new Vector2(0.8f, 0.92f));
            _banner.raycastTarget = false;
            _death = UiKit.Label(_root, "", 30, UiKit.Danger, FontStyle.Bold, TextAnchor.MiddleCenter);
            UiKit.Anchor(_death.rectTransform, new Vector2(0.3f, 0.45f), new Vector2(0.7f, 0.6f));
            _death.gameObject.SetActive(false);

            _player = Frame("Player", new Vector2(0.01f, 0.88f), new Vector2(0.2f, 0.98f), out _playerHp, out _playerRes);
            _target = Frame("Target", new Vector2(0.22f, 0.88f), new Vector2(0.41f, 0.98f), out _targetHp, out _targetRes);
            _targetBox = _target.transform.parent.gameObject;

            var bar = UiKit.Row(_root, "Hotbar", 4f, 60f);
            UiKit.Anchor((RectTransform)bar.transform, new Vector2(0.25f, 0.01f), new Vector2(0.75f, 0.08f));
            foreach (var _ in PlayerController.SlotKeys)
            {
                var cell = UiKit.PanelBox("Slot", bar.transform);
                var t = UiKit.Label(cell.transform, "", 12, UiKit.Text, FontStyle.Normal, TextAnchor.MiddleCenter);
                UiKit.Anchor(t.rectTransform, Vector2.zero, Vector2.one);
                _slots.Add(t);
            }

            var box = UiKit.Anchor(UiKit.PanelBox("Bag", _root).rectTransform, new Vector2(0.62f, 0.12f), new Vector2(0.98f, 0.86f));
            _bag = box.gameObject;
            UiKit.Column(box, 14, 4f);
            UiKit.Heading(box, "Ausrüstung (I)");
            _equipList = ListBox(box);
            UiKit.Heading(box, "Tasche");
            _gold = UiKit.Label(box, "", 14, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft, 22f);
            _bagList = ListBox(box);
            _info = UiKit.Label(box, "Klick in der Tasche legt an, Klick auf ein Teil legt es ab.", 13, UiKit.TextDim, FontStyle.Italic, TextAnchor.UpperLeft, 40f);
            _bag.SetActive(false);
        }

        Text Frame(string name, Vector2 min, Vector2 max, out Image hp, out Image res)
        {
            var box = UiKit.Anchor(UiKit.PanelBox(name, _root).rectTransform, min, max);
            var t = UiKit.Label(box, "", 14, UiKit.Text, FontStyle.Bold, TextAnchor.UpperLeft);
            UiKit.Anchor(t.rectTransform, new Vector2(0, 0.4f), Vector2.one, new Vector2(8, 0), new Vector2(-8, -4));
            hp = Bar(box, 0.22f, 0.38f, new Color(0.75f, 0.15f, 0.12f));
            res = Bar(box, 0.06f, 0.18f, new Color(0.25f, 0.45f, 0.85f));
            return t;
        }

        static Image Bar(RectTransform parent, float y0, float y1, Color color)
        {
            var back = UiKit.Anchor(UiKit.Rect("Bar", parent), new Vector2(0, y0), new Vector2(1, y1), new Vector2(8, 0), new Vector2(-8, 0));
            back.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.05f, 0.05f, 0.9f);
            var fill = UiKit.Anchor(UiKit.Rect("Fill", back), Vector2.zero, Vector2.one).gameObject.AddComponent<Image>();
            fill.color = color;
            return fill;
        }

        internal static RectTransform ListBox(RectTransform parent)
        {
            var list = UiKit.Rect("List", parent);
            var g = list.gameObject.AddComponent<VerticalLayoutGroup>();
            g.spacing = 3;
            g.childForceExpandHeight = false;
            g.childControlHeight = true;
            g.childControlWidth = true;
            return list;
        }

        // Zeigt Leben und Ressource einer Einheit in ihrem Rahmen.
        static void Show(Text text, Image hp, Image res, Unit u)
        {
            string resName = u.Resource switch
            {
                ResourceKind.Mana => "Mana",
                ResourceKind.Rage => "Wut",
                ResourceKind.Focus => "Fokus",
                _ => "Energie",
            };
            text.text = $"{u.DisplayName}  St. {u.Level}{(u.IsDead ? " – tot" : "")}\nLeben {u.Hp:0}/{u.MaxHp:0}" + (u.MaxResource > 0 ? $"   {resName} {u.ResourceValue:0}/{u.MaxResource:0}" : "");
            hp.rectTransform.anchorMax = new Vector2(u.MaxHp > 0 ? Mathf.Clamp01(u.Hp / u.MaxHp) : 0f, 1f);
            res.rectTransform.anchorMax = new Vector2(u.MaxResource > 0 ? Mathf.Clamp01(u.ResourceValue / u.MaxResource) : 0f, 1f);
        }

        void Float(Vector3 pos, string text, Color color, float scale)
        {
            var t = UiKit.Label(_root, text, Mathf.RoundToInt(20 * scale), color, FontStyle.Bold, TextAnchor.MiddleCenter);
            t.rectTransform.sizeDelta = new Vector2(320, 40);
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.raycastTarget = false;
            t.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.9f);
            t.transform.SetAsFirstSibling();
            _floats.Add((t, pos, 0f));
        }

        void ShowBag()
        {
            var gear = _world.Sheet.Gear;
            Clear(_equipList);
            Clear(_bagList);
            _gold.text = $"Gold: {gear.Gold}   Platz: {gear.Bag.Count}/{Gear.BagSize}";
            foreach (var kv in gear.Equipped.OrderBy(k => k.Key).ToList())
            {
                var slot = kv.Key;
                Line(_equipList, $"{SlotNames[(int)slot]}: {kv.Value.Name}", () =>
                {
                    if (gear.Unequip(slot)) _world.GearChanged();
                    else _info.text = "Deine Tasche ist voll.";
                });
            }
            if (gear.Equipped.Count == 0) UiKit.Label(_equipList, "<i>Nichts angelegt.</i>", 14, UiKit.TextDim);
            var bag = gear.Bag.ToList();
            for (int i = 0; i < bag.Count; i++)
            {
                var item = bag[i];
                Line(_bagList, $"{i + 1}. {item.Name} (St. {item.Level})", () =>
                {
                    if (gear.Equip(item)) _world.GearChanged();
                    else _info.text = "Das lässt sich nicht anlegen.";
                });
            }
            if (bag.Count == 0) UiKit.Label(_bagList, "<i>Leer.</i>", 14, UiKit.TextDim);
        }

        static void Line(RectTransform parent, string text, UnityEngine.Events.UnityAction onClick)
        {
            var b = UiKit.TextButton(parent, text, onClick, 14);
            b.gameObject.AddComponent<LayoutElement>().preferredHeight = 28;
            b.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
        }

        static void Clear(RectTransform t)
        {
            for (int i = t.childCount - 1; i >= 0; i--)
                Destroy(t.GetChild(i).gameObject);
        }

        void LateUpdate()
        {
            if (_world == null || _world.Player == null) return;
            var kb = UiKit.Typing ? null : Keyboard.current;
            if (kb != null && kb.iKey.wasPressedThisFrame)
            {
                _bag.SetActive(!_bag.activeSelf);
                if (_bag.activeSelf) ShowBag();
            }

            if (_bannerLeft > 0 && (_bannerLeft -= Time.deltaTime) <= 0) _banner.text = "";
            if (_death.gameObject.activeSelf)
                _death.text = $"Du bist gefallen.\nWiederbelebung in {Mathf.CeilToInt(_world.RespawnCountdown)} s";

            var me = _world.Player.Unit;
            Show(_player, _playerHp, _playerRes, me);
            var target = _world.Battle.Get(me.TargetId);
            _targetBox.SetActive(target != null && target != me);
            if (_targetBox.activeSelf) Show(_target, _targetHp, _targetRes, target);

            for (int i = 0; i < _slots.Count; i++)
            {
                string id = _pc != null && i < _pc.Slots.Count ? _pc.Slots[i] : null;
                string name = id != null && _world.Db.TrySkill(id, out var sk) ? sk.Name.De : "–";
                float cd = id != null ? me.CooldownRemaining(id) : 0f;
                _slots[i].text = $"{PlayerController.SlotKeys[i]}\n{name}{(cd > 0 ? $"\n{cd:0.0} s" : "")}";
            }

            // Schwebende Texte steigen 1,2 s lang auf und verschwinden dann.
            for (int i = _floats.Count - 1; i >= 0; i--)
            {
                var (t, pos, age) = _floats[i];
                age += Time.deltaTime;
                if (age > 1.2f) { Destroy(t.gameObject); _floats.RemoveAt(i); continue; }
                _floats[i] = (t, pos, age);
                var p = _cam.WorldToScreenPoint(pos + Vector3.up * age);
                t.enabled = p.z > 0;
                if (p.z <= 0) continue;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, p, _cam, out var local);
                t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                t.rectTransform.anchoredPosition = local;
            }
        }
    }
}
