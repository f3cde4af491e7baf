// The start: does the host's part and no more. BepInEx creates the plugin, Unity calls its Awake,
// then the game's voice builds frames and sends them; here each line of standard input is a frame.
using System;
using System.Reflection;
using System.Text;
using ExitGames.Client.Photon;
using PeakSelfHostedPhotonVoiceFix;
using Photon.Realtime;
using Photon.Voice;

// The game's assemblies are loaded before BepInEx starts plugins; the plugin finds Photon by name.
_ = typeof(LoadBalancingClient).Assembly;

var plugin = new Plugin();
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

var transport = new LoadBalancingTransport2(null, null, false) { State = ClientState.Joined };
Console.WriteLine("delivery mode: " + transport.FrameDeliveryMode);
var legacy = new PhotonTransportProtocol();

byte evNumber = 0;
string line;
while ((line = Console.ReadLine()) != null)
{
    var data = new ArraySegment<byte>(Encoding.UTF8.GetBytes(line));
    object frame = transport.buildFrameMessage(1, evNumber, data);
    Send("transport2", frame, frame);
    object[] parts = legacy.buildFrameMessage(1, evNumber, data);
    Send("legacy", parts, parts[2]);
    evNumber++;
}

void Send(string path, object content, object frame)
{
    bool ok = transport.OpRaiseEvent(1, content);
    string sent = frame switch
    {
        byte[] b             => "byte[" + b.Length + "]",
        ByteArraySlice s     => "ByteArraySlice(" + s.Count + ")",
        ArraySegment<byte> a => "ArraySegment<byte>(" + a.Count + ")",
        _                    => frame?.GetType().Name
    };
    Console.WriteLine(path + ": sent " + sent + ", " + (ok ? "accepted" : "refused"));
}
