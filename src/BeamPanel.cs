/*
 * Draws an IMGUI control panel in flight for the tractor-beam modules on the active vessel. Each
 * Update rebuilds the list of those emitters and keeps one selected. It also turns held arrow
 * buttons into rotation input and sets or clears input locks, so panel clicks and beam drags don't
 * move the camera or the ship. OnGUI then draws either the main window, the settings window or the
 * extraction tool window, and they share one x position that is saved to PlayerPrefs. A static
 * instance lets module code read or change the selection through IsSelected, SelectBeam, OpenTool
 * and BlocksPointer. A stock toolbar button calls Show and Hide, and it is retried every 30 frames
 * until the launcher is ready.
 */
using System.Collections.Generic;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;

namespace KerbalTractorBeam
{
    /// <summary>
    /// A new copy is started each time a flight scene loads, and the execution order of -1000 runs
    /// its Update before scripts left at the default order of zero.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    [DefaultExecutionOrder(-1000)]
    public sealed class BeamPanel : MonoBehaviour
    {
        /// <summary>
        /// IMGUI window ids; the settings window and the extraction tool are both drawn under
        /// SettingsId, since only one of them shows at a time.
        /// </summary>
        private const int MainId = 731603, SettingsId = 731604;
        /// <summary>
        /// Names of the three InputLockManager locks; SetInputLock adds or removes each one, and
        /// ClearInputLocks removes all three together.
        /// </summary>
        private const string HoverLock = "KTB.Panel", DragLock = "KTB.Drag", TextLock = "KTB.Text";
        /// <summary>
        /// Width is shared by every window; the main window uses Height while the selected beam
        /// holds a target and IdleHeight otherwise, as set in ClampWindow.
        /// </summary>
        private const float Width = 470, Height = 290, IdleHeight = 140;
        /// <summary>
        /// Emitters on the active vessel sorted by part flightID; it is rebuilt from scratch each
        /// frame so both lists are reused instead of reallocated.
        /// </summary>
        private readonly List<ModuleTractorBeam> available = new List<ModuleTractorBeam>();
        private readonly List<ModuleTractorBeam> scratch = new List<ModuleTractorBeam>();
        /// <summary>
        /// The landing HUD is drawn on every OnGUI pass, even while the panel is hidden, and it
        /// receives the Drawn flag.
        /// </summary>
        private readonly BeamLandingHud landingHud = new BeamLandingHud();
        /// <summary>
        /// Tab labels whose index is the value stored in settingsPage: 0 controls, 1 appearance, 2
        /// details.
        /// </summary>
        private static readonly string[] SettingsPages = { "Controls", "Appearance", "Details" };
        /// <summary>
        /// The eight arrow directions in reading order of a 3x3 grid with the centre left out; y
        /// points up here, and DrawRotation flips it for GUI space.
        /// </summary>
        private static readonly Vector2[] ArrowDirections =
        {
            new Vector2(-1, 1), Vector2.up, new Vector2(1, 1),
            Vector2.left,       Vector2.right,
            new Vector2(-1, -1), Vector2.down, new Vector2(1, -1)
        };
        /// <summary>
        /// Index into ArrowDirections of the arrow pressed this drag, or -1 when none.
        /// </summary>
        private int heldArrow = -1;

        private static BeamPanel instance;
        private ModuleTractorBeam selected;
        private ApplicationLauncherButton launcherButton;
        private Texture2D launcherTexture;
        private bool ownsLauncherTexture;
        private OrbitalSkin skin;
        /// <summary>
        /// panelCapture means the left button went down over the panel and is still held;
        /// clearFocus asks the next OnGUI to drop keyboard focus.
        /// </summary>
        private bool visible, settings, textFocused, panelCapture, toolbarPending, clearFocus;
        /// <summary>
        /// toolPage 0 is the main window and 2 is the extraction tool, the only values assigned.
        /// </summary>
        private int settingsPage, toolPage;
        /// <summary>
        /// These mirror whether each named lock is currently set, so InputLockManager is called
        /// only when the wanted state changes.
        /// </summary>
        private bool hoverLocked, dragLocked, textLocked;
        private Rect window, settingsWindow;
        /// <summary>
        /// Frame number before which Update will not retry creating the toolbar button.
        /// </summary>
        private int toolbarRetryFrame;

        private void Awake()
        {
            // A second copy removes itself before subscribing to events, and OnDestroy's instance
            // check then skips cleanup for it.
            if (instance != null && instance != this) { Destroy(this); return; }
            instance = this;
            // Restores the saved x, which defaults to 12 px from the right edge, and anchors the
            // window to the bottom; on a 1920x1080 screen this gives x 1438 and y 928.
            window = new Rect(PlayerPrefs.GetFloat("KTB.BottomPanelX", Screen.width - Width - 12), Mathf.Max(0, Screen.height - IdleHeight - 12), Width, IdleHeight);
            GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(OnLauncherDestroyed);
            // Update keeps retrying OnLauncherReady while this stays true, in case the
            // launcher-ready event came before this component existed.
            toolbarPending = true;
        }

        /// <summary>
        /// Picks an initial beam and tries the toolbar button once, before the first Update.
        /// </summary>
        private void Start() { RefreshBeams(); OnLauncherReady(); }

