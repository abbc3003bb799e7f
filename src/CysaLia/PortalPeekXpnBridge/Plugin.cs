using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

// Bridges PortalPeek and one-way portal links such as XPortalNetworks'.
//
// PortalPeek only records a portal's surroundings when the portal counts as
// connected, so a portal that only others lead to is never recorded. With
// "Record every portal" on, any valid portal counts as connected while
// PortalPeek's capturer runs. Off: Portal Peek's own rule.
//
// With "Day and night versions" on, each portal's key gets a day or night tag,
// and a lookup falls back to the other light and then to the untagged key.
// Off: one recording per portal, in whatever light it was made (Portal Peek's
// own way).
namespace CysaLia.PortalPeekXpnBridge
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(PortalPeekGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cysalia.portalpeek_xpn_bridge";
        public const string PluginName = "PortalPeek XPN Bridge";
        public const string PluginVersion = "1.1.0";
        private const string PortalPeekGuid = "tboods.PortalPeek";

        internal static ManualLogSource Log;
        private static ConfigEntry<bool> recordEvery;
        private static ConfigEntry<bool> dayNight;
        /// <summary>
        /// Nesting depth of the patched PeekCapturer methods currently running; those methods can
        /// call one another, so a count, not a flag, keeps recording on until the outermost one
        /// returns.
        /// </summary>
        private static int recording;

        // Tags on the end of a portal's key: 1 is day, 0 is night.
        private const string DayTag = "-1";
        /// <summary>
        /// Both tags are two characters long, which GetPrefix relies on when it strips a tag off a
        /// key.
        /// </summary>
        private const string NightTag = "-0";
        private static FieldInfo libraryDir;

        // Cached answers to "is there a recording for this key", trusted for
        // RecheckSeconds before the disk is checked again.
        private static readonly Dictionary<string, (bool Found, float CheckedAt)> onDisk = new Dictionary<string, (bool Found, float CheckedAt)>();
        /// <summary>
        /// Seconds of Time.time; a file written or removed shows up in lookups at most this long
        /// afterwards.
        /// </summary>
        private const float RecheckSeconds = 5f;

        // PeekCapturer methods during which any valid portal counts as connected.
        private static readonly string[] RecordingMethods = { "Update", "TryDepartureCapture", "Nearest" };

        private void Awake()
        {
            Log = Logger;
            recordEvery = Config.Bind("General", "Record every portal", true,
                "Record what's around any portal you stand by, even one that doesn't lead anywhere itself, " +
                "so portals leading to it (one-way links, like XPortalNetworks') can show it. " +
                "Off: Portal Peek's own rule.");
            dayNight = Config.Bind("General", "Day and night versions", true,
                "Keep a daytime and a nighttime recording of each portal and show the one for the light you're in. " +
                "Off: one recording per portal, in whatever light it was made (Portal Peek's own way).");

            Type capturer = AccessTools.TypeByName("PortalPeek.PeekCapturer");
            Type peekPortal = AccessTools.TypeByName("PortalPeek.PeekPortal");
            MethodInfo isConnected = peekPortal == null ? null : AccessTools.PropertyGetter(peekPortal, "IsConnected");
            if (capturer == null || isConnected == null)
            {
                // The mod is there but lacks these seams, so it cannot be
                // bridged — say so.
                Log.LogWarning("This Portal Peek version is laid out differently; the bridge does nothing.");
                return;
            }

            Harmony harmony = new Harmony(PluginGuid);
            int bridged = 0;
            foreach (string name in RecordingMethods)
            {
                MethodInfo method = AccessTools.Method(capturer, name);
                if (method == null)
                {
                    Log.LogWarning("Portal Peek has no " + name + "; recording from there keeps Portal Peek's own rule.");
                    continue;
                }
                // The try-counter must balance, or recording stays switched on
                // after an exception.
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(EnterRecording)),
                    finalizer: new HarmonyMethod(typeof(Plugin), nameof(LeaveRecording)));
                bridged++;
            }
            harmony.Patch(isConnected,
                postfix: new HarmonyMethod(typeof(Plugin), nameof(IsConnectedPostfix)));

            // Day and night: three seams, or none. PortalKey's For puts the
            // key together, PeekLibrary's Get reads it, and its directory field
            // is how we check for recordings. If Portal Peek's layout differs,
            // keep the recording half and say so.
            Type portalKey = AccessTools.TypeByName("PortalPeek.PortalKey");
            Type library = AccessTools.TypeByName("PortalPeek.PeekLibrary");
            MethodInfo forKey = portalKey == null ? null : AccessTools.Method(portalKey, "For", new[] { typeof(ZDO) });
            MethodInfo get = library == null ? null : AccessTools.Method(library, "Get", new[] { typeof(string), typeof(float) });
            libraryDir = library == null ? null : AccessTools.Field(library, "s_dir");
            string dayNightState = "day and night versions off (Portal Peek's layout differs)";
            if (forKey != null && get != null && libraryDir != null)
            {
                harmony.Patch(forKey, postfix: new HarmonyMethod(typeof(Plugin), nameof(KeyPostfix)));
                harmony.Patch(get, prefix: new HarmonyMethod(typeof(Plugin), nameof(GetPrefix)));
                dayNightState = "day and night versions";
            }

            Log.LogInfo(string.Format("{0} {1} ready ({2} of {3} recording paths bridged, {4}).",
                PluginName, PluginVersion, bridged, RecordingMethods.Length, dayNightState));
        }

        // ---- recording (v1.0) --------------------------------------------

        private static void EnterRecording()
        {
            recording++;
        }

        private static Exception LeaveRecording(Exception __exception)
        {
            // Clamped at zero so an unmatched finalizer can never push the count negative and
            // leave later calls looking like recording is over.
            recording = Math.Max(0, recording - 1);
            // Passing the exception back unchanged lets it propagate as it would without the
            // patch.
            return __exception;
        }

        private static void IsConnectedPostfix(MonoBehaviour __instance, ref bool __result)
        {
            // Only a false answer is widened, only while a capturer method runs, and a destroyed
            // component is left alone.
            if (__result || recording == 0 || !recordEvery.Value || !__instance)
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            // A portal without a valid network view still keeps Portal Peek's answer.
            if (view && view.IsValid())
            {
                __result = true;
            }
        }

        // ---- day and night (v1.1) ----------------------------------------

        private static bool Night
        {
            // Before the environment manager exists this counts as day.
            get { return EnvMan.instance && EnvMan.IsNight(); }
        }

        // Tags the portal's key with the light it is asked for in.
        private static void KeyPostfix(ref string __result)
        {
            // An empty or null key is left untagged, so Portal Peek sees no key at all.
            if (dayNight.Value && !string.IsNullOrEmpty(__result))
            {
                // A key "k" made at night becomes "k-0", by day "k-1".
                __result = __result + (Night ? NightTag : DayTag);
            }
        }

        // A tagged lookup finds what's there — its own light first, then the
        // other light, then the untagged key; if none exists, the key stays
        // tagged with its own light. An untagged key is left as it is.
        private static void GetPrefix(ref string key)
        {
            // Untagged keys, such as recordings made with the option off, pass through unchanged.
            if (!dayNight.Value || string.IsNullOrEmpty(key) ||
                (!key.EndsWith(DayTag) && !key.EndsWith(NightTag)))
            {
                return;
            }
            // The directory field is static, hence the null target.
            string dir = libraryDir.GetValue(null) as string;
            if (dir == null)
            {
                // Without a directory nothing can be checked, so the tagged key goes through as
                // asked.
                return;
            }
            // For "k-1" this gives "k", and the next line gives "k-0".
            string untagged = key.Substring(0, key.Length - 2);
            string other = untagged + (key.EndsWith(DayTag) ? NightTag : DayTag);
            // Order matters: the current light wins, then the other light, then a recording made
            // with day and night off.
            foreach (string candidate in new[] { key, other, untagged })
            {
                if (Exists(dir, candidate))
                {
                    key = candidate;
                    return;
                }
            }
        }

        private static bool Exists(string dir, string key)
        {
            float now = Time.time;
            // Both hits and misses are cached, so a portal with no recording costs at most one
            // disk check per key every five seconds.
            if (onDisk.TryGetValue(key, out var seen) && now - seen.CheckedAt < RecheckSeconds)
            {
                return seen.Found;
            }
            // The ".ppk" name is assumed to match how Portal Peek names its recordings.
            bool found = File.Exists(Path.Combine(dir, key + ".ppk"));
            onDisk[key] = (found, now);
            return found;
        }
    }
}
