/*
 * Subscribes to the creation screen's Created event in Awake. When it fires, it starts a new game
 * session with the sheet and appearance. It then loads the session's first scene if that scene can
 * be loaded, and otherwise only logs a warning.
 */
using Drasatia.Client.Characters;
using Drasatia.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasatia.Client.CharacterCreation
{
    /// <summary>Verbindet den Schaffen-Bildschirm mit dem Spielstart.</summary>
    [RequireComponent(typeof(CharacterCreationScreen))]
    public sealed class CreationFlow : MonoBehaviour
    {
        private void Awake()
        {
            var screen = GetComponent<CharacterCreationScreen>();
            screen.Created += (sheet, look) =>
            {
                GameSession.StartNew(sheet, look);
                if (Application.CanStreamedLevelBeLoaded(GameSession.FirstScene))
                    SceneManager.LoadScene(GameSession.FirstScene);
                else
                    Debug.LogWarning("[DRASATIA] Szene Sandbox ist (noch) nicht im Build.");
            };
        }
    }
}
