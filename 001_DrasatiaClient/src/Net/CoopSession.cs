/*
 * Keeps a single persistent session object that puts the running game into one of three network
 * roles (none, host or client) and wires each role into the world and scene flow. Host events add
 * or remove remote player units, rebuild their looks and feed chat. Client events turn a welcome
 * into a load of the host's scene, and turn a rejection or disconnect into leaving. A start can
 * come from the F9 panel, from command-line flags held as pending requests, or from
 * `DedicatedServer` calling `Ensure` and `StartHost`. `Update` drives it all each frame: pending
 * starts, polling, UI toggling and party frames. `Shutdown` is the one teardown path behind
 * `Leave`, `OnDestroy` and application quit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasatia.Client.Game;
using Drasatia.Client.UI;
using Drasatia.Net;
using Drasatia.Sim;
using Drasatia.Sim.Combat;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

namespace Drasatia.Client.Net
{
    /// <summary>
    /// Gruppe spielen: Host oder Zeuge. Steuert die beiden Netzrollen, verdrahtet sie mit der laufenden Welt,
    /// legt die Panels an (F9) und zeigt das Chat-Log.
    /// Es gibt genau eine Instanz; sie überlebt Sessions.
    /// </summary>
    public sealed class CoopSession : MonoBehaviour
    {
        /// <summary>
        /// Set in `Awake` and cleared in `OnDestroy` only when the destroyed object is this
        /// instance, so the static properties below read the one live session.
        /// </summary>
        public static CoopSession Current { get; private set; }

        public static bool IsHost => Current != null && Current.Role == CoopRole.Host;
        /// <summary>
        /// Requires `Welcomed`, so while a join is still connecting `Role` is already `Client` but
        /// `IsClient` and `Active` stay false. During that time the chat box is hidden and `Say`
        /// drops text.
        /// </summary>
        public static bool IsClient => Current != null && Current.Role == CoopRole.Client && Current.Client != null && Current.Client.Welcomed;
        public static bool Active => IsHost || IsClient;

        public CoopRole Role { get; private set; }
        public CoopHost Host { get; private set; }
        public CoopClient Client { get; private set; }
        public IReadOnlyList<string> ChatHistory => _lines;

        /// <summary>Status-Text für die Ansicht.</summary>
        public string Status { get; private set; } = "Allein unterwegs.";
        /// <summary>
        /// Read back from the transport when hosting, or taken from the parsed address when
        /// joining. `Leave` does not reset it.
        /// </summary>
        public int Port { get; private set; } = TcpTransport.DefaultPort;

        // Anlegen -------------------------------------------------------------------------------

        /// <summary>Einmalig gefunden oder erzeugt — aus einer Szene heraus ohne Verdrahtung erreichbar.</summary>
        public static CoopSession Ensure()
        {
            // `AddComponent` runs `Awake` at once, which sets `Current` and builds the UI, so the
            // returned component is already the registered instance.
            if (Current != null) return Current;
            var go = new GameObject("CoopSession");
            DontDestroyOnLoad(go);
            return go.AddComponent<CoopSession>();
        }

        /// <summary>Start aus der Konsole: <c>-coop-host 7777</c> oder <c>-coop-join 127.0.0.1:7777</c>.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FromCommandLine()
        {
            var args = Environment.GetCommandLineArgs();
            // Both flags are looked up, but the host flag wins when both are present because of
            // the if/else below.
            int host = Array.IndexOf(args, "-coop-host");
            int join = Array.IndexOf(args, "-coop-join");
            if (host < 0 && join < 0) return;
            var session = Ensure();
            if (host >= 0)
            {
                // Example: "-coop-host 9000" gives 9000; "-coop-host" as the last argument, or
                // followed by a non-number, gives the default port.
                int port = host + 1 < args.Length && int.TryParse(args[host + 1], out var p) ? p : TcpTransport.DefaultPort;
                // Only recorded here; `Update` starts the host once the world and its player
                // exist, since this runs right after the first scene load.
                session._pendingHostPort = port;
            }
            else if (join + 1 < args.Length)
            {
                // Recorded for `Update`; a trailing -coop-join with no address after it leaves
                // nothing pending.
                session._pendingJoin = args[join + 1];
            }
        }

        private void Awake()
        {
            // A second copy destroys itself and returns before it can overwrite `Current` or build
            // a second UI.
            if (Current != null && Current != this) { Destroy(gameObject); return; }
            Current = this;
            BuildUi();
        }

        private void OnDestroy()
        {
            // Only the registered instance tears down, so destroying a duplicate never closes the
            // live session's connections.
            if (Current == this) { Shutdown(); Current = null; }
        }

        /// <summary>
        /// `Shutdown` nulls `Host` and `Client`, so a later `OnDestroy` calling it again disposes
        /// nothing twice.
        /// </summary>
        private void OnApplicationQuit() => Shutdown();

        // Anmelden / Öffnen ---------------------------------------------------------------------

        int _pendingHostPort = -1;
        string _pendingJoin;

        /// <summary>Öffnet die Gruppe. Die aktuelle Sitzung wird weitergespielt, nichts beginnt neu.</summary>
        public bool StartHost(int port = TcpTransport.DefaultPort)
        {
            var world = GameWorld.Instance;
            // In server mode the world has no local player, so only the world itself is required.
            if (world == null || (world.Player == null && !GameWorld.ServerMode))
            {
                Status = "Erst im Spiel eine Gruppe öffnen.";
                return false;
            }

            // Any current role is torn down first, so one session never holds a host and a client
            // at the same time.
            if (Role != CoopRole.None) Leave();

            try
            {
                if (GameWorld.ServerMode) UnityEngine.Application.targetFrameRate = DedicatedServer.TargetFps;
                // The port is then taken from the transport rather than copied from the argument.
                var transport = TcpTransport.Listen(port, null);
                Port = transport.Port;
                // The delegates are evaluated whenever the host calls them, so they follow the
                // world's current player, spawn point and save instead of capturing values now.
                Host = new CoopHost(transport, world.Battle, world.Db)
                {
                    Scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                    SpawnPoint = () => GameWorld.ToVec(world.CoopSpawnPoint()),
                    LocalSave = () => GameSession.Current,
                    LocalUnit = () => world.Player?.Unit,
                };
                // Join and leave both key the world's remote unit on the unit's `Id`, which is
                // what `Shutdown` also uses to remove leftovers.
                Host.Joined += r =>
                {
                    world.AddRemotePlayer(r.Unit, r.Save);
                    world.RaiseBanner(r.Save.Sheet.Name + " ist der Gruppe beigetreten");
                };
                Host.Left += r =>
                {
                    world.RemoveRemotePlayer(r.Unit.Id);
                    world.RaiseBanner(r.Save.Sheet.Name + " hat die Gruppe verlassen");
                };
                // Wechselt einer seine Ausrüstung, wird seine Erscheinung neu aufgebaut.
                Host.SheetChanged += r => world.RefreshRemoteLook(r.Unit.Id, r.Save);
                Host.Log += m => Debug.Log("[DRASATIA] Koop: " + m);
                // In server mode chat goes both to the log and, through the next subscription,
                // into the chat history.
                if (GameWorld.ServerMode)
                {
                    // Am Server ohne Anzeige landet der Chat im Log.
                    Host.Chat += (who, t) => UnityEngine.Debug.Log($"[DRASATIA] Chat {who}: {t}");
                }
                // History is filled even when no chat box is visible, so the log is complete once
                // it appears.
                Host.Chat += AddLine;

                // `Role` is set only after every step above succeeded, so an exception leaves the
                // session in role `None`.
                Role = CoopRole.Host;
                Status = $"Gruppe offen auf Port {Port}. Mitspieler treten mit deiner IP-Adresse bei.";
                Debug.Log($"[DRASATIA] Koop-Host auf Port {Port}");
                return true;
            }
            catch (Exception e)
            {
                Status = "Gruppe konnte nicht geöffnet werden: " + e.Message;
                Debug.LogWarning("[DRASATIA] " + Status);
                return false;
            }
        }

        /// <summary>Tritt einer laufenden Sitzung bei: Adresse ist "ip" oder "ip:port".</summary>
        public bool Join(string address)
        {
            // A save is required because `Client.Join` sends it and `LocalSheet` reads its sheet.
            if (GameSession.Current == null)
            {
                Status = "Erst einen Charakter wählen.";
                return false;
            }
            if (Role != CoopRole.None) Leave();

            var hostAddress = address?.Trim();
            int port = TcpTransport.DefaultPort;
            // Null, empty or blank input falls back to the local address with the default port.
            if (string.IsNullOrEmpty(hostAddress)) hostAddress = "127.0.0.1";
            var colon = hostAddress.LastIndexOf(':');
            if (colon > 0 && int.TryParse(hostAddress.Substring(colon + 1), out var p)) { port = p; hostAddress = hostAddress.Substring(0, colon); }

            try
            {
                var transport = TcpTransport.Connect(hostAddress, port, 5000);
                Client = new CoopClient(transport, ContentService.Db) { LocalSheet = () => GameSession.Current?.Sheet };
                Client.Welcome += OnWelcome;
                Client.Chat += AddLine;
                // `keepStatus` leaves the rejection reason visible instead of the solo text.
                Client.Rejected += reason =>
                {
                    Status = "Abgelehnt: " + reason;
                    Leave(keepStatus: true);
                };
                Client.Disconnected += () =>
                {
                    // Reacts only while still in client role. `reload: true` reloads the active
                    // scene even when the join was never welcomed.
                    if (Role != CoopRole.Client) return;
                    Status = "Verbindung zum Host verloren.";
                    Leave(keepStatus: true, reload: true);
                };

                // Set before `Client.Join` so handlers raised during or after the join see the
                // client role.
                Role = CoopRole.Client;
                Port = port;
                Status = $"Verbinde mit {hostAddress}:{port} …";
                // True means connected and join sent, not welcomed; the welcome arrives later
                // through `Client.Poll` in `Update`.
                Client.Join(GameSession.Current);
                return true;
            }
            catch (Exception e)
            {
                Status = "Keine Verbindung: " + e.Message;
                // Clears partial state so a failed connect leaves the session solo, not
                // half-joined; an opened connection is closed.
                Client?.Dispose();
                Client = null;
                Role = CoopRole.None;
                return false;
            }
        }

        // Umschalten -----------------------------------------------------------------------------

        void OnWelcome()
        {
            // Runs from `Client.Poll` inside `Update`. `Client.Scene` holds the host's scene name
            // and is used for both the status text and the scene load.
            Status = "In der Gruppe (" + Client.Scene + ").";
            // Die eigene Position wird gesichert, bevor in die Szene des Hosts gewechselt wird.
            GameSession.SaveNow(GameWorld.Instance != null && GameWorld.Instance.Player != null
                ? GameWorld.Instance.Player.transform.position : Vector3.zero);
            // Lädt in die Szene des Hosts statt in die eigene.
            UnityEngine.SceneManagement.SceneManager.LoadScene(Client.Scene);
        }

        public void Leave(bool keepStatus = false, bool reload = false)
        {
            // Captured before `Shutdown`, which nulls `Client` and resets `Role`.
            bool wasClient = Role == CoopRole.Client && Client != null && Client.Welcomed;
            Shutdown();
            if (!keepStatus) Status = "Allein unterwegs.";
            // A welcomed client, or a caller asking for reload, reloads the currently active
            // scene, which after a welcome is the host's scene. This happens only when a save
            // exists.
            if ((wasClient || reload) && GameSession.Current != null)
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            }
        }

        void Shutdown()
        {
            var world = GameWorld.Instance;
            // Iterates a snapshot of the remotes so removal from the world cannot disturb the
            // enumeration. Units are removed before the host is disposed.
            if (Host != null && world != null)
            {
                // Beim Verlassen der Sitzung wieder ein einsamer Spieler sein.
                foreach (var remote in Host.Remotes.ToList()) world.RemoveRemotePlayer(remote.Unit.Id);
            }
            Host?.Dispose();
            Client?.Dispose();
            Host = null;
            Client = null;
            Role = CoopRole.None;
        }

        /// <summary>Schickt eine Chat-Zeile — als Host oder als Mitspieler.</summary>
        public void Say(string text)
        {
            // A client can send only after the welcome; before that, and in solo play, text is
            // dropped.
            if (IsHost) Host.SendChat(text);
            else if (IsClient) Client.SendChat(text);
        }

        readonly List<string> _lines = new List<string>();

        void AddLine(string sender, string text)
        {
            // An empty sender marks a system line, drawn italic in the dim colour. Otherwise the
            // sender's name is coloured and followed by the text, e.g. a colour-tagged "Ana:" then
            // the text.
            _lines.Add(string.IsNullOrEmpty(sender) ? $"<color=#b7a88c><i>{text}</i></color>" : $"<color=#e0b060>{sender}:</color> {text}");
            while (_lines.Count > ChatLines) _lines.RemoveAt(0);
            // The whole log text is rebuilt from the trimmed list, so a ninth line pushes out the
            // oldest and eight remain.
            if (_chatLog != null) _chatLog.text = string.Join("\n", _lines);
        }

        // Beute -----------------------------------------------------------------------------------

        /// <summary>Wer die Beute nehmen darf.</summary>
        public LootMode LootMode
            => IsHost ? (GameWorld.Instance != null ? GameWorld.Instance.Battle.LootMode : LootMode.Free)
                      : (Client != null ? Client.LootMode : LootMode.Free);

        /// <summary>Nur der Host stellt ein, darf also auf den Knopf.</summary>
        public void ToggleLootMode()
        {
            if (!IsHost) return;
            // Any mode other than `Free` switches to `Free`; only `Free` switches to `RoundRobin`.
            Host.SetLootMode(LootMode == LootMode.Free ? LootMode.RoundRobin : LootMode.Free);
        }

        /// <summary>
        /// A no-op unless hosting.
        /// </summary>
        public void Publish(float dt, IReadOnlyList<CombatEvent> events) => Host?.Publish(dt, events);

        // UI ------------------------------------------------------------------------------------

        readonly List<(GameObject root, Text name, Image bar)> _frames = new List<(GameObject, Text, Image)>();
        /// <summary>
        /// Kept in step by the address field's change callback; it starts equal to the field's
        /// default so "Beitreten" works untouched.
        /// </summary>
        string _addressText = "127.0.0.1";

        /// <summary>Die Fläche, in der das Panel liegt — ihr wird die Kamera zugewiesen.</summary>
        Canvas _canvas;
        GameObject _panel;
        GameObject _chatBox;
        Text _status;
        Text _chatLog;
        Text _lootLabel;
        InputField _chatInput;
        InputField _address;
        Button _lootButton;
        RectTransform _party;
        /// <summary>
        /// Set when the chat line is submitted and cleared at the end of every `Update`. This stops
        /// the same Enter press that ended editing from reopening the field.
        /// </summary>
        bool _justSent;

        /// <summary>
        /// Upper bound on kept chat lines; `AddLine` drops the oldest beyond it.
        /// </summary>
        public const int ChatLines = 8;

        void Update()
        {
            // Start von der Konsole: erst hosten, wenn der Spieler da ist.
            if (_pendingHostPort >= 0 && GameWorld.Instance != null && GameWorld.Instance.Player != null)
            {
                StartHost(_pendingHostPort);
                _pendingHostPort = -1;
            }
            // Cleared before `Join` so a failed join is not retried every frame.
            if (_pendingJoin != null && GameSession.Current != null && GameWorld.Instance != null)
            {
                var address = _pendingJoin;
                _pendingJoin = null;
                Join(address);
            }

            // A poll exception is only logged, so the UI work below still runs this frame.
            try
            {
                Host?.Poll();
                Client?.Poll();
            }
            catch (Exception e) { Debug.LogWarning("[DRASATIA] Koop-Fehler: " + e); }

            var kb = Keyboard.current;
            // F9 is ignored while `UiKit.Typing` is set, so typing the key into a field does not
            // toggle the panel.
            if (kb != null && kb.f9Key.wasPressedThisFrame && !UiKit.Typing) _panel.SetActive(!_panel.activeSelf);
            // Status text is rebuilt only while the panel is visible.
            if (_panel.activeSelf) RefreshUi();

            // Das Log gilt im Spiel, also auch bei geschlossenem Panel; im Menü nicht.
            _chatBox.SetActive(Active);
            // Die Screen-Space-Camera-Fläche braucht eine Kamera — nach einem Szenenwechsel gibt es eine neue Main-Cam.
            if (_canvas.worldCamera == null) _canvas.worldCamera = Camera.main;
            // Ein Druck auf Eingabe im Spiel öffnet die Zeile — die kürzeste Art zu reden.
            if (Active && kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                && !_chatInput.isFocused && !_justSent)
            {
                // Selecting the field in the event system before activating it gives it keyboard
                // focus.
                if (UnityEngine.EventSystems.EventSystem.current != null)
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(_chatInput.gameObject);
                _chatInput.ActivateInputField();
            }
            _justSent = false;
            // Runs every frame; when not `Active` the list is empty and all frames are hidden.
            RefreshParty();
        }

        void BuildUi()
        {
            var go = new GameObject("CoopUI", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var canvas = go.AddComponent<Canvas>();
            // Die Fläche hängt an der Kamera, dicht vor ihr.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.planeDistance = 0.12f;
            canvas.sortingOrder = 20;
            _canvas = canvas;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // At 0.5 the scale blends the width and height ratios against 1920×1080 equally.
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            var root = (RectTransform)go.transform;

            // Das Fenster der Gruppe, mit F9 umgeschaltet.
            var panel = UiKit.PanelBox("Coop", root);
            // The panel spans the middle third of the screen horizontally.
            var box = UiKit.Anchor(panel.rectTransform, new Vector2(0.33f, 0.3f), new Vector2(0.67f, 0.72f));
            UiKit.Column(box, 18, 8f);
            UiKit.Heading(box, "Gruppe (F9)");
            _status = UiKit.Label(box, "", 15, UiKit.Text, FontStyle.Normal, TextAnchor.UpperLeft, 110f);
            UiKit.TextButton(box, $"Gruppe öffnen (Host, Port {TcpTransport.DefaultPort})", () => StartHost(TcpTransport.DefaultPort), 15);
            UiKit.Label(box, "Adresse des Hosts (IP oder IP:Port):", 13, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft, 20f);
            _address = UiKit.Input(box, "127.0.0.1", v => _addressText = v);
            UiKit.TextButton(box, "Beitreten", () => Join(_addressText), 15);
            _lootButton = UiKit.TextButton(box, "Beute: frei", ToggleLootMode, 14);
            _lootLabel = _lootButton.GetComponentInChildren<Text>();
            UiKit.TextButton(box, "Gruppe verlassen", () => Leave(), 15);
            _panel = box.gameObject;
            // Hidden until F9 is pressed.
            _panel.SetActive(false);

            // Das Chat-Log ist im Spiel immer offen, das Eingabefeld nur auf Abruf.
            var chat = UiKit.Anchor(UiKit.Rect("Chat", root), new Vector2(0.01f, 0.26f), new Vector2(0.3f, 0.47f));
            _chatBox = chat.gameObject;
            var chatBg = chat.gameObject.AddComponent<Image>();
            chatBg.color = new Color(0f, 0f, 0f, 0.55f);
            chatBg.raycastTarget = false;
            _chatLog = UiKit.Label(chat, "", 16, Color.white, FontStyle.Normal, TextAnchor.LowerLeft);
            // The log fills the area above 18 % of the chat box; the input row below it takes the
            // bottom 17 %.
            UiKit.Anchor(_chatLog.rectTransform, new Vector2(0, 0.18f), Vector2.one, new Vector2(8, 2), new Vector2(-8, -4));
            _chatLog.supportRichText = true;
            _chatLog.raycastTarget = false;
            // Die Eingabezeile unter der Log-Fläche, volle Breite.
            var inputRow = UiKit.Anchor(UiKit.Rect("ChatInputRow", chat), Vector2.zero, new Vector2(1, 0.17f), new Vector2(4, 2), new Vector2(-4, 0));
            _chatInput = UiKit.Input(inputRow, "Enter: schreiben …", _ => { });
            var chatInputRt = (RectTransform)_chatInput.transform;
            chatInputRt.anchorMin = Vector2.zero; chatInputRt.anchorMax = Vector2.one;
            chatInputRt.offsetMin = Vector2.zero; chatInputRt.offsetMax = Vector2.zero;
            // Typing is capped at the protocol's chat length.
            _chatInput.characterLimit = CoopProtocol.MaxChat;
            // Runs whenever editing ends. Whitespace-only text is not sent, but the field is
            // always cleared, unfocused and deselected.
            _chatInput.onEndEdit.AddListener(text =>
            {
                if (!string.IsNullOrWhiteSpace(text)) Say(text);
                _chatInput.text = "";
                _chatInput.DeactivateInputField();
                if (UnityEngine.EventSystems.EventSystem.current != null)
                    UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
                _justSent = true;
            });
            // Hidden until `Update` sees the session active.
            chat.gameObject.SetActive(false);

            _party = UiKit.Anchor(UiKit.Rect("Party", root), new Vector2(0.01f, 0.62f), new Vector2(0.16f, 0.9f));
        }

        void RefreshParty()
        {
            var world = GameWorld.Instance;
            // Other players' views only, ordered by unit id, at most three.
            var mates = Active && world != null
                ? world.Views.Where(v => v != null && v.Unit != null && v.Unit.IsPlayer && v != world.Player)
                    .OrderBy(v => v.Unit.Id).Take(3).ToList()
                : new List<UnitView>();

            // Frames are created on demand and never destroyed; extra ones are hidden below.
            while (_frames.Count < mates.Count)
            {
                var i = _frames.Count;
                var box = UiKit.PanelBox("Mate" + i, _party);
                var rt = box.rectTransform;
                rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1);
                rt.pivot = new Vector2(0.5f, 1); rt.sizeDelta = new Vector2(0, 46);
                // Frames are 46 units high and spaced 52 apart, so frame 2 starts at −104 with a
                // 6-unit gap.
                rt.anchoredPosition = new Vector2(0, -i * 52);
                var name = UiKit.Label(box.transform, "", 13, UiKit.Text, FontStyle.Bold);
                UiKit.Anchor(name.rectTransform, new Vector2(0, 0.45f), Vector2.one, new Vector2(8, 0), new Vector2(-6, -3));
                name.supportRichText = true;
                var bar = UiKit.Anchor(UiKit.Rect("Bar", box.transform), Vector2.zero, new Vector2(1, 0.42f), new Vector2(8, 6), new Vector2(-8, 0));
                bar.gameObject.AddComponent<Image>().color = new Color(0.15f, 0.05f, 0.05f, 0.9f);
                var fill = UiKit.Anchor(UiKit.Rect("Fill", bar), Vector2.zero, Vector2.one).gameObject.AddComponent<Image>();
                fill.color = new Color(0.75f, 0.15f, 0.12f);
                _frames.Add((box.gameObject, name, fill));
            }

            for (int i = 0; i < _frames.Count; i++)
            {
                var f = _frames[i];
                f.root.SetActive(i < mates.Count);
                if (i >= mates.Count) continue;
                var u = mates[i].Unit;
                f.name.text = $"{u.Name}  <size=11><color=#b7a88c>St. {u.Level}{(u.IsDead ? " · tot" : "")}</color></size>";
                // The fill's right anchor is set to this ratio, clamped to 0–1; a zero maximum
                // gives an empty bar.
                float ratio = u.MaxHp > 0 ? Mathf.Clamp01(u.Hp / u.MaxHp) : 0f;
                ((RectTransform)f.bar.transform).anchorMax = new Vector2(ratio, 1f);
            }
        }

        void RefreshUi()
        {
            string names = Status;
            // The host line shows players against `CoopProtocol.MaxPlayers` plus remote names; a
            // welcomed client instead lists the host's known players.
            if (Host != null) names += $"\n<color=#b7a88c>Spieler: {Host.PlayerCount}/{CoopProtocol.MaxPlayers}</color>  " +
                                       string.Join(", ", Host.Remotes.Select(r => r.Save.Sheet.Name));
            if (IsClient) names += "\n<color=#b7a88c>Mitspieler:</color> " +
                                  string.Join(", ", Client.Players.Values.Select(s => s.Sheet.Name));
            // Only the host gets the toggle button; a client sees the mode as a status line.
            _lootButton.gameObject.SetActive(IsHost);
            _lootLabel.text = LootMode == LootMode.RoundRobin ? "Beute: reihum (umschalten)" : "Beute: frei für alle (umschalten)";
            if (IsClient) names += "\n<color=#b7a88c>Beute: " + (LootMode == LootMode.RoundRobin ? "reihum" : "frei für alle") + "</color>";
            _status.supportRichText = true;
            _status.text = names;
        }
    }
}
