// Goes through the plugin as the example starts it: Photon loaded, the config written with the
// diagnostics on, Awake called once for the whole run (Harmony patches last as long as the process).
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;
using Photon.Voice;
using Xunit;

namespace PeakSelfHostedPhotonVoiceFix.Tests;

public class PluginTests
{
    /// <summary>
    /// This holds all console output for the run, so every test reads one growing log and compares
    /// against counts taken before it acts.
    /// </summary>
    private static readonly StringWriter Log = new StringWriter();
    private static readonly byte[] Frame = Encoding.UTF8.GetBytes("voice");

    /// <summary>
    /// The order matters. The config must exist before Awake so that Bind reads LogFrameCounters as
    /// true instead of writing a default, and the output must be redirected first so that the
    /// messages logged during Awake are captured.
    /// </summary>
    static PluginTests()
    {
        // Touching a Photon type loads that assembly before Awake runs.
        _ = typeof(LoadBalancingClient).Assembly;
        string dir = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, Plugin.PluginGuid + ".cfg"),
                          "[Diagnostics]\nLogFrameCounters = true\n");
        Console.SetOut(Log);
        Call(new Plugin(), "Awake");
    }

    /// <summary>
    /// Awake and TryPatch are non-public instance methods, so they are reached by reflection, and
    /// any result comes back boxed.
    /// </summary>
    private static object Call(object plugin, string method, params object[] args)
    {
        return typeof(Plugin).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                             .Invoke(plugin, args);
    }

    /// <summary>
    /// The state is set to Joined because the stub's OpRaiseEvent refuses every event in any other
    /// state.
    /// </summary>
    private static LoadBalancingTransport2 Joined()
    {
        return new LoadBalancingTransport2(null, null, false) { State = ClientState.Joined };
    }

    private static int CounterLines()
    {
        // Matches are counted over the whole shared log, so callers need a baseline taken before
        // the step they check.
        return Regex.Matches(Log.ToString(),
                             @"voice: built=\d+ raiseOk=\d+ raiseFail=\d+ state=Joined").Count;
    }

    [Fact]
    public void Load_PatchesEachTargetItFinds()
    {
        string log = Log.ToString();
        Assert.Contains("Patched Photon.Voice.LoadBalancingTransport2..ctor", log);
        Assert.Contains("Patched Photon.Voice.LoadBalancingTransport2.buildFrameMessage", log);
        Assert.Contains("Patched Photon.Voice.PhotonTransportProtocol.buildFrameMessage", log);
        Assert.Contains("Patched Photon.Realtime.LoadBalancingClient.OpRaiseEvent", log);
        Assert.DoesNotContain("[Error", log);
    }

    [Fact]
    public void Load_SkipsAMissingTarget()
    {
        // A null method name on Plugin finds no target. TryPatch must return 0 and log the skip
        // instead of throwing.
        Assert.Equal(0, Call(new Plugin(), "TryPatch", new Harmony("skip"), typeof(Plugin), null));
        Assert.Contains("Skipped Plugin: target method not found.", Log.ToString());
    }

    [Fact]
    public void Transport_GetsCppCompatibilityMode()
    {
        // The argument is false, and the stub gives Unreliable only for true, so this passes only
        // if the patched constructor ends in Unreliable.
        Assert.Equal(DeliveryMode.Unreliable, new LoadBalancingTransport2(null, null, false).FrameDeliveryMode);
    }

    [Fact]
    public void Transport_FrameBecomesByteArrayCopyAndSliceIsReleased()
    {
        LoadBalancingTransport2 transport = Joined();
        object frame = transport.buildFrameMessage(1, 0, new ArraySegment<byte>(Frame));
        // The result is a byte[] holding just the five data bytes, without the two ids ahead of
        // them, and the stub accepts it where it refuses a ByteArraySlice.
        Assert.Equal(Frame, Assert.IsType<byte[]>(frame));
        Assert.True(transport.OpRaiseEvent(1, frame));

        // An empty frame fails the count check and stays a slice: the one released above, back from
        // the pool with its larger buffer.
        object empty = transport.buildFrameMessage(1, 1, new ArraySegment<byte>(new byte[0]));
        // The earlier slice had a 7-byte buffer, that is 2 ids plus 5 data bytes, whereas a fresh
        // Acquire(2) would give exactly 2 bytes.
        Assert.True(Assert.IsType<ByteArraySlice>(empty).Buffer.Length > 2);
    }

    [Fact]
    public void Transport_LeavesASliceThatDoesNotFitItsBuffer()
    {
        // Offset 2 plus Count 3 reaches 5, past the 4-byte buffer. Passing args lets a by-ref
        // replacement show in args[0], and Assert.Same proves none happened.
        var slice = new ByteArraySlice { Buffer = new byte[4], Offset = 2, Count = 3 };
        object[] args = { slice };
        typeof(Plugin).Assembly.GetType("PeakSelfHostedPhotonVoiceFix.Transport2Patch")
                      .GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)
                      .Invoke(null, args);
        Assert.Same(slice, args[0]);
        Assert.Equal(3, slice.Count);
    }

    [Fact]
    public void Legacy_SegmentBecomesByteArray()
    {
        var legacy = new PhotonTransportProtocol();
        // The padding bytes on each side make the copy honour the segment's offset and count
        // instead of taking the whole array.
        byte[] padded = [9, .. Frame, 9];
        object[] parts = legacy.buildFrameMessage(1, 0, new ArraySegment<byte>(padded, 1, Frame.Length));
        Assert.Equal(Frame, Assert.IsType<byte[]>(parts[2]));
        // Unlike the transport path, an empty segment still becomes an empty byte[].
        parts = legacy.buildFrameMessage(1, 1, new ArraySegment<byte>(padded, 1, 0));
        Assert.Empty(Assert.IsType<byte[]>(parts[2]));
    }

    [Fact]
    public void Diagnostics_LogsCountersEvery250VoiceSends()
    {
        int before = CounterLines();
        // A plain client's sends are not voice and are not counted.
        var client = new LoadBalancingClient { State = ClientState.Joined };
        for (int i = 0; i < 250; i++) client.OpRaiseEvent(1, Frame);
        Assert.Equal(before, CounterLines());

        // Refused sends count as well as accepted ones.
        LoadBalancingTransport2 transport = Joined();
        // These are 125 accepted byte[] sends and 125 ArraySegment sends, which the stub refuses;
        // together they make 250 and add exactly one counter line.
        for (int i = 0; i < 250; i++)
            transport.OpRaiseEvent(1, i % 2 == 0 ? Frame : new ArraySegment<byte>(Frame));
        Assert.Equal(before + 1, CounterLines());
    }
}
