/*
 * Market NPC marker; the attribute forces a mission NPC target on the object.
 */
using UnityEngine;

namespace SelroFen.Trading
{
    [RequireComponent(typeof(Missions.MissionNpcTarget))]
    public sealed class MarketNpc : MonoBehaviour
    {
        public Missions.MissionNpcTarget Target => GetComponent<Missions.MissionNpcTarget>();
    }
}
