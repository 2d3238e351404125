using UnityEngine;

namespace Zenvitia.BaseCam.Remote
{
    /// <summary>
    /// Asks the server to keep the area of Dimension chunks around an anchor loaded for this
    /// player, so the camera can look at a place far from the player. Pending until the server
    /// answers; then Confirmed with Dimension set, or refused with the reason in Status.
    /// </summary>
    public static class RemoteClient
    {
        private static Vector3 anchor;
        private static int request;
        private static string refusal;

        public static bool Pending { get; private set; }
        public static bool Confirmed { get; private set; }
        public static int Dimension { get; private set; }

        /// <summary>
        /// Confirmed and every chunk within Dimension of the anchor's chunk is loaded here.
        /// </summary>
        public static bool AreaReady
        {
            get
            {
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (!Confirmed || world == null) return false;
                int cx = World.toChunkXZ(Mathf.FloorToInt(anchor.x)), cz = World.toChunkXZ(Mathf.FloorToInt(anchor.z));
                for (int x = cx - Dimension; x <= cx + Dimension; x++)
                    for (int z = cz - Dimension; z <= cz + Dimension; z++)
                        if (world.GetChunkSync(x, z) == null) return false;
                return true;
            }
        }

        public static string Status
        {
            get
            {
                if (Pending) return "pending: waiting for the server";
                if (Confirmed) return "confirmed: " + Dimension + " chunks around " + anchor + ", area " + (AreaReady ? "ready" : "loading");
                return refusal != null ? "refused: " + refusal : "off";
            }
        }

        /// <summary>
        /// Horizontally within the travel radius of a remote area of that dimension (46 m for 4).
        /// </summary>
        public static bool CrossingInRange(Vector3 camera, Vector3 crossing, int dimension)
        {
            return new Vector2(camera.x - crossing.x, camera.z - crossing.z).magnitude <= BaseCamera.RemoteTravelRadius(dimension);
        }

        public static void Start(Vector3 anchor, int dimension)
        {
            RemoteClient.anchor = anchor;
            Pending = true; Confirmed = false; Dimension = 0; refusal = null;
            Send(NetPackageBaseCamRemote.Request(++request, anchor, dimension));
        }

        /// <summary>
        /// Ends the remote view here; with release the server also drops the area.
        /// </summary>
        public static void Stop(bool release)
        {
            bool active = Pending || Confirmed;
            Pending = Confirmed = false; Dimension = 0; refusal = null; request++;
            if (release && active) Send(NetPackageBaseCamRemote.Release());
        }

        /// <summary>
        /// The server's answer; one for an older request, or after Stop, is ignored.
        /// </summary>
        internal static void Answer(int answered, int dimension, string reason)
        {
            if (!Pending || answered != request) return;
            Pending = false;
            Confirmed = reason == null;
            Dimension = Confirmed ? dimension : 0;
            refusal = reason;
            if (reason != null) Log.Warning("[BaseCam] Remote area refused: " + reason);
        }

        private static void Send(NetPackageBaseCamRemote package)
        {
            // Where this game is the server (single player, host), the server code runs directly.
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connection.IsServer)
            {
                EntityPlayerLocal player = GameManager.Instance.World.GetPrimaryPlayer();
                package.Handle(player != null ? player.entityId : -1);
            }
            else connection.SendToServer(package);
        }
    }
}
