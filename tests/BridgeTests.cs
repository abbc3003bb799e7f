/*
 * Checks what the bridge changes in Portal Peek's capture and lookup, through Portal Peek's own
 * calls. A lone portal is recorded unless an option turns that off. A day recording is kept under
 * name-1 and a night one under name-0. A lookup falls back from its own light to the other light,
 * then to the plain name. Tests change an option through the entry Bind returns, which is the
 * plug-in's own entry where the plug-in has bound the same option, and set it back to true in
 * finally because the fixture and the bridge are shared by every test in the class. Each check
 * stands a new capturer by one portal for a single Update, or writes recordings and looks one up.
 */
using System.IO;
using BepInEx.Configuration;
using PortalPeek;
using UnityEngine;
using Xunit;

namespace CysaLia.PortalPeekXpnBridge.Tests
{
    // Loads the bridge once, as BepInEx does: its state is static and Harmony patches once.
    public class BridgeFixture
    {
        public BridgeFixture()
        {
            // A new temporary folder keeps recordings from earlier runs from satisfying Recorded
            // or Look.
            PeekLibrary.s_dir = Directory.CreateTempSubdirectory().FullName;
            // AddComponent runs Awake, which sets EnvMan.instance; Record and IsNight read that
            // instance.
            Env = new GameObject().AddComponent<EnvMan>();
            Bridge = new GameObject().AddComponent<Plugin>();
        }

        public EnvMan Env { get; }

        public Plugin Bridge { get; }
    }

    // The bridge caches its disk checks for five seconds per key, so each test has its own portals.
    public class BridgeTests : IClassFixture<BridgeFixture>
    {
        private readonly BridgeFixture fixture;

        public BridgeTests(BridgeFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void RecordsAPortalThatLeadsNowhere()
        {
            Light(night: false);
            Stand(Portal("Lonely", leads: false));
            // The portal has no target, so it fails Portal Peek's IsConnected; a file under the
            // day key shows the bridge recorded it anyway.
            Assert.True(Recorded("Lonely-1"));
        }

        [Fact]
        public void WithRecordEveryOffPortalPeeksOwnRuleHolds()
        {
            ConfigEntry<bool> option = Option("Record every portal");
            option.Value = false;
            try
            {
                Light(night: false);
                Stand(Portal("Nowhere", leads: false));
                Stand(Portal("Linked", leads: true));
                Assert.False(Recorded("Nowhere-1"));
                Assert.True(Recorded("Linked-1"));
            }
            finally
            {
                option.Value = true;
            }
        }

        [Fact]
        public void APortalWithoutAValidViewKeepsPortalPeeksAnswer()
        {
            PeekPortal portal = Portal("Invalid", leads: false);
            // A null zdo makes IsValid false, and Nearest must still return null.
            portal.GetComponent<ZNetView>().m_zdo = null;
            PeekCapturer capturer = new GameObject().AddComponent<PeekCapturer>();
            capturer.m_portals.Add(portal);
            Assert.Null(capturer.Nearest());
        }

        [Fact]
        public void OutsideTheCapturerAndAfterItThrowsPortalPeeksAnswerHolds()
        {
            PeekPortal nowhere = Portal("Outside", leads: false);
            Assert.False(nowhere.IsConnected);
            string dir = PeekLibrary.s_dir;
            // Record's write into this folder, which does not exist, throws
            // DirectoryNotFoundException. The final assert checks that IsConnected still answers
            // false after the throw.
            PeekLibrary.s_dir = Path.Combine(dir, "missing");
            try
            {
                PeekCapturer capturer = new GameObject().AddComponent<PeekCapturer>();
                Assert.Throws<DirectoryNotFoundException>(() => capturer.TryDepartureCapture(Portal("Thrown", leads: true)));
            }
            finally
            {
                PeekLibrary.s_dir = dir;
            }
            Assert.False(nowhere.IsConnected);
        }

        [Fact]
        public void ARecordingMadeAtNightIsShownByDay()
        {
            Light(night: true);
            Stand(Portal("Dusk", leads: true));
            Assert.True(Recorded("Dusk-0"));
            Light(night: false);
            // Only the night file exists, so a day lookup reaches it by falling back to the other
            // light.
            Assert.Equal("Dusk-0.ppk", Look("Dusk").FileName);
        }

        [Fact]
        public void ALookupTriesItsOwnLightThenTheOtherThenTheUntaggedKey()
        {
            Light(night: false);
            // Both has all three files, so its own day key wins. Other has night and plain, so the
            // other light comes before the plain name. Plain has only the plain name.
            Write("Both-1", "Both-0", "Both", "Other-0", "Other", "Plain");
            Assert.Equal("Both-1.ppk", Look("Both").FileName);
            Assert.Equal("Other-0.ppk", Look("Other").FileName);
            Assert.Equal("Plain.ppk", Look("Plain").FileName);
        }

        [Fact]
        public void WithNoRecordingTheKeyKeepsItsOwnLight()
        {
            Light(night: false);
            Assert.Null(Look("None"));
            // The bridge still trusts its misses, so each of these is read only under the key it kept.
            Write("None-1", "None-0", "None");
            Assert.Equal("None-1.ppk", Look("None").FileName);
        }

        [Fact]
        public void WithDayAndNightOffKeysAreUntagged()
        {
            ConfigEntry<bool> option = Option("Day and night versions");
            option.Value = false;
            try
            {
                Stand(Portal("Untagged", leads: true));
                Assert.True(Recorded("Untagged"));
                Assert.Equal("Untagged.ppk", Look("Untagged").FileName);
            }
            finally
            {
                option.Value = true;
            }
        }

        [Fact]
        public void AnEmptyKeyStaysUntagged()
        {
            // An empty tag must give an empty key with no suffix, so Record's length check still
            // skips it.
            Assert.Equal("", PortalKey.For(new ZDO()));
        }

        /// <summary>
        /// Giving the portal a target ZDO is what makes Portal Peek count it as connected; without
        /// one it leads nowhere.
        /// </summary>
        private static PeekPortal Portal(string name, bool leads)
        {
            GameObject portal = new GameObject();
            portal.AddComponent<ZNetView>().m_zdo = new ZDO { m_tag = name, m_target = leads ? new ZDO() : null };
            return portal.AddComponent<PeekPortal>();
        }

        private static void Stand(PeekPortal portal)
        {
            // With a new capturer this portal is the only candidate, so Update records it if it
            // counts as connected.
            PeekCapturer capturer = new GameObject().AddComponent<PeekCapturer>();
            capturer.m_portals.Add(portal);
            capturer.Update();
        }

        private static bool Recorded(string key)
        {
            return File.Exists(PeekLibrary.PathOf(key));
        }

        private static void Write(params string[] keys)
        {
            foreach (string key in keys)
            {
                // The file holds only its key; the tests check FileName alone.
                File.WriteAllText(PeekLibrary.PathOf(key), key);
            }
        }

        private static Peek Look(string name)
        {
            // The ZDO carries only the tag, so the key comes from PortalKey.For as the bridge
            // leaves it. The 60-second limit admits any file written during the test run.
            return PeekLibrary.Get(PortalKey.For(new ZDO { m_tag = name }), 60f);
        }

        private ConfigEntry<bool> Option(string key)
        {
            return fixture.Bridge.Config.Bind("General", key, true, "");
        }

        private void Light(bool night)
        {
            // EnvMan treats 0 as midnight and 0.5 as noon, so IsNight gives true for the first and
            // false for the second.
            fixture.Env.m_dayFraction = night ? 0f : 0.5f;
        }
    }
}