        /// <summary>
        /// Returns early when a button already exists or the launcher isn't ready, so calls from
        /// the event and from the retry loop add at most one button.
        /// </summary>
        private void OnLauncherReady()
        {
            if (launcherButton != null || !ApplicationLauncher.Ready || ApplicationLauncher.Instance == null) return;
            if (launcherTexture == null)
            {
                // Uses the texture from the game database when it exists and falls back to a
                // generated icon otherwise.
                launcherTexture = GameDatabase.Instance.GetTexture("KerbalTractorBeam/UI/toolbar", false);
                if (launcherTexture == null)
                {
                    // Marks the texture as created here, so OnDestroy destroys this one and never
                    // the database copy.
                    launcherTexture = new Texture2D(38, 38, TextureFormat.RGBA32, false); ownsLauncherTexture = true;
                    Color[] c = new Color[38 * 38];
                    // Paints a vertical bar over columns 8 to 11 and rows 10 to 28, plus a wedge
                    // centred on row 19 whose half-height (31 - x) / 5 shrinks from 3 at column 13
                    // to 0 from column 27 on.
                    for (int y = 0; y < 38; y++) for (int x = 0; x < 38; x++)
                        c[y * 38 + x] = (x >= 8 && x <= 11 && y >= 10 && y <= 28) || (x > 12 && x < 31 && Mathf.Abs(y - 19) <= (31 - x) / 5) ? OrbitalSkin.Pink : new Color(.05f, .07f, .1f);
                    launcherTexture.SetPixels(c); launcherTexture.Apply();
                }
            }
            // Show and Hide are the on and off callbacks, and the button appears only in the
            // flight scene.
            launcherButton = ApplicationLauncher.Instance.AddModApplication(
                new Callback(Show), new Callback(Hide), null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT, launcherTexture);
            toolbarPending = false;
            // If the panel was opened before the button existed, for example through SelectBeam,
            // the button is switched on without calling Show again.
            if (visible) launcherButton.SetTrue(false);
        }
        /// <summary>
        /// Forgets the destroyed button and lets the Update retry loop add a new one.
        /// </summary>
        private void OnLauncherDestroyed() { launcherButton = null; toolbarPending = true; }
        private void Show() { visible = true; RefreshBeams(); }
        /// <summary>
        /// Closes every page and drops the selected beam's pending input and the held arrow, but
        /// does not release a held object; locks are removed and the x position is saved.
        /// </summary>
        private void Hide()
        {
            visible = settings = false; toolPage = 0; textFocused = panelCapture = false; heldArrow = -1;
            if (selected != null) selected.CancelInput();
            clearFocus = true;
            ClearInputLocks(); SavePosition();
        }

        /// <summary>
        /// Returns false while no panel exists.
        /// </summary>
        internal static bool IsSelected(ModuleTractorBeam beam) => instance != null && instance.selected == beam;
        /// <summary>
        /// Refreshes first so a newly added emitter can be found, and ignores beams that are not on
        /// the active vessel; switching beams cancels the old beam's input and the held arrow.
        /// </summary>
        internal static void SelectBeam(ModuleTractorBeam beam, bool open)
        {
            if (instance == null || beam == null) return;
            instance.RefreshBeams();
            if (!instance.available.Contains(beam)) return;
            if (instance.selected != beam)
            {
                if (instance.selected != null) instance.selected.CancelInput();
                instance.heldArrow = -1;
            }
            instance.selected = beam;
            if (open)
            {
                instance.visible = true;
                if (instance.launcherButton != null) instance.launcherButton.SetTrue(false);
            }
        }
        /// <summary>
        /// Opens the panel on this beam and shows the extraction tool for page 2, or the main
        /// window for any other page value.
        /// </summary>
        internal static void OpenTool(ModuleTractorBeam beam, int page)
        {
            SelectBeam(beam, true);
            // SelectBeam may have refused the beam, and in that case no page is changed.
            if (instance == null || instance.selected != beam) return;
            instance.settings = false; instance.toolPage = page == 2 ? 2 : 0;
            instance.clearFocus = true; instance.ClampWindow();
        }

        /// <summary>
        /// A missing UIMasterController counts as the UI being shown.
        /// </summary>
        private static bool UiVisible() => UIMasterController.Instance == null || UIMasterController.Instance.IsUIShowing;
        private bool Drawn => visible && HighLogic.LoadedSceneIsFlight && !MapView.MapIsEnabled && UiVisible();
        /// <summary>
        /// True while the panel is drawn and the pointer is over the current window, or a left drag
        /// that began on the panel is still held.
        /// </summary>
        internal static bool BlocksPointer() => instance != null && instance.Drawn && (instance.panelCapture || instance.PointerInsideWindow());

        /// <summary>
        /// Collects the emitters whose vessel is the active vessel and sorts them by flightID, so
        /// their order and "Beam N" numbering stay stable from frame to frame.
        /// </summary>
        private void RefreshBeams()
        {
            scratch.Clear(); Vessel active = FlightGlobals.ActiveVessel;
            foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances)
                if (beam != null && beam.part != null && beam.vessel == active) scratch.Add(beam);
            scratch.Sort((a, b) => a.part.flightID.CompareTo(b.part.flightID));
            available.Clear(); available.AddRange(scratch);
            // When the selection has left the list, its input is cancelled and the first emitter
            // is chosen, or null when the vessel has none.
            if (selected == null || !available.Contains(selected))
            {
                if (selected != null) selected.CancelInput();
                heldArrow = -1;
                selected = available.Count == 0 ? null : available[0]; textFocused = false;
            }
        }

