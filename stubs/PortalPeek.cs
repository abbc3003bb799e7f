// A small working stand-in for Portal Peek, the mod the bridge patches: its capturer records what is
// around a connected portal into <key>.ppk in the library's folder, and its library looks a
// recording up by key. Only the members the bridge and the example use.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PortalPeek
{
    public class PeekPortal : MonoBehaviour
    {
        // How far the player stands from this portal.
        public float m_distance;

        // Portal Peek's own rule: a portal is connected when it leads somewhere.
        public bool IsConnected
        {
            get
            {
                ZNetView view = GetComponent<ZNetView>();
                return view && view.IsValid() && view.m_zdo.m_target != null;
            }
        }
    }

    public class PeekCapturer : MonoBehaviour
    {
        // The portals around the player.
        public readonly List<PeekPortal> m_portals = new List<PeekPortal>();

        // Each frame: records what is around the nearest connected portal.
        public void Update()
        {
            PeekPortal portal = Nearest();
            if (portal)
            {
                Record(portal);
            }
        }

        // Records the portal the player leaves through.
        public void TryDepartureCapture(PeekPortal portal)
        {
            if (portal.IsConnected)
            {
                Record(portal);
            }
        }

        public PeekPortal Nearest()
        {
            PeekPortal nearest = null;
            foreach (PeekPortal portal in m_portals)
            {
                if (portal.IsConnected && (!nearest || portal.m_distance < nearest.m_distance))
                {
                    nearest = portal;
                }
            }
            return nearest;
        }

        private static void Record(PeekPortal portal)
        {
            ZDO zdo = portal.GetComponent<ZNetView>().m_zdo;
            string key = PortalKey.For(zdo);
            if (key.Length > 0)
            {
                string light = EnvMan.instance && EnvMan.IsNight() ? "night" : "day";
                File.WriteAllText(PeekLibrary.PathOf(key), zdo.m_tag + " by " + light);
            }
        }
    }

    public static class PortalKey
    {
        // A portal's key is its name; a portal without one has none.
        public static string For(ZDO zdo)
        {
            return zdo.m_tag;
        }
    }

    public class Peek
    {
        public string FileName;
        public string Seen;
    }

    public static class PeekLibrary
    {
        // The folder of recordings.
        public static string s_dir;

        // Where the recording for a key is kept.
        public static string PathOf(string key)
        {
            return Path.Combine(s_dir, key + ".ppk");
        }

        // The recording stored under the key, or null where there is none or it is older than
        // maxAge seconds.
        public static Peek Get(string key, float maxAge)
        {
            string path = PathOf(key);
            if (!File.Exists(path) || (DateTime.UtcNow - File.GetLastWriteTimeUtc(path)).TotalSeconds > maxAge)
            {
                return null;
            }
            return new Peek { FileName = Path.GetFileName(path), Seen = File.ReadAllText(path) };
        }
    }
}
