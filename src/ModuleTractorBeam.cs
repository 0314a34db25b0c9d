/*
 * Lets a flight vessel capture another vessel with a beam from this part and hold it at an offset
 * kept in the emitter's local frame. Aiming and moving run per frame (LateUpdate to ProcessInput
 * to UpdateAim, UpdateDrag), while FixedUpdate runs TickPhysics, which first calls ResolveHold and
 * then moves a set point (referenceLocal) toward the goal (commandLocal) and pushes or places the
 * target there. Capture fills the hold state and Release clears it; OnLoad, OnStart and
 * RestoreHold bring a saved hold back in a suspended state until ResolveHold finds the target
 * simulating. The static Instances list and locks map are shared by all modules, and TryLiveOwner
 * picks one owner per target. RenderVisuals draws the beam for a given camera from the same state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace KerbalTractorBeam
{
    /// <summary>
    /// Unity runs behaviours with a higher execution order later, so this module's FixedUpdate and
    /// LateUpdate run after scripts with lower order values in the same frame.
    /// </summary>
    [DefaultExecutionOrder(2000)]
    public sealed class ModuleTractorBeam : PartModule
    {
        /// <summary>
        /// Percent value that drives both the ElectricCharge draw in TickPhysics, (.5 + strength *
        /// .025) per second, and the pull limit, min(clamp(strength * 2 / 3, 5, 400), strength *
        /// 1000 / mass). At 400 that is 10.5 charge per second and a limit of 266.7, or 200 for a
        /// target of mass 2000.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Strength", guiUnits = "%"),
         UI_FloatRange(minValue = 5f, maxValue = 1000f, stepIncrement = 5f)]
        public float strength = 400f;

        /// <summary>
        /// Meters per second at which referenceLocal travels toward commandLocal and by which
        /// mouse-stick input is scaled; during a close approach the travel is capped at 1 m/s.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Move speed", guiUnits = " m/s"),
         UI_FloatRange(minValue = .5f, maxValue = 100f, stepIncrement = .5f)]
        public float moveSpeed = 30f;

        /// <summary>
        /// Passed to TractorMath.SmoothVelocity in AdvanceMovement to ease requestedMove into
        /// smoothedMove.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Movement smoothing", guiUnits = "%"),
         UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 5f)]
        public float movementSmoothing = 35f;

        /// <summary>
        /// Zero turns orientation control off entirely, as does holdOrientation being false. It
        /// also sets the rotation limit 150 * max(.01, value * .01), so 200 gives 300.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Anti-roll strength", guiUnits = "%"),
         UI_FloatRange(minValue = 0f, maxValue = 500f, stepIncrement = 25f)]
        public float antiRollStrength = 200f;

        /// <summary>
        /// Degrees per second used for manual rotation steps; it also sets the per-step catch-up
        /// cap clamp(turnSpeed * .15, 5, 25), so 120 gives 18 degrees.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Turn speed", guiUnits = " deg/s"),
         UI_FloatRange(minValue = 15f, maxValue = 180f, stepIncrement = 15f)]
        public float turnSpeed = 120f;

        /// <summary>
        /// Passed per physics step to extraction.Tick together with dt.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Extraction rate", guiUnits = " units/s"),
         UI_FloatRange(minValue = 1f, maxValue = 500f, stepIncrement = 1f)]
        public float extractionRate = 50f;

        /// <summary>
        /// Name of the chosen resource, rewritten from extraction.SelectedName after every refresh
        /// so the choice survives a save.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string extractionResource = "";

        /// <summary>
        /// Comma-separated vessel ids whose SAS a beam switched off and must switch back on. The
        /// list is persisted so that the restore can still happen after a target was unloaded or
        /// the hold ended.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string sasRestoreVessels = "";

        /// <summary>
        /// Migration counter read in OnStart; a part with no saved value starts at 0 and runs every
        /// migration step.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int settingsVersion;

        /// <summary>
        /// Full cone angle in degrees; code everywhere uses half of it as the largest angle allowed
        /// from the emitter's up axis, so 240 allows 120 degrees off axis.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Aim angle", guiUnits = " deg"),
         UI_FloatRange(minValue = 30f, maxValue = 240f, stepIncrement = 10f)]
        public float steeringArc = 240f;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Beam width"),
         UI_FloatRange(minValue = .5f, maxValue = 3f, stepIncrement = .25f)]
        public float beamWidth = 1.5f;

        /// <summary>
        /// Kept as a float for the slider; ValidateSettings rounds it, and drawing code rounds it
        /// again to an int.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Beam rings"),
         UI_FloatRange(minValue = 0f, maxValue = 24f, stepIncrement = 1f)]
        public float ringCount = 8f;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Filament count"),
         UI_FloatRange(minValue = 0f, maxValue = 32f, stepIncrement = 1f)]
        public float filamentCount = 8f;

        /// <summary>
        /// Percent, scaled by .01 before it is passed to TargetGlow.Draw; coverage and glow
        /// brightness are scaled the same way.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Filament width", guiUnits = "%"),
         UI_FloatRange(minValue = 50f, maxValue = 400f, stepIncrement = 25f)]
        public float filamentWidth = 100f;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Coverage", guiUnits = "%"),
         UI_FloatRange(minValue = 10f, maxValue = 100f, stepIncrement = 5f)]
        public float filamentCoverage = 100f;

        /// <summary>
        /// Together with antiRollStrength &gt; 0 this enables torque control of the target and
        /// switches the target's SAS off for the hold.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Keep steady"),
         UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool holdOrientation = true;

        /// <summary>
        /// When on, SurfacePoint aims at the target's center of mass instead of the surface point
        /// stored at capture.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Center beam"),
         UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool centerBeam = true;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Target glow"),
         UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool targetGlowEnabled = true;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Glow brightness", guiUnits = "%"),
         UI_FloatRange(minValue = 10f, maxValue = 200f, stepIncrement = 5f)]
        public float targetGlowStrength = 100f;

        /// <summary>
        /// Length of commandLocal. It is not a persistent field, since RestoreHold derives it from
        /// the saved command vector. StepDistance may drive it below minimumDistance, which is what
        /// CloseApproach detects.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Set distance", guiUnits = " m")]
        public float holdDistance = 20f;

        /// <summary>
        /// Slider the player edits; TickPhysics compares it with lastSliderDistance to tell a user
        /// edit from a value the code wrote itself, and UpdateMenu sets its range to
        /// minimumDistance..maximumDistance.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Distance", guiUnits = " m"),
         UI_FloatRange(minValue = 2f, maxValue = 250f, stepIncrement = 1f)]
        public float distanceSlider = 20f;

        /// <summary>
        /// Not persisted as a field but written into the saved hold node. While TowActive is true,
        /// TickPhysics places the target directly each step instead of pulling it with a bounded
        /// acceleration.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Lock")]
        [UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool towMode;

        /// <summary>
        /// Passed to groundClearance.Adjust each physics step.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiName = "Landing HUD")]
        [UI_Toggle(disabledText = "Off", enabledText = "On")]
        public bool landingHud;

        [KSPField(isPersistant = true)]
        public string beamName = "";

        /// <summary>
        /// Configured capture range, clamped to 5..1000 by ValidateSettings; Capture also adds the
        /// target's radius to it to get maximumDistance.
        /// </summary>
        [KSPField]
        public float maxRange = 250f;

        /// <summary>
        /// This and the three readouts below are display strings; TickPhysics refreshes them at
        /// most every .15 s of real time.
        /// </summary>
        [KSPField(guiActive = true, guiName = "Status")]
        public string beamStatus = "Ready";

        [KSPField(guiActive = true, guiName = "Target")]
        public string targetName = "None";

        [KSPField(guiActive = true, guiName = "Actual distance")]
        public string distanceReadout = "--";

        [KSPField(guiActive = true, guiName = "Beam load")]
        public string loadReadout = "--";

        /// <summary>
        /// Per-module helpers that live as long as the module and are reset by Capture, Release and
        /// the suspend paths rather than recreated; targetPhysics is sampled from the held vessel
        /// and carrierPhysics from this part's vessel.
        /// </summary>
        readonly VesselPhysics targetPhysics = new VesselPhysics();
        readonly VesselPhysics carrierPhysics = new VesselPhysics();
        readonly AimAssist aimAssist = new AimAssist();
        readonly OrientationController orientationController = new OrientationController();
        readonly BeamAttitude attitude = new BeamAttitude();
        readonly ResourceExtraction extraction = new ResourceExtraction();
        readonly BeamCollisionShield collisionShield = new BeamCollisionShield();
        readonly BeamRailsLock railsLock = new BeamRailsLock();
        readonly BeamGroundClearance groundClearance = new BeamGroundClearance();
        readonly BeamHandoff handoff = new BeamHandoff();
        /// <summary>
        /// Unscaled time at which ResolveHold first failed to find the target by id, or -1 while
        /// not counting; after 15 s the hold is released.
        /// </summary>
        float missingTargetSince = -1f;
        /// <summary>
        /// Unit direction in emitter space that ApplyDistance scales by holdDistance. It is only
        /// updated when commandLocal has length, so a zero command does not erase the direction.
        /// </summary>
        Vector3 distanceDirection = Vector3.up;
        /// <summary>
        /// Set at capture from the target radius r (clamped .5..500): minimum is max(2, r + .75)
        /// and maximum is max(holdDistance, maxRange + r). For r = 3 and maxRange 250 that gives
        /// 3.75 and 253. Several paths only ever grow the maximum to fit the current distance.
        /// </summary>
        float minimumDistance = 2f;
        float maximumDistance = 250f;
        string hint = "Ready";
        readonly BeamTravel beamTravel = new BeamTravel();
        /// <summary>
        /// Last tint drawn while aiming or holding, reused by RenderRetiring so the fading beam
        /// keeps its color.
        /// </summary>
        Color fadingTint = new Color(.12f, .65f, 1f);
        /// <summary>
        /// Reused hit buffer for the UI raycast in PointerBlocked, cleared before each query.
        /// </summary>
        readonly List<RaycastResult> uiHits = new List<RaycastResult>();
        string pointerBlocker = "None";
        string inputStatus = "Idle";
        /// <summary>
        /// Frame in which the contact point was last raycast; -1 forces a new raycast on the next
        /// draw.
        /// </summary>
        int visualContactFrame = -1;

        /// <summary>
        /// Every flight-scene module, added in OnStart and removed in OnDestroy; TryLiveOwner scans
        /// it to settle which beam owns a target.
        /// </summary>
        internal static readonly List<ModuleTractorBeam> Instances = new List<ModuleTractorBeam>();
        /// <summary>
        /// Target id to owning module. Entries are written by Capture, RestoreHold, ResolveHold and
        /// TryLiveOwner, and removed only by the module that owns them.
        /// </summary>
        static readonly Dictionary<Guid, ModuleTractorBeam> locks = new Dictionary<Guid, ModuleTractorBeam>();
        /// <summary>
        /// At most one module handles mouse aiming or moving at a time; ClaimInput cancels the
        /// previous owner's input first.
        /// </summary>
        static ModuleTractorBeam inputOwner;

        /// <summary>
        /// Hold read by OnLoad and consumed once by RestoreHold in OnStart.
        /// </summary>
        BeamHoldState savedHold;
        /// <summary>
        /// Set by RestoreHold when the hold was saved under a rails lock. ResolveHold hands it to
        /// railsLock.Restore once the target is found, and until then OnSave writes it back out
        /// unchanged.
        /// </summary>
        BeamHoldState savedRails;
        /// <summary>
        /// Id of the carrying vessel at capture; ResolveHold releases when this part's vessel id no
        /// longer matches it.
        /// </summary>
        Guid holdCarrier;
        /// <summary>
        /// flightID of the captured part, used by ResolveHold to find targetAnchor again after the
        /// target loads.
        /// </summary>
        uint anchorId;
        /// <summary>
        /// True while physics for either vessel is unavailable. Controls are disabled, and on
        /// resume TickPhysics re-bases referenceLocal on the object's current position.
        /// </summary>
        bool suspended;
        /// <summary>
        /// Last seen physics-warp state; UpdateWarpTow only acts when this differs from the current
        /// one.
        /// </summary>
        bool warpTow;

        // Manual rotation input is continuous, unlike point-to-point Turn.
        Vector2 rotationInput;
        /// <summary>
        /// True from the first nonzero rotation input until StopRotationInput; the first input
        /// latches the current orientation as the base for the turn.
        /// </summary>
        bool manualRotation;

        /// <summary>
        /// True while MoveInFront's path is being followed, which makes TickPhysics step around
        /// with TractorMath.MoveAround; it is cleared on arrival, on Hold and by manual moves.
        /// </summary>
        bool frontMove;
        /// <summary>
        /// True when this beam switched the target's SAS off and still owes a restore.
        /// </summary>
        bool restoreTargetSas;
        /// <summary>
        /// Unscaled time before which RecoverSavedSas does nothing, giving at most one pass every
        /// .5 s.
        /// </summary>
        float nextSasRecovery;
        /// <summary>
        /// Method-group delegate created once in OnStart, so UpdateAim does not build a new
        /// delegate each frame.
        /// </summary>
        Func<Vessel, bool> availableFilter;

        /// <summary>
        /// Model transform named beamOrigin, or the part transform when there is none; every *Local
        /// vector below is a direction or offset in this transform's space.
        /// </summary>
        Transform muzzle;
        Vessel target;
        /// <summary>
        /// targetAnchor is the captured part, whose transform carries surfaceLocal and the visual
        /// points; candidate is the part under the cursor while aiming.
        /// </summary>
        Part targetAnchor, candidate;
        Guid targetId;
        /// <summary>
        /// surfaceLocal is the capture point in the anchor's space. commandLocal is the goal offset
        /// from the muzzle, referenceLocal is the moving set point stepped toward it, and
        /// candidatePoint is the world hit point of the candidate.
        /// </summary>
        Vector3 surfaceLocal, commandLocal, referenceLocal, candidatePoint;
        float lastSliderDistance, lastTelemetry;
        /// <summary>
        /// previousTow and previousOrientation hold last step's values so ApplyTowChange and
        /// TickPhysics can react only to changes.
        /// </summary>
        bool previousTow, previousOrientation, aiming, moving, dragging, dragSuspended, atLimit;
        /// <summary>
        /// captureAction is a capture request from the action group, handled on the next
        /// ProcessInput. waitForMouseRelease ignores the mouse press that was already down when a
        /// mode started.
        /// </summary>
        bool captureAction, waitForMouseRelease;
        /// <summary>
        /// Clicks count only after this frame, so the frame that starts aiming or moving cannot
        /// also capture.
        /// </summary>
        int inputAfterFrame;
        /// <summary>
        /// requestedMove is the drag velocity in emitter space from the mouse stick, and
        /// smoothedMove is its eased value applied by AdvanceMovement.
        /// </summary>
        Vector3 aimEnd, previewLocal, visualAimLocal, requestedMove, smoothedMove;
        Vector3 reticle;
        /// <summary>
        /// stickOrigin is the screen point where the current drag was based; stickInput is
        /// TractorMath.Stick of the cursor's offset from it.
        /// </summary>
        Vector2 stickOrigin, stickInput;
        /// <summary>
        /// Camera and field of view at the drag base; if either changes, UpdateDrag rebases so the
        /// stick offset keeps its meaning on screen.
        /// </summary>
        float dragFov;
        Camera dragCamera;
        BeamVisuals visuals;
        TargetGlow targetGlow;
        /// <summary>
        /// Target, part and anchor-space points kept after Release so the retiring beam and glow
        /// can still follow the object while they fade.
        /// </summary>
        Vessel fadingTarget;
        Part fadingAnchor;
        Vector3 fadingSurface, fadingCenter;
        /// <summary>
        /// Pointer event reused across frames and rebuilt only when EventSystem.current changes.
        /// </summary>
        PointerEventData uiPointer;
        EventSystem uiEventSystem;
        bool overVesselLabel;
        /// <summary>
        /// lastError is the world distance from command to target center, lastLoad the 0..1 share
        /// of the pull limit in use, and actualDistance the muzzle-to-center distance.
        /// </summary>
        float lastError, lastLoad, actualDistance;
        /// <summary>
        /// After a drawing exception, RenderVisuals skips drawing until this unscaled time, 5 s
        /// later.
        /// </summary>
        float visualRetryAt;
        bool visualContactValid;
        /// <summary>
        /// Contact and center points in the anchor's space, so the beam end moves with the captured
        /// part between raycasts.
        /// </summary>
        Vector3 visualContactLocal, visualCenterLocal;

        internal string InputStatus => inputStatus;
        internal bool HasCandidate => candidate != null;
        /// <summary>
        /// While aiming, this shows the object under the cursor, otherwise the held object's name.
        /// </summary>
        internal string CaptureObjectName => aiming ? aimAssist.ObjectName : targetName;
        internal string CaptureInfo
        {
            get
            {
                if (aiming)
                    return hint;
                return HasTarget ? "Holding " + targetName : "Activate to choose an object";
            }
        }

        /// <summary>
        /// aimAssist reports a negative SurfaceDistance when there is no surface reading; the
        /// distance is shown only then and only while aiming.
        /// </summary>
        internal string CaptureRangeInfo
        {
            get
            {
                return aimAssist.SurfaceDistance >= 0f && aiming
                    ? "Emitter " + aimAssist.SurfaceDistance.ToString("0.0") + " m / " + maxRange.ToString("0") + " m"
                    : "Capture range " + maxRange.ToString("0") + " m from emitter";
            }
        }
        /// <summary>
        /// Guid.Empty marks "no hold", so every target check follows from targetId alone, even
        /// while target and targetAnchor are still null after a restore.
        /// </summary>
        internal bool HasTarget => targetId != Guid.Empty;
        internal Guid TargetId => targetId;
        internal Vessel HeldVessel => HasTarget ? target : null;
        internal BeamGroundClearance GroundReading => groundClearance;

        /// <summary>
        /// A claim counts only while this module is enabled and active on its loaded carrier
        /// vessel, the target is not that vessel, and the reservation for carrier, part and target
        /// has not been revoked. TryLiveOwner uses this to ignore stale modules.
        /// </summary>
        internal bool HasLiveClaim
        {
            get
            {
                return HasTarget
                    && part != null
                    && vessel != null
                    && vessel.loaded
                    && vessel.id == holdCarrier
                    && targetId != vessel.id
                    && enabled
                    && part.gameObject.activeInHierarchy
                    && !BeamReservations.Revoked(holdCarrier, part.flightID, targetId);
            }
        }

        /// <summary>
        /// True when the player's lock is on, during physics warp, or while a rails lock is
        /// running; in each case TickPhysics places the target directly.
        /// </summary>
        internal bool TowActive => towMode || BeamTime.PhysicsWarp || railsLock.Active;
        /// <summary>
        /// Lock forced by warp, which SetTow refuses to turn off.
        /// </summary>
        internal bool AutoTow => HasTarget && (BeamTime.PhysicsWarp || railsLock.Active);
        internal bool ControlsReady => CanUseMouse() && (!HasTarget || ValidLock()) && !suspended;
        internal bool IsSuspended => suspended;
        internal bool RailsLocked => HasTarget && railsLock.Active;
        internal bool RailsOrbitShared => RailsLocked && railsLock.SharedOrbit;
        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, this reads: no hold, or a suspended hold that is
        /// not rails locked, which ToggleAim then clears for a new capture.
        /// </summary>
        internal bool CanActivate => CanUseMouse() && (!HasTarget || suspended && !railsLock.Active);
        internal bool IsAiming => aiming;
        internal bool IsMoving => moving;
        internal bool IsDragging => dragging;
        /// <summary>
        /// The on-screen stick shows only during an active drag, not while one is paused over UI or
        /// camera input.
        /// </summary>
        internal bool ShowStick => dragging && !dragSuspended;
        internal Vector2 StickOrigin => stickOrigin;
        internal Vector2 StickInput => stickInput;
        internal float RotationError => orientationController.ErrorDegrees;
        internal float RotationLoad { get; private set; }
        internal string OrientationStatus => HasTarget ? (holdOrientation && antiRollStrength > 0f ? attitude.Status : "Keep steady is off") : "Capture an object first";
        internal BeamHeading Heading => attitude.Heading;
        internal ResourceExtraction Extraction => extraction;
        internal float MinimumDistance => minimumDistance;
        internal float MaximumDistance => maximumDistance;
        /// <summary>
        /// The .0001 tolerance keeps a distance that sits exactly at the minimum from counting as a
        /// close approach.
        /// </summary>
        internal bool CloseApproach => HasTarget && holdDistance < minimumDistance - .0001f;
        internal float ActualDistance => actualDistance;
        internal string Hint => hint;
        internal bool AtLimit => atLimit;
        internal bool HasReticle => aiming || moving;
        internal Vector3 ReticlePosition => reticle;
        internal float TargetMass => HasTarget ? targetPhysics.Mass : 0f;
        internal float PositionError => lastError;
        internal float BeamLoadFraction => lastLoad;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Migrations run in order on the persisted values. A new part at version 0 goes
            // through every step: strength 60 and arc 120, then moveSpeed max(8, 30) = 30, arc
            // 360, strength 60 back to 400, and finally arc min(360, 240) = 240. The first step
            // does not raise the version, so the second step always follows it.
            if (settingsVersion < 2)
            {
                strength = 60f;
                steeringArc = 120f;
            }
            if (settingsVersion < 3)
            {
                moveSpeed = Mathf.Max(8f, moveSpeed);
                settingsVersion = 3;
            }
            if (settingsVersion < 4)
            {
                steeringArc = 360f;
                settingsVersion = 4;
            }
            if (settingsVersion < 5)
            {
                if (Mathf.Approximately(strength, 60f)) strength = 400f;
                if (Mathf.Approximately(moveSpeed, 8f)) moveSpeed = 30f;
                if (Mathf.Approximately(antiRollStrength, 100f)) antiRollStrength = 200f;
                settingsVersion = 5;
            }
            if (settingsVersion < 6)
            {
                if (Mathf.Approximately(movementSmoothing, 65f)) movementSmoothing = 35f;
                steeringArc = Mathf.Min(steeringArc, 240f);
                settingsVersion = 6;
            }
            // Clamps after migrating, so a saved value outside the current slider ranges or
            // non-finite is corrected before any use.
            ValidateSettings();
            availableFilter = AvailableTarget;
            // The ?? falls back when FindModelTransform returns null, so muzzle is set on any part
            // that has a transform.
            muzzle = part.FindModelTransform("beamOrigin") ?? part.transform;
            // Registration, visuals, the destroy event and hold restore happen only in flight; the
            // editor only gets its menu updated.
            if (HighLogic.LoadedSceneIsFlight)
            {
                if (!Instances.Contains(this)) Instances.Add(this);
                visuals = new BeamVisuals();
                GameEvents.onVesselDestroy.Add(OnVesselDestroyed);
                RestoreHold();
                // Runs after RestoreHold so reservation state is rebuilt with this module's
                // restored hold included.
                BeamReservations.Invalidate();
            }
            UpdateMenu();
        }

        /// <summary>
        /// A non-finite value is first replaced by the field's default and then clamped into the
        /// slider range; ring and filament counts are also rounded. TickPhysics calls this every
        /// step, so edits made in the menu are corrected before they are used.
        /// </summary>
        void ValidateSettings()
        {
            strength = Mathf.Clamp(TractorMath.Finite(strength) ? strength : 400f, 5f, 1000f);
            moveSpeed = Mathf.Clamp(TractorMath.Finite(moveSpeed) ? moveSpeed : 30f, .5f, 100f);
            movementSmoothing = Mathf.Clamp(TractorMath.Finite(movementSmoothing) ? movementSmoothing : 35f, 0f, 100f);
            antiRollStrength = Mathf.Clamp(TractorMath.Finite(antiRollStrength) ? antiRollStrength : 200f, 0f, 500f);
            turnSpeed = Mathf.Clamp(TractorMath.Finite(turnSpeed) ? turnSpeed : 120f, 15f, 180f);
            extractionRate = Mathf.Clamp(TractorMath.Finite(extractionRate) ? extractionRate : 50f, 1f, 500f);
            steeringArc = Mathf.Clamp(TractorMath.Finite(steeringArc) ? steeringArc : 240f, 30f, 240f);
            beamWidth = Mathf.Clamp(TractorMath.Finite(beamWidth) ? beamWidth : 1.5f, .5f, 3f);
            ringCount = Mathf.Round(Mathf.Clamp(TractorMath.Finite(ringCount) ? ringCount : 8f, 0f, 24f));
            filamentCount = Mathf.Round(Mathf.Clamp(TractorMath.Finite(filamentCount) ? filamentCount : 8f, 0f, 32f));
            filamentWidth = Mathf.Clamp(TractorMath.Finite(filamentWidth) ? filamentWidth : 100f, 50f, 400f);
            filamentCoverage = Mathf.Clamp(TractorMath.Finite(filamentCoverage) ? filamentCoverage : 100f, 10f, 100f);
            targetGlowStrength = Mathf.Clamp(TractorMath.Finite(targetGlowStrength) ? targetGlowStrength : 100f, 10f, 200f);
            maxRange = Mathf.Clamp(TractorMath.Finite(maxRange) ? maxRange : 250f, 5f, 1000f);
        }

        [KSPEvent(guiActive = true, guiName = "Open controls", active = true)]
        public void OpenControls()
        {
            // Passes this module to BeamPanel.SelectBeam; the Rotate and Extract events open the
            // same panel on tool 1 or 2.
            BeamPanel.SelectBeam(this, true);
        }

        [KSPEvent(guiActive = true, guiName = "Activate", active = true)]
        public void ToggleAim()
        {
            // Aiming needs the flight scene, this part on the active vessel, that vessel
            // simulating and the map closed.
            if (!CanUseMouse())
                return;
            // A suspended hold that is not rails locked is dropped here, which is the same case
            // CanActivate allows, so activating starts a new capture.
            if (HasTarget && suspended && !railsLock.Active)
                Release("Previous hold cleared for capture");
            if (HasTarget)
            {
                Notice("Release the object before activating another capture.");
                return;
            }
            // Pressing while already aiming cancels, making this event a toggle.
            if (aiming)
            {
                CancelInput();
                hint = "Ready";
                return;
            }
            // ClaimInput stops any other beam's input and selects this one in the panel before
            // this module's gesture state is cleared.
            ClaimInput();
            ResetGesture();
            aiming = true;
            fadingTarget = null;
            fadingAnchor = null;
            // The preview starts straight out along the emitter's up axis at min(40, maxRange) m
            // until the cursor moves.
            previewLocal = Vector3.up * Mathf.Min(40f, maxRange);
            visualAimLocal = previewLocal;
            aimEnd = muzzle.position + muzzle.TransformDirection(previewLocal);
            hint = "Point at an object and click to capture";
            // The click that triggered the event cannot count as a capture: clicks are ignored
            // this frame, and while the button stays held.
            inputAfterFrame = Time.frameCount + 1;
            waitForMouseRelease = Input.GetMouseButton(0);
            UpdateMenu();
        }

        [KSPEvent(guiActive = true, guiName = "Move", active = true)]
        public void MoveTarget()
        {
            // Needs a hold that is valid, not suspended and on the active vessel; pressing again
            // while moving behaves like Hold.
            if (!ControlsReady || !HasTarget)
                return;
            if (moving)
            {
                HoldTarget();
                return;
            }
            // Clearing frontMove drops an unfinished MoveInFront path, so dragging starts from the
            // straight-line stepping.
            frontMove = false;
            ClaimInput();
            ResetGesture();
            moving = true;
            inputAfterFrame = Time.frameCount + 1;
            waitForMouseRelease = Input.GetMouseButton(0);
            hint = "Move ready - hold left click to steer";
            UpdateMenu();
        }

        [KSPEvent(guiActive = true, guiName = "Hold", active = true)]
        public void HoldTarget()
        {
            CancelInput();
            // After Move in front, the goal snaps to where the set point has got to, so Hold stops
            // the object along the path instead of letting it finish.
            if (frontMove)
            {
                commandLocal = referenceLocal;
                holdDistance = commandLocal.magnitude;
                SyncDistanceSlider();
                frontMove = false;
            }
            hint = HasTarget ? "Holding position" : "Ready";
            UpdateMenu();
        }

        [KSPEvent(guiActive = true, guiName = "Release", active = true)]
        public void ReleaseTarget()
        {
            Release("Released");
        }

        [KSPEvent(guiActive = true, guiName = "Distance -1 m", active = true)]
        public void StepCloser() { StepDistance(-1f); }

        [KSPEvent(guiActive = true, guiName = "Distance +1 m", active = true)]
        public void StepFarther() { StepDistance(1f); }

        [KSPEvent(guiActive = true, guiName = "Rotate controls", active = true)]
        public void OpenRotation()
        {
            BeamPanel.OpenTool(this, 1);
        }

        [KSPEvent(guiActive = true, guiName = "Extract controls", active = true)]
        public void OpenExtraction()
        {
            BeamPanel.OpenTool(this, 2);
        }

        [KSPEvent(guiActive = true, guiName = "Move in front", active = true)]
        public void MoveInFront()
        {
            // Both vessels are sampled first because the target's radius and the ship's center of
            // mass are needed below.
            if (!ControlsReady || !HasTarget || !carrierPhysics.Sample(vessel) || !targetPhysics.Sample(target))
                return;
            // The distance needed is the ship's extent along the reference transform's up axis
            // plus the target radius plus 2 m; the hold distance is kept if it is larger. With an
            // extent of 5 and a radius of 3, the goal is 10 m out, or 20 m if holding at 20.
            Vector3 axis = (vessel.ReferenceTransform ?? vessel.transform).up;
            float required = VisualGeometry.ForwardExtent(vessel, carrierPhysics.Center, axis) + targetPhysics.Radius() + 2f;
            Vector3 command = carrierPhysics.Center + axis * Mathf.Max(holdDistance, required);
            Vector3 local = muzzle.InverseTransformDirection(command - muzzle.position);
            // The goal must lie within half the aim angle of the emitter's up axis, plus .1 degree
            // of slack.
            if (Vector3.Angle(Vector3.up, local) > steeringArc * .5f + .1f)
            {
                Notice("The ship's front is outside this emitter's aim angle.");
                return;
            }
            if (local.magnitude > maximumDistance)
            {
                Notice("The ship's front needs more clearance than this beam can reach.");
                return;
            }
            CancelInput();
            commandLocal = local;
            distanceDirection = local.normalized;
            holdDistance = local.magnitude;
            // frontMove makes TickPhysics carry the set point around with MoveAround instead of
            // straight, until it arrives.
            frontMove = true;
            SyncDistanceSlider();
            hint = "Moving in front of ship";
        }

        [KSPEvent(guiActive = true, guiName = "Start extraction", active = true)]
        public void ToggleExtraction()
        {
            if (!CanUseMouse() || !ValidLock())
                return;
            // Toggles only when the forced rescan succeeded; a scan error already stopped
            // extraction inside RefreshExtraction.
            if (RefreshExtraction(true)) extraction.Toggle();
            hint = extraction.Status;
            UpdateMenu();
        }

        internal void SelectResource(int direction)
        {
            // The selection is copied back to the persisted name so it survives a save.
            extraction.Select(direction);
            extractionResource = extraction.SelectedName;
            UpdateMenu();
        }

        internal void SetHeading(BeamHeading heading)
        {
            if (!CanUseMouse() || !ValidLock())
                return;
            // Active manual rotation is stopped first, so its latched pose cannot override the
            // heading chosen here.
            StopRotationInput();
            // Hold latches the object's current angle relative to the emitter; any other heading
            // is a preset chosen by attitude.
            if (heading == BeamHeading.Hold)
                attitude.Latch(muzzle, targetAnchor, target);
            else
                attitude.Select(heading);
            groundClearance.RequestRotation();
            EnableOrientation();
        }

        /// <summary>
        /// Nudges the desired orientation by angle degrees about axis, given in the emitter's
        /// frame; the Flip action passes the back axis and 180.
        /// </summary>
        internal void RotateObject(Vector3 axis, float angle)
        {
            if (!CanUseMouse() || !ValidLock())
                return;
            StopRotationInput();
            // When orientation control was off, the current pose is latched first so the nudge
            // starts from where the object is, not from an old target.
            if (!holdOrientation || antiRollStrength <= 0f)
                attitude.Latch(muzzle, targetAnchor, target);
            Quaternion desired = attitude.Desired(muzzle, vessel, target, targetAnchor,
                carrierPhysics.Center, targetPhysics.Center);
            // The ground clearance helper may alter the desired orientation before it is nudged.
            desired = groundClearance.Orientation(targetAnchor, desired);
            attitude.Nudge(muzzle, desired, axis, angle);
            groundClearance.RequestRotation();
            EnableOrientation();
        }

        /// <summary>
        /// Turns control on and sets previousOrientation too, so TickPhysics does not treat it as
        /// newly enabled and re-latch over the heading just chosen; an anti-roll strength of 0 is
        /// raised back to the 200 default.
        /// </summary>
        void EnableOrientation()
        {
            holdOrientation = previousOrientation = true;
            if (antiRollStrength <= 0f) antiRollStrength = 200f;
            orientationController.Reset();
            hint = attitude.Status;
        }

        internal void SetRotationInput(Vector2 input)
        {
            // Input with squared length under .001, about .03 of full stick, counts as released
            // and ends the manual turn.
            if (!ControlsReady || !HasTarget || input.sqrMagnitude < .001f)
            {
                StopRotationInput();
                return;
            }
            // On the first frame of input, the current pose becomes the base that TickPhysics then
            // advances with Nudge.
            if (!manualRotation)
            {
                attitude.Latch(muzzle, targetAnchor, target);
                groundClearance.Turn(targetAnchor.transform.rotation);
                EnableOrientation();
                manualRotation = true;
            }
            // Diagonal input is clamped to length 1 so it turns no faster than a single axis.
            rotationInput = Vector2.ClampMagnitude(input, 1f);
        }

        /// <summary>
        /// Input is always zeroed. The latch, brake and controller reset run only when a manual
        /// turn was in progress and the lock is still valid, so the object holds the angle it
        /// reached.
        /// </summary>
        void StopRotationInput()
        {
            rotationInput = Vector2.zero;
            if (!manualRotation)
                return;
            manualRotation = false;
            if (!ValidLock())
                return;
            attitude.Latch(muzzle, targetAnchor, target);
            groundClearance.Turn(targetAnchor.transform.rotation);
            attitude.Brake();
            orientationController.Reset();
        }

        bool RefreshExtraction(bool force)
        {
            // Scan errors are contained here: extraction stops, the error is logged, and the false
            // result makes callers skip Toggle or Tick for this call.
            try { extraction.Refresh(target, vessel, extractionResource, force); extractionResource = extraction.SelectedName; return true; }
            catch (Exception e) { extraction.Stop("Resource scan error - see KSP.log"); Debug.LogError("[KTB 0.95] Resource scan: " + e); return false; }
        }

        /// <summary>
        /// Called every physics step with whether orientation control is on. Only a switch from SAS
        /// on to off is recorded, and when control is off any recorded debt is repaid; steady with
        /// SAS already off does nothing.
        /// </summary>
        void SetTargetSas(bool steady)
        {
            if (steady && target.ActionGroups[KSPActionGroup.SAS])
            {
                restoreTargetSas = true;
                RememberSasRestore(targetId);
                target.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
            }
            else if (!steady)
                RestoreTargetSas();
        }

        void RestoreTargetSas()
        {
            // The flag is cleared before any check, so each recorded switch-off is repaid at most
            // once through this path; the persisted id list carries anything still owed.
            bool restore = restoreTargetSas;
            restoreTargetSas = false;
            if (!restore)
                return;
            if (target != null && target.id == targetId && !target.loaded)
                return; // kept in sasRestoreVessels: RecoverSavedSas turns it back on once loaded
            // The target is gone, replaced, or its captured part moved to another vessel, so there
            // is no longer a known vessel to restore.
            if (target == null || target.id != targetId || targetAnchor == null || targetAnchor.vessel != target)
            {
                ForgetSasRestore(targetId);
                return;
            }
            Vessel controller = part != null ? part.vessel : null;
            // SAS is never switched back on for this part's own vessel, for example once the
            // object has become part of it.
            if (target == controller)
            {
                ForgetSasRestore(targetId);
                return;
            }
            try
            {
                target.ActionGroups.SetGroup(KSPActionGroup.SAS, true);
                ForgetSasRestore(targetId);
            }
            catch (Exception exception)
            {
                // On failure the id stays in sasRestoreVessels, so RecoverSavedSas retries later.
                Debug.LogWarning("[KTB 0.95] Could not restore target SAS: " + exception.Message);
            }
        }

        void RememberSasRestore(Guid vesselId)
        {
            // Adds the id only if it is missing, so the list has at most one entry per vessel and
            // ForgetSasRestore's single removal clears it.
            string wanted = vesselId.ToString();
            if (string.IsNullOrEmpty(sasRestoreVessels))
                sasRestoreVessels = wanted;
            else if (Array.IndexOf(sasRestoreVessels.Split(','), wanted) < 0)
                sasRestoreVessels = sasRestoreVessels + "," + wanted;
        }

        void ForgetSasRestore(Guid id)
        {
            if (string.IsNullOrEmpty(sasRestoreVessels))
                return;
            // List.Remove drops the first match; after the last entry goes, Join of an empty array
            // leaves an empty string.
            List<string> values = new List<string>(sasRestoreVessels.Split(','));
            values.Remove(id.ToString());
            sasRestoreVessels = string.Join(",", values.ToArray());
        }

        void RecoverSavedSas()
        {
            // Runs from LateUpdate on every beam, throttled to one pass per .5 s of unscaled time,
            // so it still works while the game is paused or warped.
            if (string.IsNullOrEmpty(sasRestoreVessels) || Time.unscaledTime < nextSasRecovery)
                return;
            nextSasRecovery = Time.unscaledTime + .5f;
            List<string> remaining = new List<string>();
            foreach (string value in sasRestoreVessels.Split(','))
            {
                Guid id;
                // Entries that do not parse are dropped, because only entries added to remaining
                // are written back.
                if (!Guid.TryParse(value, out id))
                    continue;
                ModuleTractorBeam owner;
                // A beam still holding that vessel with orientation control on takes over the debt
                // in its own list. The entry stays here only when that beam is this one.
                if (TryLiveOwner(id, out owner) && owner.holdOrientation && owner.antiRollStrength > 0f)
                {
                    owner.restoreTargetSas = true;
                    owner.RememberSasRestore(id);
                    if (owner == this)
                        remaining.Add(value);
                    continue;
                }
                Vessel recipient = null;
                foreach (Vessel candidate in FlightGlobals.Vessels)
                {
                    if (candidate != null && candidate.id == id) { recipient = candidate; break; }
                }
                // An entry naming this part's own vessel is dropped without turning SAS on.
                if (recipient == vessel)
                    continue;
                // An entry is kept until its vessel is found loaded and unpacked, so SAS is
                // switched on only when the vessel can take the change.
                if (recipient == null || !recipient.loaded || recipient.packed)
                {
                    remaining.Add(value);
                    continue;
                }
                try { recipient.ActionGroups.SetGroup(KSPActionGroup.SAS, true); }
                catch (Exception e)
                {
                    remaining.Add(value);
                    Debug.LogWarning("[KTB 0.95] SAS recovery: " + e.Message);
                }
            }
            sasRestoreVessels = string.Join(",", remaining.ToArray());
        }

        [KSPAction("Activate / capture")]
        public void ActionAim(KSPActionParam param)
        {
            // While aiming, the action only flags a capture; ProcessInput then captures the
            // current candidate or reports a miss and ends aiming.
            if (aiming)
            {
                captureAction = true;
                return;
            }
            ToggleAim();
        }

        [KSPAction("Move")]
        public void ActionPosition(KSPActionParam param) { MoveTarget(); }

        [KSPAction("Distance -1 m")]
        public void ActionPull(KSPActionParam param) { StepCloser(); }

        [KSPAction("Distance +1 m")]
        public void ActionPush(KSPActionParam param) { StepFarther(); }

        [KSPAction("Lock on / off")]
        public void ActionTow(KSPActionParam param) { SetTow(!towMode); }

        [KSPAction("Hold")]
        public void ActionHold(KSPActionParam param) { HoldTarget(); }

        [KSPAction("Release")]
        public void ActionRelease(KSPActionParam param) { ReleaseTarget(); }

        [KSPAction("Open controls")]
        public void ActionPanel(KSPActionParam param) { OpenControls(); }

        [KSPAction("Extract on / off")]
        public void ActionExtract(KSPActionParam param) { ToggleExtraction(); }

        [KSPAction("Match ship orientation")]
        public void ActionMatchShip(KSPActionParam param) { SetHeading(BeamHeading.MatchShip); }

        [KSPAction("Flip object 180 deg")]
        public void ActionFlip(KSPActionParam param) { RotateObject(Vector3.back, 180f); }

        [KSPAction("Hold object angle")]
        public void ActionHoldAngle(KSPActionParam param) { SetHeading(BeamHeading.Hold); }

        [KSPAction("Move object in front")]
        public void ActionFront(KSPActionParam param) { MoveInFront(); }

        internal void SetDistance(float value)
        {
            // Ignored with no hold, under a rails lock or rails warp, or for a non-finite value;
            // otherwise clamped to the current range.
            if (!HasTarget || RailsLocked || BeamTime.RailsWarp || !TractorMath.Finite(value))
                return;
            ApplyDistance(Mathf.Clamp(value, minimumDistance, maximumDistance));
        }

        void StepDistance(float step)
        {
            if (!HasTarget || RailsLocked || BeamTime.RailsWarp || !TractorMath.Finite(step))
                return;
            // The step is limited to ±1 m, and the result is clamped to 0..maximum rather than the
            // minimum, so stepping can go below minimumDistance. From 4 m with a minimum of 3.75,
            // one step in gives 3 m and CloseApproach.
            ApplyDistance(Mathf.Clamp(holdDistance + Mathf.Clamp(step, -1f, 1f), 0f, maximumDistance));
        }

        void ApplyDistance(float value)
        {
            // A command shorter than .0001 m keeps the previous direction instead of normalizing a
            // near-zero vector.
            if (commandLocal.sqrMagnitude > .00000001f) distanceDirection = commandLocal.normalized;
            holdDistance = value;
            commandLocal = distanceDirection * holdDistance;
            SyncDistanceSlider();
        }

        void SyncDistanceSlider()
        {
            // lastSliderDistance is set with the slider so that TickPhysics does not mistake this
            // write for a user edit; the slider is clamped to range even when holdDistance is not.
            distanceSlider = lastSliderDistance = Mathf.Clamp(holdDistance, minimumDistance, maximumDistance);
        }

        internal void SetTow(bool enabled)
        {
            if (!HasTarget) { towMode = false; return; }
            // During warp the lock is forced on, so the request is refused with a notice.
            if (AutoTow) { Notice("Lock stays on during time warp."); return; }
            towMode = enabled;
            ApplyTowChange();
        }

        void ApplyTowChange()
        {
            // Acts only on a change of towMode, on a valid hold not under warp lock; previousTow
            // is updated at the end.
            if (towMode == previousTow || !HasTarget || AutoTow || !ValidLock()) return;
            StopMouseMotion();
            ResetGesture();
            frontMove = false;
            // Goal and set point are re-based on the object's current center, so switching modes
            // leaves the object where it is. The maximum grows if the object is farther than it.
            if (targetPhysics.Sample(target))
            {
                commandLocal = muzzle.InverseTransformDirection(targetPhysics.Center - muzzle.position);
                if (commandLocal.sqrMagnitude > .00000001f) distanceDirection = commandLocal.normalized;
                referenceLocal = commandLocal;
                holdDistance = commandLocal.magnitude;
                maximumDistance = Mathf.Max(maximumDistance, holdDistance);
                SyncDistanceSlider();
                attitude.Latch(muzzle, targetAnchor, target);
            }
            previousTow = towMode;
            orientationController.Reset();
            hint = towMode ? "Position locked - Move and distance still work" : "Tractor mode";
            UpdateMenu();
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            savedHold = BeamHoldState.Read(node);
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // Old hold nodes are removed first so repeated saves do not pile them up; with no hold
            // nothing is written.
            foreach (ConfigNode child in node.GetNodes("KTB_HOLD"))
                node.RemoveNode(child);
            if (!HasTarget || vessel == null) return;
            BeamHoldState state = new BeamHoldState
            {
                Carrier = holdCarrier,
                Target = targetId,
                Anchor = anchorId,
                Name = targetName,
                Command = commandLocal,
                Surface = surfaceLocal,
                Minimum = minimumDistance,
                Maximum = maximumDistance,
                Tow = towMode,
                RestoreSas = restoreTargetSas,
                ManualPlacement = groundClearance.ManualPlacement
            };
            attitude.Save(state);
            // A rails hold that was restored but not yet resumed is written back as loaded, so its
            // rails data is not lost when the game saves before ResolveHold runs.
            if (savedRails != null)
            {
                state.Rails = true;
                state.RailsShared = savedRails.RailsShared;
                state.RailsOffset = savedRails.RailsOffset;
                state.RailsRotation = savedRails.RailsRotation;
            }
            else
                railsLock.Save(state);
            state.Write(node);
        }

        void RestoreHold()
        {
            // A saved hold is used only by the vessel that made it and only if its reservation has
            // not been revoked; otherwise it is discarded.
            if (savedHold == null || vessel == null || savedHold.Carrier != vessel.id)
            {
                savedHold = null;
                return;
            }
            if (BeamReservations.Revoked(savedHold.Carrier, part.flightID, savedHold.Target))
            {
                savedHold = null;
                return;
            }
            holdCarrier = savedHold.Carrier;
            targetId = savedHold.Target;
            anchorId = savedHold.Anchor;
            targetName = savedHold.Name ?? "Object";
            commandLocal = referenceLocal = savedHold.Command;
            surfaceLocal = savedHold.Surface;
            holdDistance = commandLocal.magnitude;
            // A saved command of 1 mm or less would give no usable direction, so the emitter's up
            // axis is used.
            distanceDirection = holdDistance > .001f ? commandLocal.normalized : Vector3.up;
            minimumDistance = savedHold.Minimum;
            maximumDistance = savedHold.Maximum;
            towMode = previousTow = savedHold.Tow;
            restoreTargetSas = savedHold.RestoreSas;
            groundClearance.ManualPlacement = savedHold.ManualPlacement;
            if (restoreTargetSas) RememberSasRestore(targetId);
            attitude.Restore(savedHold);
            savedRails = savedHold.Rails ? savedHold : null;
            savedHold = null;
            SyncDistanceSlider();
            // The module stays suspended with target and anchor unresolved; ResolveHold finds them
            // by id once the object loads.
            locks[targetId] = this;
            suspended = true;
            hint = beamStatus = "Waiting for object to load";
        }

        void OnVesselDestroyed(Vessel destroyed)
        {
            // Any vessel destroy event for the held id ends the hold.
            if (destroyed != null && destroyed.id == targetId)
                Release("Object destroyed or joined another vessel");
        }

        bool ResolveHold()
        {
            // Checks run in order and most failures return false: missing physics or target
            // suspends the hold, while a revoked claim, carrier change, vessel or body change,
            // missing part, or a rival owner releases it. Only a hold ready for forces returns
            // true.
            if (!HasTarget) return false;
            if (!FlightGlobals.ready) { SuspendHold("Waiting for physics"); return false; }
            if (BeamReservations.Revoked(holdCarrier, part.flightID, targetId))
            {
                Release("Previous hold was released");
                return false;
            }
            if (vessel.id != holdCarrier) { Release("Carrier changed vessel"); return false; }
            // A loaded target whose captured part now belongs to another vessel means docking or
            // separation changed it, so the hold ends.
            if (target != null && target.loaded && targetAnchor != null && targetAnchor.vessel != target)
            {
                Release("Object changed vessel");
                return false;
            }
            if (target == null) target = FlightGlobals.FindVessel(targetId);
            // A missing target suspends the hold; after 15 s of unscaled time with it still
            // missing, the hold is released.
            if (target == null)
            {
                SuspendHold("Waiting for object to load");
                if (FlightGlobals.ready)
                {
                    if (missingTargetSince < 0f) missingTargetSince = Time.unscaledTime;
                    if (Time.unscaledTime - missingTargetSince > 15f) Release("Object no longer exists");
                }
                return false;
            }
            missingTargetSince = -1f;
            // A pending rails hold is handed to the rails lock once, as soon as the target exists.
            if (savedRails != null)
            {
                railsLock.Restore(vessel, target, savedRails);
                savedRails = null;
            }
            // A target on another body is only allowed while the rails lock is active.
            if (target == vessel || target.id != targetId || (target.mainBody != vessel.mainBody && !railsLock.Active))
            {
                Release("Object changed vessel or body");
                return false;
            }
            // The captured part is found again by flightID after the target loads.
            if (targetAnchor == null && target.loaded)
                foreach (Part part in target.Parts)
                    if (part != null && part.flightID == anchorId)
                    {
                        targetAnchor = part;
                        break;
                    }
            // Rails warp needs the rails lock; if it cannot begin, the hold is released with the
            // lock's reason.
            if (BeamTime.RailsWarp)
            {
                if (!railsLock.Active && !railsLock.Begin())
                {
                    Release(railsLock.Failure ?? "Warp lock unavailable");
                    return false;
                }
                SuspendHold("Lock / time warp");
                return false;
            }
            if (!BeamTime.Simulating(vessel) || !BeamTime.Simulating(target))
            {
                SuspendHold(BeamTime.RailsWarp ? "Paused during rails warp" : "Waiting for physics");
                return false;
            }
            // Checked only after both vessels simulate, so a target that is not yet loaded waits
            // instead of being released.
            if (targetAnchor == null) { Release("Captured part is no longer on the object"); return false; }
            ModuleTractorBeam owner;
            // When another beam has the live claim by TryLiveOwner's ordering, this beam lets go.
            if (TryLiveOwner(targetId, out owner) && owner != this)
            {
                Release("Object is held by another beam");
                return false;
            }
            locks[targetId] = this;
            // After leaving a rails lock, forces wait until the lock hands physics back.
            if (railsLock.Active && !ResumeRailsPhysics()) { SuspendHold("Waiting for physics"); return false; }
            return true;
        }
        void SuspendHold(string reason)
        {
            // Teardown happens only on entering suspension; later calls just update the reason
            // shown.
            if (!suspended)
            {
                CancelInput();
                extraction.Stop("Paused while physics is unavailable");
                orientationController.Reset();
                groundClearance.Reset(false);
                handoff.Begin();
                suspended = true;
            }
            hint = beamStatus = reason;
        }

        void MatchTargetVelocity()
        {
            // Sets the target's velocity to that of the ship point it occupies: carrier velocity
            // plus ω × r, where r runs from the carrier's center to the target's. With ω = (0, .1,
            // 0) rad/s and r = (10, 0, 0) the spin term is (0, 0, -1), adding 1 m/s.
            Vector3 velocity = carrierPhysics.Velocity
                + Vector3.Cross(carrierPhysics.AngularVelocity, targetPhysics.Center - carrierPhysics.Center)
                - targetPhysics.Velocity;
            if (!TractorMath.Finite(velocity)) return;
            target.ChangeWorldVelocity(velocity);
            // The target is sampled again so later steps see the changed velocity.
            targetPhysics.Sample(target);
        }

        internal Vector3d WarpOffset(int depth) { return railsLock.FormationOffset(depth); }

        /// <summary>
        /// Without a rails lock there is nothing to resume. Otherwise both vessels must simulate
        /// and the lock must restore physics within maximumDistance; then all offsets are re-based
        /// on the object's current position and the hold resumes unsuspended.
        /// </summary>
        bool ResumeRailsPhysics()
        {
            if (!railsLock.Active) return true;
            if (BeamTime.RailsWarp || muzzle == null || targetAnchor == null || targetAnchor.vessel != target
                || !BeamTime.Simulating(vessel) || !BeamTime.Simulating(target)) return false;
            collisionShield.Refresh(vessel, target, true);
            if (!railsLock.RestorePhysics(carrierPhysics, targetPhysics, maximumDistance)) return false;

            commandLocal = referenceLocal = muzzle.InverseTransformDirection(targetPhysics.Center - muzzle.position);
            holdDistance = actualDistance = commandLocal.magnitude;
            if (holdDistance > .001f) distanceDirection = commandLocal.normalized;
            maximumDistance = Mathf.Max(maximumDistance, holdDistance);
            SyncDistanceSlider();
            requestedMove = smoothedMove = Vector3.zero;
            frontMove = false;
            warpTow = BeamTime.PhysicsWarp;
            previousTow = towMode;
            orientationController.Reset();
            previousOrientation = holdOrientation && antiRollStrength > 0f;
            groundClearance.Reset(false);
            handoff.Begin();
            suspended = false;
            railsLock.Remember(vessel, target, carrierPhysics.Center, targetPhysics.Center);
            InvalidateVisualFrame();
            RefreshExtraction(true);
            hint = towMode || warpTow ? "Position locked" : "Holding";
            UpdateMenu();
            return true;
        }

        internal void UpdateRailsLock()
        {
            if (!HasTarget) return;
            // An emitter that is disabled or inactive on a loaded, unpacked vessel releases its
            // hold.
            if (vessel != null && vessel.loaded && !vessel.packed && (!enabled || !part.gameObject.activeInHierarchy))
            {
                Release("Emitter disabled");
                return;
            }
            try
            {
                // Called from outside the physics step. ResolveHold may first start the rails
                // lock, the lock is synchronized, and ResolveHold runs again to leave it once
                // rails warp is over.
                if ((BeamTime.RailsWarp || savedRails != null) && !railsLock.Active)
                    ResolveHold();
                if (railsLock.Active && !railsLock.Synchronize())
                    Release(railsLock.Failure ?? "Warp lock ended");
                if (railsLock.Active && !BeamTime.RailsWarp)
                    ResolveHold();
            }
            catch (Exception exception)
            {
                Debug.LogError("[KTB 0.95] Warp lock: " + exception);
                Release("Warp lock ended - see KSP.log");
            }
        }

        internal void Packing(Vessel packed)
        {
            // Only the first packing of the carrier or target during an unlocked hold is handled.
            // The formation and the visual contact are recorded so both stay tied to the object
            // while it is on rails.
            if (!HasTarget || railsLock.Active || target == null || (packed != vessel && packed != target))
                return;
            if (carrierPhysics.Sample(vessel) && targetPhysics.Sample(target))
            {
                railsLock.Remember(vessel, target, carrierPhysics.Center, targetPhysics.Center);
                Vector3 center;
                Vector3 contact = SurfacePoint(out center);
                visualContactLocal = targetAnchor.transform.InverseTransformPoint(contact);
                visualCenterLocal = targetAnchor.transform.InverseTransformPoint(center);
                visualContactValid = true;
            }
        }

        internal void PhysicsChanged(Vessel changed)
        {
            if (changed == vessel || changed == target)
            {
                groundClearance.Reset(false);
                aimAssist.Reset();
                InvalidateVisualFrame();
                BeamReservations.Invalidate();
                // The collision shield is refreshed only when both vessels are loaded and
                // unpacked.
                if (HasTarget && vessel != null && target != null && vessel.loaded && target.loaded
                    && !vessel.packed && !target.packed)
                    collisionShield.Refresh(vessel, target, true);
            }
        }

        internal void BeginPhysicsHandoff()
        {
            InvalidateVisualFrame();
            aimAssist.Reset();
            // Without a hold only input is cancelled; with one, the hold is suspended and the
            // handoff restarted.
            if (!HasTarget) { CancelInput(); return; }
            handoff.Begin();
            SuspendHold("Waiting for physics");
            groundClearance.Reset(false);
            if (vessel != null && target != null && vessel.loaded && target.loaded
                && !vessel.packed && !target.packed)
                collisionShield.Refresh(vessel, target, true);
        }

        void UpdateWarpTow()
        {
            // On a change of physics warp, the goal is re-based on the object's current offset, so
            // the forced lock holds the object where it is.
            bool active = BeamTime.PhysicsWarp;
            if (active == warpTow) return;
            warpTow = active;
            CancelInput();
            frontMove = false;
            commandLocal = referenceLocal = muzzle.InverseTransformDirection(targetPhysics.Center - muzzle.position);
            holdDistance = commandLocal.magnitude;
            if (holdDistance > .001f) distanceDirection = commandLocal.normalized;
            maximumDistance = Mathf.Max(maximumDistance, holdDistance);
            SyncDistanceSlider();
            previousTow = towMode;
            orientationController.Reset();
            hint = active ? "Lock active during physics warp" : (towMode ? "Position locked" : "Tractor mode");
            UpdateMenu();
        }

        public void FixedUpdate()
        {
            // Nothing runs outside flight or without a hold; a missing flight state suspends the
            // hold.
            if (!HighLogic.LoadedSceneIsFlight || part == null || vessel == null || muzzle == null) return;
            if (!HasTarget)
                return;
            if (!FlightGlobals.ready) { SuspendHold("Waiting for physics"); return; }
            // Any exception in the physics step releases the hold instead of applying forces from
            // a broken state.
            try { TickPhysics(); }
            catch (Exception e)
            {
                Debug.LogError("[KTB 0.95] Physics: " + e);
                Release("Controller error - see KSP.log");
            }
        }

        void TickPhysics()
        {
            if (!ResolveHold()) return;
            // Settings are clamped every step because the sliders can change them at any time.
            ValidateSettings();
            if (!targetPhysics.Sample(target) || !carrierPhysics.Sample(vessel))
            {
                SuspendHold("Waiting for physics");
                return;
            }
            // Pulling an object joined to the ship would only push the ship against itself, so the
            // hold ends.
            if (targetPhysics.SharesBodiesWith(carrierPhysics))
            {
                Release("Object shares a physics body with the ship");
                return;
            }
            // Under the rails lock the lock moves the object, and no forces are applied here.
            if (railsLock.Active) return;
            railsLock.Remember(vessel, target, carrierPhysics.Center, targetPhysics.Center);
            float dt = BeamTime.Step;
            // Steps outside 0..0.25 s suspend the hold instead of driving it with a huge step.
            if (!TractorMath.Finite(dt) || dt <= 0f || dt > .25f)
            {
                SuspendHold("Physics step too large - reduce warp");
                return;
            }
            // During the handoff wait only the collision shield is refreshed.
            if (handoff.Wait(dt))
            {
                collisionShield.Refresh(vessel, target, true);
                return;
            }
            // On resume, an object more than 80 m beyond the maximum is released. Otherwise the
            // set point starts at the object's current offset, and the unchanged goal pulls it
            // back at moveSpeed.
            if (suspended)
            {
                actualDistance = Vector3.Distance(muzzle.position, targetPhysics.Center);
                if (actualDistance > maximumDistance + 80f)
                {
                    Release("Object drifted beyond beam range while physics was paused");
                    return;
                }
                referenceLocal = muzzle.InverseTransformDirection(targetPhysics.Center - muzzle.position);
                collisionShield.Refresh(vessel, target, true);
                orientationController.Reset();
                previousOrientation = holdOrientation && antiRollStrength > 0f;
                suspended = false;
                RefreshExtraction(true);
                UpdateMenu();
            }
            collisionShield.Refresh(vessel, target, false);
            UpdateWarpTow();
            ApplyTowChange();

            // Charge per step is (.5 + strength * .025) * dt; at strength 400 and dt .02 that is
            // .21. Getting less than 98% of it releases the hold.
            double charge = (.5 + strength * .025) * dt;
            if (part.RequestResource("ElectricCharge", charge) < charge * .98)
            {
                Release("Out of ElectricCharge");
                return;
            }
            // A non-finite slider is reset; one that differs from the value last written is
            // treated as a user edit.
            if (!TractorMath.Finite(distanceSlider)) SyncDistanceSlider();
            else if (Mathf.Abs(distanceSlider - lastSliderDistance) > .0001f) SetDistance(distanceSlider);
            AdvanceMovement(dt);
            Vector3 previousReference = referenceLocal;
            // In a close approach the set point moves inward at no more than 1 m/s while it is
            // still beyond holdDistance.
            float travelSpeed = CloseApproach && referenceLocal.magnitude > holdDistance + .0001f
                ? Mathf.Min(moveSpeed, 1f)
                : moveSpeed;
            referenceLocal = frontMove
                ? TractorMath.MoveAround(referenceLocal, commandLocal, travelSpeed * dt)
                : Vector3.MoveTowards(referenceLocal, commandLocal, travelSpeed * dt);
            // Arrival within 1 cm ends the Move in front path.
            if ((referenceLocal - commandLocal).sqrMagnitude < .0001f) frontMove = false;
            Vector3 referenceVelocity = muzzle.TransformDirection((referenceLocal - previousReference) / dt);
            // In lock mode the object is placed at the previous set point and the set point's
            // velocity carries it forward, so placement lags one step behind the reference.
            Vector3 command = muzzle.position + muzzle.TransformDirection(TowActive ? previousReference : referenceLocal);
            // Target velocity to aim for: the carrier's velocity at the command point, from its
            // linear and angular motion, plus the set point's own motion.
            Vector3 reference = carrierPhysics.Velocity + Vector3.Cross(carrierPhysics.AngularVelocity,
                command - carrierPhysics.Center) + referenceVelocity;

            // True only while a drag is steering the object: left button only, not over the panel,
            // and with some requested or smoothed motion left.
            bool manualMoving = moving && dragging && !dragSuspended
                && Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetMouseButton(2)
                && !BeamPanel.BlocksPointer() && (requestedMove.sqrMagnitude > .0001f || smoothedMove.sqrMagnitude > .0001f);
            groundClearance.Adjust(target, targetPhysics, ref command, ref reference,
                referenceVelocity, dt, TowActive, landingHud, manualMoving);
            // When the ground helper reports touchdown or a lift, goal and set point are re-based
            // on the adjusted command. The part of the requested step not yet covered is kept, and
            // a lift also restarts the handoff and re-latches a Hold heading.
            if (groundClearance.Touchdown || groundClearance.Lifted)
            {
                Vector3 placementStep = muzzle.TransformDirection(commandLocal - previousReference)
                    - groundClearance.PlacementStep;
                placementStep = muzzle.InverseTransformDirection(
                    groundClearance.Remaining(placementStep));
                referenceLocal = muzzle.InverseTransformDirection(command - muzzle.position);
                commandLocal = referenceLocal + placementStep;
                holdDistance = commandLocal.magnitude;
                if (holdDistance > .001f) distanceDirection = commandLocal.normalized;
                maximumDistance = Mathf.Max(maximumDistance, holdDistance);
                SyncDistanceSlider();
                if (groundClearance.Lifted)
                {
                    handoff.Begin();
                    orientationController.Reset();
                    if (attitude.Heading == BeamHeading.Hold)
                        attitude.Latch(muzzle, targetAnchor, target);
                }
            }
            groundClearance.RefreshContactState(target);
            Vector3 error = command - targetPhysics.Center;
            actualDistance = Vector3.Distance(muzzle.position, targetPhysics.Center);
            // In lock mode the object is placed directly, so the range escape check applies only
            // to pulling.
            if (!TowActive && actualDistance > maximumDistance + 80f)
            {
                Release("Object escaped beam range");
                return;
            }

            // The ship's acceleration is ignored during recovery and touchdown so it does not push
            // the object.
            Vector3 shipAcceleration = handoff.Recovering || groundClearance.Touchdown
                ? Vector3.zero
                : (Vector3)vessel.acceleration;
            Vector3 cancelGravity = shipAcceleration - (Vector3)target.graviticAcceleration;
            // Any non-finite term ends the hold instead of feeding NaN into the physics.
            if (!TractorMath.Finite(error) || !TractorMath.Finite(reference) || !TractorMath.Finite(cancelGravity))
            {
                Release("Invalid physics state");
                return;
            }

            Vector3 externalTorque = Vector3.zero;
            Vector3 angularBrake = Vector3.zero;
            bool controlOrientation = holdOrientation && antiRollStrength > 0f;
            // Runs every step so SAS is switched off or owed back as orientation control is turned
            // on or off.
            SetTargetSas(controlOrientation);
            if (controlOrientation)
            {
                // On the step control turns on, the current pose is latched so the object is not
                // swung to an old target.
                if (!previousOrientation)
                {
                    attitude.Latch(muzzle, targetAnchor, target);
                    orientationController.Reset();
                }
                Quaternion desired = attitude.Desired(muzzle, vessel, target, targetAnchor,
                    carrierPhysics.Center, targetPhysics.Center);
                desired = groundClearance.Orientation(targetAnchor, desired);
                // Manual turns must not jump from joystick angle to angle.
                // Advance the reference along the grabbed axis first, then
                // feed the new reference into the normal body controller.
                if (manualRotation)
                {
                    // The base is first moved from the current rotation toward the goal by at most
                    // clamp(turnSpeed * .15, 5, 25) degrees. It is then nudged by turnSpeed *
                    // |input| * dt degrees about an axis built from the stick: 120 deg/s at full
                    // input and dt .02 gives 2.4 degrees per step.
                    Quaternion gradual = Quaternion.RotateTowards(targetAnchor.transform.rotation,
                        desired, Mathf.Clamp(turnSpeed * .15f, 5f, 25f));
                    Vector3 axis = Vector3.left * rotationInput.y + Vector3.back * rotationInput.x;
                    attitude.Nudge(muzzle, gradual, axis.normalized, turnSpeed * rotationInput.magnitude * dt);
                    desired = attitude.Desired(muzzle, vessel, target, targetAnchor, carrierPhysics.Center, targetPhysics.Center);
                    groundClearance.Turn(desired);
                }
                Quaternion delta = desired * Quaternion.Inverse(targetAnchor.transform.rotation);
                // For Hold and Match ship, spin is measured relative to the carrier, so the object
                // turns with the ship instead of being braked in world space.
                angularBrake = attitude.Heading == BeamHeading.Hold || attitude.Heading == BeamHeading.MatchShip
                    ? carrierPhysics.AngularVelocity
                    : Vector3.zero;
                Vector3 relativeAngularVelocity = targetPhysics.AngularVelocity - angularBrake;
                bool turning = attitude.Turning;
                // A preset turn uses the rate-limited Turn controller; holding uses Step with the
                // negated relative spin as damping.
                externalTorque = turning
                    ? orientationController.Turn(delta, relativeAngularVelocity, antiRollStrength, turnSpeed, dt)
                    : orientationController.Step(delta, -relativeAngularVelocity, antiRollStrength, dt);
                attitude.Settled(orientationController.ErrorDegrees, relativeAngularVelocity.magnitude);
                // The controller is reset once a turn settles, so Step starts clean.
                if (turning && !attitude.Turning) orientationController.Reset();
                if (turning) angularBrake = targetPhysics.AngularVelocity;
                // On touchdown there is no angular brake and torque is capped at 1.5.
                if (groundClearance.Touchdown)
                {
                    angularBrake = Vector3.zero;
                    externalTorque = Vector3.ClampMagnitude(externalTorque, 1.5f);
                }
            }
            else orientationController.Reset();
            previousOrientation = controlOrientation;

            // Rotation limit is 150 * max(.01, antiRollStrength * .01): 300 at 200%, and at most 3
            // on touchdown.
            float rotationLimit = 150f * Mathf.Max(.01f, antiRollStrength * .01f);
            if (groundClearance.Touchdown) rotationLimit = Mathf.Min(rotationLimit, 3f);
            externalTorque *= handoff.Blend;
            // Lock mode moves the object by the error and sets its velocity. SyncTransforms makes
            // colliders match the move before the center is shifted, and only gravity and ship
            // acceleration are applied as force.
            if (TowActive && !handoff.Recovering && !groundClearance.Landing)
            {
                target.Translate(error);
                Physics.SyncTransforms();
                targetPhysics.ShiftCenter(error);
                target.ChangeWorldVelocity(reference - targetPhysics.Velocity);
                Vector3 towCorrection = groundClearance.ConstrainAcceleration(
                    Vector3.ClampMagnitude(cancelGravity, 10000f));
                targetPhysics.Accelerate(towCorrection, externalTorque, angularBrake, rotationLimit);
                lastLoad = 0f;
            }
            else
            {
                // Pull limit is min(clamp(strength * 2 / 3, 5, 400), strength * 1000 / mass); at
                // strength 400 a mass of 2000 gives min(266.7, 200) = 200. The mass floor of .001
                // avoids division by zero.
                float limit = Mathf.Min(Mathf.Clamp(strength * 2f / 3f, 5f, 400f), strength * 1000f / Mathf.Max(targetPhysics.Mass, .001f));
                Vector3 correction = TractorMath.Acceleration(error, targetPhysics.Velocity, reference,
                    Vector3.ClampMagnitude(shipAcceleration, 800f), moveSpeed, limit) - (Vector3)target.graviticAcceleration;
                // During recovery, the force blends from pure gravity cancel to the full
                // correction as handoff.Blend rises.
                if (handoff.Recovering) correction = Vector3.Lerp(-(Vector3)target.graviticAcceleration, correction, handoff.Blend);
                correction = groundClearance.ConstrainAcceleration(correction);
                targetPhysics.Accelerate(correction, externalTorque, angularBrake, rotationLimit);
                // Load counts only the correction beyond gravity cancel, as a 0..1 share of the
                // limit.
                lastLoad = Mathf.Clamp01((correction + (Vector3)target.graviticAcceleration).magnitude
                    / Mathf.Max(.001f, limit));
            }
            // A rotation scale below .999 shows full rotation load.
            RotationLoad = targetPhysics.RotationScale < .999f ? 1f : orientationController.Load;
            lastError = error.magnitude;
            bool previousExtraction = extraction.Active;
            try { if (RefreshExtraction(false)) extraction.Tick(part, extractionRate, dt); }
            catch (Exception e) { extraction.Stop("Extraction error - see KSP.log"); Debug.LogError("[KTB 0.95] Extraction: " + e); }
            if (previousExtraction != extraction.Active) UpdateMenu();
            // Readouts refresh at most every .15 s of real time to limit string building.
            if (Time.realtimeSinceStartup - lastTelemetry > .15f)
            {
                distanceReadout = actualDistance.ToString("F1") + " m";
                loadReadout = TowActive ? "Position locked" : (lastLoad * 100f).ToString("F0") + "%";
                UpdateStatus();
                lastTelemetry = Time.realtimeSinceStartup;
            }
        }

        public void LateUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || muzzle == null || vessel == null) return;
            try
            {
                // The hold is resolved each frame as well, so menu and state follow load changes
                // between physics steps.
                if (HasTarget) ResolveHold();
                RecoverSavedSas();
                // Input runs only for the beam selected in the panel on the active vessel; other
                // beams drop any aim or move.
                if (!CanUseMouse() || !BeamPanel.IsSelected(this))
                {
                    if (aiming || moving) CancelInput();
                    return;
                }
                ProcessInput();
            }
            catch (Exception e) { Debug.LogError("[KTB 0.95] Input: " + e); Release("Input error - see KSP.log"); }
        }

        internal void RenderVisuals(Camera cam)
        {
            // Drawing is skipped during the 5 s back-off after an error.
            if (visuals == null || muzzle == null || vessel == null || Time.unscaledTime < visualRetryAt) return;
            // With no aim and no hold, only a fading beam from an earlier hold or aim can be
            // drawn.
            if (!aiming && !HasTarget && !MapView.MapIsEnabled && cam != null)
            {
                RenderRetiring(cam);
                return;
            }
            // A rails-locked object on the same body counts as attached, so it is drawn even while
            // the hold is suspended.
            bool attached = RailsLocked && target != null && targetAnchor != null && vessel.loaded && target.loaded
                && target.mainBody == vessel.mainBody;
            if (MapView.MapIsEnabled || cam == null || (HasTarget && !attached && (suspended || !ValidLock()) || (!aiming && !HasTarget)))
            {
                visuals.Hide();
                if (targetGlow != null) targetGlow.Hide();
                return;
            }
            try
            {
                Vector3 visualCenter = Vector3.zero;
                // Static/uncaptured beams remain cursor-driven.  A captured rails
                // target stays tied to its surface/center visual frame instead.
                Vector3 visualEnd = muzzle.position + muzzle.TransformDirection(visualAimLocal);
                if (HasTarget)
                {
                    // The first draw under a rails lock takes the contact from the capture point
                    // and the center from the vessel's center of mass, both in the anchor's space.
                    if (attached && !visualContactValid)
                    {
                        visualContactLocal = surfaceLocal;
                        Vector3 visualTargetCenter = target.vesselTransform.position
                            + target.vesselTransform.rotation * target.localCoM;
                        visualCenterLocal = targetAnchor.transform.InverseTransformPoint(visualTargetCenter);
                        visualContactValid = true;
                    }
                    // Otherwise the contact is raycast at most once per frame and stored in the
                    // anchor's space.
                    if (visualContactFrame != Time.frameCount && !attached)
                    {
                        visualEnd = SurfacePoint(out visualCenter);
                        visualContactLocal = targetAnchor.transform.InverseTransformPoint(visualEnd);
                        visualCenterLocal = targetAnchor.transform.InverseTransformPoint(visualCenter);
                        visualContactValid = true;
                        visualContactFrame = Time.frameCount;
                    }
                    // Converting back every draw keeps the beam end on the part as it moves.
                    visualEnd = targetAnchor.transform.TransformPoint(visualContactLocal);
                    visualCenter = targetAnchor.transform.TransformPoint(visualCenterLocal);
                }
                bool flowing = HasTarget && extraction.Flowing;
                // Four fixed tints are checked in order: extraction flowing, holding, candidate
                // under the cursor, idle.
                Color tint = flowing ? new Color(.16f, 1f, .68f)
                    : (HasTarget ? new Color(1f, .13f, .28f) : (candidate != null ? new Color(1f, .66f, .12f) : new Color(.12f, .65f, 1f)));
                float error = holdDistance - actualDistance;
                // Direction is +1 when the object is more than .25 m short of the hold distance,
                // -1 when beyond it; hold 20 and actual 18 give +1.
                int direction = HasTarget && Mathf.Abs(error) > .25f ? (error > 0f ? 1 : -1) : 0;
                float captureWave;
                Vector3 beamEnd = beamTravel.Advance(muzzle, visualEnd, HasTarget, out captureWave);
                fadingTint = tint;
                visuals.Draw(muzzle.position, beamEnd, cam, tint, beamWidth, Mathf.RoundToInt(ringCount),
                    HasTarget, direction,
                    candidate != null && beamTravel.Arrival >= .999f, flowing,
                    1f, captureWave, beamTravel.Arrival < .999f);
                // The glow appears only once the beam has fully reached the object.
                if (HasTarget && targetGlowEnabled && beamTravel.Arrival >= .999f)
                {
                    if (targetGlow == null) targetGlow = new TargetGlow();
                    targetGlow.Draw(target, visualCenter, muzzle.position, visualEnd, cam, tint,
                        targetGlowStrength * .01f, visuals.Phase, flowing, Mathf.RoundToInt(filamentCount),
                        filamentWidth * .01f, filamentCoverage * .01f);
                }
                else if (targetGlow != null) targetGlow.Clear();
            }
            catch (Exception exception)
            {
                visualRetryAt = Time.unscaledTime + 5f;
                HideVisualsForCamera();
                Debug.LogError("[KTB 0.95] Visuals: " + exception);
            }
        }

        void RenderRetiring(Camera cam)
        {
            try
            {
                // Once the retreat has finished, all fading state is cleared and nothing is drawn.
                if (!beamTravel.Retiring)
                {
                    beamTravel.Clear();
                    fadingTarget = null;
                    fadingAnchor = null;
                    visuals.Hide();
                    if (targetGlow != null) targetGlow.Clear();
                    return;
                }
                float opacity;
                Vector3 beamEnd = beamTravel.Retreat(muzzle, out opacity);
                visuals.Draw(muzzle.position, beamEnd, cam, fadingTint, beamWidth,
                    Mathf.RoundToInt(ringCount), true, -1, false, false, opacity, 1f, false);
                // The glow follows the object only while it is loaded, on the same vessel and the
                // same body; its strength scales with opacity squared, so half opacity gives a
                // quarter.
                if (targetGlow != null && targetGlowEnabled
                    && fadingTarget != null && fadingTarget.loaded
                    && fadingAnchor != null && fadingAnchor.vessel == fadingTarget
                    && fadingTarget.mainBody == vessel.mainBody)
                    targetGlow.Draw(fadingTarget, fadingAnchor.transform.TransformPoint(fadingCenter),
                        muzzle.position, fadingAnchor.transform.TransformPoint(fadingSurface),
                        cam, fadingTint, targetGlowStrength * .01f * opacity * opacity, visuals.Phase,
                        false, Mathf.RoundToInt(filamentCount), filamentWidth * .01f,
                        filamentCoverage * .01f);
                else if (targetGlow != null) targetGlow.HideForCamera();
            }
            catch (Exception)
            {
                // A destroyed model can no longer provide the transforms needed
                // to continue its here-and-gone.  Falling back to its last known
                // world point may appear to launch the beam in another direction.
                beamTravel.Clear();
                fadingTarget = null;
                fadingAnchor = null;
                HideVisualsForCamera();
            }
        }

        internal void HideVisualsForCamera()
        {
            if (visuals != null) visuals.Hide();
            if (targetGlow != null) targetGlow.HideForCamera();
        }

        internal void InvalidateVisualFrame()
        {
            // The contact is recomputed on the next draw, and any error back-off is lifted.
            visualContactFrame = -1;
            visualRetryAt = 0f;
            HideVisualsForCamera();
            if (targetGlow != null)
                targetGlow.InvalidateFrame();
        }

        internal static Camera FlightViewCamera()
        {
            // The flight camera is preferred; Camera.main is the fallback.
            return FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null
                ? FlightCamera.fetch.mainCamera : Camera.main;
        }

        bool CanUseMouse()
        {
            return HighLogic.LoadedSceneIsFlight && vessel != null && FlightGlobals.ActiveVessel == vessel
                && BeamTime.Simulating(vessel) && !MapView.MapIsEnabled;
        }

        bool PointerBlocked()
        {
            pointerBlocker = "None";
            overVesselLabel = false;
            // The tractor panel is checked first; then only uGUI graphic hits count. Vessel labels
            // are passed over, and the first other hit blocks, with its name recorded.
            if (BeamPanel.BlocksPointer())
            {
                pointerBlocker = "Tractor controls";
                return true;
            }
            EventSystem system = EventSystem.current;
            if (system == null) return false;
            if (system != uiEventSystem || uiPointer == null)
            {
                uiEventSystem = system;
                uiPointer = new PointerEventData(system);
            }
            uiPointer.Reset();
            uiPointer.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            uiHits.Clear();
            system.RaycastAll(uiPointer, uiHits);
            for (int i = 0; i < uiHits.Count; i++)
            {
                if (!(uiHits[i].module is GraphicRaycaster) || uiHits[i].gameObject == null) continue;
                if (uiHits[i].gameObject.GetComponentInParent<VesselLabel>() != null)
                {
                    overVesselLabel = true;
                    continue;
                }
                pointerBlocker = uiHits[i].gameObject.name;
                return true;
            }
            return false;
        }

        void ClaimInput()
        {
            // Another beam's aim or move is cancelled before this one takes over.
            if (inputOwner != null && inputOwner != this)
                inputOwner.CancelInput();
            BeamPanel.SelectBeam(this, true);
            inputOwner = this;
        }

        internal void CancelInput()
        {
            // The beam is retired only when aiming ends without a capture; after Capture,
            // HasTarget is already true.
            if (aiming && !HasTarget) beamTravel.Retire();
            StopRotationInput();
            StopMouseMotion();
            aiming = moving = false;
            inputStatus = "Idle";
            ResetGesture();
            if (inputOwner == this) inputOwner = null;
            UpdateMenu();
        }

        void ResetGesture()
        {
            // Ends any gesture without touching mode flags, so callers start from a clean state.
            dragging = dragSuspended = captureAction = false;
            candidate = null;
            stickOrigin = stickInput = Vector2.zero;
            requestedMove = smoothedMove = Vector3.zero;
            aimAssist.Reset();
            dragCamera = null;
            waitForMouseRelease = false;
            atLimit = false;
        }

        void ProcessInput()
        {
            if (!aiming && !moving) return;
            // The wait ends once the button that started the mode is released.
            if (waitForMouseRelease && !Input.GetMouseButton(0)) waitForMouseRelease = false;
            // Right, middle or scroll input belongs to the camera and pauses aiming and dragging.
            bool cameraInput = Input.GetMouseButton(1) || Input.GetMouseButton(2)
                || Mathf.Abs(Input.mouseScrollDelta.y) > .001f;
            bool blocked = PointerBlocked();
            bool unavailable = blocked || cameraInput;
            inputStatus = cameraInput ? "Camera input"
                : (blocked ? "Over UI"
                    : (moving ? (dragging ? "Mouse move" : "Move ready") : "Choosing target"));
            bool canClick = Time.frameCount > inputAfterFrame && !waitForMouseRelease && !unavailable;
            if (aiming)
            {
                bool gestureCapture = canClick && Input.GetMouseButtonDown(0);
                // An action capture or a fresh click sends fresh = true to aimAssist for an
                // immediate pick.
                if (!unavailable) UpdateAim(captureAction || gestureCapture);
                else
                {
                    candidate = null;
                    aimEnd = muzzle.position + muzzle.TransformDirection(previewLocal);
                    hint = cameraInput ? "Camera input - aiming paused" : "Over controls - aiming paused";
                }
                // A missed action capture reports the reason and ends aiming, keeping the reason
                // as the hint; a missed click reports it and keeps aiming.
                if (captureAction)
                {
                    captureAction = false;
                    if (unavailable)
                        ReportCaptureMiss();
                    else if (candidate != null)
                        Capture();
                    else
                    {
                        string detail = hint;
                        ReportCaptureMiss();
                        CancelInput();
                        hint = detail;
                    }
                }
                else if (gestureCapture)
                {
                    if (candidate != null) Capture();
                    else ReportCaptureMiss();
                }
            }
            if (moving) UpdateDrag(canClick, unavailable);
        }

        void ReportCaptureMiss()
        {
            Notice(hint);
        }

        void UpdateAim(bool fresh)
        {
            Camera camera = FlightViewCamera();
            if (camera == null) return;
            Ray ray = camera.ScreenPointToRay(Input.mousePosition);
            aimAssist.Update(camera, new Vector2(Input.mousePosition.x, Input.mousePosition.y), vessel, muzzle,
                maxRange, steeringArc * .5f, availableFilter, fresh);
            candidate = aimAssist.TargetPart;
            candidatePoint = aimAssist.Point;
            hint = aimAssist.Hint;
            atLimit = false;
            Vector3 fallback;
            // Without a hit, the cursor is projected onto a plane facing the camera at the depth
            // of a point min(40, maxRange) m up the emitter, at least 2 m from the camera. A
            // surface hit, and then a candidate's beam point, replace that point.
            Vector3 plane = muzzle.position + muzzle.up * Mathf.Min(40f, maxRange);
            float distance = Mathf.Max(2f, Vector3.Dot(plane - camera.transform.position, camera.transform.forward));
            Vector3 planePoint = camera.transform.position + camera.transform.forward * distance;
            if (!TractorMath.CursorOnPlane(ray, planePoint, camera.transform.forward, out fallback))
                fallback = plane;
            if (aimAssist.HasSurface) fallback = aimAssist.ObservedPoint;
            if (candidate != null) fallback = aimAssist.BeamPoint;
            Vector3 local = muzzle.InverseTransformDirection(fallback - muzzle.position);
            // The preview is clamped to .25..maxRange and the half arc; a clamp of more than .1 m
            // flags the limit. A candidate's point is not clamped.
            previewLocal = TractorMath.ClampOffset(local, .25f, maxRange, steeringArc * .5f);
            atLimit = (previewLocal - local).sqrMagnitude > .01f;
            if (candidate != null) { previewLocal = local; atLimit = false; }
            // Eases the drawn aim with a .1 s time constant and dt capped at .1; at 60 fps each
            // frame closes about 15% of the gap.
            visualAimLocal = Vector3.Lerp(visualAimLocal, previewLocal,
                1f - Mathf.Exp(-Mathf.Min(Time.deltaTime, .1f) / .1f));
            aimEnd = muzzle.position + muzzle.TransformDirection(visualAimLocal);
            reticle = aimEnd;
        }

        void RebaseDrag(Camera camera, Vector3 mouse)
        {
            StopMouseMotion();
            stickOrigin = new Vector2(mouse.x, mouse.y);
            stickInput = Vector2.zero;
            dragCamera = camera;
            dragFov = camera.fieldOfView;
            dragSuspended = false;
        }

        void UpdateDrag(bool canClick, bool blocked)
        {
            Camera camera = FlightViewCamera();
            if (camera == null) return;
            Vector3 mouse = Input.mousePosition;
            if (!dragging)
            {
                // The reticle marks the goal. A drag starts only on a fresh click with that goal
                // more than .1 in front of the camera.
                reticle = muzzle.position + muzzle.TransformDirection(commandLocal);
                if (!(canClick && Input.GetMouseButtonDown(0))) return;
                hint = "Move ready - hold left click to steer";
                if (camera.WorldToScreenPoint(muzzle.position + muzzle.TransformDirection(commandLocal)).z <= .1f)
                {
                    hint = "Turn the camera toward the object";
                    return;
                }
                dragging = true;
                RebaseDrag(camera, mouse);
                return;
            }
            // Releasing the button ends the drag and fixes the goal where the object is.
            if (!Input.GetMouseButton(0))
            {
                StopMouseMotion();
                dragging = dragSuspended = false;
                hint = "Move ready - hold left click to steer";
                return;
            }
            if (blocked)
            {
                StopMouseMotion();
                dragSuspended = true;
                hint = PauseHint();
                return;
            }
            // A paused drag, or a change of camera or zoom, is rebased on the cursor instead of
            // jumping.
            if (dragSuspended || dragCamera != camera || Mathf.Abs(dragFov - camera.fieldOfView) > .01f)
            {
                RebaseDrag(camera, mouse);
                return;
            }
            stickInput = TractorMath.Stick(new Vector2(mouse.x, mouse.y) - stickOrigin);
            // The screen stick is turned into a velocity in emitter space along the camera's right
            // and up axes, scaled by moveSpeed.
            requestedMove = muzzle.InverseTransformDirection(camera.transform.right * stickInput.x
                + camera.transform.up * stickInput.y) * moveSpeed;
            reticle = muzzle.position + muzzle.TransformDirection(commandLocal);
            hint = atLimit ? "Steering limit - turn the camera or ship"
                : "Hold to steer " + (stickInput.magnitude * 100f).ToString("0") + "% - release to stop";
        }

        void StopMouseMotion()
        {
            requestedMove = smoothedMove = Vector3.zero;
            stickInput = Vector2.zero;
            // After a drag, the goal is set at holdDistance along the set point's direction, so
            // the object stops where it got to. With manual placement, it stops at the object's
            // measured center.
            if (dragging && HasTarget && referenceLocal.sqrMagnitude > .00001f)
            {
                if (groundClearance.ManualPlacement
                    && BeamTime.Simulating(target) && targetPhysics.Sample(target))
                {
                    groundClearance.StopPlacement(targetPhysics.Center);
                    referenceLocal = commandLocal = muzzle.InverseTransformDirection(
                        targetPhysics.Center - muzzle.position);
                    holdDistance = commandLocal.magnitude;
                    SyncDistanceSlider();
                }
                distanceDirection = referenceLocal.sqrMagnitude > .00001f ? referenceLocal.normalized : distanceDirection;
                commandLocal = distanceDirection * holdDistance;
            }
        }

        void AdvanceMovement(float dt)
        {
            // Called every physics step; motion stops unless a drag is steering with only the left
            // button and the panel is not under the cursor.
            if (!moving || !dragging || dragSuspended || !Input.GetMouseButton(0)
                || Input.GetMouseButton(1) || Input.GetMouseButton(2) || BeamPanel.BlocksPointer())
            {
                StopMouseMotion();
                return;
            }
            smoothedMove = TractorMath.SmoothVelocity(smoothedMove, requestedMove, movementSmoothing, dt);
            if (smoothedMove.sqrMagnitude < .00000001f) { atLimit = false; return; }
            Vector3 before = commandLocal;
            // The goal slides at constant holdDistance within the half arc.
            commandLocal = TractorMath.SteerAtDistance(commandLocal, smoothedMove, holdDistance, dt, steeringArc * .5f);
            if (commandLocal.sqrMagnitude > .00000001f) distanceDirection = commandLocal.normalized;
            // A request over .2 that moved the goal less than about .0003 m shows the steering
            // limit.
            atLimit = requestedMove.sqrMagnitude > .04f && (commandLocal - before).sqrMagnitude < .0000001f;
        }

        string PauseHint()
        {
            return inputStatus == "Camera input" ? "Camera movement - drag paused" : "Over UI - drag paused";
        }

        bool AvailableTarget(Vessel acquired)
        {
            // This part's own vessel is never a target; others must be free by reservation.
            if (acquired == null || acquired == vessel) return false;
            return BeamReservations.Available(acquired.id, this);
        }

        internal static bool TryLiveOwner(Guid id, out ModuleTractorBeam owner)
        {
            owner = null;
            // Ties between live claims go to the lowest carrier vessel id, then the lowest part
            // flightID, so every beam picks the same owner. The result is written into or removed
            // from locks.
            foreach (ModuleTractorBeam candidate in Instances)
                if (candidate != null && candidate.HasLiveClaim && candidate.targetId == id
                    && (owner == null || candidate.vessel.id.CompareTo(owner.vessel.id) < 0
                        || (candidate.vessel.id == owner.vessel.id && candidate.part.flightID < owner.part.flightID)))
                    owner = candidate;
            if (owner == null) { locks.Remove(id); return false; }
            locks[id] = owner;
            return true;
        }

        void Capture()
        {
            // Reservations are refreshed before the check so availability is current.
            BeamReservations.Invalidate();
            if (!CanUseMouse() || candidate == null || !AvailableTarget(candidate.vessel)) return;
            if (!targetPhysics.Sample(candidate.vessel)) { hint = "Object has no movable physics body"; ReportCaptureMiss(); return; }
            if (!carrierPhysics.Sample(vessel)) { hint = "Ship physics is not ready"; return; }
            // Capture fails if the object cannot be sampled or shares a physics body with the
            // ship; only the first of these posts a notice.
            if (targetPhysics.SharesBodiesWith(carrierPhysics)) { hint = "Object is physically joined to the ship"; return; }

            target = candidate.vessel;
            targetId = target.id;
            targetAnchor = candidate;
            fadingTarget = null;
            fadingAnchor = null;
            holdCarrier = vessel.id;
            anchorId = targetAnchor.flightID;
            BeamReservations.Allow(holdCarrier, part.flightID, targetId);
            railsLock.End();
            groundClearance.Reset(true);
            handoff.Clear();
            visualContactValid = false;
            suspended = warpTow = frontMove = false;
            missingTargetSince = -1f;
            collisionShield.Refresh(vessel, target, true);
            // The object is set to the ship's local velocity before the offsets are taken, so it
            // does not keep its old drift.
            MatchTargetVelocity();
            InvalidateVisualFrame();
            surfaceLocal = targetAnchor.transform.InverseTransformPoint(candidatePoint);
            commandLocal = muzzle.InverseTransformDirection(targetPhysics.Center - muzzle.position);
            distanceDirection = commandLocal.sqrMagnitude > .00000001f ? commandLocal.normalized : Vector3.up;
            referenceLocal = commandLocal;
            holdDistance = actualDistance = commandLocal.magnitude;
            // Radius is clamped to .5..500; minimum and maximum distance follow from it as
            // described at those fields.
            float radius = Mathf.Clamp(targetPhysics.Radius(), .5f, 500f);
            minimumDistance = Mathf.Max(2f, radius + .75f);
            maximumDistance = Mathf.Max(holdDistance, maxRange + radius);
            SyncDistanceSlider();
            attitude.Latch(muzzle, targetAnchor, target);
            previousOrientation = holdOrientation && antiRollStrength > 0f;
            towMode = previousTow = false;
            orientationController.Reset();
            RotationLoad = 0f;
            locks[targetId] = this;
            targetName = target.vesselName;
            BeamReservations.Invalidate();
            extraction.Reset("Ready");
            RefreshExtraction(true);
            // Sleeping bodies are woken so forces act from the first step.
            foreach (Rigidbody body in targetPhysics.Bodies) body.WakeUp();
            railsLock.Remember(vessel, target, carrierPhysics.Center, targetPhysics.Center);
            // CancelInput runs after targetId is set, so the beam stays instead of retiring.
            CancelInput();
            hint = "Captured " + targetName;
            UpdateMenu();
        }

        bool ValidLock()
        {
            // Needs both vessels simulating and the captured part still on the held vessel.
            return targetAnchor != null && BeamTime.Simulating(target) && BeamTime.Simulating(vessel)
                && target != vessel && targetAnchor.vessel == target && target.id == targetId;
        }

        Vector3 SurfacePoint(out Vector3 center)
        {
            // Falls back to the anchor's position when the object cannot be sampled.
            center = targetPhysics.Sample(target) ? targetPhysics.Center : targetAnchor.transform.position;
            Vector3 point = centerBeam ? center : targetAnchor.transform.TransformPoint(surfaceLocal);
            Vector3 delta = point - muzzle.position;
            // The ray runs 2 m past the aim point; the nearest hit on the held vessel becomes the
            // contact, pulled back .045 m toward the emitter. With no hit, the aim point is kept.
            RaycastHit[] hits = Physics.RaycastAll(new Ray(muzzle.position, delta.normalized),
                delta.magnitude + 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                Part part = AimAssist.ResolvePart(hits[i].collider);
                if (part != null && part.vessel == target && hits[i].distance < nearest)
                {
                    nearest = hits[i].distance;
                    point = hits[i].point - delta.normalized * .045f;
                }
            }
            return point;
        }

        void Release(string reason)
        {
            bool wasHolding = targetId != Guid.Empty;
            // The contact is saved for the fading beam before any state is cleared.
            if (wasHolding && targetAnchor != null && visualContactValid)
            {
                fadingTarget = target;
                fadingAnchor = targetAnchor;
                fadingSurface = visualContactLocal;
                fadingCenter = visualCenterLocal;
            }
            beamTravel.Retire();
            // Each cleanup step is guarded, so a failure in one still lets the rest run.
            try
            {
                if (wasHolding && BeamTime.Simulating(target))
                {
                    groundClearance.RefreshContactState(target);
                    if (targetPhysics.Sample(target))
                        foreach (Rigidbody body in targetPhysics.Bodies) body.WakeUp();
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[KTB 0.95] Release physics cleanup: " + exception.Message);
            }
            savedHold = savedRails = null;
            try { railsLock.DetachOrbit(); }
            catch (Exception exception) { Debug.LogWarning("[KTB 0.95] Warp detach: " + exception.Message); }
            try { if (part != null) BeamReservations.Revoke(holdCarrier, part.flightID, targetId); }
            catch (Exception exception) { Debug.LogWarning("[KTB 0.95] Saved hold cleanup: " + exception.Message); }
            try { StopRotationInput(); }
            catch (Exception exception) { Debug.LogWarning("[KTB 0.95] Rotation cleanup: " + exception.Message); }
            try { collisionShield.Dispose(); }
            catch (Exception exception) { Debug.LogWarning("[KTB 0.95] Collision cleanup: " + exception.Message); }
            try { RestoreTargetSas(); }
            catch (Exception exception) { Debug.LogWarning("[KTB 0.95] SAS cleanup: " + exception.Message); }
            railsLock.End();
            groundClearance.Reset(true);
            handoff.Clear();
            visualContactValid = false;
            InvalidateVisualFrame();
            extraction.Reset("Capture an object first");
            ModuleTractorBeam owner;
            // The lock entry is removed only if this beam owns it.
            if (locks.TryGetValue(targetId, out owner) && owner == this) locks.Remove(targetId);
            target = null;
            targetAnchor = null;
            targetId = Guid.Empty;
            targetName = "None";
            holdCarrier = Guid.Empty;
            anchorId = 0;
            savedHold = null;
            suspended = warpTow = frontMove = false;
            missingTargetSince = -1f;
            BeamReservations.Invalidate();
            towMode = previousTow = false;
            distanceReadout = loadReadout = "--";
            lastError = lastLoad = actualDistance = 0f;
            orientationController.Reset();
            RotationLoad = 0f;
            CancelInput();
            beamStatus = hint = reason;
            if (visuals != null) visuals.Hide();
            // The glow is kept while the beam is fading so RenderRetiring can dim it.
            if (targetGlow != null && !beamTravel.Retiring) targetGlow.Clear();
            if (wasHolding) Notice(reason);
        }

        void UpdateStatus()
        {
            // A suspended hold shows its reason. Otherwise the first match in a fixed order wins:
            // placement near ground, setting down, ground assist, warp lock, extracting, lock with
            // move, lock, move in front, moving, holding.
            if (HasTarget && suspended) beamStatus = hint;
            else beamStatus = HasTarget ? (groundClearance.ManualPlacement && groundClearance.HasReading
                    && groundClearance.Clearance < groundClearance.Margin + .75f ? "Manual placement"
                    : groundClearance.Landing ? "Setting down" : groundClearance.Active ? "Ground assist"
                    : (AutoTow ? "Lock / " + TimeWarp.CurrentRate.ToString("0.#") + "x"
                    : (extraction.Active ? "Extracting"
                    : (towMode && moving ? (dragging ? "Moving / locked" : "Lock / Move ready")
                    : (towMode ? "Position locked"
                    : (frontMove ? "Moving in front" : (moving ? (dragging ? "Moving" : "Move ready") : "Holding")))))))
                : (aiming ? "Active - choose an object" : "Ready");
        }

        void UpdateMenu()
        {
            UpdateStatus();
            if (Events == null || Fields == null) return;
            // Activate also shows for a suspended hold not rails locked, since ToggleAim clears
            // it.
            Events["ToggleAim"].active = !HasTarget || (suspended && !railsLock.Active);
            Events["ToggleAim"].guiName = aiming ? "Cancel" : "Activate";
            Events["MoveTarget"].active = HasTarget && !RailsLocked;
            Events["HoldTarget"].active = HasTarget && !RailsLocked;
            Events["ReleaseTarget"].active = HasTarget || aiming;
            Events["StepCloser"].active = HasTarget;
            Events["StepFarther"].active = HasTarget;
            Events["OpenRotation"].active = HasTarget;
            Events["OpenExtraction"].active = HasTarget;
            Events["MoveInFront"].active = HasTarget && ControlsReady;
            Events["ToggleExtraction"].active = HasTarget;
            Events["ToggleExtraction"].guiName = extraction.Active ? "Stop extraction" : "Start extraction";
            Fields["holdDistance"].guiActive = HasTarget;
            Fields["distanceSlider"].guiActive = HasTarget;
            Fields["towMode"].guiActive = HasTarget && !AutoTow;
            // The slider range follows the current hold's minimum and maximum.
            UI_FloatRange range = Fields["distanceSlider"].uiControlFlight as UI_FloatRange;
            if (range != null)
            {
                range.minValue = minimumDistance;
                range.maxValue = maximumDistance;
            }
        }

        void Notice(string message) { ScreenMessages.PostScreenMessage("Tractor Beam: " + message, 4f, ScreenMessageStyle.UPPER_CENTER); }

        void OnDestroy()
        {
            // Mirrors Release for this module's own state, then unregisters from the shared lists
            // and frees visuals.
            GameEvents.onVesselDestroy.Remove(OnVesselDestroyed);
            try { railsLock.DetachOrbit(); }
            catch (Exception exception) { Debug.LogWarning("[KTB 0.95] Warp cleanup: " + exception.Message); }
            railsLock.End();
            collisionShield.Dispose();
            RestoreTargetSas();
            extraction.Reset("Capture an object first");
            ModuleTractorBeam owner;
            if (locks.TryGetValue(targetId, out owner) && owner == this) locks.Remove(targetId);
            if (inputOwner == this) inputOwner = null;
            Instances.Remove(this);
            BeamReservations.Invalidate();
            if (visuals != null) visuals.Dispose();
            if (targetGlow != null) targetGlow.Dispose();
        }
    }
}
