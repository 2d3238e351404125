using UnityEngine;

namespace Zenvitia.BaseCam.Remote
{
    /// <summary>
    /// Carries a remote area request or release from a client to the server, and the server's
    /// answer back. The game finds NetPackage classes by reflection, so a dedicated server knows it
    /// too.
    /// </summary>
    public class NetPackageBaseCamRemote : NetPackage
    {
        private enum Kind : byte { Request, Release, Answer }
        private Kind kind;
        private int request, dimension;
        private Vector3 anchor;
        private string reason = "";

        internal static NetPackageBaseCamRemote Request(int request, Vector3 anchor, int dimension)
        {
            NetPackageBaseCamRemote package = NetPackageManager.GetPackage<NetPackageBaseCamRemote>();
            package.kind = Kind.Request; package.request = request; package.anchor = anchor; package.dimension = dimension;
            return package;
        }

        internal static NetPackageBaseCamRemote Release()
        {
            NetPackageBaseCamRemote package = NetPackageManager.GetPackage<NetPackageBaseCamRemote>();
            package.kind = Kind.Release;
            return package;
        }

        public override void read(PooledBinaryReader _reader)
        {
            kind = (Kind)_reader.ReadByte(); request = _reader.ReadInt32(); dimension = _reader.ReadInt32();
            anchor = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
            reason = _reader.ReadString();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            _writer.Write((byte)kind); _writer.Write(request); _writer.Write(dimension);
            _writer.Write(anchor.x); _writer.Write(anchor.y); _writer.Write(anchor.z);
            _writer.Write(reason ?? "");
        }

        public override int GetLength() { return 26 + (reason?.Length ?? 0); }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (kind == Kind.Answer) RemoteClient.Answer(request, dimension, reason.Length > 0 ? reason : null);
            else if (Sender != null) Handle(Sender.entityId);
        }

        /// <summary>
        /// The server's part: keeps or drops the area for that player and answers a request,
        /// directly where the player is local, else with a package to the player's client.
        /// </summary>
        internal void Handle(int entityId)
        {
            if (kind == Kind.Release) { RemoteServer.Release(entityId); return; }
            string refused = RemoteServer.Request(entityId, anchor, dimension);
            if (Sender == null) { RemoteClient.Answer(request, dimension, refused); return; }
            NetPackageBaseCamRemote answer = NetPackageManager.GetPackage<NetPackageBaseCamRemote>();
            answer.kind = Kind.Answer; answer.request = request; answer.dimension = dimension; answer.reason = refused ?? "";
            Sender.SendPackage(answer);
        }
    }
}