        /// <summary>
        /// Runs in this order: refresh the beams, retry the toolbar, lay out the windows, track the
        /// pointer, feed rotation input, then update the three locks.
        /// </summary>
        private void Update()
        {
            RefreshBeams();
            if (toolbarPending && Time.frameCount >= toolbarRetryFrame)
            {
                toolbarRetryFrame = Time.frameCount + 30;
                OnLauncherReady();
            }
            ClampWindow();
            bool over = Drawn && PointerInsideWindow();
            // Capture begins only on a press over the panel and ends once the button is released,
            // so a drag started on the panel keeps the camera locked after leaving it.
            if (over && Input.GetMouseButtonDown(0)) panelCapture = true;
            if (!Input.GetMouseButton(0)) panelCapture = false;
            UpdateRotationInput();
            SetInputLock(ref hoverLocked, Drawn && (over || panelCapture), ControlTypes.CAMERACONTROLS, HoverLock);
            // While the beam is in Move mode, holding only the left button outside the panel locks
            // the camera, so the drag steers the object instead of turning the view.
            bool drag = Drawn && selected != null && selected.IsMoving && Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !Input.GetMouseButton(2) && !over && !panelCapture;
            SetInputLock(ref dragLocked, drag, ControlTypes.CAMERACONTROLS, DragLock);
            // While the name field has focus, ship controls and time warp are locked so typing
            // does not fly the ship.
            SetInputLock(ref textLocked, Drawn && textFocused, ControlTypes.ALL_SHIP_CONTROLS | ControlTypes.TIMEWARP, TextLock);
            if (!Drawn) textFocused = panelCapture = false;
        }

