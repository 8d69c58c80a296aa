/*
 * Builds a camera-space canvas in code and keeps its panels in step with the game world: a quest
 * tracker, an NPC dialog, trade, trainer, bank and travel windows, a quest log, and markers
 * floating over NPCs. Start gets GameWorld.Instance, builds every panel hidden, then subscribes to
 * DialogOpened, which opens the dialog for an NPC, and to Quests.Changed, which redraws the
 * tracker and any visible dialog or log. The dialog is the hub. Its role buttons hide it and show
 * the trade, trainer or bank window, and their close methods bring it back while _talking is still
 * set. Each Show method clears its list containers and rebuilds buttons from current state, and
 * each click calls a world action and then re-runs the same Show method. LateUpdate handles the L,
 * Escape and F keys, closes windows when the player leaves, and places the NPC markers and name
 * plates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Drasatia.Client.Game;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasatia.Client.UI
{
    /// <summary>
    /// NPC talk, the quest tracker and the quest log. German.
    /// </summary>
    public sealed class QuestUi : MonoBehaviour
    {
        /// <summary>
        /// Serves as the canvas worldCamera and projects NPC positions in Place. Start falls back
        /// to Camera.main when it is left unset.
        /// </summary>
        public Camera cam;

        GameWorld _world;
        RectTransform _root;
        /// <summary>
        /// Root objects of each window. The Open properties read their activeSelf. They stay null
        /// until Build runs in Start, which is why those properties check for null first.
        /// </summary>
        GameObject _dialog, _log, _trade, _train, _bank, _travel;
        RectTransform _travelList;
        Text _travelHead, _travelInfo;
        RectTransform _vaultList, _vaultBag;
        Text _bankHead, _bankInfo;
        RectTransform _trainList;
        Text _trainHead, _trainInfo;
        RectTransform _stockList, _bagList;
        Text _tradeGold, _tradeInfo;
        Text _dialogTitle, _dialogText, _tracker, _logText;
        RectTransform _dialogButtons, _logButtons;
        NpcView _talking;
        System.Action<string> _onQuests;
        /// <summary>
        /// Select sets this; Open, accepting, turning in and the back button reset it to null.
        /// </summary>
        string _shownQuest;               // null = NPC greeting
        /// <summary>
        /// Id of the quest whose details the log shows. ShowLog resets it to the first active quest
        /// when it is null or no longer among the active quests.
        /// </summary>
        string _logSelected;
        static readonly Color Gold = new Color(1f, 0.82f, 0.25f);

        /// <summary>
        /// Opening trade, trainer or bank hides _dialog itself, so those windows still count as an
        /// open conversation here; travel and the log do not.
        /// </summary>
        public bool DialogOpen => _dialog != null && (_dialog.activeSelf || TradeOpen || TrainOpen || BankOpen);
        public bool TradeOpen => _trade != null && _trade.activeSelf;
        public bool TrainOpen => _train != null && _train.activeSelf;
        public bool BankOpen => _bank != null && _bank.activeSelf;
        public bool TravelOpen => _travel != null && _travel.activeSelf;
        /// <summary>
        /// Gives null whenever no conversation window is showing, even if _talking still holds an
        /// NPC.
        /// </summary>
        public NpcView TalkingTo => DialogOpen ? _talking : null;

        /// <summary>
        /// Build must run before the subscriptions, because the Changed handler touches _log and
        /// the dialog widgets. The handler is kept in _onQuests so OnDestroy can remove the same
        /// delegate instance.
        /// </summary>
        void Start()
        {
            _world = GameWorld.Instance;
            if (cam == null) cam = Camera.main;
            Build();
            _world.DialogOpened += Open;
            // The event argument is ignored. Every change redraws the tracker, but the dialog and
            // log only when they are visible.
            _world.Quests.Changed += _onQuests = _ =>
            {
                RefreshTracker();
                if (DialogOpen) ShowDialog();
                if (_log.activeSelf) ShowLog();
            };
            RefreshTracker();
        }

        void OnDestroy()
        {
            // Die Aufgaben gehören der Sitzung und überdauern diese Szene.
            if (_world is not null) _world.Quests.Changed -= _onQuests;
        }

        void Build()
        {
            // The canvas renders in camera space 0.14 units in front of cam at sorting order 5. It
            // scales against 1920x1080 with an even width/height match, so the fractional anchors
            // below keep their layout across aspect ratios. The GraphicRaycaster is what lets the
            // buttons receive clicks.
            var go = new GameObject("QuestUI", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            canvas.planeDistance = 0.14f;
            canvas.sortingOrder = 5;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            _root = (RectTransform)go.transform;

            // Tracker (top right).
            var track = UiKit.Anchor(UiKit.Rect("Tracker", _root), new Vector2(0.80f, 0.28f), new Vector2(0.99f, 0.72f), default, default);
            // The label fills the tracker rect, which spans 80–99 % of the width and 28–72 % of
            // the height. It is not a raycast target, so it never catches clicks. Rich text is on
            // because RefreshTracker writes bold and color tags.
            _tracker = UiKit.Label(track, "", 15, UiKit.Text, FontStyle.Normal, TextAnchor.UpperLeft, -1f);
            UiKit.Anchor(_tracker.rectTransform, Vector2.zero, Vector2.one, default, default);
            _tracker.raycastTarget = false;
            _tracker.supportRichText = true;
            _tracker.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.9f);

            // Panels are added to _root in this order, so later ones draw over earlier ones where
            // they overlap.
            BuildDialog();
            BuildLog();
            BuildTrade();
            BuildTrainer();
            BuildBank();
            BuildTravel();
        }

        void BuildDialog()
        {
            // Takes the middle 40 % of the width. Title and text have fixed heights, and the
            // button area below them takes the remaining height through flexibleHeight 1.
            var box = UiKit.Anchor(UiKit.PanelBox("Dialog", _root).rectTransform, new Vector2(0.30f, 0.22f), new Vector2(0.70f, 0.72f), default, default);
            _dialog = box.gameObject;
            UiKit.Column(box, 20, 8);
            _dialogTitle = UiKit.Label(box, "", 24, Gold, FontStyle.Bold, TextAnchor.UpperLeft, 34);
            _dialogText = UiKit.Label(box, "", 17, UiKit.Text, FontStyle.Normal, TextAnchor.UpperLeft, 250);
            _dialogText.supportRichText = true;

            _dialogButtons = UiKit.Rect("Buttons", box);
            // childControlHeight without force-expand lets each button keep the preferredHeight
            // that AddButton gives it.
            var group = _dialogButtons.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 6;
            group.childForceExpandHeight = false;
            group.childControlHeight = true;
            group.childControlWidth = true;
            _dialogButtons.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1;
            _dialog.SetActive(false);
        }

        void BuildTrade()
        {
            var box = UiKit.Anchor(UiKit.PanelBox("Trade", _root).rectTransform, new Vector2(0.18f, 0.16f), new Vector2(0.82f, 0.86f), default, default);
            _trade = box.gameObject;

            // Builds a titled column between the given anchors inside the trade box and returns
            // only the inner list rect, which ShowTrade clears and refills. BuildBank has its own
            // copy bound to its own box.
            RectTransform ListBox(string name, Vector2 min, Vector2 max, string title)
            {
                var holder = UiKit.Anchor(UiKit.Rect(name, box), min, max, new Vector2(18, 8), new Vector2(-18, -4));
                UiKit.Column(holder, 4, 4);
                UiKit.Heading(holder, title);
                var list = UiKit.Rect("List", holder);
                var g = list.gameObject.AddComponent<VerticalLayoutGroup>();
                g.spacing = 3;
                g.childForceExpandHeight = false;
                g.childControlHeight = true;
                g.childControlWidth = true;
                return list;
            }

            // The header strip is the top 10 % of the box: a gold label on the left and a close
            // button on the right.
            var head = UiKit.Anchor(UiKit.Rect("Head", box), new Vector2(0, 0.9f), new Vector2(1, 1), new Vector2(18, 0), new Vector2(-18, -8));
            _tradeGold = UiKit.Label(head, "", 20, Gold, FontStyle.Bold, TextAnchor.MiddleLeft, -1);
            UiKit.Anchor(_tradeGold.rectTransform, Vector2.zero, Vector2.one, default, default);
            UiKit.Anchor((RectTransform)UiKit.TextButton(head, "Schließen", CloseTrade).transform, new Vector2(0.82f, 0.10f), new Vector2(1, 0.9f), default, default);

            // Stock fills the left half and the bag the right half, between 14 % and 90 % of the
            // height. The bottom 14 % holds the hover and result text.
            _stockList = ListBox("Stock", new Vector2(0, 0.14f), new Vector2(0.5f, 0.9f), "Ware (Klick = kaufen)");
            _bagList = ListBox("Bag", new Vector2(0.5f, 0.14f), new Vector2(1, 0.9f), "Deine Tasche (Klick = verkaufen)");

            var info = UiKit.Anchor(UiKit.Rect("Info", box), new Vector2(0, 0), new Vector2(1, 0.14f), new Vector2(18, 10), new Vector2(-18, -4));
            _tradeInfo = UiKit.Label(info, "", 15, UiKit.TextDim, FontStyle.Italic, TextAnchor.UpperLeft, -1);
            UiKit.Anchor(_tradeInfo.rectTransform, Vector2.zero, Vector2.one, default, default);
            _trade.SetActive(false);
        }

        void BuildTrainer()
        {
            // The trainer has one list instead of two. Its info area is taller (20 %) and takes
            // rich text, because hovering writes a bold skill name into it.
            var box = UiKit.Anchor(UiKit.PanelBox("Trainer", _root).rectTransform, new Vector2(0.27f, 0.16f), new Vector2(0.73f, 0.86f), default, default);
            _train = box.gameObject;

            var head = UiKit.Anchor(UiKit.Rect("Head", box), new Vector2(0, 0.9f), new Vector2(1, 1), new Vector2(18, 0), new Vector2(-18, -8));
            _trainHead = UiKit.Label(head, "", 20, Gold, FontStyle.Bold, TextAnchor.MiddleLeft, -1);
            UiKit.Anchor(_trainHead.rectTransform, Vector2.zero, Vector2.one, default, default);
            _trainHead.supportRichText = true;
            UiKit.Anchor((RectTransform)UiKit.TextButton(head, "Zurück", CloseTrain).transform, new Vector2(0.78f, 0.10f), new Vector2(1, 0.9f), default, default);

            var list = UiKit.Anchor(UiKit.Rect("List", box), new Vector2(0, 0.20f), new Vector2(1, 0.9f), new Vector2(18, 8), new Vector2(-18, -4));
            var g = list.gameObject.AddComponent<VerticalLayoutGroup>();
            g.spacing = 4;
            g.childForceExpandHeight = false;
            g.childControlHeight = true;
            g.childControlWidth = true;
            _trainList = list;

            var info = UiKit.Anchor(UiKit.Rect("Info", box), new Vector2(0, 0), new Vector2(1, 0.20f), new Vector2(18, 10), new Vector2(-18, -4));
            _trainInfo = UiKit.Label(info, "", 15, UiKit.TextDim, FontStyle.Italic, TextAnchor.UpperLeft, -1);
            UiKit.Anchor(_trainInfo.rectTransform, Vector2.zero, Vector2.one, default, default);
            _trainInfo.supportRichText = true;
            _train.SetActive(false);
        }

        /// <summary>The shared vault. German.</summary>
        void BuildBank()
        {
            var box = UiKit.Anchor(UiKit.PanelBox("Bank", _root).rectTransform, new Vector2(0.18f, 0.16f), new Vector2(0.82f, 0.86f), default, default);
            _bank = box.gameObject;

            var head = UiKit.Anchor(UiKit.Rect("Head", box), new Vector2(0, 0.9f), new Vector2(1, 1), new Vector2(18, 0), new Vector2(-18, -8));
            _bankHead = UiKit.Label(head, "", 20, Gold, FontStyle.Bold, TextAnchor.MiddleLeft, -1);
            UiKit.Anchor(_bankHead.rectTransform, Vector2.zero, Vector2.one, default, default);
            UiKit.Anchor((RectTransform)UiKit.TextButton(head, "Zurück", CloseBank).transform, new Vector2(0.82f, 0.10f), new Vector2(1, 0.9f), default, default);

            // Same column builder as in BuildTrade, but it adds to the bank box.
            RectTransform ListBox(string name, Vector2 min, Vector2 max, string title)
            {
                var holder = UiKit.Anchor(UiKit.Rect(name, box), min, max, new Vector2(18, 8), new Vector2(-18, -4));
                UiKit.Column(holder, 4, 4);
                UiKit.Heading(holder, title);
                var list = UiKit.Rect("List", holder);
                var g = list.gameObject.AddComponent<VerticalLayoutGroup>();
                g.spacing = 3;
                g.childForceExpandHeight = false;
                g.childControlHeight = true;
                g.childControlWidth = true;
                return list;
            }

            // The left column withdraws items from the vault, and the right column deposits items
            // from the bag.
            _vaultList = ListBox("Vault", new Vector2(0, 0.14f), new Vector2(0.5f, 0.9f), "Bankfach (Klick = abheben)");
            _vaultBag = ListBox("Bag", new Vector2(0.5f, 0.14f), new Vector2(1, 0.9f), "Deine Tasche (Klick = einlagern)");

            var info = UiKit.Anchor(UiKit.Rect("Info", box), new Vector2(0, 0), new Vector2(1, 0.14f), new Vector2(18, 10), new Vector2(-18, -4));
            _bankInfo = UiKit.Label(info, "", 15, UiKit.TextDim, FontStyle.Italic, TextAnchor.UpperLeft, -1);
            UiKit.Anchor(_bankInfo.rectTransform, Vector2.zero, Vector2.one, default, default);
            _bank.SetActive(false);
        }

        /// <summary>
        /// The waystone list: every waystone you have found, shown by name; the others stay hidden
        /// until you go there. German.
        /// </summary>
        void BuildTravel()
        {
            var box = UiKit.Anchor(UiKit.PanelBox("Travel", _root).rectTransform, new Vector2(0.30f, 0.18f), new Vector2(0.70f, 0.84f), default, default);
            _travel = box.gameObject;

            var head = UiKit.Anchor(UiKit.Rect("Head", box), new Vector2(0, 0.9f), new Vector2(1, 1), new Vector2(18, 0), new Vector2(-18, -8));
            _travelHead = UiKit.Label(head, "", 20, Gold, FontStyle.Bold, TextAnchor.MiddleLeft, -1);
            UiKit.Anchor(_travelHead.rectTransform, Vector2.zero, Vector2.one, default, default);
            _travelHead.supportRichText = true;
            UiKit.Anchor((RectTransform)UiKit.TextButton(head, "Schließen", CloseTravel).transform, new Vector2(0.75f, 0.10f), new Vector2(1, 0.9f), default, default);

            // The list takes 16–90 % of the height, and the info text sits below it.
            var list = UiKit.Anchor(UiKit.Rect("List", box), new Vector2(0, 0.16f), new Vector2(1, 0.9f), new Vector2(18, 8), new Vector2(-18, -4));
            var g = list.gameObject.AddComponent<VerticalLayoutGroup>();
            g.spacing = 4;
            g.childForceExpandHeight = false;
            g.childControlHeight = true;
            g.childControlWidth = true;
            _travelList = list;

            var info = UiKit.Anchor(UiKit.Rect("Info", box), new Vector2(0, 0), new Vector2(1, 0.16f), new Vector2(18, 10), new Vector2(-18, -4));
            _travelInfo = UiKit.Label(info, "", 15, UiKit.TextDim, FontStyle.Italic, TextAnchor.UpperLeft, -1);
            UiKit.Anchor(_travelInfo.rectTransform, Vector2.zero, Vector2.one, default, default);
            _travel.SetActive(false);
        }

        public void OpenTravel()
        {
            // Does nothing unless the world reports a nearby waystone. It hides the dialog panel
            // but leaves _talking as it is, resets the hint text, and builds the list.
            if (_world.NearWaystone == null) return;
            _dialog.SetActive(false);
            _travel.SetActive(true);
            _travelInfo.text = "Wegsteine entdeckst du, indem du zu ihnen gehst. Reisen kostet etwas Gold und geht nicht im Kampf.";
            ShowTravel();
        }

        public void CloseTravel() => _travel.SetActive(false);

        void ShowTravel()
        {
            // The header falls back to "?" when there is no nearby waystone or its id is not in
            // the database.
            string here = _world.NearWaystone != null ? _world.NearWaystone.waystoneId : null;
            var found = GameSession.Current.Waystones;
            // The price is computed once from the player level, so every destination shows the
            // same cost. If Travel.Cost gives 50, every discovered line reads "50 G".
            long cost = Travel.Cost(_world.Sheet.Level);
            _travelHead.text = $"Wegstein {(here != null && _world.Db.TryWaystone(here, out var h) ? h.Name.De : "?")}   <size=15><color=#d8c8a8>Gold: {_world.Sheet.Gear.Gold}</color></size>";
            Clear(_travelList);

            // Every waystone in the database gets a line in database order. The current one is
            // green and marked as here, discovered ones show the price, and undiscovered ones show
            // only a placeholder.
            foreach (var ws in _world.Db.Waystones)
            {
                string id = ws.Id;
                bool known = found.Contains(id);
                string label = id == here
                    ? $"<color=#8fd07a>{ws.Name.De}</color>  <size=12><color=#9a8f7a>(hier)</color></size>"
                    : known ? $"{ws.Name.De}  <color=#ffd040>{cost} G</color>"
                            : "<color=#6a645a>??? – noch nicht entdeckt</color>";

                var b = UiKit.TextButton(_travelList, label, () =>
                {
                    // An Ok result writes nothing here. NotEnoughGold gets its own message, and
                    // any other failure gets a general one.
                    var r = _world.TravelTo(id);
                    if (r != Travel.Result.Ok) _travelInfo.text = r == Travel.Result.NotEnoughGold ? "Nicht genug Gold." : "Das geht gerade nicht.";
                });
                b.gameObject.AddComponent<LayoutElement>().preferredHeight = 34;
                var t = b.GetComponentInChildren<Text>();
                if (t != null) { t.supportRichText = true; t.alignment = TextAnchor.MiddleLeft; }
                // Only discovered, non-current and affordable waystones are clickable. Gold is
                // read when the list is built, so the state reflects gold at that moment.
                b.interactable = known && id != here && _world.Sheet.Gear.Gold >= cost;
            }
        }

        public void OpenBank()
        {
            // Needs an active conversation; the bank header uses the NPC name.
            if (_talking == null) return;
            _dialog.SetActive(false);
            _bank.SetActive(true);
            _bankInfo.text = $"Das Bankfach fasst {Gear.BankSize} Gegenstände und ist in jeder Bank dasselbe.";
            ShowBank();
        }

        public void CloseBank()
        {
            // Returns to the dialog only while a conversation is still running. After Close has
            // cleared _talking, it just hides the bank.
            _bank.SetActive(false);
            if (_talking != null)
            {
                _dialog.SetActive(true);
                ShowDialog();
            }
        }

        void ShowBank()
        {
            var gear = _world.Sheet.Gear;
            // The header shows current vault use against Gear.BankSize; with 3 items and a size of
            // 20 it reads "3/20".
            _bankHead.text = $"{_talking.Def.Name.De} – Bankfach {gear.Bank.Count}/{Gear.BankSize}";

            Clear(_vaultList);
            Clear(_vaultBag);

            // Each click reports the outcome of Withdraw or Deposit (false means the receiving
            // side is full) and then rebuilds both columns through ShowBank.
            foreach (var it in gear.Bank.ToList())
            {
                BankButton(_vaultList, it, () =>
                {
                    _bankInfo.text = _world.Withdraw(it) ? "Abgehoben: " + it.Name : "Deine Tasche ist voll.";
                    ShowBank();
                });
            }
            // An empty column gets an italic placeholder so it does not look broken.
            if (gear.Bank.Count == 0) UiKit.Label(_vaultList, "<i>Leer.</i>", 15, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);

            foreach (var it in gear.Bag.ToList())
            {
                BankButton(_vaultBag, it, () =>
                {
                    _bankInfo.text = _world.Deposit(it) ? "Eingelagert: " + it.Name : "Das Bankfach ist voll.";
                    ShowBank();
                });
            }
            if (gear.Bag.Count == 0) UiKit.Label(_vaultBag, "<i>Leer.</i>", 15, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);
        }

        void BankButton(RectTransform parent, Item item, UnityEngine.Events.UnityAction onClick)
        {
            // Text is the item name in its rarity color plus its level in small grey.
            var b = UiKit.TextButton(parent, $"<color={Hex(item.Rarity.Color)}>{item.Name}</color>  <size=12><color=#9a8f7a>St. {item.Level}</color></size>", onClick, 14);
            b.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
            var t = b.GetComponentInChildren<Text>();
            if (t != null) { t.supportRichText = true; t.alignment = TextAnchor.MiddleLeft; }
            // Pointer-enter writes the full item details to the bank info line. There is no exit
            // entry, so the text stays until something else replaces it.
            var trigger = b.gameObject.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => _bankInfo.text = ItemDetails(item));
            trigger.triggers.Add(enter);
        }

        public void OpenTrain()
        {
            // Needs an active conversation, like the trade and bank windows.
            if (_talking == null) return;
            _dialog.SetActive(false);
            _train.SetActive(true);
            _trainInfo.text = "Neue Fertigkeiten lernst du hier gegen Lehrgeld. Ränge erhöhst du danach mit Fertigkeitspunkten (K).";
            ShowTrain();
        }

        public void CloseTrain()
        {
            _train.SetActive(false);
            if (_talking != null)
            {
                _dialog.SetActive(true);
                ShowDialog();
            }
        }

        void ShowTrain()
        {
            // If the conversation ended meanwhile, the trainer window closes instead of drawing.
            if (_talking == null) { _train.SetActive(false); return; }
            var npc = _talking.Def;
            var me = _world.Player.Unit;
            var sheet = _world.Sheet;
            _trainHead.text = $"{npc.Name.De} – Unterweisung   <size=15><color=#d8c8a8>Gold: {sheet.Gear.Gold}</color></size>";
            Clear(_trainList);

            // An NPC who does not teach the player's class shows a single notice. The respec
            // button below is still added.
            if (!npc.Teaches(sheet.Class.Id))
            {
                UiKit.Label(_trainList, $"<i>{npc.Name.De} unterrichtet keine {sheet.Class.Name.De}.</i>", 16, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);
            }
            else
            {
                // Each offered skill is checked with CanTrain. The result sets both the reason
                // text and whether the button is enabled.
                var offer = _world.Battle.TrainerOffer(me, npc);
                if (offer.Count == 0)
                    UiKit.Label(_trainList, "<i>Du kennst alles, was ich dir beibringen kann.</i>", 16, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);

                foreach (var sk in offer)
                {
                    string id = sk.Id;
                    var can = _world.Battle.CanTrain(me, id, npc);
                    long cost = Rules.TrainCost(sk.RequiredLevel);
                    // Results without a case, Ok among them, leave the reason empty.
                    string why = can switch
                    {
                        Battle.TrainResult.TooLow => $"<color=#c06a5a>ab Stufe {sk.RequiredLevel}</color>",
                        Battle.TrainResult.MissingRequirement => "<color=#c06a5a>erst " + string.Join(", ", sk.Requires.Where(q => me.RankOf(q) == 0).Select(q => _world.Db.Skill(q).Name.De)) + "</color>",
                        Battle.TrainResult.NotEnoughGold => "<color=#c06a5a>zu wenig Gold</color>",
                        _ => "",
                    };

                    var b = UiKit.TextButton(_trainList, $"{sk.Name.De}  <size=12><color=#9a8f7a>Stufe {sk.RequiredLevel}{(sk.Kind == SkillKind.Passive ? ", passiv" : "")}</color></size>   <color=#ffd040>{cost} G</color>   {why}", () =>
                    {
                        // Trains by the NPC's id, then redraws so gold and the other buttons
                        // reflect the change.
                        var r = _world.Train(npc.Id, id);
                        _trainInfo.text = r == Battle.TrainResult.Ok ? "Gelernt: " + _world.Db.Skill(id).Name.De + ". Leg sie im Fertigkeitsbaum (K) auf eine Taste." : "Das geht noch nicht.";
                        ShowTrain();
                    }, 14);
                    b.gameObject.AddComponent<LayoutElement>().preferredHeight = 32;
                    var t = b.GetComponentInChildren<Text>();
                    if (t != null) { t.supportRichText = true; t.alignment = TextAnchor.MiddleLeft; }
                    // Only Ok enables learning. The hover trigger below is its own component, so
                    // disabled rows still show their description.
                    b.interactable = can == Battle.TrainResult.Ok;
                    var trigger = b.gameObject.AddComponent<EventTrigger>();
                    var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                    enter.callback.AddListener(_ => _trainInfo.text = "<b>" + sk.Name.De + "</b> – " + sk.Description.De);
                    trigger.triggers.Add(enter);
                }
            }

            // Respec is the other thing a trainer sells. Out of combat and for gold. German.
            long respec = Rules.RespecCost(sheet.Level);
            // Not gated by interactable, so a failed respec is only reported after the click.
            // Success saves the session at once with the player's position and raises a banner;
            // either way the list is redrawn.
            var rb = UiKit.TextButton(_trainList, $"<color=#d8a35a>Umskillen</color>  <size=12><color=#9a8f7a>Ränge und Attribute zurück – {(respec == 0 ? "kostenlos" : respec + " G")}</color></size>", () =>
            {
                bool ok = _world.Battle.Respec(_world.Player.Unit);
                if (ok)
                {
                    GameSession.SaveNow(_world.Player.transform.position);
                    _world.RaiseBanner("Fertigkeiten und Attribute zurückgesetzt");
                }
                _trainInfo.text = ok ? "Alles zurückgesetzt. Verteile die Punkte neu." : "Nicht im Kampf und nur mit genug Gold.";
                ShowTrain();
            }, 14);
            rb.gameObject.AddComponent<LayoutElement>().preferredHeight = 32;
            var rt = rb.GetComponentInChildren<Text>();
            if (rt != null) { rt.supportRichText = true; rt.alignment = TextAnchor.MiddleLeft; }
        }

        /// <summary>The skill tree uses this when you pick a skill to learn. German.</summary>
        public Battle.TrainResult TrainSelected(string skillId)
        {
            // Uses the current conversation partner as trainer, redraws the list, and returns the
            // result so the caller can react.
            var r = _world.Train(_talking.Def.Id, skillId);
            ShowTrain();
            return r;
        }

        public void OpenTrade()
        {
            // Needs an active conversation; the vendor is looked up by the NPC's id in ShowTrade.
            if (_talking == null) return;
            _dialog.SetActive(false);
            _trade.SetActive(true);
            _tradeInfo.text = "Fahre über einen Gegenstand für Details. Verkaufte Gegenstände kannst du zurückkaufen.";
            ShowTrade();
        }

        public void CloseTrade()
        {
            // Mirrors CloseBank: the dialog comes back only while _talking is set.
            _trade.SetActive(false);
            if (_talking != null)
            {
                _dialog.SetActive(true);
                ShowDialog();
            }
        }

        // ------------------------------------------------------- item display
        // Both sides of every shop are clickable and show the full item on hover; German.

        static string Hex(Rgb c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

        /// <summary>
        /// The price is passed in, so the same line format serves buying (BuyPrice) and selling or
        /// buyback (SellPrice).
        /// </summary>
        string ItemLine(Item i, long price) =>
            $"<color={Hex(i.Rarity.Color)}>{i.Name}</color>  <size=12><color=#9a8f7a>St. {i.Level}</color></size>   <color=#ffd040>{price} G</color>";

        /// <summary>
        /// Builds "name – rarity · level, ...". Armor and damage appear only when positive, and
        /// each affix is added in turn. Crit chance is scaled to a percent (0.05 becomes "5 %"),
        /// other values keep up to one decimal (12.34 becomes "12.3"), and a set name comes last.
        /// </summary>
        static string ItemDetails(Item i)
        {
            var parts = new List<string> { $"{i.Rarity.Name.De} · Stufe {i.Level}" };
            if (i.Armor > 0) parts.Add($"Rüstung {i.Armor:0}");
            if (i.DamagePct > 0) parts.Add($"Schaden +{i.DamagePct:0.#} %");
            foreach (var (a, v) in i.Affixes)
                parts.Add(a.Name.De + ": " + (a.Stat == ItemStat.CritChance ? (v * 100f).ToString("0.#") + " %" : v.ToString("0.#")));
            if (i.Set != null) parts.Add("Set: " + i.Set.Name.De);
            return i.Name + " – " + string.Join(", ", parts);
        }

        void ShowTrade()
        {
            // Closes the trade window if the conversation has ended.
            if (_talking == null) { _trade.SetActive(false); return; }
            string npcId = _talking.Def.Id;
            var stock = _world.VendorOf(npcId);
            var gear = _world.Sheet.Gear;
            _tradeGold.text = $"{_talking.Def.Name.De} – Gold: {gear.Gold}";

            Clear(_stockList);
            Clear(_bagList);

            foreach (var it in stock.Items.ToList())
            {
                // A stock item is clickable only if affordable when the list is built; the world
                // call still reports its own result.
                TradeButton(_stockList, ItemLine(it, Pricing.BuyPrice(it)), it, () =>
                {
                    Report(_world.Buy(npcId, it), it, true);
                }).interactable = gear.Gold >= Pricing.BuyPrice(it);
            }
            // The buyback heading and rows appear only when there is something to buy back. Rows
            // are priced at the item's sell price, call the same Buy as stock, and are never
            // greyed out.
            if (stock.Buyback.Count > 0)
            {
                UiKit.Heading(_stockList, "Rückkauf");
                foreach (var it in stock.Buyback.ToList())
                {
                    TradeButton(_stockList, ItemLine(it, Pricing.SellPrice(it)), it, () => Report(_world.Buy(npcId, it), it, true));
                }
            }

            // Every bag item can be sold, and each sale goes through Report like the purchases.
            foreach (var it in gear.Bag.ToList())
            {
                TradeButton(_bagList, ItemLine(it, Pricing.SellPrice(it)), it, () =>
                {
                    Report(_world.Sell(npcId, it), it, false);
                });
            }
            if (gear.Bag.Count == 0) UiKit.Label(_bagList, "<i>Leer.</i>", 15, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft);
        }

        /// <summary>A clickable line with a tooltip of the whole item. German.</summary>
        UnityEngine.UI.Button TradeButton(RectTransform parent, string text, Item item, UnityEngine.Events.UnityAction onClick)
        {
            // Works like BankButton but returns the button so the caller can set interactable, and
            // hover writes to the trade info line.
            var b = UiKit.TextButton(parent, text, onClick, 14);
            b.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
            var t = b.GetComponentInChildren<Text>();
            if (t != null) { t.supportRichText = true; t.alignment = TextAnchor.MiddleLeft; }
            var trigger = b.gameObject.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => _tradeInfo.text = ItemDetails(item));
            trigger.triggers.Add(enter);
            return b;
        }

        void Report(VendorStock.Result r, Item item, bool buying)
        {
            // Results without a case fall to the general message. A sale quotes SellPrice computed
            // again from the item.
            _tradeInfo.text = r switch
            {
                VendorStock.Result.Ok => buying ? "Gekauft: " + item.Name : $"Verkauft: {item.Name} für {Pricing.SellPrice(item)} Gold",
                VendorStock.Result.NotEnoughGold => "Nicht genug Gold.",
                VendorStock.Result.BagFull => "Deine Tasche ist voll.",
                _ => "Das geht nicht.",
            };
            // Every trade click ends here, so the lists always redraw after a purchase or sale.
            ShowTrade();
        }

        Button AddButton(RectTransform parent, string text, UnityEngine.Events.UnityAction onClick)
        {
            // A larger font and a 38-pixel row, used for the dialog and log buttons.
            var b = UiKit.TextButton(parent, text, onClick, 16);
            b.gameObject.AddComponent<LayoutElement>().preferredHeight = 38;
            return b;
        }

        static void Clear(RectTransform t)
        {
            // Runs backwards so indices stay valid. Destroy takes effect at the end of the frame,
            // so the old children still exist for the rest of the current frame.
            for (int i = t.childCount - 1; i >= 0; i--)
                Destroy(t.GetChild(i).gameObject);
        }

        // ------------------------------------------------------------- dialog

        public void Open(NpcView npc)
        {
            // Called through DialogOpened. It always starts at the greeting and hides the log so
            // the two windows do not stack.
            _talking = npc;
            _shownQuest = null;
            _log.SetActive(false);
            _dialog.SetActive(true);
            ShowDialog();
        }

        public void Close()
        {
            // Clearing _talking makes the Close methods of trade, trainer and bank stop returning
            // to the dialog, and makes their Show methods bail out. Travel and the log are left
            // alone.
            _dialog.SetActive(false);
            if (_trade != null) _trade.SetActive(false);
            if (_train != null) _train.SetActive(false);
            if (_bank != null) _bank.SetActive(false);
            _talking = null;
        }

        public void Select(string questId)
        {
            // Switches the dialog from the greeting to this quest's detail view.
            _shownQuest = questId;
            ShowDialog();
        }

        void ShowDialog()
        {
            // Without a conversation partner, this closes everything instead of drawing.
            if (_talking == null) { Close(); return; }
            var npc = _talking.Def;
            var log = _world.Quests;
            int level = _world.Sheet.Level;
            _dialogTitle.text = npc.Name.De + (!string.IsNullOrEmpty(npc.Title.De) ? "  <size=16><color=#b7a88c>" + npc.Title.De + "</color></size>" : "");
            Clear(_dialogButtons);

            // Quest view when the chosen id resolves. No state shows the offer with accept, Ready
            // at this turn-in NPC shows completion, and any other state shows progress only. An id
            // missing from the database falls through to the greeting.
            if (_shownQuest != null && _world.Db.TryQuest(_shownQuest, out var def))
            {
                var state = log.Get(def.Id);
                if (state == null)
                {
                    _dialogText.text = $"<b>{def.Name.De}</b>\n\n{def.Offer.De}\n\n{ObjectiveLines(def, null)}\n{RewardLine(def)}";
                    AddButton(_dialogButtons, "Annehmen", () =>
                    {
                        _world.AcceptQuest(def.Id);
                        _shownQuest = null;
                        ShowDialog();
                    });
                }
                else if (state.Status == QuestStatus.Ready && def.TurnInId == npc.Id)
                {
                    _dialogText.text = $"<b>{def.Name.De}</b>\n\n{def.Complete.De}\n\n{RewardLine(def)}";
                    AddButton(_dialogButtons, "Abschließen", () =>
                    {
                        // A false result is read as a full bag. The message is appended and the
                        // view stays, so the player can make room and try again.
                        if (!_world.TurnInQuest(def.Id, npc.Id))
                        {
                            _dialogText.text += "\n\n<color=#d86a5a>Deine Tasche ist voll.</color>";
                            return;
                        }
                        _shownQuest = null;
                        ShowDialog();
                    });
                }
                else
                {
                    _dialogText.text = $"<b>{def.Name.De}</b>\n\n{def.Progress.De}\n\n{ObjectiveLines(def, state)}";
                }
                // Every quest view gets a back button to the greeting.
                AddButton(_dialogButtons, "Zurück", () => { _shownQuest = null; ShowDialog(); });
                return;
            }

            // Greeting plus the quests this NPC has for us.
            var text = new StringBuilder(npc.Greeting.De);
            _dialogText.text = text.ToString();

            // Role buttons come first, in a fixed order; an NPC with several roles gets several
            // buttons.
            if (npc.Roles.Contains(NpcRole.Vendor))
                AddButton(_dialogButtons, "<color=#ffd040>$</color>  Handeln", OpenTrade);
            if (npc.Roles.Contains(NpcRole.Trainer))
                AddButton(_dialogButtons, "<color=#7fb0ff>+</color>  Unterweisung", OpenTrain);
            if (npc.Roles.Contains(NpcRole.Banker))
                AddButton(_dialogButtons, "<color=#ffd040>»</color>  Bankfach öffnen", OpenBank);
            if (npc.Roles.Contains(NpcRole.Innkeeper))
            {
                // The price depends on player level, and the button is disabled when unaffordable
                // at build time. The result replaces the greeting text without rebuilding the
                // buttons.
                long innCost = Rules.InnCost(level);
                var rest = AddButton(_dialogButtons, $"<color=#7fb0ff>»</color>  Zimmer und Mahlzeit ({innCost} Gold) – ausruhen", () =>
                {
                    _dialogText.text = _world.RestAtInn()
                        ? "Ein warmes Bett, ein heißer Eintopf. Du fühlst dich <color=#7fb0ff>ausgeruht</color>."
                        : "<color=#d86a5a>Nicht im Kampf – und nur mit genug Gold.</color>";
                });
                rest.interactable = _world.Sheet.Gear.Gold >= innCost;
            }

            // Quest buttons follow in three groups: turn-ins marked "?", offers marked "!" and
            // filtered by player level, and in-progress quests marked "…". The farewell button at
            // the end calls Close.
            foreach (var q in log.TurnIns(npc.Id))
            {
                string id = q.Def.Id;
                AddButton(_dialogButtons, "<color=#ffd040>?</color>  " + q.Def.Name.De, () => Select(id));
            }
            foreach (var q in log.Offers(npc.Id, level))
            {
                string id = q.Id;
                AddButton(_dialogButtons, "<color=#ffd040>!</color>  " + q.Name.De, () => Select(id));
            }
            foreach (var q in log.InProgress(npc.Id))
            {
                string id = q.Def.Id;
                AddButton(_dialogButtons, "<color=#9a9a9a>…</color>  " + q.Def.Name.De, () => Select(id));
            }
            AddButton(_dialogButtons, "Auf Wiedersehen", Close);
        }

        /// <summary>
        /// A null state means the quest is not accepted, so every count reads 0.
        /// </summary>
        static string ObjectiveLines(QuestDef def, QuestState st)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < def.Objectives.Count; i++)
            {
                var o = def.Objectives[i];
                int cur = st != null ? st.Progress[i] : 0;
                bool done = cur >= o.Count;
                // The count appears only when an objective needs more than one. For a target of 5
                // with 3 done it reads " 3/5" in the neutral color; at 5/5 the line turns green
                // with a check.
                string count = o.Count > 1 ? $" {cur}/{o.Count}" : "";
                sb.Append(done ? "<color=#8fd07a>√ " : "<color=#d8c8a8>• ").Append(o.Label.De).Append(count).Append("</color>\n");
            }
            return sb.ToString();
        }

        string RewardLine(QuestDef def)
        {
            // Returns an empty string when the reward has no XP, gold or item, so callers just get
            // nothing.
            var r = def.Reward;
            var parts = new List<string>();
            if (r.Xp > 0) parts.Add($"{r.Xp} EP");
            if (r.Gold > 0) parts.Add($"{r.Gold} Gold");
            if (r.ItemBase != null)
            {
                // The item base and optional rarity are looked up by id. An unknown base shows its
                // raw id, and an unknown rarity is left out.
                var b = _world.Db.Items.Bases.FirstOrDefault(x => x.Id == r.ItemBase);
                var rar = r.ItemRarity != null ? _world.Db.Items.Rarities.FirstOrDefault(x => x.Id == r.ItemRarity) : null;
                parts.Add((rar != null ? rar.Name.De + " " : "") + (b != null ? b.Name.De : r.ItemBase));
            }
            return parts.Count > 0 ? "<color=#d8a35a>Belohnung: " + string.Join(", ", parts) + "</color>" : "";
        }

        // ---------------------------------------------------------- tracker

        void RefreshTracker()
        {
            // Shows only the first five quests in the order Active yields them.
            var sb = new StringBuilder();
            foreach (var q in _world.Quests.Active.Take(5))
            {
                sb.Append("<b><color=#ffd040>").Append(q.Def.Name.De).Append("</color></b>\n");
                // A Ready quest shows where to hand it in instead of its objectives.
                if (q.Status == QuestStatus.Ready)
                {
                    sb.Append("<color=#8fd07a>  Abgabe bei ").Append(_world.Db.Npc(q.Def.TurnInId).Name.De).Append("</color>\n");
                }
                else
                {
                    for (int i = 0; i < q.Def.Objectives.Count; i++)
                    {
                        var o = q.Def.Objectives[i];
                        int cur = q.Progress[i];
                        bool done = cur >= o.Count;
                        sb.Append(done ? "<color=#8fd07a>  √ " : "  • ")
                            .Append(o.Label.De)
                            .Append(o.Count > 1 ? $" {cur}/{o.Count}" : "")
                            .Append(done ? "</color>\n" : "\n");
                    }
                }
                // A blank line separates quests.
                sb.Append('\n');
            }
            _tracker.text = sb.ToString();
        }

        // ---------------------------------------------------------- log

        /// <summary>
        /// The quest log as a window with the list of quests and the details of the one picked. German.
        /// </summary>
        void BuildLog()
        {
            // The quest list has a fixed 200-pixel preferred height above a 260-pixel detail
            // label.
            var box = UiKit.Anchor(UiKit.PanelBox("QuestLog", _root).rectTransform, new Vector2(0.27f, 0.20f), new Vector2(0.73f, 0.85f), default, default);
            _log = box.gameObject;
            UiKit.Column(box, 18, 6);
            UiKit.Heading(box, "Aufgaben (L)");

            _logButtons = UiKit.Rect("List", box);
            var group = _logButtons.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 4;
            group.childForceExpandHeight = false;
            group.childControlHeight = true;
            group.childControlWidth = true;
            _logButtons.gameObject.AddComponent<LayoutElement>().preferredHeight = 200;

            _logText = UiKit.Label(box, "", 16, UiKit.Text, FontStyle.Normal, TextAnchor.UpperLeft, 260);
            _logText.supportRichText = true;
            _log.SetActive(false);
        }

        void ShowLog()
        {
            Clear(_logButtons);
            // The list is taken once so the selection fix and the buttons see the same quests.
            var quests = _world.Quests.Active.ToList();
            // The selection falls back to the first quest, or null when none is active.
            if (_logSelected == null || quests.All(s => s.Def.Id != _logSelected))
                _logSelected = quests.FirstOrDefault()?.Def.Id;

            foreach (var q in quests)
            {
                string id = q.Def.Id;
                var b = AddButton(_logButtons, (q.Status == QuestStatus.Ready ? "√ " : "") + q.Def.Name.De, () =>
                {
                    _logSelected = id;
                    ShowLog();
                });
                // The chosen quest's button is shown as selected; clicking another sets the
                // selection and redraws.
                UiKit.SetSelected(b, id == _logSelected);
            }

            // Returning here is what keeps the detail code below from running with no quest to
            // show.
            if (quests.Count == 0)
            {
                _logText.text = "<i>Keine offenen Aufgaben. Sprich mit Leuten, über denen ein <color=#ffd040>!</color> schwebt.</i>";
                return;
            }

            // Details of the one picked; abandoning stays with the quest it belongs to.
            var st = _world.Quests.Get(_logSelected);
            // Reached only with at least one active quest, and the fix above guarantees
            // _logSelected is among them.
            string turnIn = _world.Db.Npc(st.Def.TurnInId).Name.De;
            _logText.text =
                "<b>" + st.Def.Name.De + "</b>\n\n" +
                st.Def.Offer.De + "\n\n" +
                ObjectiveLines(st.Def, st) +
                "\nAbgabe bei: " + turnIn + "\n" +
                RewardLine(st.Def);

            // The abandon button shares the quest-list container and is moved to the end, below
            // the quests. After abandoning, the log and tracker are redrawn directly.
            var ab = AddButton(_logButtons, "<color=#d86a5a>Aufgabe abbrechen</color>", () =>
            {
                _world.Quests.Abandon(_logSelected);
                ShowLog();
                RefreshTracker();
            });
            ab.transform.SetAsLastSibling();
        }

        void LateUpdate()
        {
            // Runs after the frame's other updates. While UiKit.Typing is set the keyboard is
            // treated as absent, so typing never fires the hotkeys.
            if (_world == null || _world.Player == null) return;
            var kb = UiKit.Typing ? null : Keyboard.current;
            if (kb != null)
            {
                // L toggles the log, and opening it ends any conversation first.
                if (kb.lKey.wasPressedThisFrame)
                {
                    _log.SetActive(!_log.activeSelf);
                    if (_log.activeSelf) { Close(); ShowLog(); }
                }
                if (kb.escapeKey.wasPressedThisFrame) { Close(); _log.SetActive(false); if (_travel != null) _travel.SetActive(false); }
                // F opens travel only with no conversation or travel window open, a waystone
                // nearby, and no NPC within NpcView.TalkRange of the player.
                if (kb.fKey.wasPressedThisFrame && !DialogOpen && !TravelOpen
                    && _world.NearWaystone != null
                    && _world.Npcs.All(n => Vector3.Distance(n.transform.position, _world.Player.transform.position) > NpcView.TalkRange))
                    OpenTravel();
            }

            // Walk away and the conversation ends; the same for the waystone window.
            if (DialogOpen && Vector3.Distance(_talking.transform.position, _world.Player.transform.position) > 5.7f) Close();
            // The travel window closes as soon as the world stops reporting a nearby waystone.
            if (TravelOpen && _world.NearWaystone == null) _travel.SetActive(false);

            int level = _world.Sheet.Level;
            foreach (var npc in _world.Npcs)
            {
                // Each NPC gets a marker and a name label the first time it is seen; both are kept
                // in _plates and reused.
                if (!_plates.TryGetValue(npc, out var pair))
                {
                    var marker = UiKit.Label(_root, "", 40, Gold, FontStyle.Bold, TextAnchor.MiddleCenter, -1);
                    marker.rectTransform.sizeDelta = new Vector2(80, 60);
                    marker.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.9f);
                    marker.raycastTarget = false;
                    var name = UiKit.Label(_root, npc.Def.Name.De, 14, new Color(0.75f, 0.9f, 0.7f), FontStyle.Bold, TextAnchor.MiddleCenter, -1);
                    name.rectTransform.sizeDelta = new Vector2(260, 24);
                    name.horizontalOverflow = HorizontalWrapMode.Overflow;
                    name.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.9f);
                    name.raycastTarget = false;
                    _plates[npc] = pair = (marker, name);
                    // Moving them to the front of _root's children draws them behind every panel.
                    marker.transform.SetAsFirstSibling();
                    name.transform.SetAsFirstSibling();
                }

                // A space means no marker, so the text is empty. '…' is drawn grey and any other
                // mark gold.
                char mark = _world.Quests.MarkerFor(npc.Def.Id, level);
                pair.marker.text = mark == ' ' ? "" : mark.ToString();
                pair.marker.color = mark == '…' ? new Color(0.7f, 0.7f, 0.7f) : Gold;

                // The name sits 0.25 above the NPC's height and shows up to 45 units away; the
                // marker sits 0.75 above and shows up to 60.
                Place(pair.name, npc.transform.position + Vector3.up * (npc.Height + 0.25f), 45f);
                Place(pair.marker, npc.transform.position + Vector3.up * (npc.Height + 0.75f), 60f);
            }
        }

        /// <summary>
        /// Maps each NPC to its marker and name label; entries are created in LateUpdate.
        /// </summary>
        readonly Dictionary<NpcView, (Text marker, Text name)> _plates = new Dictionary<NpcView, (Text, Text)>();

        void Place(Text t, Vector3 world, float maxDistance)
        {
            // The screen point's z is the depth along the camera's view. Labels behind the camera
            // (z at or below 0) or past maxDistance are hidden.
            var p = cam.WorldToScreenPoint(world);
            bool visible = p.z > 0 && p.z < maxDistance;
            t.enabled = visible;
            if (!visible) return;
            // The canvas renders in camera space, so the conversion into _root needs cam. Centre
            // anchors make anchoredPosition an offset from the middle of _root, the same space as
            // the converted point.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, p, cam, out var local);
            t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            t.rectTransform.anchoredPosition = local;
        }
    }
}
