using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PeakSelfHostedPhotonVoiceFix;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid    = "peak.selfhostedphoton.voicefix";
    public const string PluginName    = "PeakSelfHostedPhoton Voice Fix";
    public const string PluginVersion = "1.0.0";

    internal static ManualLogSource Log;

    private void Awake()
    {
        Log = Logger;
        Diag.Enabled = Config.Bind(
            "Diagnostics", "LogFrameCounters", false,
            "Log voice frame counters every 250 frames (built / accepted / refused / client state). " +
            "Only useful when working out why voice is silent. Off by default - it writes a line " +
            "roughly every five seconds while anyone is talking.").Value;

        var harmony = new Harmony(PluginGuid);
        int patched = 0;
        // Each patch resolves its own target, so one missing Photon type only skips that patch.
        // The count tells whether any frame fix applied at all.
        patched += TryPatch(harmony, typeof(CppCompatPatch),      CppCompatPatch.ResolveTarget());
        patched += TryPatch(harmony, typeof(Transport2Patch),     Transport2Patch.ResolveTarget());
        patched += TryPatch(harmony, typeof(LegacyProtocolPatch), LegacyProtocolPatch.ResolveTarget());

        // Instrumentation only. Off unless explicitly enabled in the config, since every
        // voice frame takes this path.
        if (Diag.Enabled)
            TryPatch(harmony, typeof(RaiseEventProbe), RaiseEventProbe.ResolveTarget());

        // This error means none of the three patches applied, neither the compatibility-mode patch
        // nor either frame conversion.
        if (patched == 0)
            Logger.LogError("No voice frame builder found. Photon Voice must have changed - " +
                            "voice will still break on GpBinaryV16.");
    }

    private int TryPatch(Harmony harmony, Type patchClass, MethodBase target)
    {
        if (target == null)
        {
            Logger.LogWarning("Skipped " + patchClass.Name + ": target method not found.");
            return 0;
        }
        try
        {
            // The class processor applies the target returned by the class's own TargetMethod. The
            // target passed in here is only used for the null check and the log text.
            harmony.CreateClassProcessor(patchClass).Patch();
            Logger.LogInfo("Patched " + target.DeclaringType.FullName + "." + target.Name);
            return 1;
        }
        catch (Exception e)
        {
            Logger.LogError("Failed to patch " + target.DeclaringType.FullName + "." +
                            target.Name + ": " + e);
            return 0;
        }
    }
}

// ---------------------------------------------------------------------------
// Force cppCompatibilityMode = true when LoadBalancingTransport2 is constructed,
// so voice frames use Unreliable instead of UnreliableUnsequenced.
// ---------------------------------------------------------------------------
[HarmonyPatch]
internal static class CppCompatPatch
{
    // Resolve the constructor by its parameter signature.
    internal static MethodBase ResolveTarget()
    {
        Type t = AccessTools.TypeByName("Photon.Voice.LoadBalancingTransport2");
        if (t == null) return null;
        foreach (ConstructorInfo c in t.GetConstructors(
                     BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            ParameterInfo[] p = c.GetParameters();
            // The constructor is matched by its third parameter being a bool named
            // cppCompatibilityMode, so a renamed parameter makes this return null and the patch is
            // skipped.
            if (p.Length == 3 && p[2].ParameterType == typeof(bool) &&
                p[2].Name == "cppCompatibilityMode")
                return c;
        }
        return null;
    }

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod() => ResolveTarget();

    [HarmonyPrefix]
    private static void Prefix(ref bool cppCompatibilityMode)
    {
        // A constructor call that already passes true is left alone, so the log line only appears
        // when the value was actually changed.
        if (cppCompatibilityMode) return;
        cppCompatibilityMode = true;
        Plugin.Log.LogInfo(
            "Forced cppCompatibilityMode=true: voice frames will use Unreliable instead of " +
            "UnreliableUnsequenced, which Photon Server 4 does not understand.");
    }
}

// ---------------------------------------------------------------------------
// Postfix on LoadBalancingTransport2.buildFrameMessage: when the built frame is
// returned as a ByteArraySlice, copy its bytes into a plain byte[] and release
// the slice.
//
// The slice is read by reflection ({Buffer, Count, Offset}), so nothing binds to
// its concrete type.
// ---------------------------------------------------------------------------
[HarmonyPatch]
internal static class Transport2Patch
{
    private static Type       _sliceType;
    private static FieldInfo  _fBuffer, _fCount, _fOffset;
    private static MethodInfo _mRelease;
    private static bool       _initialised;
    private static bool       _reported;

    internal static MethodBase ResolveTarget()
    {
        Type t = AccessTools.TypeByName("Photon.Voice.LoadBalancingTransport2");
        if (t == null) return null;
        return AccessTools.Method(t, "buildFrameMessage");
    }

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod() => ResolveTarget();

    private static void Init()
    {
        _initialised = true;
        _sliceType = AccessTools.TypeByName("ExitGames.Client.Photon.ByteArraySlice");
        if (_sliceType == null) return;
        _fBuffer  = AccessTools.Field(_sliceType, "Buffer");
        _fCount   = AccessTools.Field(_sliceType, "Count");
        _fOffset  = AccessTools.Field(_sliceType, "Offset");
        _mRelease = AccessTools.Method(_sliceType, "Release");
    }