        private static Rect ArrowRect(int index)
        {
            // Indices 0 to 3 map to cells 0 to 3 and indices 4 to 7 to cells 5 to 8, skipping
            // centre cell 4; index 4 (right) becomes cell 5, at column 2 and row 1, which gives x
            // 99 and y 144.
            int cell = index < 4 ? index : index + 1;
            return new Rect(15 + cell % 3 * 42, 106 + cell / 3 * 38, 38, 34);
        }
        private void UpdateRotationInput()
        {
            // Rotation is live only on the main page while the selected beam is ready and holds a
            // target.
            bool active = Drawn && !settings && toolPage == 0 && selected != null && selected.ControlsReady && selected.HasTarget;
            // Converts the mouse position to window-local GUI coordinates, with y measured down
            // from the window top.
            Vector2 pointer = new Vector2(Input.mousePosition.x - window.x, Screen.height - Input.mousePosition.y - window.y);
            // Releasing the left button, pressing another button, or the rotation state turning
            // inactive clears the held arrow; a new press picks the arrow under the pointer.
            if (!active || !Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2)) heldArrow = -1;
            else if (Input.GetMouseButtonDown(0))
            {
                heldArrow = -1;
                for (int i = 0; i < ArrowDirections.Length; i++)
                    if (ArrowRect(i).Contains(pointer)) { heldArrow = i; break; }
            }
            // The held direction is sent only while the pointer is still inside that arrow, so
            // sliding off pauses rotation; in every other case zero is sent each frame.
            if (selected != null) selected.SetRotationInput(active && heldArrow >= 0 && ArrowRect(heldArrow).Contains(pointer) ? ArrowDirections[heldArrow] : Vector2.zero);
        }

        private bool PointerInsideWindow()
        {
            Vector3 p = Input.mousePosition;
            Vector2 guiPoint = new Vector2(p.x, Screen.height - p.y);
            // Tests the main window only on the main page, and the shared settings/tool rectangle
            // otherwise.
            return !settings && toolPage == 0 ? window.Contains(guiPoint) : settingsWindow.Contains(guiPoint);
        }
        private void ClampWindow()
        {
            // Keeps the window on screen horizontally, while y is anchored 12 px above the bottom
            // edge, so only horizontal dragging lasts.
            window.x = Mathf.Clamp(window.x, 0, Mathf.Max(0, Screen.width - Width));
            window.height = selected != null && selected.HasTarget ? Height : IdleHeight;
            window.y = Mathf.Max(0, Screen.height - window.height - 12);
            // Settings tab heights are 304, 330 and 236 px, and the extraction tool uses 314; this
            // window shares the main window's x.
            float height = settingsPage == 0 ? 304 : settingsPage == 1 ? 330 : 236;
            if (!settings) height = 314;
            settingsWindow = new Rect(window.x, Mathf.Max(0, Screen.height - height - 12), Width, height);
        }
        private static void SetInputLock(ref bool state, bool wanted, ControlTypes controls, string name)
        {
            // Does nothing when the state is unchanged, which avoids adding or removing a lock
            // every frame.
            if (state == wanted) return; state = wanted;
            if (wanted) InputLockManager.SetControlLock(controls, name); else InputLockManager.RemoveControlLock(name);
        }
        private void ClearInputLocks()
        {
            InputLockManager.RemoveControlLock(HoverLock);
            InputLockManager.RemoveControlLock(DragLock);
            InputLockManager.RemoveControlLock(TextLock);
            hoverLocked = dragLocked = textLocked = false;
        }
        private string BeamName(ModuleTractorBeam beam)
        {
            if (beam == null) return "No emitters";
            if (!string.IsNullOrWhiteSpace(beam.beamName)) return beam.beamName;
            // The fallback number is the 1-based position in the sorted list, so it can change
            // when earlier emitters leave the vessel.
            return "Beam " + (available.IndexOf(beam) + 1);
        }
        private void Cycle(int direction)
        {
            if (available.Count < 2) return;
            int current = available.IndexOf(selected);
            // Wraps around; with 3 beams and beam 0 selected, direction -1 gives (0 - 1 + 3) % 3 =
            // 2, and SelectBeam then cancels the old beam's input.
            SelectBeam(available[(current + direction + available.Count) % available.Count], false);
        }

        private void OnGUI()
        {
            // Even the landing HUD is skipped in map view, when the UI is hidden, or outside
            // flight.
            if (!HighLogic.LoadedSceneIsFlight || MapView.MapIsEnabled || !UiVisible()) return;
            // GUI state is saved here and restored in finally, so this drawing does not leak skin,
            // colour or enabled state into later IMGUI code.
            GUISkin oldSkin = GUI.skin; Color oldColor = GUI.color; bool oldEnabled = GUI.enabled;
            try
            {
                GUI.skin = HighLogic.Skin;
                // Focus can be cleared only inside a GUI pass, so Hide and OpenTool set a flag
                // instead.
                if (clearFocus) { GUI.FocusControl(null); GUIUtility.keyboardControl = 0; clearFocus = false; }
                if (skin == null) skin = new OrbitalSkin();
                // Drawn before the visibility check so the HUD can act on the Drawn flag even
                // while the panel is closed.
                landingHud.Draw(skin, settings || toolPage != 0 ? settingsWindow : window, Drawn);
                if (!Drawn) return;
                DrawReticle();
                if (settings || toolPage != 0)
                {
                    // The cast gives the conditional a delegate type; the dragged x is copied back
                    // so the main window reopens where the settings or tool window was moved.
                    settingsWindow = GUI.Window(SettingsId, settingsWindow, settings ? (GUI.WindowFunction)DrawSettings : DrawTool, "", GUIStyle.none);
                    window.x = settingsWindow.x;
                }
                else window = GUI.Window(MainId, window, DrawMain, "", GUIStyle.none);
                // Re-clamps after any drag, and tracks whether the named beam-name field holds
                // focus, which drives TextLock in the next Update.
                ClampWindow(); textFocused = settings && GUI.GetNameOfFocusedControl() == "KTB.BeamName";
                // Saving on mouse up stores the position once a drag ends.
                if (Event.current.type == EventType.MouseUp) SavePosition();
            }
            catch (System.Exception ex)
            {
                Debug.LogError("[KTB 0.95] Panel: " + ex);
                // Hiding stops the window functions from running again on later frames, and the
                // toolbar button is switched off to match.
                Hide(); if (launcherButton != null) launcherButton.SetFalse(false);
            }
            finally { GUI.skin = oldSkin; GUI.color = oldColor; GUI.enabled = oldEnabled; }
        }

        private void DrawMain(int id)
        {
            skin.Background(Width, window.height);
            GUI.Label(new Rect(13, 7, 132, 18), "TRACTOR BEAM", skin.Title);
            bool oldEnabled = GUI.enabled;
            // The previous and next buttons only work with two or more emitters.
            GUI.enabled = oldEnabled && available.Count > 1;
            if (GUI.Button(new Rect(151, 7, 20, 20), new GUIContent("<", "Previous beam"), skin.Small)) Cycle(-1);
            if (GUI.Button(new Rect(331, 7, 20, 20), new GUIContent(">", "Next beam"), skin.Small)) Cycle(1);
            GUI.enabled = oldEnabled;
            GUI.Label(new Rect(177, 7, 148, 20), new GUIContent(BeamName(selected), BeamName(selected)), skin.Center);
            GUI.Label(new Rect(358, 7, 44, 20), available.Count == 0 ? "0 / 0" : (available.IndexOf(selected) + 1) + " / " + available.Count, skin.Muted);
            if (skin.Icon(new Rect(414, 7, 21, 21), skin.Gear, "+", "Settings")) { settings = true; toolPage = 0; textFocused = false; GUI.FocusControl(null); }
            // Returns right away because Hide has cleared the panel state; held objects are not
            // released.
            if (skin.Icon(new Rect(440, 7, 21, 21), skin.Close, "x", "Close controls - held objects stay held")) { Hide(); if (launcherButton != null) launcherButton.SetFalse(false); return; }

            // A button runs its action only while GUI.enabled is true, so each enable condition
            // below also guarantees selected is not null for its click.
            bool usable = selected != null && selected.ControlsReady;
            GUI.enabled = oldEnabled && selected != null && selected.CanActivate;
            if (GUI.Button(new Rect(12, 32, 109, 28), new GUIContent(selected != null && selected.IsAiming ? "Cancel" : "Activate", "Activate, then click an object"), selected != null && selected.IsAiming ? skin.Active : skin.Button)) selected.ToggleAim();
            GUI.enabled = oldEnabled && usable && selected.HasTarget;
            if (GUI.Button(new Rect(124, 32, 107, 28), new GUIContent("Move", "Toggle Move; hold left click in the flight view to steer"), selected != null && selected.IsMoving ? skin.Active : skin.Button)) selected.MoveTarget();
            GUI.enabled = oldEnabled && usable && selected.HasTarget && !selected.AutoTow;
            if (GUI.Button(new Rect(234, 32, 104, 28), new GUIContent(selected != null && selected.AutoTow ? "Lock / Auto" : "Lock", "Keep a firm hold while flying; Move can stay on"), selected != null && selected.TowActive ? skin.Active : skin.Button)) selected.SetTow(!selected.towMode);
            GUI.enabled = oldEnabled && selected != null && (selected.HasTarget || selected.IsAiming);
            if (GUI.Button(new Rect(342, 32, 115, 28), new GUIContent("Release", "Let go of the object"), skin.Button)) selected.ReleaseTarget();
            GUI.enabled = oldEnabled;

            GUI.Label(new Rect(10, 65, 62, 22), "Distance", skin.Label);
            GUI.enabled = oldEnabled && usable && selected.HasTarget;
            // The step buttons can push holdDistance below MinimumDistance, which the slider
            // itself cannot reach.
            if (GUI.Button(new Rect(74, 65, 22, 22), new GUIContent("-", "Distance -1 m; can go below the slider limit"), skin.Small)) selected.StepCloser();
            // Without a target the slider shows a placeholder of 20 m between 2 and 250 m; with
            // one it shows holdDistance clamped into the module's range.
            float requestedDistance = selected != null && selected.HasTarget ? selected.holdDistance : 20f;
            float minimumDistance = selected != null && selected.HasTarget ? selected.MinimumDistance : 2f;
            float maximumDistance = selected != null && selected.HasTarget ? selected.MaximumDistance : 250f;
            float sliderDistance = Mathf.Clamp(requestedDistance, minimumDistance, maximumDistance);
            Rect sliderRect = new Rect(103, 73, 224, 8);
            // Ignore its tiny repaint drift and respond to the pointer itself.
            bool sliderClick = GUI.enabled && Event.current.type == EventType.MouseDown && Event.current.button == 0 && new Rect(103, 65, 224, 22).Contains(Event.current.mousePosition);
            // The upper bound is at least min + 0.01, so the slider range never collapses when the
            // minimum meets or passes the maximum.
            float value = GUI.HorizontalSlider(sliderRect, sliderDistance, minimumDistance, Mathf.Max(minimumDistance + 0.01f, maximumDistance), skin.Track, skin.Thumb);
            // A click or a real change sets a whole-metre distance; dragging to 37.6 requests 38
            // m.
            if (GUI.enabled && (sliderClick || Mathf.Abs(value - sliderDistance) > 0.0001f)) selected.SetDistance(Mathf.Round(value));
            if (GUI.Button(new Rect(334, 65, 22, 22), new GUIContent("+", "Distance +1 m"), skin.Small)) selected.StepFarther();
            Color oldLabelColor = GUI.color;
            bool near = selected != null && selected.CloseApproach;
            if (near) GUI.color = new Color(1f, .67f, .23f);
            // The label shows the unclamped holdDistance, so a close approach below the slider
            // limit is still readable, in orange.
            GUI.Label(new Rect(365, 64, 87, 24), new GUIContent(selected != null && selected.HasTarget ? selected.holdDistance.ToString("0.#") + " m" : "--", near ? "Close approach: below the slider limit. Use +/- for small steps." : "Requested distance to the object's center of mass"), skin.Center);
            GUI.color = oldLabelColor;
            GUI.enabled = oldEnabled;

            bool targeted = selected != null && selected.HasTarget;
            // The divider and rotation controls appear only with a target, and the tool row moves
            // down from y 91 to y 229 to make room.
            if (targeted)
            {
                Color oldLineColor = GUI.color; GUI.color = new Color(.26f, .34f, .44f, .65f);
                GUI.DrawTexture(new Rect(14, 97, 441, 1), Texture2D.whiteTexture); GUI.color = oldLineColor;
                GUI.enabled = oldEnabled && usable; DrawRotation(); GUI.enabled = oldEnabled;
            }

            // Status order: no emitter, then the hint while aiming or moving, then beam status and
            // target name, then the hint.
            string status = selected == null ? "Attach a Tractor Beam Emitter to use these controls" :
                            selected.IsAiming || selected.IsMoving ? selected.Hint :
                            selected.HasTarget ? selected.beamStatus + "  |  " + selected.targetName : selected.Hint;
            // Any hovered control's tooltip replaces the status, which is how tooltips show in
            // this panel.
            if (!string.IsNullOrEmpty(GUI.tooltip)) status = GUI.tooltip;
            float toolY = targeted ? 229 : 91;
            GUI.enabled = oldEnabled && usable && selected.HasTarget;
            if (GUI.Button(new Rect(13, toolY, 102, 27), new GUIContent("Front", "Move the held object ahead of the ship"), skin.Button)) selected.MoveInFront();
            Color oldExtractColor = GUI.color;
            if (selected != null && selected.Extraction.Active) GUI.color = new Color(.35f, 1f, .75f);
            // Opens the extraction tool; it is clickable only while the beam is ready and holds a
            // target.
            if (GUI.Button(new Rect(121, toolY, 153, 27), selected != null && selected.Extraction.Active ? "Extracting..." : "Extract", skin.Button)) OpenTool(selected, 2);
            GUI.color = oldExtractColor;
            GUI.enabled = oldEnabled && selected != null;
            if (GUI.Button(new Rect(280, toolY, 175, 27), new GUIContent("Landing HUD: " + (selected != null && selected.landingHud ? "On" : "Off"), "Show a small ground-clearance marker for the held object"), selected != null && selected.landingHud ? skin.Active : skin.Button)) selected.landingHud = !selected.landingHud;
            GUI.enabled = oldEnabled;
            GUI.Label(new Rect(14, toolY + 32, 326, 18), new GUIContent(status, status), skin.Muted);
            if (selected != null && selected.HasTarget) GUI.Label(new Rect(346, toolY + 32, 112, 18), "Actual " + selected.ActualDistance.ToString("0.0") + " m", skin.Muted);
            // An animated line that scrolls by shifting its texture coordinates with unscaled
            // time, backward at 0.4 per second while resources flow and forward at 0.16 otherwise;
            // the u width of 2 repeats the texture twice.
            if (skin.Wave != null && selected != null && (selected.HasTarget || selected.IsAiming))
            {
                Color oldWaveColor = GUI.color;
                Color waveColor = selected.Extraction.Flowing ? new Color(.16f, 1f, .68f) : selected.IsAiming ? OrbitalSkin.Blue : OrbitalSkin.Pink;
                // Tow mode shows as a stronger line, at alpha 0.65 instead of 0.4.
                waveColor.a = selected.TowActive ? .65f : .4f;
                GUI.color = waveColor;
                GUI.DrawTextureWithTexCoords(new Rect(16, 138, 439, 2), skin.Wave, new Rect(Time.unscaledTime * (selected.Extraction.Flowing ? -.4f : .16f), 0, 2, 1), true);
                GUI.color = oldWaveColor;
            }
            // Only the title strip, 145 by 28 px, drags the window, and ClampWindow keeps just the
            // x change.
            GUI.DragWindow(new Rect(0, 0, 145, 28));
        }

        /// <summary>
        /// Returns the input unchanged unless the slider moved, then snaps to the step and clamps;
        /// with step 5, a raw value of 47.3 becomes round(9.46) * 5 = 45.
        /// </summary>
        private float SettingSlider(string label, string suffix, float value, float min, float max, float step, float y)
        {
            GUI.Label(new Rect(14, y, 123, 24), label, skin.Label);
            float newValue = GUI.HorizontalSlider(new Rect(144, y + 9, 196, 8), value, min, max, skin.Track, skin.Thumb);
            // Shows two decimals for steps below 0.5 and one decimal otherwise.
            GUI.Label(new Rect(350, y, 102, 24), value.ToString(step < .5f ? "0.##" : "0.#") + suffix, skin.Center);
            return Mathf.Abs(value - newValue) > .0001f ? Mathf.Clamp(Mathf.Round(newValue / step) * step, min, max) : value;
        }

        /// <summary>
        /// Draws the settings tabs and sends the body to one of the three page methods by
        /// settingsPage; changing tab drops text focus.
        /// </summary>
        private void DrawSettings(int id)
        {
            skin.Background(Width, settingsWindow.height);
            GUI.Label(new Rect(14, 8, 325, 20), "SETTINGS  /  " + BeamName(selected), skin.Title);
            if (skin.Icon(new Rect(439, 7, 21, 21), skin.Close, "x", "Back to controls")) { settings = false; GUI.FocusControl(null); return; }
            for (int i = 0; i < SettingsPages.Length; i++)
                if (GUI.Button(new Rect(13 + i * 149, 39, i == 2 ? 144 : 143, 26), SettingsPages[i], settingsPage == i ? skin.Active : skin.Button)) { settingsPage = i; textFocused = false; GUI.FocusControl(null); }
            // With no emitter, only the message is drawn, and the method returns before the page
            // body and the drag strip.
            if (selected == null) { GUI.Label(new Rect(14, 77, 438, 24), "No tractor beams on this vessel", skin.Label); return; }
            if (settingsPage == 0) DrawControlSettings(); else if (settingsPage == 1) DrawAppearanceSettings(); else DrawDetails();
            GUI.DragWindow(new Rect(0, 0, 410, 28));
        }

        private void DrawControlSettings()
        {
            // Each slider writes straight into the module's field on every GUI pass.
            selected.strength = SettingSlider("Strength", "%", selected.strength, 5, 1000, 5, 75);
            selected.moveSpeed = SettingSlider("Move speed", " m/s", selected.moveSpeed, .5f, 100, .5f, 105);
            selected.movementSmoothing = SettingSlider("Move smoothing", "%", selected.movementSmoothing, 0, 100, 5, 135);
            selected.antiRollStrength = SettingSlider("Anti-roll strength", "%", selected.antiRollStrength, 0, 500, 25, 165);
            selected.steeringArc = SettingSlider("Aim angle", " deg", selected.steeringArc, 30, 240, 10, 195);
            if (GUI.Button(new Rect(13, 231, 442, 27), "Keep steady: " + (selected.holdOrientation ? "On" : "Off"), selected.holdOrientation ? skin.Active : skin.Button)) selected.holdOrientation = !selected.holdOrientation;
            // A displayed estimate of the holding cost, 0.5 + strength * 0.025 EC/s; a strength of
            // 100 shows 3.0 EC/s.
            GUI.Label(new Rect(14, 268, 436, 20), "Holding: " + (.5f + selected.strength * .025f).ToString("0.0") + " EC/s  |  Extraction: +10 EC/s", skin.Muted);
        }

        private void DrawAppearanceSettings()
        {
            GUI.Label(new Rect(14, 75, 116, 24), "Name", skin.Label);
            GUI.SetNextControlName("KTB.BeamName");
            // Input is limited to 24 characters, and a null name is edited as an empty string.
            selected.beamName = GUI.TextField(new Rect(142, 75, 309, 24), selected.beamName ?? "", 24, skin.Field);
            // Return or Escape leaves the field and consumes the key, so textFocused turns false
            // in OnGUI and TextLock is released in the next Update.
            if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.Escape)) { GUI.FocusControl(null); Event.current.Use(); }
            selected.beamWidth = SettingSlider("Beam width", "", selected.beamWidth, 0.5f, 3, 0.25f, 108);
            // These counts are floats stepped by 1.
            selected.ringCount = SettingSlider("Beam rings", "", selected.ringCount, 0, 24, 1, 136);
            selected.filamentCount = SettingSlider("Filament count", "", selected.filamentCount, 0, 32, 1, 164);
            selected.filamentWidth = SettingSlider("Filament width", "%", selected.filamentWidth, 50, 400, 25, 192);
            selected.filamentCoverage = SettingSlider("Coverage", "%", selected.filamentCoverage, 10, 100, 5, 220);
            selected.targetGlowStrength = SettingSlider("Glow brightness", "%", selected.targetGlowStrength, 10, 200, 5, 248);
            if (GUI.Button(new Rect(13, 286, 214, 28), new GUIContent("Center beam: " + (selected.centerBeam ? "On" : "Off"), "Aim at the center of mass; Off keeps the clicked point"), selected.centerBeam ? skin.Active : skin.Button)) selected.centerBeam = !selected.centerBeam;
            if (GUI.Button(new Rect(235, 286, 220, 28), "Target glow: " + (selected.targetGlowEnabled ? "On" : "Off"), selected.targetGlowEnabled ? skin.Active : skin.Button)) selected.targetGlowEnabled = !selected.targetGlowEnabled;
        }

        private void DetailLine(float y, string text) { GUI.Label(new Rect(14, y, 438, 22), new GUIContent(text, text), skin.Muted); }
        /// <summary>
        /// A read-only diagnostics page; the load fractions are multiplied by 100 to show
        /// percentages.
        /// </summary>
        private void DrawDetails()
        {
            DetailLine(75, "Object: " + selected.CaptureObjectName);
            DetailLine(101, selected.CaptureInfo);
            DetailLine(127, selected.CaptureRangeInfo);
            DetailLine(153, "Mass " + selected.TargetMass.ToString("0.0") + " t  |  Beam " + (selected.BeamLoadFraction * 100).ToString("0") + "%  |  Anti-roll " + (selected.RotationLoad * 100).ToString("0") + "%");
            DetailLine(179, "Position " + selected.PositionError.ToString("0.00") + " m  |  Rotation " + selected.RotationError.ToString("0.0") + " deg");
            DetailLine(205, "Input: " + selected.InputStatus);
        }

        /// <summary>
        /// Both the close icon and the Controls button return to the main window, while the Extract
        /// tab is a highlighted button with no action.
        /// </summary>
        private void DrawTool(int id)
        {
            skin.Background(Width, settingsWindow.height);
            GUI.Label(new Rect(14, 8, 380, 20), "EXTRACT  /  " + BeamName(selected), skin.Title);
            if (skin.Icon(new Rect(439, 7, 21, 21), skin.Close, "x", "Back to controls")) { toolPage = 0; return; }
            if (GUI.Button(new Rect(13, 39, 218, 26), "Controls", skin.Button)) { toolPage = 0; return; }
            GUI.Button(new Rect(237, 39, 218, 26), "Extract", skin.Active);
            if (selected == null || !selected.HasTarget) { GUI.Label(new Rect(14, 77, 438, 24), "Capture an object first", skin.Label); return; }
            bool oldEnabled = GUI.enabled;
            // The extraction controls can be clicked only while the beam reports ControlsReady.
            GUI.enabled = oldEnabled && selected.ControlsReady;
            DrawExtraction();
            GUI.enabled = oldEnabled;
            GUI.DragWindow(new Rect(0, 0, 410, 28));
        }

        private void HeadingButton(float x, float y, float width, BeamHeading heading)
        {
            // Highlighted only when this heading is chosen and Keep steady is on.
            if (GUI.Button(new Rect(x, y, width, 27), BeamAttitude.Label(heading), selected.Heading == heading && selected.holdOrientation ? skin.Active : skin.Button)) selected.SetHeading(heading);
        }
        private static void ArrowLine(Vector2 start, Vector2 end)
        {
            // Rotates the GUI matrix around the start point by the segment's angle, draws a 2 px
            // bar as long as the segment, then restores the matrix.
            Matrix4x4 old = GUI.matrix; Vector2 vector = end - start;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg, start);
            GUI.DrawTexture(new Rect(start.x, start.y - 1, vector.magnitude, 2), Texture2D.whiteTexture);
            GUI.matrix = old;
        }
        private void DrawRotation()
        {
            GUI.Label(new Rect(151, 180, 86, 24), "Turn speed", skin.Label);
            float speed = GUI.HorizontalSlider(new Rect(243, 189, 121, 8), selected.turnSpeed, 15, 180, skin.Track, skin.Thumb);
            // Turn speed is snapped to steps of 15 between 15 and 180 deg/s on every pass.
            selected.turnSpeed = Mathf.Clamp(Mathf.Round(speed / 15) * 15, 15, 180);
            GUI.Label(new Rect(373, 180, 82, 24), selected.turnSpeed.ToString("0") + " deg/s", skin.Center);
            for (int i = 0; i < ArrowDirections.Length; i++)
            {
                Rect rect = ArrowRect(i);
                // The button's click result is ignored, because UpdateRotationInput handles
                // presses through ArrowRect; the button here supplies the look and the tooltip.
                GUI.Button(rect, new GUIContent("", "Hold to rotate; release to stop"), heldArrow == i ? skin.Active : skin.Button);
                if (Event.current.type != EventType.Repaint) continue;
                // The y sign is flipped because ArrowDirections points up while GUI y points down.
                Vector2 direction = new Vector2(ArrowDirections[i].x, -ArrowDirections[i].y).normalized;
                Vector2 tip = rect.center + direction * 10, side = new Vector2(-direction.y, direction.x);
                Color oldColor = GUI.color; GUI.color = GUI.enabled ? heldArrow == i ? OrbitalSkin.Pink : new Color(.85f, .91f, 1f) : new Color(.4f, .45f, .5f);
                // Draws a 20 px shaft through the cell centre and two 7 px barbs back from the
                // tip.
                ArrowLine(rect.center - direction * 10, tip); ArrowLine(tip, tip - direction * 7 + side * 7); ArrowLine(tip, tip - direction * 7 - side * 7); GUI.color = oldColor;
            }
            // The four heading buttons fill a 2x2 grid to the right of the arrow pad.
            HeadingButton(151, 106, 149, BeamHeading.MatchShip); HeadingButton(306, 106, 149, BeamHeading.FaceShip);
            HeadingButton(151, 143, 149, BeamHeading.FaceAway); HeadingButton(306, 143, 149, BeamHeading.Hold);
        }
        private void DrawExtraction()
        {
            ResourceExtraction extraction = selected.Extraction; ResourceExtraction.Choice choice = extraction.Selected;
            bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && extraction.Choices.Count > 1;
            if (GUI.Button(new Rect(13, 77, 28, 27), "<", skin.Small)) selected.SelectResource(-1);
            if (GUI.Button(new Rect(425, 77, 28, 27), ">", skin.Small)) selected.SelectResource(1);
            GUI.enabled = oldEnabled;
            // Read again because the arrow buttons may have changed the selected resource during
            // this pass.
            choice = extraction.Selected;
            GUI.Label(new Rect(47, 77, 371, 27), new GUIContent(choice == null ? "No resources" : choice.Label, choice == null ? "No resources" : choice.Label), skin.Center);
            string deposits = choice != null && choice.Deposits.Count > 0 ? "Natural deposits" : "Target tanks";
            GUI.Label(new Rect(14, 111, 438, 21), deposits + "  |  " + (choice == null ? "0 / 0" : (extraction.Index + 1) + " / " + extraction.Choices.Count), skin.Muted);
            GUI.Label(new Rect(14, 139, 438, 22), "Available  " + extraction.Available(choice).ToString("N1") + " u", skin.Label);
            GUI.Label(new Rect(14, 165, 438, 22), "Room on ship  " + extraction.FreeSpace(choice).ToString("N1") + " u", skin.Label);
            selected.extractionRate = SettingSlider("Transfer rate", " u/s", selected.extractionRate, 1, 500, 1, 192);
            Color oldColor = GUI.color;
            if (extraction.Active) GUI.color = new Color(.35f, 1f, .75f);
            // Start is enabled only when readiness reports "Ready", and Stop whenever extraction
            // is active.
            GUI.enabled = oldEnabled && (extraction.Active || extraction.Readiness() == "Ready");
            if (GUI.Button(new Rect(13, 226, 214, 29), extraction.Active ? "Stop extraction" : "Start extraction", skin.Button)) selected.ToggleExtraction();
            GUI.enabled = oldEnabled; GUI.color = oldColor;
            GUI.Label(new Rect(236, 226, 218, 29), extraction.Rate.ToString("0.0") + " u/s  |  " + extraction.Moved.ToString("0.0") + " u", skin.Muted);
            // The live status is shown while active or when it is not "Ready"; otherwise the
            // readiness check explains what blocks a start.
            string status = extraction.Active || extraction.Status != "Ready" ? extraction.Status : extraction.Readiness();
            GUI.Label(new Rect(14, 261, 438, 22), new GUIContent(status, status), skin.Muted);
            GUI.Label(new Rect(14, 286, 438, 20), "Target -> your ship  |  +10 EC/s while extracting", skin.Muted);
        }

        private void DrawReticle()
        {
            // The steering stick is drawn even when there is no reticle to show.
            DrawStick();
            if (selected == null || !selected.HasReticle || skin.Reticle == null) return;
            Camera camera = ModuleTractorBeam.FlightViewCamera(); if (camera == null) return;
            // Skips points behind the camera (z <= 0) and points off screen.
            Vector3 point = camera.WorldToScreenPoint(selected.ReticlePosition); if (point.z <= 0 || point.x < 0 || point.x > Screen.width || point.y < 0 || point.y > Screen.height) return;
            // The reticle is hidden while it would sit under the current window.
            Vector2 guiPoint = new Vector2(point.x, Screen.height - point.y); Rect panel = settings || toolPage != 0 ? settingsWindow : window; if (panel.Contains(guiPoint)) return;
            // Orange at the steering limit or over a candidate, pink with a held target, blue
            // otherwise.
            Color oldColor = GUI.color; GUI.color = selected.AtLimit || selected.HasCandidate ? new Color(1, .67f, .23f) : selected.HasTarget ? OrbitalSkin.Pink : OrbitalSkin.Blue;
            GUI.DrawTexture(new Rect(guiPoint.x - 12, guiPoint.y - 12, 24, 24), skin.Reticle);
            GUI.color = oldColor;
            if ((selected.IsAiming && !selected.HasCandidate) || selected.AtLimit)
            {
                // The hint box is kept on screen with a 272 px margin on the right and is skipped
                // when it would overlap the panel.
                Rect label = new Rect(Mathf.Clamp(guiPoint.x + 18, 0, Mathf.Max(0, Screen.width - 272)), Mathf.Clamp(guiPoint.y + 14, 0, Mathf.Max(0, Screen.height - 22)), 268, 22);
                if (!panel.Overlaps(label))
                {
                    GUI.color = new Color(.03f, .04f, .06f, .82f); GUI.DrawTexture(label, Texture2D.whiteTexture); GUI.color = oldColor;
                    GUI.Label(new Rect(label.x + 6, label.y, label.width - 12, label.height), selected.IsAiming ? selected.CaptureInfo : "Steering limit", skin.Muted);
                }
            }
        }

        private void DrawStick()
        {
            if (selected == null || !selected.ShowStick) return;
            // StickOrigin is in screen coordinates with y up, so it is flipped into GUI space.
            Vector2 origin = selected.StickOrigin; origin.y = Screen.height - origin.y;
            if ((settings || toolPage != 0 ? settingsWindow : window).Contains(origin)) return;
            Color oldColor = GUI.color; Color guide = OrbitalSkin.Pink; guide.a = .5f; GUI.color = guide;
            // Twelve guide dots every 30 degrees on a 36 px ring; an input of length 1 puts the
            // moving dot on that ring.
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI / 6f;
                GUI.DrawTexture(new Rect(origin.x + Mathf.Cos(angle) * 36 - 1, origin.y + Mathf.Sin(angle) * 36 - 1, 2, 2), Texture2D.whiteTexture);
            }
            GUI.DrawTexture(new Rect(origin.x - 2, origin.y - 2, 4, 4), Texture2D.whiteTexture);
            Vector2 input = selected.StickInput;
            GUI.color = OrbitalSkin.Pink;
            // Input y is subtracted because GUI y grows downward.
            GUI.DrawTexture(new Rect(origin.x + input.x * 36 - 3, origin.y - input.y * 36 - 3, 6, 6), Texture2D.whiteTexture);
            GUI.color = oldColor;
        }

        /// <summary>
        /// Only x is stored, since ClampWindow derives y from the screen height.
        /// </summary>
        private void SavePosition() { PlayerPrefs.SetFloat("KTB.BottomPanelX", window.x); }
        private void OnDestroy()
        {
            // Only the primary copy unsubscribes, removes its button and locks, saves its
            // position, destroys a texture it generated, and clears the static instance.
            if (instance != this) return;
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnLauncherDestroyed);
            if (launcherButton != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(launcherButton);
            ClearInputLocks(); SavePosition(); PlayerPrefs.Save();
            if (ownsLauncherTexture && launcherTexture != null) Destroy(launcherTexture);
            instance = null;
        }
    }
}
