/*
 * Builds the character creation UI in code and keeps it in step with a CharacterDraft that holds
 * every choice. Each button, slider and input writes only into the draft. The draft's Changed
 * event calls Refresh, which redraws selection states, the description and stat preview, the
 * locked-class hint and the name error. Refresh then rebuilds the 3D figure under the stage when
 * the look has changed. Build must run before anything else and only acts once. OnCreate raises
 * Created only when the draft allows it. Update turns the stage with mouse drags that ease out
 * over several frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Drasatia.Client.Characters;
using Drasatia.Client.UI;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static Drasatia.Client.UI.UiKit;

namespace Drasatia.Client.CharacterCreation
{
    /// <summary>
    /// Character Creation: Volk → Geschlecht → Klasse → Vorschau → Name.
    /// </summary>
    public sealed class CharacterCreationScreen : MonoBehaviour
    {
        /// <summary>
        /// When this is null, RebuildFigure returns before building, so no preview figure appears.
        /// </summary>
        public CharacterArtCatalog catalog;
        /// <summary>
        /// In play mode it loops on the figure via IdleLoopPlayer; outside play mode it is sampled
        /// once at 0.4 seconds to freeze a pose.
        /// </summary>
        public AnimationClip idleClip;
        /// <summary>
        /// Parent of the preview figure and the transform Update rotates; when null, rotation is
        /// skipped.
        /// </summary>
        public Transform stage;
        /// <summary>
        /// The canvas renders in ScreenSpaceCamera mode onto this camera.
        /// </summary>
        public Camera uiCamera;

        /// <summary>
        /// Keyed by race id so Refresh can compare each key with the draft's RaceId.
        /// </summary>
        private readonly Dictionary<string, Button> _raceButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, Button> _classButtons = new Dictionary<string, Button>();
        private readonly List<Button> _toneButtons = new List<Button>();

        /// <summary>
        /// The only holder of selection state; the UI reads from it in Refresh and never keeps
        /// choices of its own.
        /// </summary>
        private CharacterDraft _draft;
        private ContentDb _db;
        private GameObject _figure;

        private Button _male;
        private Button _female;
        private Button _create;
        private Slider _height;
        private Text _info;
        private Text _stats;
        private Text _hint;
        private Text _nameError;
        /// <summary>
        /// Degrees per frame applied around world Y; set while dragging and reduced by 10 percent
        /// each frame.
        /// </summary>
        private float _spin;

        public event Action<CharacterSheet, Appearance> Created;

        public CharacterDraft Draft => _draft;

        /// <summary>
        /// Passing isPlaying means Build(false) is the path that freezes the pose instead of
        /// looping it.
        /// </summary>
        private void Start() => Build(Application.isPlaying);

        /// <summary>Friert die Idle-Pose der Figur ein.</summary>
        public void SamplePreviewPose()
        {
            if (_figure != null && idleClip != null)
                idleClip.SampleAnimation(_figure, 0.4f);
        }

        /// <summary>Baut den Bildschirm einmalig auf; außerhalb des Spiels wird die Idle-Pose eingefroren.</summary>
        public void Build(bool live)
        {
            // A second call does nothing, so the canvas is not duplicated and Refresh is not
            // subscribed twice.
            if (_built) return;
            _built = true;
            _db = ContentService.Db;
            _draft = new CharacterDraft(_db);
            // Subscribed before the first Refresh so every later draft change redraws the screen.
            _draft.Changed += Refresh;
            BuildUi();
            // Explicit first Refresh fills texts, selections and the figure before any change has
            // happened.
            Refresh();
            if (!live && _figure != null && idleClip != null)
                idleClip.SampleAnimation(_figure, 0.4f);
        }

        private readonly List<Button> _hairButtons = new List<Button>();
        private readonly List<Button> _hairToneButtons = new List<Button>();
        private readonly List<Button> _beardButtons = new List<Button>();
        private readonly List<Button> _presetButtons = new List<Button>();
        private bool _built;
        /// <summary>
        /// Composite key of the figure currently shown; RebuildFigure compares against it to skip
        /// identical rebuilds.
        /// </summary>
        private string _figureKey;

        private void BuildUi()
        {
            var canvas = new GameObject("CreationCanvas", typeof(RectTransform));
            canvas.transform.SetParent(transform, false);
            var c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceCamera;
            c.worldCamera = uiCamera;
            c.planeDistance = 1f;
            var scaler = canvas.AddComponent<CanvasScaler>();
            // With matchWidthOrHeight 0.5, scaling blends equally between the width and height
            // ratios to 1920x1080.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            canvas.AddComponent<GraphicRaycaster>();
            var root = (RectTransform)canvas.transform;

            // ---------------- links: Auswahl ----------------
            UiKit.Anchor(Label(root, "E V E R D I E", 44, UiKit.Text, FontStyle.Bold, TextAnchor.MiddleCenter).rectTransform, new Vector2(0.30f, 0.90f), new Vector2(0.70f, 0.98f));
            UiKit.Anchor(Label(root, "Wähle, wer du warst, bevor du zum ersten Mal starbst.", 18, UiKit.TextDim, FontStyle.Italic, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.25f, 0.86f), new Vector2(0.75f, 0.90f));

            // The left panel spans 1.5 to 27 percent of the width; Update's drag zone starts just
            // right of it at 28 percent.
            var left = UiKit.Anchor(PanelBox("Left", root).rectTransform, new Vector2(0.015f, 0.04f), new Vector2(0.27f, 0.86f));
            Column(left, 16, 6);

            Heading(left, "Volk");
            var raceRow = Row(left, "Races", 4, 38);
            foreach (var race in _db.Races)
            {
                // Copied into a loop-local variable so each button's lambda sets its own race.
                var id = race.Id;
                _raceButtons[id] = TextButton(raceRow.transform, race.Name.De, () => _draft.SetRace(id), 12);
            }

            Heading(left, "Geschlecht");
            var genderRow = Row(left, "Gender", 4, 34);
            _male = TextButton(genderRow.transform, "Mann", () => _draft.SetGender(Gender.Male), 15);
            _female = TextButton(genderRow.transform, "Frau", () => _draft.SetGender(Gender.Female), 15);

            Heading(left, "Klasse");
            var classRow1 = Row(left, "Classes1", 4, 38);
            var classRow2 = Row(left, "Classes2", 4, 38);
            int i = 0;
            foreach (var clazz in _db.Classes)
            {
                var id = clazz.Id;
                // The first three classes go into the first row, the rest into the second; five
                // classes give rows of 3 and 2.
                _classButtons[id] = TextButton((i++ < 3 ? classRow1 : classRow2).transform, clazz.Name.De, () => OnClass(id), 14);
            }
            _hint = Label(left, "", 14, UiKit.TextDim, FontStyle.Italic, TextAnchor.UpperLeft, 38);

            Heading(left, "Vorlage");
            var presetRow = Row(left, "Presets", 4, 30);
            // Three preset slots are made up front; Refresh labels them and hides those the
            // current race and gender do not fill.
            for (int k = 0; k < 3; k++)
            {
                int idx = k;
                var b = TextButton(presetRow.transform, "", () => _draft.ApplyPreset(idx), 12);
                _presetButtons.Add(b);
            }
            // Seeded from the current tick count so each click yields a different random look.
            TextButton(presetRow.transform, "Zufall", () => _draft.RandomAppearance(new SeededRandom((ulong)DateTime.Now.Ticks)), 12);

            Heading(left, "Größe");
            _height = UiKit.Slider(left, Appearance.MinHeight, Appearance.MaxHeight, 1f, v => _draft.SetAppearance(_draft.Appearance.With(height: v)));

            Heading(left, "Hautton");
            var toneRow = Row(left, "Tones", 4, 30);
            for (int k = 0; k < Appearance.SkinTones; k++)
            {
                int tone = k;
                // Labels are 1-based while the stored tone is 0-based, so button "1" sets skin
                // tone 0.
                _toneButtons.Add(TextButton(toneRow.transform, (tone + 1).ToString(), () => _draft.SetAppearance(_draft.Appearance.With(skinTone: tone)), 15));
            }

            // Adds a heading, a row and one button per name, passing the button's index to the
            // setter; v is copied per iteration so each lambda keeps its own index.
            void Pick(string title, string[] names, List<Button> into, Action<int> set)
            {
                Heading(left, title);
                var row = Row(left, title, 3, 28);
                for (int k = 0; k < names.Length; k++)
                {
                    int v = k;
                    into.Add(TextButton(row.transform, names[k], () => set(v), 12));
                }
            }
            Pick("Frisur", Appearance.HairNames, _hairButtons, v => _draft.SetAppearance(_draft.Appearance.With(hair: v)));
            Pick("Haarfarbe", Appearance.HairToneNames, _hairToneButtons, v => _draft.SetAppearance(_draft.Appearance.With(hairTone: v)));
            Pick("Bart", Appearance.BeardNames, _beardButtons, v => _draft.SetAppearance(_draft.Appearance.With(beard: v)));

            Heading(left, "Name");
            UiKit.Input(left, "Name deiner Figur …", v => _draft.SetName(v));
            _nameError = Label(left, "", 14, UiKit.Danger, FontStyle.Normal, TextAnchor.UpperLeft, 22);

            // ---------------- rechts: Steckbrief ----------------
            var right = UiKit.Anchor(PanelBox("Right", root).rectTransform, new Vector2(0.73f, 0.04f), new Vector2(0.985f, 0.86f));
            Column(right, 18, 8);
            _info = Label(right, "", 16, UiKit.Text, FontStyle.Normal, TextAnchor.UpperLeft, 330);
            Heading(right, "Startwerte");
            _stats = Label(right, "", 16, UiKit.Text, FontStyle.Normal, TextAnchor.UpperLeft, 240);
            _create = TextButton(right, "Charakter erschaffen", OnCreate, 19);
            _create.gameObject.AddComponent<LayoutElement>().preferredHeight = 52;

            UiKit.Anchor(Label(root, "Linke Maustaste ziehen: Figur drehen", 14, UiKit.TextDim, FontStyle.Italic, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.35f, 0.01f), new Vector2(0.65f, 0.05f));
        }

        private void OnClass(string id)
        {
            // A rejected class still forces a Refresh here, so the buttons and the locked hint
            // show the draft's real state.
            if (!_draft.TrySetClass(id)) Refresh();  // Hinweis steht bereits im Refresh
        }

        private void OnCreate()
        {
            // When creation is not allowed, it only redraws, which shows the name error and button
            // states, and raises no event.
            if (!_draft.CanCreate) { Refresh(); return; }
            var sheet = _draft.Create();
            Debug.Log($"[DRASATIA] Charakter erschaffen: {sheet.Name}, {sheet.Race.Name} {sheet.Class.Name}");
            // The appearance is passed separately from the sheet the draft produced.
            Created?.Invoke(sheet, _draft.Appearance);
        }

        private void Refresh()
        {
            foreach (var kv in _raceButtons) SetSelected(kv.Value, kv.Key == _draft.RaceId, true);
            // Class buttons pass IsClassAllowed as the third argument, while every other group
            // passes true.
            foreach (var kv in _classButtons) SetSelected(kv.Value, kv.Key == _draft.ClassId, _draft.IsClassAllowed(kv.Key));
            SetSelected(_male, _draft.Gender == Gender.Male, true);
            SetSelected(_female, _draft.Gender == Gender.Female, true);
            for (int i = 0; i < _toneButtons.Count; i++) SetSelected(_toneButtons[i], i == _draft.Appearance.SkinTone, true);
            for (int i = 0; i < _hairButtons.Count; i++) SetSelected(_hairButtons[i], i == _draft.Appearance.Hair, true);
            for (int i = 0; i < _hairToneButtons.Count; i++) SetSelected(_hairToneButtons[i], i == _draft.Appearance.HairTone, true);
            for (int i = 0; i < _beardButtons.Count; i++) SetSelected(_beardButtons[i], i == _draft.Appearance.Beard, true);

            // Presets des gewählten Volks, passend zum Geschlecht
            var presets = _draft.Race.PresetsFor(_draft.Gender);
            for (int i = 0; i < _presetButtons.Count; i++)
            {
                // With two presets for this race and gender, the third button is hidden and
                // skipped.
                bool has = i < presets.Count;
                _presetButtons[i].gameObject.SetActive(has);
                if (!has) continue;
                var label = _presetButtons[i].GetComponentInChildren<Text>();
                if (label != null) label.text = presets[i].Name.De;
                // Highlighted only while its look equals the current appearance exactly, so any
                // later tweak clears it.
                SetSelected(_presetButtons[i], presets[i].Look.Equals(_draft.Appearance), true);
            }

            // SetValueWithoutNotify keeps the slider callback from writing the same height back
            // into the draft and triggering another Refresh.
            if (_height != null) _height.SetValueWithoutNotify(_draft.Appearance.HeightScale);

            var locked = _db.Classes.Where(c => !_draft.IsClassAllowed(c.Id)).ToList();
            // Each locked class is listed with the races that allow it, as in "Gesperrt: Name
            // (RaceA/RaceB)".
            _hint.text = locked.Count == 0
                ? "Dieses Volk kann jede Klasse wählen."
                : "Gesperrt: " + string.Join(", ", locked.Select(c => c.Name.De + " (" + string.Join("/", _draft.RacesAllowing(c.Id).Select(r => r.Name.De)) + ")"));

            var race = _draft.Race;
            var clazz = _draft.Class;
            _info.text =
                $"<size=26><b>{race.Name.De}</b></size>\n<color=#b7a88c>{race.Description.De}</color>\n\n" +
                $"<size=26><b>{clazz.Name.De}</b></size>\n<color=#b7a88c>{clazz.Description.De}</color>\n\n" +
                $"Rassenfähigkeit: <b>{_db.RacialAbility(race).Name.De}</b> – {_db.RacialAbility(race).Description.De}";

            // A throwaway sheet with a placeholder name is built just to compute attributes and
            // derived values for display.
            var preview = new CharacterSheet("Vorschau", race, clazz, _draft.Gender);
            var a = preview.Attributes;
            var d = preview.Derived;
            var sb = new StringBuilder();
            sb.AppendLine($"STR {a.Str,3}    STA {a.Sta,3}    AGI {a.Agi,3}");
            sb.AppendLine($"DEX {a.Dex,3}    INT {a.Int,3}    WIS {a.Wis,3}");
            sb.AppendLine();
            sb.AppendLine($"Leben: <b>{d.MaxHp}</b>");
            sb.AppendLine($"{ResourceName(clazz.Resource)}: <b>{d.MaxResource}</b>");
            // P1 prints one decimal of percent, so 0.053 appears as about 5.3 percent, depending
            // on culture.
            sb.AppendLine($"Krit: {d.CritChance:P1}   Ausweichen: {d.DodgeChance:P1}");
            sb.AppendLine();
            // Only skills with RequiredLevel 1 or lower count as starting skills.
            sb.Append("Start: " + string.Join(", ", _db.SkillsOfClass(clazz.Id).Where(s => s.RequiredLevel <= 1).Select(s => s.Name.De)));
            _stats.text = sb.ToString();

            string err = CharacterDraft.ValidateName(_draft.Name);
            // The error stays blank until a name is typed; a null result from ValidateName also
            // shows nothing.
            _nameError.text = string.IsNullOrEmpty(_draft.Name) ? "" : (err ?? "");
            _create.interactable = _draft.CanCreate;

            RebuildFigure();
        }

        /// <summary>
        /// Any resource other than Mana, Rage or Focus is labelled "Energie".
        /// </summary>
        private static string ResourceName(ResourceKind r) => r switch
        {
            ResourceKind.Mana => "Mana",
            ResourceKind.Rage => "Wut",
            ResourceKind.Focus => "Fokus",
            _ => "Energie",
        };

        private void RebuildFigure()
        {
            // Height is formatted to three decimals, so slider changes below 0.001 do not rebuild
            // the figure.
            string key = $"{_draft.RaceId}|{_draft.Gender}|{_draft.ClassId}|{_draft.Appearance.HeightScale:0.000}|{_draft.Appearance.SkinTone}|{_draft.Appearance.Hair}|{_draft.Appearance.HairTone}|{_draft.Appearance.Beard}";
            // Without a catalog the key is not stored, so building is tried again on every
            // Refresh.
            if (key == _figureKey || catalog == null) return;
            _figureKey = key;
            // Uses the local Destroy below, which also works outside play mode.
            if (_figure != null) Destroy(_figure);
            var look = _draft.Appearance;
            // The new figure is parented to the stage and then reset to its origin with no
            // rotation.
            _figure = CharacterAssembler.Build(catalog, _db, _draft.RaceId, _draft.Gender, _draft.ClassId, look, stage);
            _figure.transform.localPosition = Vector3.zero;
            _figure.transform.localRotation = Quaternion.identity;
            if (Application.isPlaying && idleClip != null)
            {
                // Idle nur im Spiel – im Edit-Modus wird die Pose eingefroren.
                var idle = _figure.AddComponent<IdleLoopPlayer>();
                idle.clip = idleClip;
                // AddComponent already enabled the player before the clip was set; toggling
                // enabled runs its OnEnable again with the clip assigned.
                idle.enabled = false;
                idle.enabled = true;
            }
        }

        /// <summary>
        /// Deferred Destroy is not allowed outside play mode, so DestroyImmediate is used there.
        /// </summary>
        private void Destroy(UnityEngine.Object o)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        private void Update()
        {
            if (stage == null) return;
            var mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.isPressed)
            {
                var delta = mouse.delta.ReadValue();
                // Nur ziehen, wenn der Zeiger über der Bühne (Mitte) liegt
                var pos = mouse.position.ReadValue();
                // Drags count only between 28 and 72 percent of the width, the gap between the
                // panels; at 1920 pixels that is 537.6 to 1382.4.
                if (pos.x > Screen.width * 0.28f && pos.x < Screen.width * 0.72f)
                    _spin = -delta.x * 0.4f;
            }
            stage.Rotate(0, _spin, 0, Space.World);
            // After release the spin decays, for example 4, 3.6, 3.24 degrees in successive
            // frames.
            _spin *= 0.9f;
        }
    }
}
