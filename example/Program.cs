using System;
using System.IO;
using PortalPeek;
using UnityEngine;

// The game's part, and no more: loads the bridge as BepInEx does, looks through a portal leading to
// the named one, then lets the player stand by the named one for one frame.
namespace CysaLia.PortalPeekXpnBridge.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            new GameObject().AddComponent<Plugin>();
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: <recordings folder> <day|night> <portal> [<its target>]");
                return;
            }
            PeekLibrary.s_dir = Directory.CreateDirectory(args[0]).FullName;
            new GameObject().AddComponent<EnvMan>().m_dayFraction = args[1] == "night" ? 0f : 0.5f;
            ZDO zdo = new ZDO { m_tag = args[2], m_target = args.Length > 3 ? new ZDO { m_tag = args[3] } : null };

            string key = PortalKey.For(zdo);
            Peek peek = PeekLibrary.Get(key, 86400f);
            Console.WriteLine("Through a portal to " + args[2] + ": " +
                (peek == null ? "no recording" : peek.Seen + " (" + peek.FileName + ")"));

            GameObject portal = new GameObject();
            portal.AddComponent<ZNetView>().m_zdo = zdo;
            PeekCapturer capturer = new GameObject().AddComponent<PeekCapturer>();
            capturer.m_portals.Add(portal.AddComponent<PeekPortal>());
            string file = PeekLibrary.PathOf(key);
            DateTime before = File.GetLastWriteTimeUtc(file);
            capturer.Update();
            Console.WriteLine("Standing by " + args[2] + ": " +
                (File.GetLastWriteTimeUtc(file) != before ? "recorded " + Path.GetFileName(file) : "nothing recorded"));
        }
    }
}