    [HarmonyPostfix]
    private static void Postfix(ref object __result)
    {
        if (__result == null) return;
        if (!_initialised) Init();
        // If the slice type or any of its fields can't be found, every frame passes through
        // unchanged; Init runs only once, so a failed lookup is never retried.
        if (_sliceType == null || _fBuffer == null || _fCount == null || _fOffset == null) return;
        if (!_sliceType.IsInstanceOfType(__result)) return;

        byte[] buf = _fBuffer.GetValue(__result) as byte[];
        if (buf == null) return;
        int count  = (int)_fCount.GetValue(__result);
        int offset = (int)_fOffset.GetValue(__result);
        // Any slice whose bounds don't fit its buffer is left untouched and sent as it was, rather
        // than throwing inside the send path.
        if (count <= 0 || offset < 0 || offset + count > buf.Length) return;

        byte[] copy = new byte[count];
        // The copy must happen before Release, since releasing may hand the underlying buffer back
        // to a pool where it can be overwritten.
        Buffer.BlockCopy(buf, offset, copy, 0, count);

        if (_mRelease != null)
        {
            try { _mRelease.Invoke(__result, null); }
            catch { /* best effort */ }
        }
        // Replacing the result works because __result is a ref object, so the caller receives the
        // byte[] in place of the slice.
        __result = copy;

        // This is only counted for slices converted on the Transport2 path; legacy-path frames
        // don't add to FramesBuilt.
        Diag.FramesBuilt++;
        if (!_reported)
        {
            _reported = true;
            Plugin.Log.LogInfo("Voice frames are now sent as byte[] instead of ByteArraySlice (" +
                               count + " bytes in the first frame).");
        }
    }
}

// ---------------------------------------------------------------------------
// Instrumentation only, never touches the frame: counts how many voice sends
// OpRaiseEvent accepted vs refused, and logs the client's state every 250 sends.
// ---------------------------------------------------------------------------
[HarmonyPatch]
internal static class RaiseEventProbe
{
    private static PropertyInfo _stateProp;
    private static bool _init;

    internal static MethodBase ResolveTarget()
    {
        Type t = AccessTools.TypeByName("Photon.Realtime.LoadBalancingClient");
        return t == null ? null : AccessTools.Method(t, "OpRaiseEvent");
    }

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod() => ResolveTarget();

    [HarmonyPostfix]
    private static void Postfix(object __instance, bool __result)
    {
        try
        {
            // Only calls made by the voice transport.
            if (__instance == null || __instance.GetType().Name != "LoadBalancingTransport2")
                return;

            if (__result) Diag.RaiseOk++; else Diag.RaiseFail++;
            // The log fires on every 250th counted send, accepted and refused together.
            if ((Diag.RaiseOk + Diag.RaiseFail) % 250 != 0) return;

            if (!_init)
            {
                _init = true;
                // The State property is looked up on the first instance's runtime type and cached;
                // a later instance of a different type would reuse that lookup.
                _stateProp = AccessTools.Property(__instance.GetType(), "State");
            }
            string state = "?";
            if (_stateProp != null)
            {
                try { state = _stateProp.GetValue(__instance, null).ToString(); } catch { }
            }
            Plugin.Log.LogInfo("voice: built=" + Diag.FramesBuilt +
                               " raiseOk=" + Diag.RaiseOk +
                               " raiseFail=" + Diag.RaiseFail +
                               " state=" + state);
        }
        catch { /* instrumentation must never break the send path */ }
    }
}

// ---------------------------------------------------------------------------
// Postfix for the legacy protocol path: PhotonTransportProtocol.buildFrameMessage
// returns an object[] whose third element may be an ArraySegment<byte>.
// Replace that segment with a fresh byte[].
// ---------------------------------------------------------------------------
[HarmonyPatch]
internal static class LegacyProtocolPatch
{
    private static bool _reported;

    internal static MethodBase ResolveTarget()
    {
        Type t = AccessTools.TypeByName("Photon.Voice.PhotonTransportProtocol");
        return t == null ? null : AccessTools.Method(t, "buildFrameMessage");
    }

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod() => ResolveTarget();

    [HarmonyPostfix]
    private static void Postfix(object[] __result)
    {
        if (__result == null || __result.Length < 3) return;
        // Only an ArraySegment<byte> in the third slot gets converted. A plain byte[] or any other
        // value is passed through untouched.
        if (!(__result[2] is ArraySegment<byte> seg)) return;
        if (seg.Array == null) return;

        // A zero-length segment still yields an empty array, unlike the slice path, which skips
        // frames with count zero.
        byte[] copy = new byte[seg.Count];
        Buffer.BlockCopy(seg.Array, seg.Offset, copy, 0, seg.Count);
        __result[2] = copy;

        if (!_reported)
        {
            _reported = true;
            Plugin.Log.LogInfo("Voice frames (legacy path) are now sent as byte[] instead of " +
                               "ArraySegment<byte>.");
        }
    }
}

// Shared diagnostic counters.
internal static class Diag
{
    internal static bool Enabled;
    internal static long FramesBuilt;
    internal static long RaiseOk;
    internal static long RaiseFail;
}
