using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Drasatia.Client.UI
{
    /// <summary>
    /// Titel- und Ladebildschirm der Startszene: gespeicherte Helden fortsetzen oder löschen, einen
    /// neuen Charakter anlegen. German.
    /// </summary>
    public sealed class TitleScreen : MonoBehaviour
    {
        RectTransform _list;

        void Start()
        {
            var go = UiKit.Canvas("TitleUI", transform, Camera.main, 0.15f, 0);

            var box = UiKit.Anchor(UiKit.PanelBox("Title", go.transform).rectTransform, new Vector2(0.32f, 0.1f), new Vector2(0.68f, 0.9f));
            UiKit.Column(box, 24, 8f);
            UiKit.Label(box, GameInfo.Title, 52, UiKit.Accent, FontStyle.Bold, TextAnchor.MiddleCenter, 80f);
            UiKit.Label(box, "Version " + GameInfo.DesignVersion, 14, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleCenter, 22f);
            UiKit.Heading(box, "Deine Helden");
            _list = UiKit.Rect("Heroes", box);
            UiKit.Column(_list, 0, 6f);
            var create = UiKit.TextButton(box, "Neuer Charakter", () => SceneManager.LoadScene("Creation"), 18);
            create.gameObject.AddComponent<LayoutElement>().preferredHeight = 44;
            Refresh();
        }

        void Refresh()
        {
            for (int i = _list.childCount - 1; i >= 0; i--) Destroy(_list.GetChild(i).gameObject);
            var heroes = GameSession.Store.List();
            if (heroes.Count == 0)
                UiKit.Label(_list, "<i>Noch kein Held gespeichert.</i>", 15, UiKit.TextDim, FontStyle.Normal, TextAnchor.MiddleLeft, 26f);
            foreach (var h in heroes)
            {
                string slot = h.Slot;
                // Gleichnamige Helden unterscheiden sich auf den Knöpfen durch ihren Spielstand.
                string key = heroes.Count(x => x.Name == h.Name) > 1 ? $"{h.Name} ({slot})" : h.Name;
                UiKit.Label(_list, $"{h.Name} – Stufe {h.Level}", 16, UiKit.Text, FontStyle.Bold, TextAnchor.MiddleLeft, 26f);
                var row = UiKit.Row(_list, "Hero_" + slot, 6f, 34f);
                UiKit.TextButton(row.transform, "Fortsetzen: " + key, () =>
                {
                    GameSession.Continue(slot);
                    SceneManager.LoadScene(GameSession.Current.Scene);
                });
                UiKit.TextButton(row.transform, "Löschen: " + key, () =>
                {
                    GameSession.Store.Delete(slot);
                    Refresh();
                });
            }
        }
    }
}
