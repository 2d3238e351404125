/*
 * Exercises the camera mod through the game's console: each test types commands with Say and
 * checks the printed replies, the saved profile JSON and the state of the render camera. Most
 * tests begin with Fresh, so they start with the camera off, the player at (0, 33, 0), a newly
 * created profile and the camera on again. Time moves only when a test pumps engine frames with
 * Frames, Run or RunUntil. All tests share one running world, so state such as the selected
 * profile or Camera.onPreRender survives from one test into the next unless it is reset.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Zenvitia.BaseCam;

namespace BaseCam.Tests
{
    public sealed class ConsoleJobTests : GameTest
    {
        [Fact]
        public void ModLoadPatchesTheGameAndFollowsTheWorld()
        {
            // Checks that the console window's EnterCommand already carries a Harmony patch owned
            // by the mod's id, so the fixture's world start has loaded and patched the mod.
            Assert.Contains("zenvitia.basecam.localconsole", Harmony.GetPatchInfo(AccessTools.Method(typeof(GUIWindowConsole), "EnterCommand")).Owners);
            // InitMod is called a second time as a dedicated server with a foreign path; the
            // finally block resets the flag so a failing call cannot leave later tests in server
            // mode.
            GameManager.IsDedicatedServer = true;
            try { new Entry().InitMod(new Mod { Path = "elsewhere" }); }
            finally { GameManager.IsDedicatedServer = false; }
            // The second load must not adopt the passed path, or ProfilePath would point away from
            // the folder the other tests use.
            Assert.NotEqual("elsewhere", Entry.Folder);

            // Unity's overloaded == reports a destroyed object as null, which is why Assert.True(x
            // == null) is used here rather than Assert.Null.
            BaseCamera first = BaseCamera.Active;
            Assert.True(first != null);
            // A new world must destroy the old BaseCamera and create a new Active one within two
            // frames.
            GameManager.StartWorld(null);
            Frames(2);
            Assert.True(first == null);
            Assert.True(BaseCamera.Active != null);
            // The new camera starts disabled with no profile, so bc on is refused until a profile
            // is chosen.
            Assert.StartsWith("enabled=False", Say("basecam status"));
            Assert.Equal("First select: bc profile <server_world_name>", Say("bc on"));
        }

        [Fact]
        public void HelpAndTheConsoleRoute()
        {
            // A bare bc and an unknown subcommand both fall back to the help text.
            Assert.Equal(BaseCamera.Help, Say("bc"));
            Assert.Equal(BaseCamera.Help, Say("bc dance"));
            // tp is handled by the game's own command, which shows that console lines still reach
            // other commands.
            Assert.StartsWith("Teleported to (1.00, 33.00, 1.00)", Say("tp 1 33 1"));
            // Matching of the command word is case-sensitive, so BC reaches the console as an
            // unknown command.
            Assert.Contains("unknown command 'BC'", Say("BC status"));
            Say("bc off");
            Assert.Equal("Use bc on first.", Say("bc place"));
        }

        [Fact]
        public void ProfilesAreValidatedAndTheLastGoodOneStays()
        {
            Say("bc off");
            // The slash breaks the 1–48 character rule, so the name is refused.
            Assert.Equal("Profile: 1-48 letters, digits, _ or -.", Say("bc profile bad/name"));
            Assert.StartsWith("Profile selected: keep.", Say("bc profile keep"));
            // Hand-written profile files: one without a schema, one holding the literal JSON null,
            // and one whose preset crossing lies 50 m from its position, beyond the 46 m marking
            // range checked in MarkingTheCrossing.
            Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath("broken")));
            File.WriteAllText(ProfilePath("broken"), "{\"fps\": 25}");
            File.WriteAllText(ProfilePath("empty"), "null");
            File.WriteAllText(ProfilePath("badpreset"), "{\"presets\": [{\"name\": \"x\", \"position\": {\"x\": 0, \"y\": 0, \"z\": 0}, \"crossing\": {\"x\": 50, \"y\": 0, \"z\": 0}}]}");
            // Both files fail the schema check; none of the rejected profiles replaces keep as the
            // selected profile.
            foreach (string bad in new[] { "broken", "empty" }) Assert.StartsWith("Prototype requires schema 1", Say("bc profile " + bad));
            Assert.Equal("Invalid preset in profile.", Say("bc profile badpreset"));
            Say("bc on");
            // Profiles cannot be switched while the camera is on.
            Assert.Equal("Turn camera off before changing profiles.", Say("bc profile other"));
            Say("bc save spot");
            // The preset lands in keep.json and never in the file of a rejected profile.
            Assert.Contains("\"spot\"", File.ReadAllText(ProfilePath("keep")));
            Assert.DoesNotContain("spot", File.ReadAllText(ProfilePath("broken")));
        }

        [Fact]
        public void OnRendersAtTheProfileRateAndOffReleases()
        {
            // Fresh leaves the camera on with a new profile; the default is 1920x1080 at a 30 fps
            // target.
            Fresh("onoff");
            Camera camera = RenderCamera;
            Assert.Equal(1920, camera.targetTexture.width);
            // After one second of frames about 30 renders are expected; the bounds are wide
            // because Run paces frames with Thread.Sleep and depends on machine load.
            Run(1.0);
            string status = Say("bc status");
            Assert.StartsWith("enabled=True, resolution=1920x1080, target=30, rendered=", status);
            // Takes the number between "rendered=" and the next comma, e.g. "rendered=31, ..."
            // gives 31.
            int rendered = int.Parse(status.Split(new[] { "rendered=" }, StringSplitOptions.None)[1].Split(',')[0]);
            Assert.InRange(rendered, 20, 40);
            // bc off destroys the render camera; one frame later the Unity null check sees it
            // gone.
            Assert.Equal("Camera off; render resources released.", Say("bc off"));
            Frames(1);
            Assert.True(camera == null);
            Assert.StartsWith("enabled=False", Say("bc status"));
        }

        [Fact]
        public void PoseCommandsAndTheDistanceGuard()
        {
            Fresh("pose");
            // Fresh put the player at (0, 33, 0); place uses the current view, reported at height
            // 34.6.
            Assert.StartsWith("Camera placed at current view: (0.00, 34.60, 0.00)", Say("bc place"));
            Assert.Equal("Camera placed near player.", Say("bc near"));
            // near places the camera 8 m above and 15 m behind the player: (0, 33, 0) becomes (0,
            // 41, -15).
            Assert.Equal(new Vector3(0, 41, -15), CameraPosition());
            Assert.Equal("World position set.", Say("bc move 10 40 10"));
            // x = 500 lies outside the distance limit, so the camera stays at (10, 40, 10).
            Assert.Equal("Position exceeds prototype distance limit.", Say("bc move 500 40 0"));
            // Numbers must use a decimal point and be finite, so "1,5", NaN and Infinity are all
            // refused.
            foreach (string bad in new[] { "1,5", "NaN", "Infinity" }) Assert.Equal("Use finite numbers with decimal point.", Say("bc move " + bad + " 40 0"));
            Assert.Equal("Rotation set.", Say("bc rotate 90 120"));
            Assert.Equal("FOV set.", Say("bc fov 150"));
            // The values are accepted but clamped when applied: FOV 150 shows as 100, the first
            // rotate argument lands on yaw (90) and the second on pitch, where 120 becomes 89.
            Run(0.15);
            Assert.Equal(100f, RenderCamera.fieldOfView);
            Assert.Equal(89f, RenderCamera.transform.eulerAngles.x, 2);
            Assert.Equal(90f, RenderCamera.transform.eulerAngles.y, 2);

            // The player moves to (120, 33, 10), 110 m horizontally from the camera at (10, 40,
            // 10), which is past the guard. Within two frames the camera switches itself off and
            // records the error that status prints at its end.
            Say("tp 120 33 10");
            Frames(2);
            Assert.Contains("enabled=False", Say("bc status"));
            Assert.EndsWith("error=Camera stopped: outside prototype distance limit. Move player closer, then bc on.", Say("bc status"));
        }

        [Fact]
        public void MarkingTheCrossing()
        {
            Fresh("mark");
            // Puts the camera straight above the player, so the player stands 0 m away
            // horizontally.
            Say("bc move 0 40 0");
            // Any extra argument prints the usage line instead of marking.
            Assert.Equal("bc mark | bc mark clear", Say("bc mark now"));
            // mark records the player's position (0, 33, 0) as the crossing.
            Assert.StartsWith("Orbit point marked at (0.00, 33.00, 0.00)", Say("bc mark"));
            Assert.EndsWith("crossing=(0.00, 33.00, 0.00), error=", Say("bc status"));
            Assert.Equal("Crossing cleared.", Say("bc mark clear"));
            // At x = 47 the player is 47 m from the camera, one metre beyond the 46 m allowed.
            Say("tp 47 33 0");
            Assert.Equal("Stand within 46 m horizontally of the camera to mark the crossing.", Say("bc mark"));
        }

        [Fact]
        public void PresetsAreSavedCutAndListed()
        {
            Fresh("presets");
            // Preset a is saved at the near position (0, 41, -15) with no crossing; preset b is
            // saved at (5, 40, 5) with the player's position as its crossing.
            Assert.Equal("Preset saved: a, crossing=unset", Say("bc save a"));
            Say("bc move 5 40 5");
            Say("bc mark");
            Say("bc save b");
            // Presets are listed in the order they were saved.
            Assert.Equal("a, b", Say("bc list"));
            Assert.StartsWith("CUT: a, crossing=unset", Say("bc cut a"));
            Assert.Equal(new Vector3(0, 41, -15), CameraPosition());
            // Preset names are case-sensitive, so A does not find a.
            Assert.Equal("Unknown preset.", Say("bc cut A"));
            Say("bc cut b");
            // With b's crossing at (0, 33, 0) still set, a camera at x = 60 is 60 m away, outside
            // the 46 m area, so saving c is refused.
            Say("bc move 60 40 0");
            Assert.Equal("Crossing is outside the camera area. Mark again or use bc mark clear.", Say("bc save c"));
            Say("bc off");
            // Selecting the profile again reloads it from disk and shows that a and b were written
            // to the file.
            Say("bc profile presets");
            Assert.Equal("a, b", Say("bc list"));
            // The player moves to (0, 33, 150), which leaves preset a at (0, 41, -15) 165 m away,
            // beyond the 100 m guard.
            Say("tp 0 33 150");
            Say("bc on");
            Assert.Equal("Für diese Position musst du bis auf 100 m an den Kamerastandort herangehen.", Say("bc cut a"));
        }

        [Fact]
        public void OrbitCirclesTheFixedTarget()
        {
            Fresh("orbit");
            // With no crossing marked, the orbit turns around the horizontal point (0, 0) and
            // keeps the 15 m radius of the near placement.
            Assert.StartsWith("Orbit started", Say("bc orbit"));
            Run(0.5);
            Vector3 moving = CameraPosition();
            // At radius 15 the horizontal distance from the point stays 15; x moves off 0 as the
            // camera leaves its start at (0, 41, -15).
            Assert.Equal(15f, new Vector2(moving.x, moving.z - 0f).magnitude, 1);
            Assert.NotEqual(0f, moving.x);
            Assert.Equal("Orbit stopped.", Say("bc orbit stop"));
            Vector3 stopped = CameraPosition();
            // Once the orbit is stopped, the position must stay the same over another 0.3 s of
            // frames.
            Run(0.3);
            Assert.Equal(stopped, CameraPosition());
        }

        [Fact]
        public void PreviewDrawsTheCameraImage()
        {
            Fresh("preview");
            // Each toggle flips the flag; two frames later GUI.Drawn must or must not contain the
            // render texture.
            Assert.Equal("Local preview: True", Say("bc preview"));
            Frames(2);
            Assert.Contains(RenderCamera.targetTexture, GUI.Drawn);
            Assert.Equal("Local preview: False", Say("bc preview"));
            Frames(2);
            Assert.DoesNotContain(RenderCamera.targetTexture, GUI.Drawn);
        }

        [Fact]
        public void FiltersAreGradedSavedAndNeedEffects()
        {
            Fresh("filters");
            // A filter choice is written to the profile file at once.
            Assert.Equal("Kamerafilter: night", Say("bc filter night"));
            Assert.Contains("\"filter\": \"night\"", File.ReadAllText(ProfilePath("filters")));
            // bc night auto also sets the filter to auto; a value outside each list prints that
            // command's usage line.
            Assert.Equal("Kamerafilter: auto", Say("bc night auto"));
            Assert.Equal("bc filter normal|night|thermal|auto", Say("bc filter sepia"));
            Assert.Equal("bc night auto|on|off", Say("bc night dim"));
            Assert.Equal("Kamerafilter: thermal", Say("bc filter thermal"));
            Run(0.2);
            // Thermal adds exactly one command buffer before forward alpha, and it must have
            // issued draws after 0.2 s.
            Assert.True(RenderCamera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha).Single().drawCount > 0);
            // Turning the effects off removes that buffer and blocks every filter except normal,
            // which needs no image processing.
            Assert.Equal("Secondary postprocess effects: False", Say("bc effects"));
            Assert.Empty(RenderCamera.GetCommandBuffers(CameraEvent.BeforeForwardAlpha));
            Assert.Equal("Die Bildverarbeitung der BaseCam ist deaktiviert.", Say("bc filter night"));
            Assert.Equal("Kamerafilter: normal", Say("bc filter normal"));
        }

        [Fact]
        public void WorldFixShowsHiddenSectionsAndRestoresThem()
        {
            Fresh("worldfix");
            // The camera stands 90 m behind the origin and is turned to yaw 180, facing section
            // 0,-3, which the game's own visibility keeps forced off.
            Say("bc move 0 40 -90");
            Say("bc rotate 180 0");
            Renderer behind = Find<MeshRenderer>("Section 0,-3");
            bool? seen = null;
            // The hook records whether the section was renderable at the moment the BaseCam camera
            // was about to render.
            Camera.onPreRender = camera => { if (camera == RenderCamera) seen = !behind.forceRenderingOff; };
            // RunUntil stops once the correction has uncovered the section for the BaseCam render,
            // while the section still stays forced off outside that render.
            RunUntil(() => seen == true);
            Assert.True(behind.forceRenderingOff);
            Frames(1);
            Assert.False(behind.forceRenderingOff);

            // With the correction off, the section is never seen over 0.3 s and stays forced off.
            Assert.Equal("Scoped world visibility correction: False", Say("bc worldfix"));
            Run(0.3);
            Assert.False(seen);
            Assert.True(behind.forceRenderingOff);
            // The hook is cleared before the correction is turned on again, so later tests do not
            // inherit it.
            Camera.onPreRender = null;
            Assert.Equal("Scoped world visibility correction: True", Say("bc worldfix"));
        }
    }
}
