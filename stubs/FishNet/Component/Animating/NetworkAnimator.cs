// Stand-in for FishNet: NetworkAnimator, which would send an Animator's state (one shared Animator here).
using UnityEngine;

namespace FishNet.Component.Animating
{
    public sealed class NetworkAnimator : MonoBehaviour
    {
    }
}
