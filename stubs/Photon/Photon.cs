// Stand-in for the game's Photon libraries (Realtime and Voice): only the members that the plugin
// patches or reads, in the namespaces it finds them by. No server, no network, no serializer beyond
// the one check that a self-hosted Photon Server 4 makes.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public enum DeliveryMode
    {
        Unreliable,
        UnreliableUnsequenced
    }

    public class ByteArraySlice
    {
        public byte[] Buffer;
        public int Offset;
        public int Count;

        private static readonly Stack<ByteArraySlice> Pool = new Stack<ByteArraySlice>();

        internal static ByteArraySlice Acquire(int size)
        {
            ByteArraySlice slice = Pool.Count > 0 ? Pool.Pop() : new ByteArraySlice();
            if (slice.Buffer == null || slice.Buffer.Length < size) slice.Buffer = new byte[size];
            return slice;
        }

        // Hands the slice back to its pool, which clears the buffer for the next frame.
        public void Release()
        {
            Array.Clear(Buffer, 0, Buffer.Length);
            Offset = Count = 0;
            Pool.Push(this);
        }
    }
}

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated,
        Joined
    }

    public class LoadBalancingClient
    {
        public ClientState State { get; set; }

        // GpBinaryV16, the protocol of a self-hosted Photon Server 4, carries neither a
        // ByteArraySlice nor an ArraySegment<byte>, so such an event is refused.
        public bool OpRaiseEvent(byte eventCode, object customEventContent)
        {
            return State == ClientState.Joined && Serializable(customEventContent);
        }

        private static bool Serializable(object content)
        {
            if (content is ByteArraySlice || content is ArraySegment<byte>) return false;
            if (content is object[] items)
                foreach (object item in items)
                    if (!Serializable(item)) return false;
            return true;
        }
    }
}

namespace Photon.Voice
{
    public class LoadBalancingTransport2 : LoadBalancingClient
    {
        public DeliveryMode FrameDeliveryMode { get; }

        // The first two parameters are the game's; the stand-in has no use for them.
        public LoadBalancingTransport2(object logger, object connectionProtocol, bool cppCompatibilityMode)
        {
            FrameDeliveryMode = cppCompatibilityMode ? DeliveryMode.Unreliable
                                                     : DeliveryMode.UnreliableUnsequenced;
        }

        // The ids go ahead of the data in a pooled buffer; the slice covers the data alone.
        public object buildFrameMessage(byte voiceId, byte evNumber, ArraySegment<byte> data)
        {
            ByteArraySlice slice = ByteArraySlice.Acquire(2 + data.Count);
            slice.Buffer[0] = voiceId;
            slice.Buffer[1] = evNumber;
            Buffer.BlockCopy(data.Array, data.Offset, slice.Buffer, 2, data.Count);
            slice.Offset = 2;
            slice.Count = data.Count;
            return slice;
        }
    }

    public class PhotonTransportProtocol
    {
        public object[] buildFrameMessage(byte voiceId, byte evNumber, ArraySegment<byte> data)
        {
            return new object[] { voiceId, evNumber, data };
        }
    }
}
