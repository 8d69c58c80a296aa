using UnityEngine;

namespace Drasatia.Client.Game
{
    /// <summary>A travel stone placed in the world.</summary>
    public sealed class Waystone : MonoBehaviour
    {
        /// <summary>The id of this waystone.</summary>
        public string waystoneId;

        /// <summary>Interaction range, metres.</summary>
        public const float Range = 3.5f;
    }
}
