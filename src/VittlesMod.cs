/*
 * Two data-only Unity components that attach integer state to game objects.
 */
using UnityEngine;

namespace Vittles
{
    /// <summary>
    /// kind starts at -1 until something assigns it.
    /// </summary>
    public class VFoodMark : MonoBehaviour { public int kind = -1; }
    internal class CoconutState : MonoBehaviour { internal const int Sips = 4; public int sips; }
}
