/*
 * Empty marker MonoBehaviour, limited to one per GameObject, carrying no data or behaviour.
 */
using UnityEngine;

namespace Quanera.Shared
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Quanera/Ne jamais fondre")]
    public sealed class NeJamaisFondre : MonoBehaviour
    {
    }
}
