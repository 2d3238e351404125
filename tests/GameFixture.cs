/*
 * Starts one shared game for all test classes and gives them helpers to type console commands,
 * pump engine frames and talk to the desktop panel's control folder. GameFixture runs once for the
 * "game" collection: it points the data folders at a per-process temporary root, deletes saved
 * profiles, starts the world with the Mods folder and runs one frame. GameTest then reads console
 * output from the console's line list, writes request files via a temporary name and a move, and
 * polls reply.json by request id. Desktop keeps a session id across calls and learns it again when
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Zenvitia.BaseCam;

namespace BaseCam.Tests
{
    /// <summary>
    /// Starts the stand-in game once per test run, with the mod loaded from Mods/BaseCam as the
    /// game loads it; the desktop folder and the NDI stand-in's frames go to a temporary folder.
    /// </summary>
    public sealed class GameFixture
    {
        /// <summary>
        /// The process id in the folder name keeps concurrent test runs on one machine apart.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "basecam-tests-" + Process.GetCurrentProcess().Id);

        public GameFixture()
        {
            Directory.CreateDirectory(Root);
            // ControlDir below is built under this same root, so the mod's control folder ends up
            // inside it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Environment.SetEnvironmentVariable("NDI_STANDIN_DIR", Root);
            string mods = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mods");
            string profiles = Path.Combine(mods, "BaseCam", "profiles");
            // Profiles left by an earlier run are removed, so every run starts with no saved
            // profiles.
            if (Directory.Exists(profiles)) Directory.Delete(profiles, true);
            GameManager.StartWorld(mods);
            // One frame lets the mod create its camera before the first test runs.
            EngineLoop.Frame();
        }
    }

    /// <summary>
    /// xUnit creates GameFixture once for this collection and runs the classes in it one after
    /// another, never in parallel.
    /// </summary>
    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    [Collection("game")]
    public abstract class GameTest
    {
        protected static readonly string ControlDir = Path.Combine(GameFixture.Root, "ZenvitiaBaseCam", "Control");
        /// <summary>
        /// xUnit builds a new test class instance for every test, so each test learns the session
        /// again on its first Desktop call.
        /// </summary>
        private string session;

        protected static EntityPlayerLocal Player => GameManager.Instance.World.GetPrimaryPlayer();

        /// <summary>Types a line into the game's console window; returns what the console printed.</summary>
        protected static string Say(string line)
        {
            // Only the lines added during EnterCommand are returned; output printed later, in a
            // frame, is not captured.
            List<string> lines = SingletonMonoBehaviour<SdtdConsole>.Instance.Lines;
            int before = lines.Count;
            Player.PlayerUI.GetComponent<GUIWindowConsole>().EnterCommand(line);
            return string.Join("\n", lines.Skip(before));
        }

        /// <summary>
        /// The short sleeps let real time pass between frames, so time-driven logic such as frame
        /// rates, orbits and request ages advances.
        /// </summary>
        protected static void Frames(int count) { for (int i = 0; i < count; i++) { EngineLoop.Frame(); Thread.Sleep(2); } }

        protected static void Run(double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds) { EngineLoop.Frame(); Thread.Sleep(4); }
        }

        protected static void RunUntil(Func<bool> done, double seconds = 5)
        {
            var clock = Stopwatch.StartNew();
            // The timeout is checked before each frame, so a condition that never turns true fails
            // with "timed out" after the given number of seconds (5 by default).
            while (!done()) { Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out"); EngineLoop.Frame(); Thread.Sleep(4); }
        }

        protected static string ProfilePath(string name) => Path.Combine(Entry.Folder, "profiles", name + ".json");

        protected static T Find<T>(string name) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().SingleOrDefault(c => c.gameObject.name == name);

        protected static Camera RenderCamera => Find<Camera>("ZENVITIA BaseCam Render Camera");

        /// <summary>The camera's position as bc status reports it.</summary>
        protected static Vector3 CameraPosition()
        {
            // Takes the text between "position=(" and ")" from the status line, e.g.
            // "position=(0.00, 41.00, -15.00)" gives (0, 41, -15).
            string[] p = Say("bc status").Split(new[] { "position=(" }, StringSplitOptions.None)[1].Split(')')[0].Split(',');
            return new Vector3(float.Parse(p[0]), float.Parse(p[1]), float.Parse(p[2]));
        }

        /// <summary>A fresh start: camera off, player back at the start, a new profile, camera on.</summary>
        protected void Fresh(string profile)
        {
            // Removes a render hook a previous test may have left, and sets the connection back to
            // server before any command is sent.
            Camera.onPreRender = null;
            SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer = true;
            Say("bc off");
            Say("tp 0 33 0");
            // Deleting the file makes bc profile start this profile from defaults, so values saved
            // by earlier runs or tests cannot leak in.
            if (File.Exists(ProfilePath(profile))) File.Delete(ProfilePath(profile));
            Assert.StartsWith("Profile selected", Say("bc profile " + profile));
            Assert.StartsWith("Camera enabled", Say("bc on"));
            // Two frames let the newly enabled camera and its render target come into being.
            Frames(2);
        }

        protected static void WriteRequest(object request)
        {
            Directory.CreateDirectory(ControlDir);
            // The request is written to a temporary name and then moved into place, so the mod
            // never reads a half-written request.json. The move fails while an earlier
            // request.json is still there, so each request must be taken before the next is
            // written.
            string staging = Path.Combine(ControlDir, "request.tmp");
            File.WriteAllText(staging, JObject.FromObject(request).ToString());
            File.Move(staging, Path.Combine(ControlDir, "request.json"));
        }

        protected static JObject Reply()
        {
            // A missing or locked reply file yields null, so polling loops simply try again on the
            // next frame.
            try { return JObject.Parse(File.ReadAllText(Path.Combine(ControlDir, "reply.json"))); }
            catch (IOException) { return null; }
        }

        /// <summary>A request from the desktop panel, with this controller's session; waits for its reply.</summary>
        protected JObject Desktop(string action, string value = null, long? sentMs = null, long? time = null, string sessionId = null)
        {
            // Before any action request without an explicit session, a status request learns the
            // session id when none is known yet or when the camera is gone. status itself never
            // takes this path, so this inner call does not recurse.
            if (action != "status" && sessionId == null && (session == null || BaseCamera.Active == null)) session = (string)Desktop("status")["session"];
            string id = Guid.NewGuid().ToString();
            WriteRequest(new { id, time = time ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(), action, value, sentMs, panelPreview = true, session = sessionId ?? session });
            JObject reply = null;
            // Replies to earlier requests are skipped; only the reply carrying this request's id
            // ends the wait.
            RunUntil(() => (string)(reply = Reply())?["id"] == id);
            // Every status reply refreshes the stored session id.
            if (action == "status") session = (string)reply["session"];
            return reply;
        }

        /// <summary>
        /// Builds the JSON value for the rename and delete actions; the profile name lets the mod
        /// refuse edits made while another profile is loaded.
        /// </summary>
        protected static string Editor(string profile, string name, string newName = null) =>
            new JObject { ["profile"] = profile, ["name"] = name, ["newName"] = newName }.ToString();
    }
}
