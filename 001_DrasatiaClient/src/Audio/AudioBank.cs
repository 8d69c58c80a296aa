/*
 * Keeps an editable list of audio clips and looks them up by asset name through a dictionary built
 * lazily on the first call; a null or unknown name returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasatia.Client.Audio
{
    /// <summary>Zentrale Liste aller Clips – kein stiller Fehlgriff bei falschem Namen.</summary>
    [CreateAssetMenu(menuName = "DRASATIA/Audio Bank")]
    public sealed class AudioBank : ScriptableObject
    {
        public List<AudioClip> clips = new List<AudioClip>();

        private Dictionary<string, AudioClip> _map;

        public AudioClip Get(string name)
        {
            // The lookup is rebuilt whenever it is missing or its entry count differs from the
            // list length; null clips are skipped.
            if (_map == null || _map.Count != clips.Count)
            {
                _map = new Dictionary<string, AudioClip>();
                foreach (var c in clips)
                    if (c != null) _map[c.name] = c;
            }
            return name != null && _map.TryGetValue(name, out var clip) ? clip : null;
        }
    }
}
