/*
 * Drives the mod through the desktop panel's file channel instead of the console. Desktop writes a
 * JSON request into the control folder, pumps frames until reply.json carries the same id, and
 * returns that reply; Reply rereads the last reply without sending anything. Each request carries
 * a Unix time, a session id learned from status and a preview flag. The mod refuses requests with
 * a stale time or a foreign session. Console commands sent through Say set up positions and modes
 * between requests, and many replies echo the changed setting so it can be checked directly.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Zenvitia.BaseCam;
using Zenvitia.BaseCam.Remote;

namespace BaseCam.Tests
{
    public sealed class DesktopJobTests : GameTest
    {
        [Fact]
        public void StatusAndTheRefusedRequests()
        {
            // Passing sessionId skips the session lookup in Desktop; status answers whatever
            // session it is given.
            Fresh("desk");
            JObject status = Desktop("status", sessionId: "any");
            Assert.True((bool)status["ok"]);
            Assert.Equal("desk", (string)status["profile"]);
            Assert.True((bool)status["enabled"]);
            Assert.Equal("(0.0, 41.0, -15.0)", (string)status["camera"]);

            // A time 10 s in the past makes the request expire.
            JObject stale = Desktop("status", time: DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10);
            Assert.False((bool)stale["ok"]);
            Assert.Equal("Die Anfrage ist abgelaufen. Bitte erneut klicken.", (string)stale["message"]);
            // A session id that is not the current one means the world has changed, so action
            // requests are refused.
            JObject foreign = Desktop("place", sessionId: "another-world");
            Assert.Equal("Die Spielwelt hat gewechselt. Status neu laden.", (string)foreign["message"]);

            // A request with an id that is not a GUID is still taken from the folder, but no new
            // reply is written. 0.2 s later reply.json still holds the foreign request's id.
            WriteRequest(new { id = "not-a-guid", time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), action = "status" });
            RunUntil(() => !File.Exists(Path.Combine(ControlDir, "request.json")));
            Run(0.2);
            Assert.Equal((string)foreign["id"], (string)Reply()["id"]);
        }

        [Fact]
        public void EnableEditAndThePickupShortcut()
        {
            // Starts with the camera off and no panel profile file, so enable has to select the
            // profile and turn the camera on in a single request.
            Say("bc off");
            if (File.Exists(ProfilePath("panel"))) File.Delete(ProfilePath("panel"));
            JObject enabled = Desktop("enable", "panel");
            Assert.Equal("Camera enabled near player. No extra server player or connection created.", (string)enabled["message"]);
            Assert.Equal("panel", (string)enabled["profile"]);
            // save without a name stores a preset called pickup at the near position, and status
            // reports it through hasPickup.
            Assert.StartsWith("Preset saved: pickup", (string)Desktop("save")["message"]);
            Assert.True((bool)Desktop("status")["hasPickup"]);
            Say("bc move 5 40 5");
            // cut without a name returns to pickup, moving the camera from (5, 40, 5) back to (0,
            // 41, -15).
            Assert.StartsWith("CUT: pickup", (string)Desktop("cut")["message"]);
            Assert.Equal("(0.0, 41.0, -15.0)", (string)Reply()["camera"]);
            Assert.StartsWith("Camera placed at current view", (string)Desktop("place")["message"]);
            Assert.StartsWith("Orbit point marked", (string)Desktop("mark")["message"]);
            // Remote mode is switched on through the console; the panel's edit action turns it off
            // again and clears the client's confirmation.
            Say("bc remote on 3");
            Assert.Equal("Remote world off; local 100m guard restored.", (string)Desktop("edit")["message"]);
            Assert.False(RemoteClient.Confirmed);
            Assert.False((bool)Desktop("off")["enabled"]);
        }

        [Fact]
        public void ViewsAreSavedRenamedLoadedNearAndFarAndDeleted()
        {
            Fresh("views");
            // Names are trimmed, so " Tor " is saved as Tor, and duplicates are found without
            // regard to case.
            Assert.Equal("Ansicht gespeichert: Tor", (string)Desktop("saveView", " Tor ")["message"]);
            Assert.Equal("Diesen Namen gibt es bereits. Bitte einen neuen Namen wählen.", (string)Desktop("saveView", "tor")["message"]);
            // 49 characters and a tab are both refused, so only 1 to 48 characters without control
            // characters are accepted.
            Assert.Equal("Bitte einen Namen mit 1 bis 48 Zeichen eingeben.", (string)Desktop("saveView", new string('x', 49))["message"]);
            Assert.Equal("Bitte einen Namen mit 1 bis 48 Zeichen eingeben.", (string)Desktop("saveView", "a\tb")["message"]);
            Desktop("saveView", "PickUp");
            // The view saved as PickUp is listed as pickup.
            Assert.Equal(new[] { "Tor", "pickup" }, Desktop("status")["viewNames"].ToObject<string[]>());
            Say("bc move 10 40 10");
            // updateView replaces Tor's stored position with the current camera position (10, 40,
            // 10).
            Assert.Equal("Position aktualisiert: Tor", (string)Desktop("updateView", "Tor")["message"]);
            // Editor values carry the profile name; one that does not match the loaded profile is
            // refused, and so is a new name that matches an existing one in any case.
            Assert.Equal("Das Spielprofil hat gewechselt. Bitte die Position erneut auswählen.", (string)Desktop("renameView", Editor("other", "Tor", "Hof"))["message"]);
            Assert.Equal("Dieser Name ist bereits vergeben.", (string)Desktop("renameView", Editor("views", "Tor", "PICKUP"))["message"]);
            Assert.Equal("Position umbenannt: Tor → Hof", (string)Desktop("renameView", Editor("views", "Tor", "Hof"))["message"]);
            // near moves the camera away, so the loadView below must bring it back to Hof's (10,
            // 40, 10).
            Say("bc near");
            Assert.Equal("Ansicht geladen: Hof", (string)Desktop("loadView", "Hof")["message"]);
            Assert.Equal("(10.0, 40.0, 10.0)", (string)Reply()["camera"]);

            // The player at (300, 33, 300) leaves the camera far outside the guard; after two
            // frames it is off, and bc on starts it again near the player.
            Say("tp 300 33 300");
            Frames(2);
            Say("bc on");
            // Hof now lies about 410 m from the player, so it is loaded through the server, and
            // status shows the notice "Live: Hof" once that load finishes.
            Assert.Equal("Lade Hof vom Server …", (string)Desktop("loadView", "Hof")["message"]);
            RunUntil(() => (string)Desktop("status")["viewNotice"] == "Live: Hof");
            Assert.True((bool)Reply()["remote"]);
            Assert.Equal("(10.0, 40.0, 10.0)", (string)Reply()["camera"]);
            // Deleting the live view clears the notice and removes the name from the list.
            Assert.Equal("Position gelöscht: Hof", (string)Desktop("deleteView", Editor("views", "Hof"))["message"]);
            Assert.Null((string)Reply()["viewNotice"]);
            Assert.Equal(new[] { "pickup" }, Reply()["viewNames"].ToObject<string[]>());
        }

        [Fact]
        public void ResolutionAndTreeRadius()
        {
            Fresh("sizes");
            // 720 maps to 1280 × 720; the target texture and the profile file change at once.
            Assert.Equal("BaseCam · 1280 × 720 · 30 FPS", (string)Desktop("resolution", "720")["message"]);
            Assert.Equal(1280, RenderCamera.targetTexture.width);
            Assert.Contains("\"width\": 1280", File.ReadAllText(ProfilePath("sizes")));
            Assert.Equal("720p oder 1080p wählen.", (string)Desktop("resolution", "4k")["message"]);
            // A tree radius of 3 is stored and used as is; 0 falls back to the game's tree shader
            // range setting; 5 is refused.
            Assert.Equal("Baum-Sichtweite gespeichert.", (string)Desktop("treeRadius", "3")["message"]);
            Assert.Equal(3, (int)Reply()["effectiveTreeRadius"]);
            Desktop("treeRadius", "0");
            Assert.Equal(GamePrefs.GetInt(EnumGamePrefs.TVTweakerTreeShaderRange), (int)Reply()["effectiveTreeRadius"]);
            Assert.False((bool)Desktop("treeRadius", "5")["ok"]);
        }

        [Fact]
        public void MotionHeightHeadingFocusAndCircle()
        {
            Fresh("motion");
            // The height offset is limited to -8 … +64 m; heading and elevation are echoed back in
            // the reply.
            Assert.Equal(5f, (float)Desktop("height", "5")["heightOffset"]);
            Assert.Equal("Die Kamerahöhe muss zwischen -8 und +64 m liegen.", (string)Desktop("height", "70")["message"]);
            Assert.Equal(270f, (float)Desktop("heading", "270")["heading"], 2);
            Assert.Equal(30f, (float)Desktop("elevation", "30")["elevation"], 2);
            Assert.Equal("Unbekannte Zielansicht.", (string)Desktop("focus", "sky")["message"]);
            // Circling needs a focus point or a marked pivot first.
            Assert.Equal("Zum Starten einen Punkt fokussieren oder einen Drehpunkt markieren.", (string)Desktop("circle", "right")["message"]);
            Assert.Equal("Drehpunkt eingestellt.", (string)Desktop("focus", "player")["message"]);
            Assert.Equal("(0.0, 34.6, 56.0)", (string)Reply()["focus"]);
            // The radius of the player focus is taken from the reply, so the circle below can be
            // checked against it.
            float radius = (float)Reply()["actualRadius"];
            // Speed must be 1 to 45 °/s and radius 0.5 to 200 m; 190 m is within that range but
            // outside the camera's reachable area.
            Assert.Equal("Geschwindigkeit von 1 bis 45 °/s wählen.", (string)Desktop("circleSpeed", "50")["message"]);
            Assert.Equal("Radius von 0,5 bis 200 m wählen.", (string)Desktop("circleRadius", "300")["message"]);
            Assert.Equal("Radius liegt außerhalb des verfügbaren Kamerabereichs.", (string)Desktop("circleRadius", "190")["message"]);
            Desktop("circleSpeed", "45");
            // A running circle reports 1 and a stopped one 0; the camera must have moved during
            // 0.3 s while keeping the radius to one decimal place.
            Assert.Equal(1, (int)Desktop("circle", "right")["circle"]);
            string before = (string)Reply()["camera"];
            Run(0.3);
            JObject circling = Desktop("circle", "stop");
            Assert.NotEqual(before, (string)circling["camera"]);
            Assert.Equal(radius, (float)circling["actualRadius"], 1);
            Assert.Equal(0, (int)circling["circle"]);
            Assert.Null((string)Desktop("focus", "reset")["focus"]);
        }

        [Fact]
        public void SticksMoveAndLookWithinTheirLimits()
        {
            Fresh("sticks");
            // sentMs is the moment the stick input was sent, in Unix milliseconds, taken fresh for
            // each request.
            long now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A fresh full right push for 0.5 s moves the camera between 0.2 and 1.7 m along x.
            Desktop("stick", "move 1 0", now());
            Run(0.5);
            Assert.InRange(CameraPosition().x, .2f, 1.7f);
            // The same push stamped 1000 ms old must not move the camera out of that band.
            Desktop("stick", "move 1 0", now() - 1000);
            Run(0.2);
            Assert.InRange(CameraPosition().x, .2f, 1.7f);
            float heading = (float)Desktop("status")["heading"];
            Desktop("stick", "look 1 0", now());
            Run(0.3);
            Assert.NotEqual(heading, (float)Desktop("status")["heading"]);
            Assert.Equal("Ungültige Stick-Eingabe.", (string)Desktop("stick", "fly 1 0", now())["message"]);

            // With the camera at (0, 40, -99), pulling back pushes it against the largest allowed
            // distance from the player, and status names that limit.
            Say("bc move 0 40 -99");
            Desktop("stick", "move 0 -1", now());
            Run(0.3);
            Assert.Equal("Maximaler Kameraabstand zur Figur erreicht.", (string)Desktop("status")["stickLimit"]);

            // Avatar orbit puts the player in focus at 3 to 5 m; while it is on, stick and height
            // requests are refused until the site camera is back.
            Assert.Equal("Avatar im Fokus.", (string)Desktop("avatarOrbit", "on")["message"]);
            Run(0.2);
            Assert.InRange((int)Desktop("status")["distance"], 3, 5);
            Assert.Equal("Zuerst zur Standortkamera zurückschalten.", (string)Desktop("stick", "move 1 0", now())["message"]);
            Assert.Equal("Zuerst zur Standortkamera zurückschalten.", (string)Desktop("height", "2")["message"]);
            Assert.Equal("Standortkamera aktiv.", (string)Desktop("avatarOrbit", "off")["message"]);
        }

        [Fact]
        public void PanelFiltersFovNdiRemoteAndPreview()
        {
            Fresh("panel2");
            // Setting the filter to auto also sets night mode to auto.
            Assert.Equal("on", (string)Desktop("night", "on")["night"]);
            Assert.Equal("auto", (string)Desktop("filter", "auto")["night"]);
            Assert.Equal(45, (int)Desktop("fov", "45")["fov"]);
            Assert.True((bool)Desktop("ndi", "on")["ndi"]);
            Assert.False((bool)Desktop("ndi", "off")["ndi"]);
            // The remote request is only sent, not confirmed; the reply already reports remote as
            // on, and edit switches it off again.
            Assert.Equal("Remote request sent; awaiting confirmation. Check bc status before leaving.", (string)Desktop("remote")["message"]);
            Assert.True((bool)Reply()["remote"]);
            Desktop("edit");

            // Every request from Desktop asks for a panel preview; after 0.5 s no preview fault
            // may be reported.
            string session = (string)Desktop("status")["session"];
            Run(0.5);
            Assert.Null((string)Desktop("status")["panelPreviewFault"]);
            // The preview map is named after the session and holds an 8-byte header followed by
            // 480 × 270 × 4 bytes. The header is read as UTC ticks of the last frame written, and
            // they must lie within the last two seconds.
            using (var map = MemoryMappedFile.CreateOrOpen("Local\\ZenvitiaBaseCamPreview_" + session, 8 + 480 * 270 * 4))
            using (var view = map.CreateViewAccessor())
                Assert.InRange(new DateTime(view.ReadInt64(0), DateTimeKind.Utc), DateTime.UtcNow.AddSeconds(-2), DateTime.UtcNow);
        }
    }
}
