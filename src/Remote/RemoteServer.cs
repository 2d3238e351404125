using System.Collections.Generic;
using UnityEngine;

namespace Zenvitia.BaseCam.Remote
{
    /// <summary>
    /// The server side: one chunk observer per player around that player's remote anchor, so the
    /// game streams that area to the player's client.
    /// </summary>
    internal static class RemoteServer
    {
        private static readonly Dictionary<int, ChunkManager.ChunkObserver> observers = new Dictionary<int, ChunkManager.ChunkObserver>();

        /// <summary>
        /// Returns null when the area is kept, or the reason it is refused.
        /// </summary>
        internal static string Request(int entityId, Vector3 anchor, int dimension)
        {
            World world = GameManager.Instance.World;
            if (dimension < 2 || dimension > 4) return "dimension must be 2..4";
            if (!world.IsPositionInBounds(anchor)) return "anchor outside the world";
            Release(entityId);
            observers[entityId] = GameManager.Instance.AddChunkObserver(anchor, false, dimension, entityId);
            Log.Out("[BaseCam] Remote area of " + dimension + " chunks at " + anchor + " kept for entity " + entityId);
            return null;
        }

        internal static void Release(int entityId)
        {
            if (!observers.TryGetValue(entityId, out ChunkManager.ChunkObserver observer)) return;
            observers.Remove(entityId);
            GameManager.Instance.RemoveChunkObserver(observer);
        }
    }
}
