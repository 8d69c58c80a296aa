using Drasatia.Client.Game;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasatia.Client.UI
{
    /// <summary>
    /// Der Fertigkeitsbaum (K): Ränge der Klassenfertigkeiten, Belegung der Hotbar, Lernen beim
    /// Lehrer und Attributpunkte. German.
    /// </summary>
    public sealed class SkillTreeUi : MonoBehaviour
    {
        GameWorld _world;
        PlayerController _pc;
        QuestUi _quests;
        GameObject _panel;
        RectTransform _list;
        Text _points, _info;
        string _selected;

        static readonly Attr[] Attrs = { Attr.Str, Attr.Sta, Attr.Agi, Attr.Dex, Attr.Int, Attr.Wis };
        static readonly string[] AttrNames = { "Stärke", "Ausdauer", "Beweglichkeit", "Geschick", "Intelligenz", "Weisheit" };

        void Start()
        {
            _world = GameWorld.Instance;
            _pc = Object.FindFirstObjectByType<PlayerController>();
            _quests = Object.FindFirstObjectByType<QuestUi>();
            Build();
            _world.SkillLearned += _ => { if (_panel.activeSelf) Show(); };
        }

        void Build()
        {
            var go = UiKit.Canvas("SkillTreeUI", transform, Camera.main, 0.13f, 6);

            var box = UiKit.Anchor(UiKit.PanelBox("SkillTree", go.transform).rectTransform, new Vector2(0.04f, 0.08f), new Vector2(0.46f, 0.92f));
            _panel = box.gameObject;
            UiKit.Column(box, 16, 4f);
            UiKit.Heading(box, "Fertigkeiten (K)");
            _points = UiKit.Label(box, "", 15, UiKit.Text, FontStyle.Bold, TextAnchor.MiddleLeft, 24f);
            _info = UiKit.Label(box, "", 14, UiKit.TextDim, FontStyle.Normal, TextAnchor.UpperLeft, 60f);
            _list = Hud.ListBox(box);
            _panel.SetActive(false);
        }

        void Show(string message = null)
        {
            var me = _world.Player.Unit;
            var sheet = _world.Sheet;
            for (int i = _list.childCount - 1; i >= 0; i--) Destroy(_list.GetChild(i).gameObject);
            _points.text = $"{sheet.Class.Name.De}, Stufe {sheet.Level} – Fertigkeitspunkte: {sheet.UnspentSkillPoints}, Attributpunkte: {sheet.UnspentAttributePoints}";
            _info.text = "Wähle eine Fertigkeit.";

            foreach (var sk in _world.Db.SkillsOfClass(sheet.Class.Id))
            {
                string id = sk.Id;
                int key = _pc != null ? _pc.Slots.IndexOf(id) : -1;
                var row = UiKit.Row(_list, "Skill_" + id, 6f, 28f);
                UiKit.SetSelected(UiKit.TextButton(row.transform, sk.Name.De, () => { _selected = id; Show(); }, 14), id == _selected);
                UiKit.Label(row.transform, $"Rang {me.RankOf(id)}/{sk.MaxRank}, ab Stufe {sk.RequiredLevel}"
                    + (sk.Kind == SkillKind.Passive ? ", passiv" : "")
                    + (key >= 0 ? ", Taste " + PlayerController.SlotKeys[key] : ""), 13, UiKit.TextDim);
            }

            if (_selected != null && _world.Db.TrySkill(_selected, out var sel))
            {
                _info.text = $"<b>{sel.Name.De}</b> – {sel.Description.De}";
                var acts = UiKit.Row(_list, "Actions", 4f, 32f);
                UiKit.TextButton(acts.transform, "Rang erhöhen", RankUp, 14);
                if (_quests != null && _quests.TrainOpen && me.RankOf(_selected) == 0)
                    UiKit.TextButton(acts.transform, "Beim Lehrer lernen", Learn, 14);
                var keys = UiKit.Row(_list, "Keys", 3f, 30f);
                for (int i = 0; i < PlayerController.ClassSlots; i++)
                {
                    int slot = i;
                    UiKit.TextButton(keys.transform, "Auf " + PlayerController.SlotKeys[i], () => Assign(slot), 13);
                }
            }
            if (message != null) _info.text += "\n" + message;

            UiKit.Heading(_list, "Attribute");
            var a = sheet.Attributes;
            for (int i = 0; i < Attrs.Length; i++)
            {
                var attr = Attrs[i];
                var row = UiKit.Row(_list, "Attr_" + attr, 6f, 28f);
                UiKit.Label(row.transform, $"{AttrNames[i]}: {a[attr]}", 14);
                UiKit.TextButton(row.transform, "+ " + AttrNames[i], () => Spend(attr), 13);
            }
        }

        void RankUp()
        {
            bool ok = _world.Battle.TryRankUp(_world.Player.Unit, _selected);
            if (ok) GameSession.SaveNow(_world.Player.transform.position);
            Show(ok ? "Rang erhöht." : "Kein Rang möglich – es fehlen Punkte, Stufe, Voraussetzung oder der Lehrer.");
        }

        void Learn()
        {
            var r = _quests.TrainSelected(_selected);
            Show(r == Battle.TrainResult.Ok ? "Gelernt." : "Das geht noch nicht.");
        }

        void Assign(int slot)
        {
            Show(_pc != null && _pc.Assign(slot, _selected)
                ? "Liegt jetzt auf Taste " + PlayerController.SlotKeys[slot] + "."
                : "Nur aktive Fertigkeiten der eigenen Klasse passen auf die Hotbar.");
        }

        void Spend(Attr attr)
        {
            bool ok = _world.Sheet.TrySpendAttributePoint(attr);
            if (ok)
            {
                _world.Battle.RefreshPlayerStats(_world.Player.Unit);
                GameSession.SaveNow(_world.Player.transform.position);
            }
            Show(ok ? null : "Keine Attributpunkte übrig.");
        }

        void LateUpdate()
        {
            if (_world == null || _world.Player == null) return;
            var kb = UiKit.Typing ? null : Keyboard.current;
            if (kb != null && kb.kKey.wasPressedThisFrame)
            {
                _panel.SetActive(!_panel.activeSelf);
                if (_panel.activeSelf) Show();
            }
        }
    }
}
