/*
 * Declares an empty component with no fields or methods of its own.
 */
using Drasatia.Sim;
using UnityEngine;

namespace Drasatia.Client.Game;

public sealed class SoulStone : MonoBehaviour
{
}
