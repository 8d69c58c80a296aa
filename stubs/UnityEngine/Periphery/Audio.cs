// Stand-in for Unity: audio components as plain data holders. Nothing is heard.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object { }

    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioRolloffMode rolloffMode;
        public bool loop, playOnAwake = true;
        public float minDistance = 1f, maxDistance = 500f, pitch = 1f, spatialBlend, volume = 1f;
        public void Play() { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }
}
