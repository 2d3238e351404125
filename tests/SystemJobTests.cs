/*
 * Drives the running game through its console commands and static state to check the camera's
 * background jobs: the frame sender, the remote chunk area, the mirrored avatar, far lamps and the
 * minimap. Each test first calls Fresh with its own label, then issues commands with Say and
 * advances time with Run, Frames or RunUntil before checking replies, scene objects or bc status.
 * Camera.onPreRender is set to catch what RenderCamera or the minimap camera sees at render time,
 * and it is cleared after each use so later tests are not affected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;
using Zenvitia.BaseCam.Remote;

namespace BaseCam.Tests
{
    public sealed class SystemJobTests : GameTest
    {
        /// <summary>
        /// Reads at most the first 40 bytes of the file the sender writes into GameFixture.Root and
        /// returns its third newline-separated line, which the test below expects to be "1920 1080"
        /// at the default profile and "1280 720" after the resolution changes.
        /// </summary>
        private static string SentFrame()
        {
            using (var file = File.OpenRead(Path.Combine(GameFixture.Root, "ZENVITIA_BASECAM.ppm")))
            {
                byte[] head = new byte[40];
                int read = file.Read(head, 0, head.Length);
                return string.Join(" ", Encoding.ASCII.GetString(head, 0, read).Split('\n').Skip(2).First().Split(' '));
            }
        }

        [Fact]
        public void NdiSendsTheFramesAtTheProfileSize()
        {
            Fresh("ndi");
            Assert.Equal("NDI sender started: ZENVITIA_BASECAM. Receiver not yet verified.", Say("bc ndi on"));
            Run(0.6);
            string status = Say("bc status");
            // A submitted count of at least one with zero errors and an empty fault shows frames
            // reached the sender after 0.6 seconds.
            Assert.Matches("NDI=submitted=[1-9][0-9]*, backpressureDrops=[0-9]+, errors=0, fault=,", status);
            Assert.Equal("1920 1080", SentFrame());
            Desktop("resolution", "720");
            Run(0.4);
            Assert.Equal("1280 720", SentFrame());
            Assert.Equal("NDI off.", Say("bc ndi off"));
            Assert.Contains("NDI=off", Say("bc status"));
        }

        [Fact]
        public void RemoteAreaIsConfirmedLoadedAndReleased()
        {
            Fresh("remote");
            Assert.Equal("Remote request sent; awaiting confirmation. Check bc status before leaving.", Say("bc remote on 3"));
            RunUntil(() => RemoteClient.AreaReady);
            Assert.Contains("remote=confirmed: 3 chunks around (0.00, 41.00, -15.00), area ready", Say("bc status"));
            // While the remote anchor is held, every command that would move the camera is refused
            // with the same reply.
            foreach (string moving in new[] { "bc move 1 40 1", "bc cut a", "bc orbit", "bc mark" })
                Assert.Equal("Fixed remote anchor: use bc remote off before moving/cutting/orbiting camera.", Say(moving));
            Assert.Equal("Dimension must be 2..4.", Say("bc remote on 9"));
            Assert.Equal("Dimension must be 2..4.", Say("bc remote on x"));
            Assert.Equal("Remote world off; local 100m guard restored.", Say("bc remote off"));
            Say("tp 120 33 0");
            Frames(2);
            Assert.Contains("enabled=False", Say("bc status"));
        }

        [Fact]
        public void RemoteRulesRangeRefusalReleaseAndTheRemoteServer()
        {
            Fresh("remoterules");
            // With dimension 4 the crossing stays in range at x = 46 despite a height offset of
            // 80, but is out of range at x = 46.1. With dimension 2 an offset of (10, 0, 10.1) is
            // already out of range.
            Assert.True(RemoteClient.CrossingInRange(Vector3.zero, new Vector3(46f, 80f, 0f), 4));
            Assert.False(RemoteClient.CrossingInRange(Vector3.zero, new Vector3(46.1f, 0f, 0f), 4));
            Assert.False(RemoteClient.CrossingInRange(Vector3.zero, new Vector3(10f, 0f, 10.1f), 2));

            ChunkManager chunks = GameManager.Instance.World.m_ChunkManager;
            int observers = chunks.Observers.Count;
            // An anchor outside the world is refused on the spot, so nothing is pending or
            // confirmed and no chunk observer is added.
            RemoteClient.Start(new Vector3(5000f, 40f, 0f), 3);
            Assert.False(RemoteClient.Pending || RemoteClient.Confirmed);
            Assert.Equal("refused: anchor outside the world", RemoteClient.Status);
            Assert.Equal(observers, chunks.Observers.Count);

            RemoteClient.Start(new Vector3(0f, 40f, 0f), 2);
            // A second Start replaces the first request, so the observer count rises by one rather
            // than two and Dimension takes the newer value of 4.
            RemoteClient.Start(new Vector3(200f, 40f, 0f), 4);
            Assert.Equal(observers + 1, chunks.Observers.Count);
            Assert.Equal(4, RemoteClient.Dimension);
            RemoteClient.Stop(true);
            Assert.Equal(observers, chunks.Observers.Count);
            Assert.Equal("off", RemoteClient.Status);

            // As a client of a remote server, request, answer and release travel as net packages.
            SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer = false;
            RemoteClient.Start(new Vector3(10f, 40f, 10f), 2);
            Assert.True(RemoteClient.Pending);
            RunUntil(() => RemoteClient.AreaReady);
            Assert.Equal(observers + 1, chunks.Observers.Count);
            RemoteClient.Stop(true);
            // In client mode the release goes out as a package, so the observer only disappears
            // after a frame has passed.
            Frames(1);
            Assert.Equal(observers, chunks.Observers.Count);
            SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer = true;
        }

        [Fact]
        public void AvatarIsSeenOnlyByTheBaseCameraAndMirrorsThePlayer()
        {
            Fresh("avatar");
            Animator copy = Find<Animator>("ZENVITIA BaseCam Avatar");
            Renderer body = copy.GetComponentInChildren<SkinnedMeshRenderer>();
            bool? during = null;
            // Records whether the copy's body is enabled while RenderCamera is about to render. It
            // is expected to be on then and off otherwise, so only that camera sees it.
            Camera.onPreRender = camera => { if (camera == RenderCamera) during = body.enabled; };
            RunUntil(() => during != null);
            Camera.onPreRender = null;
            Assert.True(during);
            Assert.False(body.enabled);

            Animator own = Player.emodel.avatarController.anim;
            own.SetFloat(Animator.StringToHash("Forward"), .7f);
            Player.emodel.avatarController.SetTrigger(AvatarController.MeleeAttackHash);
            // A trigger set on the player's controller appears on the copy at once, while the
            // Forward float only matches after a few frames.
            Assert.True(copy.GetBool(AvatarController.MeleeAttackHash));
            Frames(5);
            Assert.Equal(.7f, copy.GetFloat(Animator.StringToHash("Forward")));
            // Melee strikes are counted for the player's own animator, but the copy is never added
            // to Strikes.
            Assert.True(AnimatorMeleeAttackState.Strikes[own] > 0);
            Assert.False(AnimatorMeleeAttackState.Strikes.ContainsKey(copy));

            ((EModelSDCS)Player.emodel).GenerateMeshes();
            Frames(1);
            // Regenerating the player's meshes destroys the old copy, which Unity then compares
            // equal to null. The new copy shares the player's mesh.
            Assert.True(copy == null);
            Assert.Same(own.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh,
                Find<Animator>("ZENVITIA BaseCam Avatar").GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh);

            Assert.Equal("Visual avatar off.", Say("bc avatar off"));
            Frames(1);
            Assert.Null(Find<Animator>("ZENVITIA BaseCam Avatar"));
            Assert.Equal("Full visual avatar rebuilt.", Say("bc avatar"));
            Assert.NotNull(Find<Animator>("ZENVITIA BaseCam Avatar"));
        }

        [Fact]
        public void FarLampsLightTheBaseCameraOnlyDuringItsRender()
        {
            Fresh("lights");
            Light lamp = Find<Light>("Lamp 0");
            Say("bc move -90 40 25");
            bool? during = null;
            Camera.onPreRender = camera => { if (camera == RenderCamera) during = lamp.enabled; };
            // One frame lets the camera settle at its new position before the pre-render probe is
            // installed and checked.
            Frames(1);
            RunUntil(() => during != null);
            Camera.onPreRender = null;
            Assert.True(during);
            Assert.False(lamp.enabled);
            Say("bc off");
            // Turning the camera off leaves the lamp disabled.
            Assert.False(lamp.enabled);
        }

        [Fact]
        public void MinimapSitsBesideTheQuestTrackerAndFollowsThePlayer()
        {
            Say("bc off");
            XUiV_Window quest = Player.PlayerUI.xui.GetWindow("windowQuestTracker");
            UITexture widget = UnityEngine.Object.FindObjectsOfType<UITexture>().Single();
            Assert.True(widget.transform.IsChildOf(quest.UiTransform));
            Camera map = Find<Camera>("ZENVITIA BaseCam Minimap Camera");
            Assert.Same(map.targetTexture, widget.mainTexture);
            Say("tp 40 33 -20");
            Run(0.4);
            // The minimap camera follows the player's x and z to two decimal places after the
            // teleport.
            Assert.Equal(40f, map.transform.position.x, 2);
            Assert.Equal(-20f, map.transform.position.z, 2);

            // A failure inside the minimap turns only the minimap off, for this controller's life.
            Camera.onPreRender = camera => { if (camera == map) throw new InvalidOperationException("minimap broken"); };
            Run(0.4);
            Camera.onPreRender = null;
            Assert.True(widget == null && map == null);
            Fresh("aftermap");
            Run(0.2);
            // A controller started after the failure renders again, and restarting the world
            // leaves exactly one minimap texture, not a duplicate.
            Assert.Matches("enabled=True, .*rendered=[1-9]", Say("bc status"));
            GameManager.StartWorld(null);
            Frames(2);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<UITexture>());
        }
    }
}
