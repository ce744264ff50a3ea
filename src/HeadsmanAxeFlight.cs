using UnityEngine;

namespace CyriBex.Creatures;

/// <summary>
/// Marker component on a thrown Headsman axe.
/// </summary>
internal sealed class HeadsmanAxeFlight : MonoBehaviour
{
}
