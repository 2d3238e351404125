/*
 * Drives a second, independent render camera that draws the game world into an off-screen texture
 * at a fixed output rate. Commands reach it two ways: text commands through Command, and JSON
 * requests read from a desktop control folder through PollDesktop and DesktopAction. LateUpdate
 * runs each frame in this order: minimap, desktop polling, finishing remote view loads, stick and
 * circle motion, the distance guard, and finally rendering when the frame schedule allows, then
 * handing the texture to the NdiOutput sender and the panel preview. A profile must be selected
 * and Enable run before most actions. Disable releases every render resource and is reached from
 * commands, render errors, distance faults and destruction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Zenvitia.BaseCam
{
    /// <summary>
    /// One controller lives on its own GameObject. Awake registers it in Active, and EnsureReady
    /// replaces it whenever the loaded world changes.
    /// </summary>
    public sealed class BaseCamera : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only while it still points at this instance, so
        /// tearing down an old controller cannot unregister its replacement.
        /// </summary>
        public static BaseCamera Active;

        /// <summary>
        /// Captured in Awake. LateUpdate destroys the controller as soon as GameManager reports a
        /// different world.
        /// </summary>
        private World world;
        private Camera camera;
        /// <summary>
        /// Output target owned by this component. Enable or SetResolution creates it, and Disable
        /// releases and destroys it.
        /// </summary>
        private RenderTexture texture;
        /// <summary>
        /// Default settings until a profile is selected. The profile command replaces them only
        /// after Validate accepts the loaded file.
        /// </summary>
        private Settings settings;
        /// <summary>
        /// Null until a profile is selected. The "on" command refuses to enable without it, and
        /// Save writes to it.
        /// </summary>
        private string profilePath;
        /// <summary>
        /// preview toggles the on-screen overlay in OnGUI. enabledCamera is true from the end of
        /// Enable until Disable.
        /// </summary>
        private bool preview, enabledCamera;
        private bool orbit;
        /// <summary>
        /// Created lazily in LateUpdate, and frames are captured into it only while previewLease
        /// lies in the future.
        /// </summary>
        private PanelPreview panelPreview;
        /// <summary>
        /// Realtime deadline. Each desktop request flagged panelPreview pushes it 4 s ahead.
        /// </summary>
        private float previewLease;
        /// <summary>
        /// worldPosition is the camera anchor, and viewOffset shifts the visible camera away from
        /// it. ViewPosition adds the two, and angles holds Euler degrees for that view.
        /// </summary>
        private Vector3 worldPosition, angles, orbitTarget, viewOffset;
        private bool avatarOrbit;
        /// <summary>
        /// Avatar orbit distance in metres and yaw in degrees around the player. circleSpeed drives
        /// the yaw in LateUpdate.
        /// </summary>
        private float avatarRadius = 4f, avatarAngle;
        /// <summary>
        /// Pose actually handed to the render camera. It equals ViewPosition and angles except in
        /// avatar orbit, where UpdateRenderPose computes it.
        /// </summary>
        private Vector3 renderPosition, renderAngles;
        /// <summary>
        /// Preallocated buffer for RaycastNonAlloc, so hits beyond the 24th are not seen.
        /// </summary>
        private readonly RaycastHit[] avatarObstacles = new RaycastHit[24];
        /// <summary>
        /// Marked orbit point, saved with presets and checked against the anchor with
        /// CrossingInRange before it is marked, saved or loaded.
        /// </summary>
        private Vector3? crossing;
        /// <summary>
        /// Realtime second at which the next render is due. Enable resets it to 0 so the first
        /// frame renders at once.
        /// </summary>
        private double nextFrame;
        /// <summary>
        /// Defaults for the simple fixed-target orbit: 15 m radius, 8 m above the target, 10
        /// degrees per second.
        /// </summary>
        private float orbitAngle, radius = 15f, orbitSpeed = 10f, orbitHeight = 8f;
        /// <summary>
        /// frames counts completed renders since Enable. The status command divides it by the
        /// realtime elapsed since epoch to get the average render rate.
        /// </summary>
        private long frames;
        private float epoch;
        /// <summary>
        /// Toggled by worldfix. When set, rendering runs inside worldScope and IncludeCameraView
        /// adds this camera to the occlusion bits.
        /// </summary>
        private bool fixWorld = true;
        private readonly WorldRenderScope worldScope = new WorldRenderScope();
        private NdiOutput ndi;
        private CameraAvatar avatar;
        /// <summary>
        /// Last error message, reported by status and by desktop replies. Enable clears it.
        /// </summary>
        private string fault = "";
        /// <summary>
        /// Random for each controller instance. Desktop requests other than status must echo it, so
        /// a panel still bound to an earlier world is rejected.
        /// </summary>
        private readonly string worldSession = Guid.NewGuid().ToString("N");
        private PostProcessLayer effects;
        /// <summary>
        /// Created in Enable only when the source camera has post-processing resources, and
        /// destroyed in Disable. While nightGrade is null, SelectFilter refuses every filter except
        /// normal.
        /// </summary>
        private PostProcessProfile sharpProfile;
        private ColorGrading nightGrade;
        private ThermalOverlay heat;
        /// <summary>
        /// Blend factor from 0 to 1 computed by UpdateNightGrade. It is 0 whenever the grade or
        /// effects are unavailable.
        /// </summary>
        private float nightWeight;
        /// <summary>
        /// Returned for an empty or unknown command. Require also throws it as the message when
        /// arguments are missing.
        /// </summary>
        public const string Help = "bc profile <server_world> | on | off | place | mark [clear] | near | move <x> <y> <z> | rotate <yaw> <pitch> | fov <20..100> | save <name> | cut <name> | list | orbit [stop] | preview | filter normal|night|thermal|auto | night auto|on|off | ndi on|off | status";
        /// <summary>
        /// Earliest realtime for the next request-file read, so the control file is polled at most
        /// every 0.06 s.
        /// </summary>
        private float nextDesktopPoll;
        /// <summary>
        /// Bounds for viewOffset.y, enforced by the height action and by ValidViewOffset when
        /// presets are validated.
        /// </summary>
        private const float MinHeightOffset = -8f;
        private const float MaxHeightOffset = 64f;

        /// <summary>
        /// Returns false until the entry point is initialised and a world with a primary player is
        /// loaded. A controller left over from another world is disabled and destroyed first.
        /// AddComponent runs Awake immediately, which sets Active, so the final check reports
        /// whether creation succeeded.
        /// </summary>
        public static bool EnsureReady()
        {
            if (!Entry.Initialized) return false;
            World loaded = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (loaded == null || loaded.GetPrimaryPlayer() == null) return false;
            if (Active != null && Active.world != loaded)
            {
                Active.Disable();
                UnityEngine.Object.Destroy(Active.gameObject);
                Active = null;
            }
            if (Active == null)
            {
                new GameObject("ZENVITIA BaseCam Controller").AddComponent<BaseCamera>();
                Log.Out("[BaseCam] Controller initialized for loaded world and local player.");
            }
            return Active != null;
        }

        /// <summary>
        /// A profile value from 1 to 4 takes precedence. A value of 0 falls back to the game's own
        /// tree shader range. Validate resets anything outside 0..4 to 0.
        /// </summary>
        internal int TreeRadius
        {
            get
            {
                if (settings.treeRadius != 0) return settings.treeRadius;
                return GamePrefs.GetInt(EnumGamePrefs.TVTweakerTreeShaderRange);
            }
        }
        private Vector3 ViewPosition { get { return worldPosition + viewOffset; } }

        /// <summary>
        /// Entering starts the avatar orbit directly behind the player (player yaw plus 180) and
        /// cancels the fixed orbit and stick input. Leaving is refused while the camera works
        /// locally and ViewPosition lies beyond maxDistance from the player, because the fixed
        /// camera would then sit outside the distance limit.
        /// </summary>
        private void SetAvatarOrbit(bool active)
        {
            NeedCamera();
            if (active && Remote.RemoteClient.Pending)
                throw new InvalidOperationException("Bitte den Fernaufbau abwarten.");
            if (active && !avatarOrbit)
            {
                avatarAngle = Player.transform.eulerAngles.y + 180f;
                orbit = false;
                stickInput = Vector2.zero;
            }
            if (!active && avatarOrbit && !Remote.RemoteClient.Pending &&
                !Remote.RemoteClient.Confirmed &&
                Vector3.Distance(Player.GetPosition(), ViewPosition) > settings.maxDistance)
                throw new InvalidOperationException("Zur Rückkehr zuerst wieder in Reichweite der lokalen Kamera gehen.");
            avatarOrbit = active;
        }

        /// <summary>
        /// Outside avatar orbit the render pose simply mirrors the view pose. In avatar orbit the
        /// camera sits on a circle around a point 1 m above the player, 0.65 m higher and
        /// avatarRadius away along the rotated yaw, and is then pulled in to just before the
        /// nearest obstacle. Example: a radius of 4 gives a ray of about 4.05 m, and a hit at 2 m
        /// shortens it to 1.88 m.
        /// </summary>
        private void UpdateRenderPose()
        {
            renderPosition = ViewPosition;
            renderAngles = angles;
            if (!avatarOrbit) return;
            Vector3 center = Player.GetPosition() + Vector3.up;
            Vector3 local = Quaternion.Euler(0f, avatarAngle, 0f) * new Vector3(0f, 0.65f, avatarRadius);
            const int layers = 276889601;
            float distance = local.magnitude;
            Vector3 direction = local / distance;
            // Physics works in scene coordinates, so Origin.position is subtracted from the stored
            // world-space centre.
            int count = Physics.RaycastNonAlloc(center - Origin.position, direction, avatarObstacles, distance,
                                                layers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = avatarObstacles[i];
                // Hits at distance 0 and colliders belonging to the player are skipped, so the
                // player's own body never pulls the camera in. The 0.12 m margin also sets the
                // minimum distance.
                if (hit.distance <= 0f || hit.collider.transform.IsChildOf(Player.transform)) continue;
                distance = Mathf.Min(distance, Mathf.Max(0.12f, hit.distance - 0.12f));
            }
            local = direction * distance;
            renderPosition = center + local;
            // The camera looks back along the shortened offset toward the orbit centre.
            renderAngles = Quaternion.LookRotation(-local).eulerAngles;
        }
        internal void OnPlayerMeshesChanged(EModelSDCS model) { avatar?.OnMeshesChanged(model); }
        internal void OnAnimationTrigger(AvatarController owner, int hash, bool set) { avatar?.OnAnimationTrigger(owner, hash, set); }
        internal bool IsCameraAnimator(Animator current) { return avatar?.OwnsAnimator(current) ?? false; }

        /// <summary>
        /// Runs inside AddComponent, which lets EnsureReady see Active straight away. The default
        /// Settings stand until a profile is chosen.
        /// </summary>
        private void Awake() { Active = this; world = GameManager.Instance.World; settings = new Settings(); epoch = Time.realtimeSinceStartup; }
        private EntityPlayerLocal Player { get { return world?.GetPrimaryPlayer(); } }

        private void LateUpdate()
        {
            // Destroying the GameObject triggers OnDestroy, which disables the camera and releases
            // its resources.
            if (GameManager.Instance == null || GameManager.Instance.World != world) { UnityEngine.Object.Destroy(gameObject); return; }
            // Without a player the camera is disabled but the controller is kept, so it resumes
            // once a player exists again.
            if (Player == null) { if (enabledCamera) Disable(); return; }
            if (FrameSample.Active) FrameSample.Begin(enabledCamera, ndi != null,
                Player.GetPosition());
            // The minimap and desktop polling run even while the camera is off, so the desktop
            // panel can still query status and enable the camera.
            UpdateMinimap();
            if (FrameSample.Active) FrameSample.MapDone();
            PollDesktop();
            if (FrameSample.Active) FrameSample.PollDone();
            if (!enabledCamera || camera == null) return;
            // A completed remote view load sets the pose before this frame's stick and circle
            // motion are applied to it.
            FinishViewLoad();
            UpdateStick();
            // A nonzero circleDirection selects the circle driven from the desktop panel.
            // Otherwise the simple orbit runs. Example: at orbitAngle 90 the camera sits at the
            // target plus (15, 8, 0).
            if (orbit && circleDirection != 0) UpdateCircle();
            else if (orbit)
            {
                orbitAngle += orbitSpeed * Time.deltaTime;
                float angle = orbitAngle * Mathf.Deg2Rad;
                worldPosition = orbitTarget + new Vector3(Mathf.Sin(angle) * radius, orbitHeight, Mathf.Cos(angle) * radius);
                angles = Quaternion.LookRotation(orbitTarget - worldPosition).eulerAngles; // fixed target
            }
            // The distance guard applies only to a local fixed camera. It measures the anchor
            // worldPosition, not ViewPosition, and stops the camera when the anchor is too far
            // from the player.
            if (!avatarOrbit && !Remote.RemoteClient.Confirmed && !Remote.RemoteClient.Pending &&
                Vector3.Distance(Player.GetPosition(), worldPosition) > settings.maxDistance)
            { Disable(); fault = "Camera stopped: outside prototype distance limit. Move player closer, then bc on."; Log.Warning("[BaseCam] " + fault); return; }
            // Avatar orbit yaw advances by circleSpeed degrees per second and wraps into 0..360.
            if (avatarOrbit) avatarAngle = Mathf.Repeat(avatarAngle + circleSpeed * Time.deltaTime, 360f);
            try
            {
                // If the primary player entity has changed, the visual avatar is rebuilt for the
                // new one.
                if (avatar != null && !avatar.IsFor(Player)) { avatar.Dispose(); avatar = null; avatar = new CameraAvatar(Player); }
                avatar?.UpdateAnimation();
                double now = Time.realtimeSinceStartupAsDouble;
                if (now < nextFrame) return;
                // Render late in the displayed frame, while preserving the
                // selected output rate when game frames run at different cadences.
                nextFrame += (Math.Floor((now - nextFrame) * settings.fps) + 1d) / settings.fps;
                UpdateRenderPose();
                // The camera transform is in scene coordinates, so the stored world pose has
                // Origin.position removed.
                camera.transform.SetPositionAndRotation(renderPosition - Origin.position, Quaternion.Euler(renderAngles));
                float now32 = Time.realtimeSinceStartup;
                UpdateNightGrade();
                // Measures how far the player stands along the camera's forward axis, negative
                // when behind it. The avatar is shown unless the player is more than max(64,
                // shadow distance + 16) metres behind the camera.
                float forwardOffset = Vector3.Dot(Player.GetPosition() - renderPosition, camera.transform.forward);
                bool selfNear = avatarOrbit ||
                                forwardOffset >= -Mathf.Max(MaxHeightOffset,
                                                            QualitySettings.shadowDistance + 16f);
                try
                {
                    // The scope gets true as its flag only when a remote anchor is confirmed and
                    // the player is more than 1024 m (1048576 squared) from the render pose.
                    if (fixWorld) using (worldScope.Enter(camera,
                                         Remote.RemoteClient.Confirmed &&
                                         (Player.GetPosition() - renderPosition).sqrMagnitude > 1048576f))
                            RenderWorld(selfNear);
                    else RenderWorld(selfNear);
                }
                finally { if (selfNear) avatar?.Hide(); }
                frames++;
                // Each rendered frame goes to the sender, if one is active, before the panel
                // preview copy.
                ndi?.Capture(texture);
                if (now32 < previewLease)
                {
                    if (panelPreview == null) panelPreview = new PanelPreview(worldSession);
                    panelPreview.Capture(texture, now32);
                }
                if (FrameSample.Active) FrameSample.RenderDone();
            }
            catch (Exception ex) { fault = ex.Message; Disable(); Log.Error("[BaseCam] " + ex); }
        }
        /// <summary>
        /// Shows the avatar on request, prepares the thermal overlay, and renders through
        /// CameraLighting with the shadow distance capped at ShadowLimit. The finally block
        /// restores the previous distance only when it was actually lowered, even if rendering
        /// throws.
        /// </summary>
        private void RenderWorld(bool showAvatar)
        {
            if (showAvatar) avatar?.Show();
            heat?.Prepare(world, Player, avatar);
            if (FrameSample.Active) FrameSample.ViewBegin();
            float priorShadowDistance = QualitySettings.shadowDistance;
            try
            {
                // Render the shadow-map culling volume through the nearest
                // cascade. The camera frustum remains the configured far plane.
                if (priorShadowDistance > WorldRenderScope.ShadowLimit)
                    QualitySettings.shadowDistance = WorldRenderScope.ShadowLimit;
                CameraLighting.Render(camera, world, renderPosition);
            }
            finally { if (priorShadowDistance > WorldRenderScope.ShadowLimit) QualitySettings.shadowDistance = priorShadowDistance; }
            if (FrameSample.Active) FrameSample.ViewEnd();
        }

        /// <summary>
        /// Returns a user-facing message on success. Invalid input throws ArgumentException or
        /// InvalidOperationException, and the callers turn that into the reply text. DesktopAction
        /// and FinishViewLoad also call this method to reuse its checks.
        /// </summary>
        public string Command(List<string> args)
        {
            if (args.Count == 0) return Help;
            switch (args[0].ToLowerInvariant())
            {
                case "profile":
                    // Changing profiles is refused while enabled, because the render texture and
                    // presets belong to the current settings.
                    Require(args,2); if(enabledCamera)throw new ArgumentException("Turn camera off before changing profiles.");
                    // Restricts the name so it forms a single file name with no path separators.
                    if(!Regex.IsMatch(args[1],"^[a-zA-Z0-9_-]{1,48}$"))throw new ArgumentException("Profile: 1-48 letters, digits, _ or -.");
                    string path=Path.Combine(Entry.Folder,"profiles",args[1]+".json");
                    var old=settings;
                    // A missing profile file starts from defaults and is written on the first
                    // Save.
                    settings=File.Exists(path)?JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path),new ProfileVectorConverter()):new Settings();
                    if(settings?.fps==60)settings.fps=Settings.CameraFps; // first tested camera frame-cost target
                    // A profile that fails validation restores the previous settings, and
                    // profilePath changes only after validation succeeds.
                    try{Validate();}catch{settings=old;throw;}
                    profilePath=path; return "Profile selected: "+args[1]+". Use a separate name per server AND world.";
                case "on":
                    if(profilePath==null)throw new ArgumentException("First select: bc profile <server_world_name>");
                    // If Enable throws partway, Disable releases whatever it had already created.
                    try{Enable();}catch{Disable();throw;} return "Camera enabled near player. No extra server player or connection created.";
                case "off": Disable(); return "Camera off; render resources released.";
                case "preview": preview=!preview; return "Local preview: "+preview;
                case "place":
                    RequireLocalMovement();
                    NeedCamera(); Camera v=Player.playerCamera; if(v==null)throw new InvalidOperationException("Player view is not ready.");
                    orbit=false;
                    viewOffset=Vector3.zero;
                    // The player camera transform is in scene coordinates, so Origin.position is
                    // added to get the stored world position.
                    worldPosition=v.transform.position+Origin.position;
                    angles=v.transform.eulerAngles;
                    return "Camera placed at current view: "+worldPosition;
                case "mark":
                    RequireLocalMovement();
                    NeedCamera();
                    if(circleDirection!=0)orbit=false;
                    // "mark clear" is checked first. Any other form with arguments is rejected.
                    if(args.Count==2 && args[1]=="clear"){crossing=null;return "Crossing cleared.";}
                    if(args.Count!=1)throw new ArgumentException("bc mark | bc mark clear");
                    Vector3 position=Player.GetPosition();
                    if(!Remote.RemoteClient.CrossingInRange(worldPosition,position,4))
                        throw new ArgumentException("Stand within 46 m horizontally of the camera to mark the crossing.");
                    crossing=position; return "Orbit point marked at "+position+". Use bc save <name>.";
                case "near":
                    RequireLocalMovement();
                    NeedCamera(); orbit=false;
                    viewOffset=Vector3.zero;
                    // Same pose Enable starts with: 8 m up and 15 m toward world -z, looking at a
                    // point 1 m above the player.
                    worldPosition=Player.GetPosition()+new Vector3(0,8,-15);
                    angles=Quaternion.LookRotation(Player.GetPosition()+Vector3.up-worldPosition).eulerAngles;
                    return "Camera placed near player.";
                case "move":
                    RequireLocalMovement();
                    // Absolute world coordinates, rejected when farther than maxDistance from the
                    // player.
                    Require(args,4);NeedCamera();orbit=false;Vector3 m=new Vector3(Number(args[1]),Number(args[2]),Number(args[3]));
                    if(Vector3.Distance(m,Player.GetPosition())>settings.maxDistance)throw new ArgumentException("Position exceeds prototype distance limit.");
                    viewOffset=Vector3.zero;
                    worldPosition=m;return "World position set.";
                case "rotate":
                    // Arguments come as yaw then pitch. They are stored as (pitch clamped to ±89,
                    // yaw, 0).
                    Require(args,3);NeedCamera();orbit=false;angles=new Vector3(Mathf.Clamp(Number(args[2]),-89,89),Number(args[1]),0);return "Rotation set.";
                case "fov":
                    Require(args, 2); NeedCamera(); camera.fieldOfView = Mathf.Clamp(Number(args[1]), 20f, 100f);
                    return "FOV set.";
                case "save":
                {
                    Require(args, 2); NeedCamera();
                    // A stored crossing must still lie within range of the current anchor, or the
                    // preset could not pass Validate later.
                    if (crossing.HasValue && !Remote.RemoteClient.CrossingInRange(
                        worldPosition, crossing.Value, 4))
                        throw new ArgumentException(
                            "Crossing is outside the camera area. Mark again or use bc mark clear.");
                    // StorePreset replaces an existing preset of the same name but keeps its
                    // shortcut.
                    Preset preset = new Preset { name = args[1], position = worldPosition,
                        viewOffset = viewOffset, angles = angles,
                        fov = camera.fieldOfView, crossing = crossing, focus = focusPoint };
                    StorePreset(preset);
                    return "Preset saved: " + preset.name + ", crossing=" + (crossing?.ToString() ?? "unset");
                }
                case "cut":
                {
                    RequireLocalMovement();
                    // Lookup is an exact, case-sensitive name match.
                    Require(args,2);NeedCamera();Preset p=settings.presets.Find(x=>x.name==args[1]);if(p==null)throw new ArgumentException("Unknown preset.");
                    if(Vector3.Distance(p.position,Player.GetPosition())>settings.maxDistance)
                        throw new ArgumentException(
                            $"Für diese Position musst du bis auf {settings.maxDistance:0} m an den Kamerastandort herangehen.");
                    orbit=false;
                    crossing=p.crossing; focusPoint=p.focus; worldPosition=p.position;
                    viewOffset=p.viewOffset;
                    angles=p.angles;camera.fieldOfView=p.fov;return "CUT: "+p.name+", crossing="+(crossing?.ToString() ?? "unset");
                }
                case "list":
                    return string.Join(", ", settings.presets.ConvertAll(p => p.name));
                case "orbit":
                    RequireLocalMovement();
                    NeedCamera();
                    if(args.Count>1 && args[1]=="stop"){orbit=false;return "Orbit stopped.";}
                    // Clearing circleDirection makes LateUpdate use the simple orbit instead of
                    // the desktop circle.
                    circleDirection=0;
                    viewOffset=Vector3.zero;
                    // Current visible focus is a fixed world target, not the moving player.
                    orbitTarget=Player.GetPosition()+Vector3.up;orbit=true;orbitAngle=0;
                    return "Orbit started around player's CURRENT world position (fixed target).";
                case "ndi":
                    // Any existing sender is disposed first, so "on" while already running
                    // restarts it with the current size and rate.
                    Require(args,2);NeedCamera();if(args[1]!="on"&&args[1]!="off")throw new ArgumentException("Use bc ndi on|off");ndi?.Dispose();ndi=null;
                    if(args[1]=="on")ndi=new NdiOutput(settings.width,settings.height,settings.fps);
                    return ndi!=null?"NDI sender started: ZENVITIA_BASECAM. Receiver not yet verified.":"NDI off.";
                case "status":
                    // Uses at least one second as the divisor, so the average stays finite right
                    // after Enable.
                    return string.Format("enabled={0}, resolution={1}x{2}, target={3}, rendered={4}, avgRenderFPS={5:F1}, filter={6}, NDI={7}, remote={8}, position={9}, crossing={10}, error={11}",
                        enabledCamera, settings.width, settings.height, settings.fps, frames,
                        frames / Mathf.Max(1, Time.realtimeSinceStartup - epoch),
                        settings.filter, ndi?.Status ?? "off",
                        Remote.RemoteClient.Status,
                        ViewPosition,
                        crossing?.ToString() ?? "unset", fault);
                case "night":
                    Require(args,2); NeedCamera();
                    if (args[1] != "auto" && args[1] != "on" && args[1] != "off")
                        throw new ArgumentException("bc night auto|on|off");
                    // Maps night auto/on/off onto the auto, night and normal filters.
                    return SelectFilter(args[1] == "auto" ? "auto" : args[1] == "on" ? "night" : "normal");
                case "filter":
                    Require(args,2); NeedCamera();
                    return SelectFilter(args[1]);
                case "remote":
                    Require(args, 2); NeedCamera();
                    if (args[1] == "off") { Remote.RemoteClient.Stop(true); return "Remote world off; local 100m guard restored."; }
                    if (args[1] != "on") throw new ArgumentException("bc remote on [2..4] | off");
                    // Dimension defaults to 3. With it, RemoteTravelRadius gives 30 m, and the
                    // horizontal view offset must fit inside that radius.
                    int dim = 3; if (args.Count > 2 && (!int.TryParse(args[2], out dim) || dim < 2 || dim > 4)) throw new ArgumentException("Dimension must be 2..4.");
                    if (new Vector2(viewOffset.x, viewOffset.z).magnitude > RemoteTravelRadius(dim) + .001f)
                        throw new ArgumentException("Der Bildausschnitt liegt außerhalb des gewählten Fernbereichs.");
                    orbit = false;
                    Remote.RemoteClient.Start(worldPosition, dim);
                    return "Remote request sent; awaiting confirmation. Check bc status before leaving.";
                case "worldfix": fixWorld = !fixWorld; return "Scoped world visibility correction: "+fixWorld;
                case "effects":
                    NeedCamera();
                    if(effects==null)return "No postprocess resources available on source camera.";
                    // ConfigureFilter runs again after the toggle, so thermal mode is dropped
                    // while effects are off.
                    effects.enabled=!effects.enabled;
                    ConfigureFilter();
                    return "Secondary postprocess effects: "+effects.enabled;
                case "avatar":
                    NeedCamera();
                    // Any argument other than "off" rebuilds the avatar for the current player.
                    avatar?.Dispose();avatar=null;if(args.Count<2||args[1]!="off")avatar=new CameraAvatar(Player);return avatar!=null?"Full visual avatar rebuilt.":"Visual avatar off.";
                default: return Help;
            }
        }
        /// <summary>
        /// Only 1920x1080 and 1280x720 are accepted.
        /// </summary>
        private static bool ValidSize(int w,int h){return (w==1920&&h==1080)||(w==1280&&h==720);}
        /// <summary>
        /// 24-bit depth ARGB32 target. If the GPU resource cannot be created, the object is
        /// destroyed before throwing.
        /// </summary>
        private static RenderTexture CreateOutput(int w,int h)
        {
            RenderTexture candidate = new RenderTexture(w,h,24,RenderTextureFormat.ARGB32)
                { name="ZENVITIA_BASECAM" };
            if(candidate.Create())return candidate;
            UnityEngine.Object.Destroy(candidate);
            throw new InvalidOperationException("Kamerabild konnte nicht erstellt werden.");
        }
        /// <summary>
        /// Accepts "720" or "1080", and the width follows from 16:9 (1280 or 1920). The replacement
        /// exists before the old texture is dropped. Pending sender readbacks are drained before
        /// the target switches. If saving fails, the old target and size are restored and the
        /// replacement is released.
        /// </summary>
        private string SetResolution(string value)
        {
            NeedCamera();
            int height = value == "720" ? 720 : value == "1080" ? 1080 : 0;
            if (height == 0) throw new ArgumentException("720p oder 1080p wählen.");
            int width = height * 16 / 9;
            if (height != settings.height)
            {
                RenderTexture old = texture;
                RenderTexture replacement = CreateOutput(width, height);
                try
                {
                    ndi?.DrainReadbacks();
                    camera.targetTexture = replacement;
                    settings.width = width; settings.height = height; Save();
                }
                catch
                {
                    camera.targetTexture = old;
                    settings.width = old.width; settings.height = old.height;
                    replacement.Release(); UnityEngine.Object.Destroy(replacement); throw;
                }
                texture = replacement; old.Release(); UnityEngine.Object.Destroy(old);
            }
            return string.Format("BaseCam · {0} × {1} · {2} FPS", width, height, settings.fps);
        }

        /// <summary>
        /// Clones the player camera, or the main camera, into a new camera that stays disabled so
        /// Unity never renders it by itself. Frames come only from RenderWorld. Output texture,
        /// skybox and an isolated post-processing layer are attached before the GameObject is
        /// activated.
        /// </summary>
        private void Enable()
        {
            if (enabledCamera) return; Validate(); Camera source=Player.playerCamera!=null?Player.playerCamera:Camera.main; if(source==null)throw new InvalidOperationException("No main camera found.");
            GameObject go=new GameObject("ZENVITIA BaseCam Render Camera"); go.SetActive(false); camera=go.AddComponent<Camera>(); camera.enabled=false;
            camera.CopyFrom(source);
            camera.depthTextureMode=DepthTextureMode.Depth;
            camera.enabled = false;
            Log.Out("[BaseCam] World camera source=" + source.name + ", mask=" + source.cullingMask +
                    ", far=" + source.farClipPlane + ", effects=" + string.Join(",",
                    Array.ConvertAll(source.GetComponents<Component>(), c => c != null ? c.GetType().Name : "missing-component")));
            camera.enabled = false;
            camera.stereoTargetEye = StereoTargetEyeMask.None;
            // Remote chunk provider changes the central view position between
            // rendered interpolation ticks. The game culling cache belongs to
            // the local origin, so it must not drive this independent camera.
            camera.useOcclusionCulling=false;
            camera.rect=new Rect(0,0,1,1);
            texture=CreateOutput(settings.width,settings.height);
            camera.targetTexture=texture;
            Skybox sourceSkybox=source.GetComponent<Skybox>();
            if(sourceSkybox!=null) go.AddComponent<Skybox>().material=sourceSkybox.material;
            PostProcessLayer sourceEffects=source.GetComponent<PostProcessLayer>();
            if(sourceEffects!=null)
            {
                // The source layer's resources are read from its private m_Resources field through
                // reflection.
                PostProcessResources resources=HarmonyLib.AccessTools.Field(typeof(PostProcessLayer),"m_Resources").GetValue(sourceEffects) as PostProcessResources;
                if(resources!=null)
                {
                    effects=go.AddComponent<PostProcessLayer>();
                    effects.Init(resources);
                    effects.volumeLayer=sourceEffects.volumeLayer;
                    // Keep this local correction isolated even if a future
                    // game layer enters the mask.
                    int accessoryLayer=31;
                    while(accessoryLayer>=0 && (sourceEffects.volumeLayer.value&(1<<accessoryLayer))!=0) accessoryLayer--;
                    if(accessoryLayer<0) throw new InvalidOperationException("No isolated postprocess layer available.");
                    GameObject correctionGO=new GameObject("BaseCam sharpness overrides");
                    correctionGO.transform.SetParent(go.transform,false);
                    correctionGO.layer=accessoryLayer;
                    PostProcessVolume correction=correctionGO.AddComponent<PostProcessVolume>();
                    // A global volume at priority 10000 wins over scene volumes on the combined
                    // mask.
                    correction.isGlobal=true; correction.priority=10000f; correction.weight=1f;
                    sharpProfile=ScriptableObject.CreateInstance<PostProcessProfile>();
                    // Override only the target camera's volume. The shared
                    // scene profile and local first-person effects remain untouched.
                    sharpProfile.AddSettings<MotionBlur>().enabled.Override(false);
                    sharpProfile.AddSettings<DepthOfField>().enabled.Override(false);
                    sharpProfile.AddSettings<Vignette>().enabled.Override(false);
                    sharpProfile.AddSettings<AmbientOcclusion>().enabled.Override(false);
                    sharpProfile.AddSettings<ScreenSpaceReflections>().enabled.Override(false);
                    nightGrade = sharpProfile.AddSettings<ColorGrading>();
                    // The grade is enabled inside the profile but stays inactive until
                    // UpdateNightGrade decides a filter needs it.
                    nightGrade.enabled.Override(true); nightGrade.active=false;
                    correction.sharedProfile=sharpProfile;
                    effects.volumeLayer=sourceEffects.volumeLayer | (1<<accessoryLayer);
                    // Volumes are not rendered by the render camera. Trigger
                    // from its actual pose instead of the disabled source.
                    effects.volumeTrigger=camera.transform;
                    effects.antialiasingMode=PostProcessLayer.Antialiasing.None;
                    effects.stopNaNPropagation=sourceEffects.stopNaNPropagation;
                    effects.finalBlitToCameraTarget=false;
                    Log.Out("[BaseCam] Independent postprocess initialized, motion blur / DOF disabled on isolated layer "+accessoryLayer);
                }
                else Log.Warning("[BaseCam] Source postprocess resources unavailable; effects skipped.");
            }
            go.SetActive(true);
            ConfigureFilter();
            // The camera starts near the player with a fresh schedule: nextFrame 0 makes the first
            // LateUpdate render at once.
            worldPosition=Player.GetPosition()+new Vector3(0,8,-15); angles=Quaternion.LookRotation(Player.GetPosition()+Vector3.up-worldPosition).eulerAngles;
            enabledCamera=true;nextFrame=0;frames=0;epoch=Time.realtimeSinceStartup;fault="";
            // A failed avatar leaves the camera running without one.
            try{avatar=new CameraAvatar(Player);}catch(Exception ex){Log.Warning("[BaseCam] Visual avatar unavailable: "+ex.Message);}
        }
        private static bool KnownFilter(string value)
        {
            return value == "normal" || value == "night" || value == "thermal" || value == "auto";
        }
        /// <summary>
        /// Filters other than normal need post-processing. If saving fails, the previous filter is
        /// restored and reapplied.
        /// </summary>
        private string SelectFilter(string value)
        {
            if (!KnownFilter(value))
                throw new ArgumentException("bc filter normal|night|thermal|auto");
            if (value != "normal" && (nightGrade == null || !effects.enabled))
                throw new InvalidOperationException(
                    "Die Bildverarbeitung der BaseCam ist deaktiviert.");
            string prior = settings.filter;
            settings.filter = value;
            try { ConfigureFilter(); Save(); }
            catch { settings.filter = prior; ConfigureFilter(); throw; }
            return "Kamerafilter: " + value;
        }
        // Apply filter selection to the isolated final-image grade, not to the
        // image-effect bypass, so toning and optional filters can stack.
        private void ConfigureFilter()
        {
            // Thermal mode needs the grade and enabled effects. The overlay is created on demand
            // and disposed whenever thermal mode is not active.
            bool thermal = settings.filter == "thermal" && nightGrade != null && effects.enabled;
            // One Camera cannot safely have two image effects. Replace the
            // ordered effect stack so thermal is genuinely exclusive.
            if (!thermal) { heat?.Dispose(); heat = null; }
            else if (heat == null) heat = new ThermalOverlay(camera);
            if (nightGrade == null) return;
            bool night = settings.filter == "night";
            // Thermal desaturates fully with contrast 30. Night tints green with contrast 12.
            // Other filters leave colour neutral.
            nightGrade.saturation.Override(thermal ? -100f : 0f);
            nightGrade.colorFilter.Override(night ? new Color(.34f, 1f, .45f) : Color.white);
            nightGrade.contrast.Override(thermal ? 30f : night ? 12f : 0f);
            UpdateNightGrade();
        }
        /// <summary>
        /// Converts world time to fractional hours. dark falls from 1 to 0 across dawn ±0.5 h, and
        /// bright rises from 0 to 1 across dusk ±0.5 h. Example with dawn at 6: hour 5.5 gives 1,
        /// hour 6 gives 0.5, hour 6.5 gives 0. Auto smooths the larger of the two. Night is fixed
        /// at 1.
        /// </summary>
        private void UpdateNightGrade()
        {
            if (nightGrade == null || !effects.enabled) { nightWeight = 0f; return; }
            float hour = GameUtils.WorldTimeToHours(world.worldTime) + GameUtils.WorldTimeToMinutes(world.worldTime) / 60f;
            float dark = Mathf.InverseLerp(world.DawnHour + .5f, world.DawnHour - .5f, hour);
            float bright = Mathf.InverseLerp(world.DuskHour - .5f, world.DuskHour + .5f, hour);
            nightWeight = settings.filter == "auto" ? Mathf.SmoothStep(0, 1, Mathf.Max(dark, bright)) :
                          settings.filter == "night" ? 1f : 0f;
            // Final-image enhancement only: no self light, fog, lamp or loot change.
            bool thermal=settings.filter=="thermal";
            nightGrade.active=nightWeight>0f|thermal;
            // Gamma w is -0.3 in thermal mode, otherwise 0.7 scaled by nightWeight.
            nightGrade.gamma.Override(new Vector4(1,1,1,thermal?-.3f:.7f*nightWeight));
        }
        /// <summary>
        /// Can be called repeatedly. Each resource is released only when present, then nulled, and
        /// the remote session is stopped. The minimap survives, because only OnDestroy disposes it.
        /// </summary>
        private void Disable()
        {
            loadingView=null;viewNotice=null;
            worldScope.ResetMask();
            enabledCamera=false;avatarOrbit=false;orbit=false;crossing=null;focusPoint=null;viewOffset=Vector3.zero;stickInput=Vector2.zero;
            CameraLighting.Reset();
            Remote.RemoteClient.Stop(true);
            avatar?.Dispose();avatar=null;panelPreview?.Dispose();panelPreview=null;ndi?.Dispose();ndi=null;heat?.Dispose();heat=null;
            if(camera!=null){camera.targetTexture=null;UnityEngine.Object.Destroy(camera.gameObject);camera=null;}
            // Settings objects added to the runtime profile are destroyed together with it.
            effects=null;nightGrade=null;nightWeight=0f;if(sharpProfile!=null){foreach(PostProcessEffectSettings setting in sharpProfile.settings)
                    if(setting!=null)UnityEngine.Object.Destroy(setting);UnityEngine.Object.Destroy(sharpProfile);sharpProfile=null;}
            if(texture!=null){texture.Release();UnityEngine.Object.Destroy(texture);texture=null;}
        }
        /// <summary>
        /// Draws the preview at 480x270 in the top-right corner with a small crosshair, plus remote
        /// status while a remote session is pending or confirmed.
        /// </summary>
        private void OnGUI() { if(!enabledCamera||!preview||texture==null)return; GUI.DrawTexture(new Rect(Screen.width-496,16,480,270),texture,ScaleMode.ScaleToFit,false); GUI.DrawTexture(new Rect(Screen.width-261,150,10,2),Texture2D.whiteTexture); GUI.DrawTexture(new Rect(Screen.width-257,146,2,10),Texture2D.whiteTexture); GUI.Label(new Rect(Screen.width-496,288,480,40),"BaseCam TEST PREVIEW | bc preview hides this | "+frames+" renders"); if(Remote.RemoteClient.Confirmed || Remote.RemoteClient.Pending) GUI.Label(new Rect(Screen.width-496,326,480,60),"REMOTE: "+Remote.RemoteClient.Status); }
        private void OnDestroy(){minimap?.Dispose();Disable();if(Active==this)Active=null;}
        private void NeedCamera(){ if(!enabledCamera)throw new ArgumentException("Use bc on first."); }
        private static void RequireLocalMovement()
        {
            if (Remote.RemoteClient.Confirmed || Remote.RemoteClient.Pending)
                throw new ArgumentException("Fixed remote anchor: use bc remote off before moving/cutting/orbiting camera.");
        }
        /// <summary>
        /// The count includes the command word, so Require(args, 2) needs one argument.
        /// </summary>
        private static void Require(List<string> a,int n){ if(a.Count<n)throw new ArgumentException(Help); }
        /// <summary>
        /// Parses with the invariant culture, so "1.5" is accepted and "1,5" is not. NaN and
        /// infinity are rejected.
        /// </summary>
        private static float Number(string s)
        {
            float x;
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                float.IsNaN(x) || float.IsInfinity(x))
                throw new ArgumentException("Use finite numbers with decimal point.");
            return x;
        }
        /// <summary>
        /// Size, rate, schema and a maxDistance of 10 to 100 are hard requirements. An unknown
        /// filter or tree radius is silently reset. A single bad preset rejects the whole profile.
        /// </summary>
        private void Validate()
        {
            if (settings == null || settings.schemaVersion != 1 ||
                !ValidSize(settings.width, settings.height) ||
                settings.fps != Settings.CameraFps || float.IsNaN(settings.maxDistance) ||
                float.IsInfinity(settings.maxDistance) ||
                settings.maxDistance < 10f || settings.maxDistance > 100f)
                throw new ArgumentException(
                    "Prototype requires schema 1, 1920x1080 or 1280x720, 30 FPS target, maxDistance 10..100.");
            if (settings.presets == null)
            {
                settings.presets = new List<Preset>();
            }
            if (!KnownFilter(settings.filter)) settings.filter = "normal";
            if (settings.treeRadius < 0 || settings.treeRadius > 4) settings.treeRadius = 0;
            foreach (Preset preset in settings.presets)
                if (preset == null || string.IsNullOrWhiteSpace(preset.name) ||
                    !Finite(preset.position) || !Finite(preset.angles) ||
                    !ValidViewOffset(preset.viewOffset) ||
                    (preset.focus != null && !Finite(preset.focus.Value)) ||
                    (preset.crossing != null &&
                     !Remote.RemoteClient.CrossingInRange(preset.position,
                        preset.crossing.Value, 4)) || float.IsNaN(preset.fov) ||
                    preset.fov < 20 || preset.fov > 100)
                    throw new ArgumentException("Invalid preset in profile.");
        }
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x) && !float.IsNaN(v.y) &&
                   !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }
        /// <summary>
        /// The horizontal offset may reach the dimension-4 travel radius of 46 m, with 0.01 of
        /// tolerance on the squared value.
        /// </summary>
        private static bool ValidViewOffset(Vector3 v)
        {
            return Finite(v) && v.y >= MinHeightOffset && v.y <= MaxHeightOffset &&
                   v.x * v.x + v.z * v.z <=
                   RemoteTravelRadius(4) *
                   RemoteTravelRadius(4) + .01f;
        }
        /// <summary>
        /// Works on a copy, so a failed save leaves the live preset list unchanged.
        /// </summary>
        private void StorePreset(Preset preset)
        {
            List<Preset> next = new List<Preset>(settings.presets);
            int old = next.FindIndex(candidate => candidate.name == preset.name);
            if (old < 0) next.Add(preset);
            else
            {
                preset.shortcut = next[old].shortcut;
                next[old] = preset;
            }
            SavePresets(next);
        }
        private void SavePresets(List<Preset> next)
        {
            List<Preset> prior = settings.presets;
            settings.presets = next;
            try { Save(); }
            catch { settings.presets = prior; throw; }
        }
        /// <summary>
        /// Validates first, then writes a temporary file. An existing profile is replaced with a
        /// .bak backup, and a new one is moved into place.
        /// </summary>
        private void Save()
        {
            Validate();
            Directory.CreateDirectory(Path.GetDirectoryName(profilePath));
            string tmp=profilePath+".tmp";
            File.WriteAllText(tmp,JsonConvert.SerializeObject(settings,Formatting.Indented,new ProfileVectorConverter()));
            if(File.Exists(profilePath))File.Replace(tmp,profilePath,profilePath+".bak");
            else File.Move(tmp,profilePath);
        }

        /// <summary>
        /// Writes through a staging file so a reader never sees a partly written reply.
        /// </summary>
        private static void PublishDesktopReply(string json)
        {
            string output = Path.Combine(ControlDir, "reply.json");
            string staging = output + ".tmp";
            File.WriteAllText(staging, json);
            if (File.Exists(output)) File.Replace(staging, output, null);
            else File.Move(staging, output);
        }
        /// <summary>
        /// Example: dimension 2 gives 14 m, 3 gives 30 m, 4 gives 46 m.
        /// </summary>
        internal static float RemoteTravelRadius(int dimension)
        {
            return (dimension - 1) * 16f - 2f;
        }
        /// <summary>
        /// A focus point takes precedence over the marked crossing.
        /// </summary>
        private Vector3? CircleTarget { get { return focusPoint ?? crossing; } }
        private float RadiusFrom(Vector3 target)
        {
            // Horizontal distance only, ignoring height.
            return new Vector2(ViewPosition.x - target.x, ViewPosition.z - target.z).magnitude;
        }
        /// <summary>
        /// "reset" clears the focus and stops circling. Otherwise it raycasts from the centre of
        /// the camera or player view, up to 200 m or the far plane, converts the hit to world
        /// coordinates, and turns the camera toward it. Points out of bounds, beyond 200 m, or
        /// within 0.1 m are rejected.
        /// </summary>
        private void Focus(string source)
        {
            NeedCamera();
            if (Remote.RemoteClient.Pending) throw new InvalidOperationException("Bitte den Aufbau des Fernbetriebs abwarten.");
            if (source == "reset") { orbit = false; focusPoint = null; stickLimit = ""; return; }
            Camera from;
            if (source == "camera") from = camera;
            else if (source == "player") from = Player.playerCamera;
            else throw new ArgumentException("Unbekannte Zielansicht.");
            if (from == null) throw new InvalidOperationException("Zielansicht ist noch nicht bereit.");
            const float range = 200f;
            RaycastHit hit;
            if (!Physics.Raycast(from.ViewportPointToRay(new Vector3(.5f, .5f, 0f)), out hit,
                                 Mathf.Min(range, from.farClipPlane), -5,
                                 QueryTriggerInteraction.Ignore))
                throw new InvalidOperationException("Kein Treffer. Bitte eine Oberfläche innerhalb von 200 m anvisieren.");
            Vector3 point = hit.point + Origin.position;
            Vector3 offset = point - ViewPosition;
            if (!Finite(point) || !world.IsPositionInBounds(point) || offset.sqrMagnitude > range * range)
                throw new InvalidOperationException("Der anvisierte Punkt liegt außerhalb des Kamerabereichs (200 m).");
            if (offset.sqrMagnitude < 0.01f) throw new InvalidOperationException("Ziel zu nah an der Kamera.");
            orbit = false; focusPoint = point;
            angles = Quaternion.LookRotation(offset).eulerAngles;
            stickLimit = "";
        }
        /// <summary>
        /// desiredRadius is reset only when a new circle starts or the target changes. A radius
        /// requested while circling therefore survives a change of direction. The atan2(x, z) angle
        /// matches the sin/cos layout in MoveOnCircle.
        /// </summary>
        private void SetCircle(string direction)
        {
            NeedCamera();
            if (direction == "stop") { orbit = false; return; }
            if (direction != "left" && direction != "right") throw new ArgumentException("Unbekannte Drehrichtung.");
            Vector3? target = CircleTarget;
            if (target == null || Remote.RemoteClient.Pending) throw new InvalidOperationException("Zum Starten einen Punkt fokussieren oder einen Drehpunkt markieren.");
            Vector3 offset = ViewPosition - target.Value;
            float radius = new Vector2(offset.x, offset.z).magnitude;
            if (radius < .5f) throw new InvalidOperationException("Die Kamera zuerst seitlich vom Drehpunkt platzieren.");
            if (!orbit || circleDirection == 0 || orbitTarget != target.Value)
                desiredRadius = radius;
            circleRadius = radius;
            circleAngle = Mathf.Atan2(offset.x, offset.z);
            circleDirection = direction == "right" ? 1 : -1;
            orbitTarget = target.Value;
            stickLimit = "";
            orbit = true;
        }
        /// <summary>
        /// Delta time is capped at 0.05 s, and the radius eases toward desiredRadius at 8 m/s.
        /// Example: 10 degrees per second with dt 0.02 advances about 0.0035 rad. A rejected step
        /// stops the circle and sets a message.
        /// </summary>
        private void UpdateCircle()
        {
            if (Remote.RemoteClient.Pending)
            { orbit = false; stickLimit = "Kreisfahrt für den Fernbetrieb angehalten."; return; }
            float dt = Mathf.Min(Time.unscaledDeltaTime, .05f);
            float angle = circleAngle + circleDirection * circleSpeed * Mathf.Deg2Rad * dt;
            float r = Mathf.MoveTowards(circleRadius, desiredRadius, 8f * dt);
            if (!MoveOnCircle(orbitTarget, angle, r)) { orbit = false; stickLimit = "Kreisfahrt am Rand des verfügbaren Kamerabereichs angehalten."; return; }
            circleRadius = r; circleAngle = angle % (Mathf.PI * 2f);
        }
        /// <summary>
        /// Keeps the current view height. With a confirmed remote anchor, only viewOffset moves,
        /// and its horizontal size must stay within the travel radius. Locally, the anchor moves
        /// and only the vertical offset is kept, within maxDistance of the player. On false,
        /// nothing has changed.
        /// </summary>
        private bool MoveOnCircle(Vector3 target, float angle, float r)
        {
            Vector3 next = new Vector3(target.x + Mathf.Sin(angle) * r, ViewPosition.y,
                                       target.z + Mathf.Cos(angle) * r);
            Vector2 walk = new Vector2(next.x - worldPosition.x, next.z - worldPosition.z);
            if ((Remote.RemoteClient.Confirmed
                    ? walk.magnitude > RemoteTravelRadius(Remote.RemoteClient.Dimension)
                    : Vector3.Distance(next, Player.GetPosition()) > settings.maxDistance) ||
                !world.IsPositionInBounds(next)) return false;
            if (Remote.RemoteClient.Confirmed)
                viewOffset = next - worldPosition;
            else
            {
                viewOffset = Vector3.up * viewOffset.y;
                worldPosition = next - viewOffset;
            }
            angles = Quaternion.LookRotation(target - next).eulerAngles;
            return true;
        }
        /// <summary>
        /// Speed must be 1 to 45 degrees per second, and radius 0.5 to 200 m. While circling, only
        /// the target radius changes. Otherwise the camera moves there at once. When it sits on the
        /// target, it is placed opposite its heading so it still faces the target.
        /// </summary>
        private void SetOrbitControl(string action, float value)
        {
            NeedCamera();
            if (Remote.RemoteClient.Pending) throw new InvalidOperationException("Bitte die Serverfreigabe abwarten.");
            if (action == "circleSpeed")
            {
                if (value < 1f || value > 45f) throw new ArgumentException("Geschwindigkeit von 1 bis 45 °/s wählen.");
                circleSpeed = value; return;
            }
            Vector3? target = CircleTarget;
            if (target == null) throw new InvalidOperationException("Zuerst einen Drehpunkt wählen.");
            if (value < .5f || value > 200f) throw new ArgumentException("Radius von 0,5 bis 200 m wählen.");
            if (orbit && circleDirection != 0)
            { desiredRadius = value; return; }
            Vector3 offset = ViewPosition - target.Value;
            float angle = RadiusFrom(target.Value) > .01f ? Mathf.Atan2(offset.x, offset.z)
                                                          : (angles.y + 180f) * Mathf.Deg2Rad;
            if (!MoveOnCircle(target.Value, angle, value))
                throw new ArgumentException("Radius liegt außerhalb des verfügbaren Kamerabereichs.");
            orbit = false;
        }
        /// <summary>
        /// Input expires at stickUntil. Look mode turns up to 60 degrees per second, with pitch
        /// first converted to -180..180 before clamping. Move mode travels up to 4 m/s along world
        /// x and z, not along the heading. Remote mode clamps the horizontal offset to the travel
        /// radius. Local mode stays within maxDistance of the player.
        /// </summary>
        private void UpdateStick()
        {
            if (Time.realtimeSinceStartup >= stickUntil || stickInput == Vector2.zero) return;
            float dt = Mathf.Min(Time.unscaledDeltaTime, .05f);
            orbit = false;
            if (!moveStick)
            {
                angles.y = Mathf.Repeat(angles.y + stickInput.x * 60f * dt, 360f);
                angles.x = Mathf.Clamp(Mathf.DeltaAngle(0f, angles.x) - stickInput.y * 60f * dt, -89f, 89f);
                return;
            }
            if (Remote.RemoteClient.Pending) return;
            Vector3 step = new Vector3(stickInput.x, 0f, stickInput.y) * (4f * dt);
            Vector3 candidate = ViewPosition + step;
            if (!world.IsPositionInBounds(candidate)) { stickLimit = "Weltgrenze erreicht."; return; }
            if (Remote.RemoteClient.Confirmed)
            {
                Vector3 next = viewOffset + step;
                next.y = 0f;
                float height = viewOffset.y;
                float maxRange = RemoteTravelRadius(Remote.RemoteClient.Dimension);
                viewOffset = Vector3.ClampMagnitude(next, maxRange); viewOffset.y = height;
                stickLimit = next.sqrMagnitude > maxRange * maxRange
                    ? $"Bewegungsradius am Fernstandort erreicht ({maxRange} m)." : "";
                return;
            }
            if ((candidate - Player.GetPosition()).sqrMagnitude <= settings.maxDistance * settings.maxDistance) { viewOffset = Vector3.up * viewOffset.y; worldPosition = candidate - viewOffset; stickLimit = ""; }
            else stickLimit = "Maximaler Kameraabstand zur Figur erreicht.";
        }

        /// <summary>
        /// Runs on a worker thread. Deleting the file after reading means each request is handled
        /// once.
        /// </summary>
        private static JObject ReadDesktopRequest()
        {
            if (!File.Exists(RequestPath)) return null;
            string json = File.ReadAllText(RequestPath);
            File.Delete(RequestPath);
            return JObject.Parse(json);
        }
        /// <summary>
        /// A small state machine. It waits for the previous reply write, starts a file read at most
        /// every 0.06 s, and processes the finished read on the main thread. Requests without a
        /// GUID id are dropped silently. Requests older than 5 s, or not bearing the current
        /// session, get an error reply.
        /// </summary>
        private void PollDesktop()
        {
            if (desktopWrite != null)
            {
                if (!desktopWrite.IsCompleted) return;
                if (desktopWrite.IsFaulted) Log.Warning("[BaseCam] Desktop reply failed: " +
                    desktopWrite.Exception.GetBaseException().Message);
                desktopWrite = null;
            }
            if (desktopRead == null)
            {
                if (Time.realtimeSinceStartup < nextDesktopPoll) return;
                nextDesktopPoll = Time.realtimeSinceStartup + 0.06f;
                desktopRead = Task.Run<JObject>(ReadDesktopRequest); return;
            }
            if (!desktopRead.IsCompleted) return;
            Task<JObject> completed = desktopRead;
            desktopRead = null;
            string id = null;
            try
            {
                JObject request = completed.GetAwaiter().GetResult(); if (request == null) return;
                id = (string)request["id"]; Guid unused; if (!Guid.TryParse(id, out unused)) return;
                if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (double)request["time"]) > 5.0)
                    throw new ArgumentException("Die Anfrage ist abgelaufen. Bitte erneut klicken.");
                string action = (string)request["action"];
                if ((bool?)request["panelPreview"] == true)
                    previewLease = Time.realtimeSinceStartup + 4f;
                string result = "";
                if (action != "status")
                {
                    if ((string)request["session"] != worldSession)
                        throw new InvalidOperationException("Die Spielwelt hat gewechselt. Status neu laden.");
                    if (action == "stick")
                    {
                        stickInput = Vector2.zero; string value=(string)request["value"];
                        if(value!="stop")
                        {
                            // Stick commands count only within 400 ms of sending and stay active
                            // for the rest of that window. Example: sent 100 ms ago keeps the
                            // input for 0.3 s.
                            NeedCamera();long age=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-(long)request["sentMs"];
                            if(age>=0&&age<400)
                            {
                                string[] parts=value.Split(' ');
                                if(parts.Length!=3||(parts[0]!="move"&&parts[0]!="look"))
                                    throw new ArgumentException("Ungültige Stick-Eingabe.");
                                if(avatarOrbit)
                                    throw new InvalidOperationException("Zuerst zur Standortkamera zurückschalten.");
                                moveStick=parts[0]=="move";
                                stickInput=Vector2.ClampMagnitude(new Vector2(Number(parts[1]),Number(parts[2])),1f);
                                stickUntil=Time.realtimeSinceStartup+(400-age)*.001f;
                            }
                        }
                    }
                    else
                    {
                        stickInput = Vector2.zero; stickLimit = "";
                        result = DesktopAction(action, (string)request["value"]);
                    }
                }
                WriteDesktopReply(id, true, result);
            }
            catch (Exception error)
            {
                // Without an id the desktop side could not match a reply. A failing error reply is
                // dropped only when it is an IOException.
                if (id == null) return;
                try { WriteDesktopReply(id, false, error.Message); }
                catch (IOException) { }
            }
        }
        /// <summary>
        /// Once the remote area is ready, the waiting preset is applied. If remote mode ends or 45
        /// s pass, it falls back: a local cut when the player is within maxDistance of the preset,
        /// otherwise avatar orbit when the current camera is out of range.
        /// </summary>
        private void FinishViewLoad()
        {
            if(loadingView==null)return;
            if(Remote.RemoteClient.Confirmed && Remote.RemoteClient.AreaReady)
            {
                worldPosition=loadingView.position;
                viewOffset=loadingView.viewOffset;
                angles=loadingView.angles;
                camera.fieldOfView=loadingView.fov;
                crossing=loadingView.crossing;
                focusPoint=loadingView.focus;
                orbit=avatarOrbit=false;viewNotice="Live: "+loadingView.name;loadingView=null;
                return;
            }
            if(!Remote.RemoteClient.Pending && !Remote.RemoteClient.Confirmed ||
               Time.realtimeSinceStartup>viewDeadline)
            {
                viewNotice=loadingView.name+": "+(Time.realtimeSinceStartup>viewDeadline?
                    "Zeitlimit beim Laden der Welt erreicht.":Remote.RemoteClient.Status);
                Remote.RemoteClient.Stop(true);
                Preset preset=loadingView;loadingView=null;
                if(Vector3.Distance(preset.position,Player.GetPosition())<=settings.maxDistance)
                {
                    Command(new List<string>{"cut",preset.name});avatarOrbit=false;viewNotice="Nur lokal. "+viewNotice;
                }
                else if(Vector3.Distance(worldPosition,Player.GetPosition())>settings.maxDistance)
                    SetAvatarOrbit(true);
            }
        }
        private string DesktopAction(string action, string value)
        {
            // While a view loads, only off, ndi and filter are allowed. During avatar orbit, only
            // the listed actions are.
            if(loadingView!=null&&action!="off"&&action!="ndi"&&action!="filter")
                throw new InvalidOperationException("Der Kamerabereich wird gerade geladen.");
            if (avatarOrbit && action != "avatarOrbit" && action != "circleSpeed" &&
                action != "circleRadius" && action != "filter" && action != "resolution" &&
                action != "treeRadius" && action != "fov" && action != "ndi" && action != "off" && action != "saveView" && action != "loadView" &&
                action != "deleteView" && action != "renameView")
                throw new InvalidOperationException("Zuerst zur Standortkamera zurückschalten.");
            switch (action)
            {
                case "avatarOrbit":
                    if (value != "on" && value != "off") throw new ArgumentException("Avatar-Kreisfahrt: on/off.");
                    SetAvatarOrbit(value == "on"); return avatarOrbit ? "Avatar im Fokus." : "Standortkamera aktiv.";
                case "enable":
                    // The profile switches only when the requested name differs, compared
                    // case-insensitively.
                    if (!string.Equals(Path.GetFileNameWithoutExtension(profilePath), value, StringComparison.OrdinalIgnoreCase))
                        Command(new List<string> { "profile", value });
                    return Command(new List<string> { "on" });
                case "edit":
                    if (Vector3.Distance(Player.GetPosition(), worldPosition) > settings.maxDistance)
                        throw new InvalidOperationException("Zum Bearbeiten zuerst zur Kamera zurückkehren.");
                    return Command(new List<string> { "remote", "off" });
                case "mark": case "place": case "off": return Command(new List<string> { action });
                // Uses the preset holding the "pickup" shortcut, or the literal name "pickup".
                case "save": case "cut": return Command(new List<string> { action, settings.Shortcut("pickup")?.name ?? "pickup" });
                case "deleteView": case "renameView":
                {
                    if (Remote.RemoteClient.Pending) throw new InvalidOperationException("Bitte die Serverantwort abwarten.");
                    // The value is JSON carrying name, profile and, for renames, newName. The
                    // profile must match the one currently selected.
                    JObject editor=JObject.Parse(value);string selectedName=(string)editor["name"];
                    if(profilePath==null||(string)editor["profile"]!=Path.GetFileNameWithoutExtension(profilePath))
                        throw new InvalidOperationException("Das Spielprofil hat gewechselt. Bitte die Position erneut auswählen.");
                    List<Preset> remaining=new List<Preset>(settings.presets);int index=remaining.FindIndex(p=>p.name==selectedName);
                    if(index<0)throw new ArgumentException("Diese Position ist im Profil nicht mehr vorhanden.");
                    if(action=="renameView")
                    {
                        string newName=CheckedViewName((string)editor["newName"]);
                        // The new name must be unique ignoring case, excluding the preset being
                        // renamed.
                        if(remaining.Exists(p=>!ReferenceEquals(p,remaining[index])&&string.Equals(p.name,newName,StringComparison.OrdinalIgnoreCase)))
                            throw new ArgumentException("Dieser Name ist bereits vergeben.");
                        remaining[index]=remaining[index].Renamed(newName);SavePresets(remaining);
                        if(viewNotice=="Live: "+selectedName)viewNotice="Live: "+newName;
                        return "Position umbenannt: "+selectedName+" → "+newName;
                    }
                    remaining.RemoveAt(index);SavePresets(remaining);
                    if(viewNotice=="Live: "+selectedName)viewNotice=null;
                    return "Position gelöscht: "+selectedName;
                }
                case "updateView": case "saveView": case "loadView":
                    NeedCamera();if(Remote.RemoteClient.Pending)throw new InvalidOperationException("Bitte die Serverantwort abwarten.");
                    if(action=="loadView")
                    {
                        // Three outcomes. Inside the current remote area, only viewOffset shifts.
                        // With remote confirmed or the preset out of local range, a dimension-3
                        // remote load starts with a 45 s deadline. Otherwise it is a local cut.
                        Preset load=settings.presets.Find(p=>p.name==value);if(load==null)throw new ArgumentException("Position nicht gefunden.");
                        bool localLand = Vector3.Distance(Player.GetPosition(),load.position)<=settings.maxDistance;
                        Vector3 relative=load.position+load.viewOffset-worldPosition;
                        bool remoteSame = Remote.RemoteClient.Confirmed && ValidViewOffset(relative) &&
                            new Vector2(relative.x,relative.z).magnitude <=
                            RemoteTravelRadius(Remote.RemoteClient.Dimension);
                        viewNotice=null;
                        if(!remoteSame)
                        {
                            if(Remote.RemoteClient.Confirmed||!localLand)
                            {
                                Remote.RemoteClient.Start(load.position,3);
                                loadingView=load;viewDeadline=Time.realtimeSinceStartup+45f;
                                return "Lade "+load.name+" vom Server …";
                            }
                        }
                        if(remoteSame)
                        {
                            crossing=load.crossing;viewOffset=relative;angles=load.angles;camera.fieldOfView=load.fov;focusPoint=load.focus;orbit=false;
                        }
                        else Command(new List<string>{"cut",value});
                        avatarOrbit=false;
                        return "Ansicht geladen: "+value;
                    }
                    // New names must be unique ignoring case. In avatar orbit, the render pose is
                    // stored without offset, crossing or focus.
                    string name=CheckedViewName(value);
                    Preset existing=settings.presets.Find(p=>string.Equals(p.name,name,StringComparison.OrdinalIgnoreCase));
                    if(action=="updateView")
                    {
                        if(existing==null)throw new ArgumentException("Position nicht gefunden.");
                        Command(new List<string>{"save",existing.name});return "Position aktualisiert: "+existing.name;
                    }
                    if(existing!=null)throw new ArgumentException("Diesen Namen gibt es bereits. Bitte einen neuen Namen wählen.");
                    // Any casing of "pickup" is stored lowercase.
                    if(string.Equals(name,"pickup",StringComparison.OrdinalIgnoreCase))name="pickup";
                    if(avatarOrbit) StorePreset(new Preset{name=name,position=renderPosition,angles=renderAngles,fov=camera.fieldOfView});
                    else Command(new List<string>{"save",name});
                    return "Ansicht gespeichert: "+name;
                case "resolution":
                    return SetResolution(value);
                case "treeRadius":
                    NeedCamera();
                    int radius;
                    if (!int.TryParse(value, out radius) || radius < 0 || radius > 4)
                        throw new ArgumentException("Baum-Sichtweite: Spielwert (0) oder 1 bis 4 Kacheln wählen.");
                    int prior = settings.treeRadius;
                    if (radius != prior)
                    {
                        settings.treeRadius = radius;
                        // The previous value comes back if the profile cannot be saved.
                        try { Save(); } catch { settings.treeRadius = prior; throw; }
                    }
                    return "Baum-Sichtweite gespeichert.";
                case "remote":
                    return Command(new List<string> { "remote", "on", "3" });
                case "height":
                    NeedCamera();
                    // The offset is relative to the anchor height. It is checked against world
                    // bounds and, locally, against the player distance. A running circle keeps
                    // going.
                    float height = Number(value);
                    if (height < MinHeightOffset || height > MaxHeightOffset)
                        throw new ArgumentException(
                            $"Die Kamerahöhe muss zwischen {MinHeightOffset} und +{MaxHeightOffset} m liegen.");
                    Vector3 target = ViewPosition;
                    target.y = worldPosition.y + height;
                    if (!world.IsPositionInBounds(target)) throw new ArgumentException("Weltgrenze erreicht.");
                    if (!Remote.RemoteClient.Pending && !Remote.RemoteClient.Confirmed &&
                        Vector3.Distance(target, Player.GetPosition()) > settings.maxDistance)
                        throw new ArgumentException("Maximaler Kameraabstand zur Figur erreicht.");
                    if (circleDirection == 0) orbit = false;
                    viewOffset.y = height;
                    return "Kamerahöhe eingestellt.";
                case "circle":
                    SetCircle(value); return "Kreisfahrt eingestellt.";
                case "circleSpeed": case "circleRadius":
                    // In avatar orbit, the radius request sets the avatar distance from 0.5 to 20
                    // m instead.
                    if (avatarOrbit && action == "circleRadius")
                    {
                        float avatarDistance = Number(value);
                        if (avatarDistance < .5f || avatarDistance > 20f)
                            throw new ArgumentException("Avatarradius von 0,5 bis 20 m wählen.");
                        avatarRadius = avatarDistance;
                        return "Avatarradius eingestellt.";
                    }
                    SetOrbitControl(action, Number(value)); return "Kreisfahrt eingestellt.";
                case "focus":
                    Focus(value); return "Drehpunkt eingestellt.";
                case "heading":
                    NeedCamera();
                    float heading = Number(value);
                    orbit = false; angles.y = Mathf.Repeat(heading, 360f);
                    return "Blickrichtung eingestellt.";
                case "elevation":
                    NeedCamera();
                    float elevation = Number(value);
                    // A positive elevation looks up, so it is stored as negative pitch.
                    orbit = false; angles.x = -Mathf.Clamp(elevation, -89f, 89f);
                    return "Neigung eingestellt.";
                case "filter": case "night": case "ndi": case "fov": return Command(new List<string> { action, value });
                default: throw new ArgumentException("Unbekannte Kameraaktion.");
            }
        }
        /// <summary>
        /// Trims the name and rejects empty names, names over 48 characters and control characters.
        /// </summary>
        private static string CheckedViewName(string value)
        {
            string name=value?.Trim();
            if(string.IsNullOrEmpty(name)||name.Length>48||Array.Exists(name.ToCharArray(),char.IsControl))
                throw new ArgumentException("Bitte einen Namen mit 1 bis 48 Zeichen eingeben.");
            return name;
        }
        /// <summary>
        /// Builds a state snapshot on the main thread and serialises and publishes it on a worker.
        /// The reported radius is the avatar radius or the horizontal distance to the circle
        /// target. The requested radius is desiredRadius only while circling.
        /// </summary>
        private void WriteDesktopReply(string id, bool ok, string message)
        {
            float? radius = avatarOrbit ? (float?)avatarRadius
                : (enabledCamera && CircleTarget != null ? (float?)RadiusFrom(CircleTarget.Value) : null);
            Vector3 displayPosition = avatarOrbit ? renderPosition : ViewPosition;
            Vector3 displayAngles = avatarOrbit ? renderAngles : angles;
            float? desiredCircleRadius = orbit && circleDirection != 0 ? (float?)desiredRadius : radius;
            var reply = new
            {
                id, ok, message, session = worldSession, profile = Path.GetFileNameWithoutExtension(profilePath), enabled = enabledCamera, areaReady = Remote.RemoteClient.AreaReady, remote = Remote.RemoteClient.Confirmed,
                pending = Remote.RemoteClient.Pending || loadingView != null,
                remoteInfo = Remote.RemoteClient.Status, viewNotice,
                ndi = ndi != null, ndiInfo = ndi?.Status, filter = settings.filter,
                night = settings.filter == "auto" ? "auto" : settings.filter == "night" ? "on" : "off",
                frames, cameraFps = settings.fps, cameraHeightPx = settings.height, cameraWidthPx = settings.width,
                gameFrames = Time.frameCount, treeRadius = settings.treeRadius,
                effectiveTreeRadius = TreeRadius, avatarOrbit, sticks = !avatarOrbit,
                stickLimit, heightOffset = viewOffset.y,
                maxHeightOffset = MaxHeightOffset, circle = orbit ? circleDirection : 0,
                circleSpeed, actualRadius = radius, requestedRadius = desiredCircleRadius, panelPreviewAvailable = true,
                panelPreviewFault = panelPreview?.Fault, gameOverlay = preview,
                canFocus = true,
                focus = focusPoint == null ? null : focusPoint.Value.ToString("F1"),
                camera = enabledCamera ? displayPosition.ToString("F1") : null,
                heading = Mathf.Repeat(displayAngles.y, 360f),
                elevation = -Mathf.DeltaAngle(0f, displayAngles.x),
                crossing = crossing == null ? null : crossing.Value.ToString("F1"),
                distance = enabledCamera ? Mathf.RoundToInt(Vector3.Distance(Player.GetPosition(), displayPosition)) : 0,
                fov = camera != null ? Mathf.RoundToInt(camera.fieldOfView) : 60,
                positionMenu = true, canDeleteView = true,
                viewNames = settings.presets.ConvertAll(p => p.name),
                canRenameView = true,
                pickupView = settings.Shortcut("pickup")?.name,
                streetView = settings.Shortcut("Strassenblick")?.name,
                hasPickup = settings.Shortcut("pickup") != null,
                fault
            };
            // The worker stays off the game update; publishing is itself
            // asynchronous so slow desktop I/O cannot delay rendering.
            desktopWrite = Task.Run(() => PublishDesktopReply(JsonConvert.SerializeObject(reply)));
        }
        /// <summary>
        /// Message shown in the panel when motion hits a limit. Successful moves and new actions
        /// clear it.
        /// </summary>
        private string stickLimit = "";
        private float circleSpeed = 10f;
        private Vector2 stickInput = Vector2.zero; private bool moveStick=false;
        /// <summary>
        /// stickUntil is the realtime expiry of stick input. circleDirection is +1 for right, -1
        /// for left and 0 for no circle. The radii are in metres and the angle in radians.
        /// </summary>
        private float stickUntil=0f;private int circleDirection=0;private float circleRadius, circleAngle, desiredRadius;
        private Vector3? focusPoint;

        /// <summary>
        /// Folder under local application data shared with the desktop panel for request and reply
        /// files.
        /// </summary>
        private static readonly string ControlDir = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "ZenvitiaBaseCam", "Control");
        private static readonly string RequestPath = Path.Combine(ControlDir, "request.json");
        private Task<JObject> desktopRead;
        /// <summary>
        /// Outstanding reply publish. PollDesktop waits for it to finish before reading the next
        /// request.
        /// </summary>
        private static Task desktopWrite;
        /// <summary>
        /// loadingView is the preset awaiting a remote area, and viewDeadline its realtime limit.
        /// viewNotice is the load result reported to the panel.
        /// </summary>
        private Preset loadingView;private float viewDeadline;private string viewNotice;
        private PlayerMinimap minimap;
        /// <summary>
        /// After the first exception the minimap is not attempted again for this controller.
        /// </summary>
        private bool minimapFailed;
        /// <summary>
        /// Builds the minimap once both the quest tracker and toolbelt windows exist, and rebuilds
        /// it when the player UI instance changes.
        /// </summary>
        private void UpdateMinimap()
        {
            if(minimapFailed) return;
            try
            {
                XUi ui=Player.PlayerUI?.xui;
                if(minimap!=null&&!minimap.BelongsTo(ui)){minimap.Dispose();minimap=null;}
                if(ui==null)return;
                if(minimap==null)
                {
                    XUiV_Window quest=ui.GetWindow("windowQuestTracker");
                    XUiV_Window belt=ui.GetWindow("windowToolbelt");
                    if(quest==null||belt==null||quest.UiTransform==null||
                       belt.UiTransform==null)return;
                    minimap=new PlayerMinimap(ui,quest,belt);
                }
                minimap.Update(Player,true);
            }
            catch(Exception error)
            {
                minimapFailed=true;minimap?.Dispose();minimap=null;
                Log.Warning("[BaseCam] Minimap unavailable: "+error);
            }
        }
        /// <summary>
        /// Adds this camera's view to the occlusion bits only while it is enabled, fixWorld is set
        /// and no baseline sample is running.
        /// </summary>
        internal void IncludeCameraView(OcclusionManager manager,ref uint[] bits)
        {
            if(enabledCamera&&fixWorld&&!FrameSample.Baseline&&camera!=null)
                worldScope.Include(manager,ref bits);
        }
    }
}
