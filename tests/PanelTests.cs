/*
 * Drives the tractor beam's control panel end to end in a simulated scene. Each test builds a
 * Scene with a box object and opens the panel from the toolbar button. It then clicks, drags,
 * types and hovers at screen points taken from the rects the last GUI frame recorded. The helpers
 * turn those GUI rects, which have their origin at the top left, into mouse positions, which have
 * their origin at the bottom left. Assertions read back the beam module's fields and the text,
 * tooltips, images and input locks of the next drawn frame, so a frame must run after each input
 * before GUI.Frame reflects it.
 */
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    /// <summary>Job 17: the control panel, played with the mouse and keys on what the last frame drew.</summary>
    public class PanelTests
    {
        // What the last frame drew with this text (or, for an icon, this tooltip).
        static GUI.Item Drawn(string text) => GUI.Frame.LastOrDefault(i => i.text == text || i.text == "" && i.tooltip == text);
        /// <summary>
        /// Matches a substring in any item of the last frame, so a header such as "SETTINGS  /
        /// Beam 1" also counts as showing "SETTINGS".
        /// </summary>
        static bool Shows(string text) => GUI.Frame.Exists(i => i.text.Contains(text));
        /// <summary>
        /// GUI y grows downward and mouse y grows upward, so y is mirrored against the screen
        /// height: on a 1080-pixel screen, a GUI y of 100 becomes 980.
        /// </summary>
        static Vector2 Screen(Vector2 gui) => new Vector2(gui.x, UnityEngine.Screen.height - gui.y);
        /// <summary>
        /// Maps a fraction t along a slider to a screen point, with 9 pixels kept clear at each
        /// end. On a rect at x 100 and 218 wide, t 0 gives 109, t .5 gives 209 and t 1 gives 309,
        /// all at the rect's vertical middle.
        /// </summary>
        static Vector2 At(GUI.Item item, float t) => Screen(new Vector2(item.rect.x + 9f + (item.rect.width - 18f) * t, item.rect.center.y));
        /// <summary>
        /// Clicks the center of the last item drawn with that text or tooltip; Drawn returns null
        /// when nothing matches, so reading its rect then throws and fails the test.
        /// </summary>
        static void Click(Scene s, string text) => s.Game.Click(Screen(Drawn(text).rect.center));
        /// <summary>
        /// True while a lock of exactly this name is on the input lock stack.
        /// </summary>
        static bool Locked(string name) => InputLockManager.lockStack.ContainsKey(name);

        /// <summary>
        /// Shared setup: a box 20 m up, the scene started, the panel opened and drawn once, and by
        /// default the box captured so the holding controls are showing.
        /// </summary>
        static Scene Open(out Vessel box, bool capture = true)
        {
            Scene s = new Scene();
            box = s.Object("Box", new Vector3(0f, 20f, 0f));
            s.Start();
            s.Game.ToolbarButton.Click();
            s.Game.Frame();
            if (capture) s.Capture(box);
            return s;
        }

        /// <summary>
        /// The toolbar button toggles the panel, "Activate" starts aiming, and a click on the box
        /// captures it. Closing the panel keeps the hold, and the part's OpenControls event opens
        /// the panel again.
        /// </summary>
        [Fact]
        public void ToolbarButtonOpensPanelAndActivateCaptures()
        {
            Scene s = new Scene();
            Vessel box = s.Object("Box", new Vector3(0f, 20f, 0f));
            s.Start();
            ApplicationLauncherButton button = s.Game.ToolbarButton;
            Assert.Equal("KerbalTractorBeam/UI/toolbar", button.Texture.name);
            Assert.False(Shows("TRACTOR BEAM"));
            button.Click();
            s.Game.Frame();
            Assert.True(Shows("TRACTOR BEAM") && Shows("Beam 1"));
            Click(s, "Activate");
            Assert.True(s.Beam.IsAiming && Drawn("Cancel") != null);
            s.Point(box);
            // Aiming runs for 0.2 s over the box before the test looks for the reticle image.
            s.Game.Run(.2f);
            Assert.Contains(GUI.Frame, i => i.image != null && i.image.name == "KerbalTractorBeam/UI/reticle");
            s.Game.Click(s.Game.ScreenPoint(box.vesselTransform.position));
            s.Game.Run(.1f);
            Assert.True(s.Beam.HasTarget);
            Assert.True(Shows("Holding") && Shows("Box"));
            // A second click on the button closes the panel and turns the button off, and the held
            // object stays held.
            button.Click();
            s.Game.Frame();
            Assert.False(Shows("TRACTOR BEAM") || button.IsOn);
            Assert.True(s.Beam.HasTarget);
            s.Beam.Events["OpenControls"].Invoke();
            s.Game.Frame();
            Assert.True(Shows("TRACTOR BEAM") && button.IsOn);
        }

        [Fact]
        public void DistanceSliderFollowsThePressedMouseAndStepsGoBelowIt()
        {
            Scene s = Open(out Vessel box);
            GUI.Item slider = GUI.Frame.First(i => i.kind == "Slider");
            float min = s.Beam.MinimumDistance, max = s.Beam.MaximumDistance;
            // The fraction for 30 m is (30 - min) / (max - min), so a click there should set the
            // distance to exactly 30.
            s.Game.Click(At(slider, (30f - min) / (max - min)));
            Assert.Equal(30f, s.Beam.holdDistance);
            // The press starts at 10% and the mouse moves to the 12 m point before release, so the
            // value must follow the held mouse and not only clicks.
            s.Game.MouseAt(At(slider, .1f));
            s.Game.Press();
            s.Game.Frame();
            s.Game.MouseAt(At(slider, (12f - min) / (max - min)));
            s.Game.Frame();
            s.Game.Release();
            s.Game.Frame();
            Assert.Equal(12f, s.Beam.holdDistance);
            s.Game.Click(At(slider, 0f));
            Assert.Equal(min, s.Beam.holdDistance);
            // "-" steps one metre below the slider's own minimum, a value the slider alone cannot
            // reach.
            Click(s, "-");
            Assert.Equal(min - 1f, s.Beam.holdDistance);
            Click(s, "+");
            Click(s, "+");
            Assert.Equal(min + 1f, s.Beam.holdDistance);
            // The label is formatted with "0.#", so a whole number of metres shows no decimal
            // part.
            Assert.True(Shows((min + 1f).ToString("0.#") + " m"));
        }

        [Fact]
        public void SettingsSlidersSnapToTheirStepAndTogglesFlip()
        {
            Scene s = Open(out Vessel box, false);
            Click(s, "Settings");
            Assert.True(Shows("SETTINGS  /  Beam 1"));
            GUI.Item strength = GUI.Frame.First(i => i.kind == "Slider");
            // The fraction (257 - 5) / 995 implies a strength range that starts at 5 and spans
            // 995. The click aims at 257, and the test expects it to snap to 255.
            s.Game.Click(At(strength, (257f - 5f) / 995f));
            Assert.Equal(255f, s.Beam.strength);
            Assert.True(Shows("Holding: 6.9 EC/s"));
            // Toggle buttons carry their current state in the label, so clicking "Keep steady: On"
            // turns holdOrientation off.
            Click(s, "Keep steady: On");
            Assert.False(s.Beam.holdOrientation);
            Click(s, "Appearance");
            GUI.Item rings = GUI.Frame.Where(i => i.kind == "Slider").ElementAt(1);
            // Clicking the far end of the second slider on the Appearance page is expected to give
            // 24 rings.
            s.Game.Click(At(rings, 1f));
            Assert.Equal(24f, s.Beam.ringCount);
            Click(s, "Center beam: On");
            Assert.False(s.Beam.centerBeam);
            Click(s, "Details");
            Assert.True(Shows("Object: ") && Shows("Input: Idle"));
        }

        [Fact]
        public void NameFieldTakesTypedTextAndLocksShipControlsWhileFocused()
        {
            Scene s = Open(out Vessel box, false);
            Click(s, "Settings");
            Click(s, "Appearance");
            s.Game.Click(Screen(GUI.Frame.First(i => i.kind == "TextField").rect.center));
            // Twenty-six characters are typed and the expected name has 23, so the field must drop
            // the excess before Backspace removes one more.
            s.Game.Type("Hauler 1234567890123456789");
            s.Game.Key(KeyCode.Backspace);
            s.Game.Frame();
            s.Game.Frame();
            Assert.Equal("Hauler 1234567890123456", s.Beam.beamName);
            // While the field has focus, the text lock is on and time warp is locked as well.
            Assert.True(Locked("KTB.Text") && InputLockManager.IsLocked(ControlTypes.TIMEWARP));
            // Return ends editing, so the "x" typed afterwards must not reach the name, and the
            // text lock must clear.
            s.Game.Key(KeyCode.Return);
            s.Game.Type("x");
            s.Game.Frame();
            s.Game.Frame();
            Assert.False(Locked("KTB.Text"));
            Assert.Equal("Hauler 1234567890123456", s.Beam.beamName);
            // Shows matches substrings, so the header only needs to contain the new name's first
            // word.
            Assert.True(Shows("SETTINGS  /  Hauler"));
            Click(s, "Back to controls");
            Assert.True(Shows("TRACTOR BEAM") && Drawn("Hauler 1234567890123456") != null);
        }

        [Fact]
        public void ExtractPageCyclesResourcesAndStartsOnlyWhenReady()
        {
            Scene s = new Scene();
            // The ship's battery gets 1000 charge; the tank carries 100 liquid fuel plus 500
            // electric charge.
            s.Battery.Resources["ElectricCharge"].amount = 1000.0;
            Vessel box = s.Game.CreateVessel("Tank", new Vector3(0f, 20f, 0f), Quaternion.identity,
                s.Part("Tank", 1f, Vector3.one * 2f, "LiquidFuel", 100.0, "RESOURCE\n{\nname = ElectricCharge\namount = 500\nmaxAmount = 500\n}\n"));
            s.Start();
            // The extraction page opens before anything is captured and shows a prompt in place of
            // the resources.
            s.Beam.Events["OpenExtraction"].Invoke();
            s.Game.Frame();
            Assert.True(Shows("EXTRACT  /  Beam 1") && Shows("Capture an object first"));
            s.Capture(box);
            s.Game.Frame();
            // "1 / 2" counts the tank's two resources, with electric charge listed first.
            Assert.True(Shows("Electric Charge") && Shows("1 / 2"));
            Click(s, ">");
            // The ship has no liquid fuel tank, so Start on this resource leaves extraction
            // inactive.
            Assert.True(Shows("Liquid Fuel") && Shows("Add a matching tank to your ship"));
            Click(s, "Start extraction");
            Assert.False(s.Beam.Extraction.Active);
            Click(s, "<");
            Click(s, "Start extraction");
            Assert.True(s.Beam.Extraction.Active);
            s.Game.Run(1f);
            // After one second of extraction, the tank's charge has dropped below its starting
            // 500.
            Assert.True(box.Parts[0].Resources["ElectricCharge"].amount < 500.0);
            Click(s, "Stop extraction");
            Assert.False(s.Beam.Extraction.Active);
            Click(s, "Controls");
            Assert.True(Shows("TRACTOR BEAM"));
        }

        [Fact]
        public void InputLocksFollowHoverDragAndThePanelBlocksAiming()
        {
            Scene s = Open(out Vessel box, false);
            Vector2 panel = Screen(Drawn("Activate").rect.center);
            s.Game.MouseAt(panel);
            s.Game.Frame();
            // Hovering over the panel sets the panel lock, and that lock blocks camera controls.
            Assert.True(Locked("KTB.Panel") && InputLockManager.IsLocked(ControlTypes.CAMERACONTROLS));
            s.Point(box);
            s.Game.Frame();
            // Moving the pointer off the panel onto the box clears the lock.
            Assert.False(Locked("KTB.Panel"));
            // A press that starts on the panel stays with it: releasing over the object does not capture.
            Click(s, "Activate");
            s.Game.MouseAt(panel);
            s.Game.Press();
            s.Game.Frame();
            s.Point(box);
            s.Game.Run(.2f);
            // The lock stays while the press lasts, even though the pointer is now over the box.
            Assert.True(Locked("KTB.Panel"));
            s.Game.Release();
            s.Game.Run(.2f);
            Assert.False(s.Beam.HasTarget);
            s.Game.Click(s.Game.ScreenPoint(box.vesselTransform.position));
            s.Game.Run(.1f);
            Assert.True(s.Beam.HasTarget);
            Click(s, "Move");
            Assert.True(s.Beam.IsMoving);
            // In Move mode, a press in the flight view is dragged 60 right and 40 up in screen
            // coordinates.
            s.Game.MouseAt(new Vector2(600f, 500f));
            s.Game.Frame();
            s.Game.Press();
            s.Game.Frame();
            s.Game.MouseAt(new Vector2(660f, 540f));
            s.Game.Frame();
            // The drag lock takes over from the panel lock while the drag lasts.
            Assert.True(Locked("KTB.Drag") && !Locked("KTB.Panel"));
            // The thin white-texture rects drawn during the drag are collected, and 14 are
            // expected.
            Rect[] stick = GUI.Frame.Where(i => i.image == Texture2D.whiteTexture && i.rect.width < 7f).Select(i => i.rect).ToArray();
            Assert.Equal(14, stick.Length);
            // In GUI coordinates, smaller y is higher, so the last rect lies right of and above
            // the one before it, as the mouse moved.
            Assert.True(stick[13].center.x > stick[12].center.x && stick[13].center.y < stick[12].center.y);
            s.Game.Release();
            s.Game.Frame();
            Assert.False(Locked("KTB.Drag"));
        }

        /// <summary>
        /// Presses on the title's center, moves by the offset in GUI coordinates and releases,
        /// running a frame after each step so the panel sees every stage.
        /// </summary>
        static void DragTitle(Scene s, Vector2 by)
        {
            Vector2 from = Drawn("TRACTOR BEAM").rect.center;
            s.Game.MouseAt(Screen(from));
            s.Game.Press();
            s.Game.Frame();
            s.Game.MouseAt(Screen(from + by));
            s.Game.Frame();
            s.Game.Release();
            s.Game.Frame();
        }

        [Fact]
        public void WindowDraggedByItsTitleKeepsItsPlaceAcrossSessions()
        {
            // The finally block deletes the saved panel x, so the moved position cannot carry into
            // other tests.
            try
            {
                Scene s = Open(out Vessel box, false);
                Rect title = Drawn("TRACTOR BEAM").rect;
                // The drag moves 400 left and 300 up, yet only x changes: the window keeps its y.
                DragTitle(s, new Vector2(-400f, -300f));
                Assert.Equal(title.x - 400f, Drawn("TRACTOR BEAM").rect.x);
                Assert.Equal(title.y, Drawn("TRACTOR BEAM").rect.y);
                // A new scene reopens the panel at the x saved by the previous drag.
                s = Open(out box, false);
                Assert.Equal(title.x - 400f, Drawn("TRACTOR BEAM").rect.x);
                DragTitle(s, new Vector2(2000f, 0f));
                // A drag 2000 to the right is clamped: the title's x ends at the screen width less
                // 470 plus 13.
                Assert.Equal(UnityEngine.Screen.width - 470f + 13f, Drawn("TRACTOR BEAM").rect.x);
            }
            finally { PlayerPrefs.DeleteKey("KTB.BottomPanelX"); }
        }

        [Fact]
        public void HoldingControlsActOnTheHeldObject()
        {
            Scene s = Open(out Vessel box);
            // The status line shows the tooltip of what the mouse is over.
            s.Game.MouseAt(Screen(Drawn("Move").rect.center));
            s.Game.Frame();
            // The status line draws the hovered button's tooltip as a Label.
            Assert.Equal("Label", Drawn("Toggle Move; hold left click in the flight view to steer").kind);
            // "Lock" flips towMode, and a second click flips it back.
            Click(s, "Lock");
            Assert.True(s.Beam.towMode);
            Click(s, "Lock");
            Assert.False(s.Beam.towMode);
            Click(s, "Landing HUD: Off");
            Assert.True(s.Beam.landingHud);
            Click(s, "Face ship");
            Assert.Equal(BeamHeading.FaceShip, s.Beam.Heading);
            GUI.Item turn = GUI.Frame.Where(i => i.kind == "Slider").ElementAt(1);
            s.Game.Click(At(turn, 0f));
            // The left end of the second slider on this page sets a turn speed of 15.
            Assert.Equal(15f, s.Beam.turnSpeed);
            Quaternion before = box.vesselTransform.rotation;
            // The fifth button with the hold-to-rotate tooltip is the one pressed here.
            GUI.Item right = GUI.Frame.Where(i => i.kind == "Button" && i.tooltip == "Hold to rotate; release to stop").ElementAt(4);
            s.Game.MouseAt(Screen(right.rect.center));
            s.Game.Press();
            s.Game.Run(1f);
            float turned = Quaternion.Angle(before, box.vesselTransform.rotation);
            s.Game.Release();
            s.Game.Run(1f);
            // Holding the button for a second turns the box more than 5 degrees; after release,
            // the next second adds less than 1 degree.
            Assert.True(turned > 5f && Quaternion.Angle(before, box.vesselTransform.rotation) - turned < 1f);
            Click(s, "Front");
            Assert.Equal("Moving in front of ship", s.Beam.Hint);
        }

        [Fact]
        public void WithoutGameDataTexturesThePanelDrawsItsOwn()
        {
            Scene s = new Scene();
            // The game data root is an empty temporary folder, deleted once the scene has started,
            // so no texture file can be found.
            GameDatabase.Instance.root = System.IO.Directory.CreateTempSubdirectory().FullName;
            s.Start();
            System.IO.Directory.Delete(GameDatabase.Instance.root);
            Texture2D icon = (Texture2D)s.Game.ToolbarButton.Texture;
            // The toolbar icon is then built in code, so one expected pixel is pink and the corner
            // is not.
            Assert.Equal(OrbitalSkin.Pink, icon.GetPixel(9, 20));
            Assert.NotEqual(OrbitalSkin.Pink, icon.GetPixel(2, 2));
            s.Game.ToolbarButton.Click();
            s.Game.Frame();
            // The panel still draws, including its "+" and "x" text buttons.
            Assert.True(Shows("TRACTOR BEAM") && Drawn("+") != null && Drawn("x") != null);
        }

        [Fact]
        public void DisabledButtonsDoNothing()
        {
            Scene s = Open(out Vessel box, false);
            // With nothing captured, the resource arrow, Extract and Release are all disabled.
            Assert.False(Drawn(">").enabled || Drawn("Extract").enabled || Drawn("Release").enabled);
            Click(s, "Extract");
            // Clicking the disabled Extract button leaves the extraction page closed.
            Assert.False(Shows("EXTRACT"));
            s.Capture(box);
            // Once the box is held, Activate is disabled; clicking it neither starts aiming nor
            // posts a message, and the hold is kept.
            Assert.False(Drawn("Activate").enabled);
            Click(s, "Activate");
            Assert.False(s.Beam.IsAiming || s.Posted("Release the object"));
            Assert.True(s.Beam.HasTarget);
        }
    }
}
