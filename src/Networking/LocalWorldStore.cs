using System;
using SelroFen.Config;

namespace SelroFen.Networking
{
    public sealed partial class LocalWorldStore
    {
        /// <summary>
        /// Makes a new world under a fresh id, owned by the given account, and writes its
        /// world.json.
        /// </summary>
        public LocalWorldInfo Create(string name, string ownerAccountId, bool allowGuests, int maxPlayers, ushort port,
            WorldConfig config)
        {
            string now = DateTime.UtcNow.ToString("O");
            var world = new LocalWorldInfo
            {
                id = Guid.NewGuid().ToString("N"),
                name = name,
                ownerAccountId = ownerAccountId,
                createdUtc = now,
                lastPlayedUtc = now,
                maxPlayers = maxPlayers,
                port = port,
                allowGuests = allowGuests,
                config = config
            };
            Write(world);
            return world;
        }
    }
}
