/*
 * Checks what the beam draws by reading each camera's list of renderers from its last render and
 * picking them out by object name. The tests cover the core line and its bloom, the contact
 * corona, and the field filaments. Together they cover the red capture colour, how the beam grows
 * and retracts over frames, how the filament count, width and surface contact follow their
 * settings, and that nothing is drawn in map view or for a second camera. Holding builds the
 * common captured state, with the object 30 m above the emitter.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace KerbalTractorBeam.Tests
{
    public class VisualsTests
    {
        /// <summary>
        /// The bloom colour expected while a target is held. Channels are compared to three
        /// decimals and alpha is ignored.
        /// </summary>
        static readonly Color Red = new Color(1f, .13f, .28f);

        // What a camera drew in its last render, found by the names the plug-in gives its objects.
        static Renderer Drawn(Camera camera, string name) => camera.Drawn.FirstOrDefault(r => r.name == name);
        static LineRenderer Core(Scene scene) => (LineRenderer)Drawn(scene.Game.Camera, "White-hot core");
        /// <summary>
        /// Names that contain "glow" are left out, so each filament is counted once and not
        /// together with its glow companion.
        /// </summary>
        static LineRenderer[] Filaments(Camera camera) => camera.Drawn.OfType<LineRenderer>()
            .Where(r => r.name.StartsWith("Field filament ") && !r.name.Contains("glow")).ToArray();

        /// <summary>
        /// Run for 0.3 s after capture so the contact has time to reach the target and the
        /// filaments appear before the tests read them.
        /// </summary>
        static Scene Holding(out Vessel drifter)
        {
            Scene scene = new Scene();
            drifter = scene.Object("Drifter", new Vector3(0f, 30f, 0f));
            scene.Start();
            scene.Capture(drifter);
            scene.Game.Run(.3f);
            return scene;
        }

        static void AssertColor(Color expected, Color actual)
        {
            Assert.Equal(expected.r, actual.r, 3);
            Assert.Equal(expected.g, actual.g, 3);
            Assert.Equal(expected.b, actual.b, 3);
        }

        [Fact]
        public void CapturedBeamRunsFromTheEmitterToTheContactInRed()
        {
            Scene scene = Holding(out Vessel drifter);
            LineRenderer core = Core(scene);
            Assert.NotNull(core);
            Transform root = core.transform.parent;
            Vector3 emitter = scene.Emitter.transform.position, toward = drifter.vesselTransform.position - emitter;
            // The beam's root object sits on the emitter and its forward axis points at the
            // target. The core's end point is therefore just a z distance along that axis.
            Assert.True(Vector3.Distance(root.position, emitter) < .01f);
            Assert.True(Vector3.Angle(root.forward, toward) < .5f);
            // The contact is on the drifter's near face, 1 m short of its centre.
            Assert.InRange(core.GetPosition(1).z, toward.magnitude - 1.1f, toward.magnitude - .95f);
            AssertColor(Red, ((LineRenderer)Drawn(scene.Game.Camera, "Core bloom")).startColor);
            // Eight filaments are expected with the default settings.
            Assert.Equal(8, Filaments(scene.Game.Camera).Length);
        }

        [Fact]
        public void BeamExtendsOverItsTravelTimeAndRetreatsOnRelease()
        {
            Scene scene = new Scene();
            Vessel drifter = scene.Object("Drifter", new Vector3(0f, 30f, 0f));
            scene.Start();
            Assert.Null(Core(scene));

            // Aiming: the beam grows from the emitter toward the aim point, orange on a candidate.
            scene.Beam.Events["ToggleAim"].Invoke();
            scene.Point(drifter);
            // A single frame after aiming starts, the core's end must be under a quarter of its
            // length after 0.2 s. The beam grows over time rather than appearing at full length.
            scene.Game.Frame();
            float first = Core(scene).GetPosition(1).z;
            scene.Game.Run(.2f);
            float reach = Core(scene).GetPosition(1).z;
            Assert.True(first < reach * .25f, first + " of " + reach);
            // While aiming at a candidate the bloom is orange, not the red used once something is
            // held.
            AssertColor(new Color(1f, .66f, .12f), ((LineRenderer)Drawn(scene.Game.Camera, "Core bloom")).startColor);

            // Capture: the contact runs out along the beam over some frames; the glow waits for it.
            scene.Game.Click(scene.Game.ScreenPoint(drifter.vesselTransform.position));
            Assert.True(scene.Beam.HasTarget);
            float length = Core(scene).GetPosition(1).z;
            // Right after the click the corona is still in the first half of the beam, and there
            // are no filaments yet. After 0.2 s it has reached the core's end and the filaments
            // appear.
            Assert.InRange(Drawn(scene.Game.Camera, "Contact corona").transform.localPosition.z, 0f, length * .5f);
            Assert.Empty(Filaments(scene.Game.Camera));
            scene.Game.Run(.2f);
            Assert.Equal(length, Drawn(scene.Game.Camera, "Contact corona").transform.localPosition.z, 0);
            Assert.NotEmpty(Filaments(scene.Game.Camera));

            // Release: the beam draws back into the emitter, then both it and the glow are gone.
            length = Core(scene).GetPosition(1).z;
            scene.Beam.Events["ReleaseTarget"].Invoke();
            scene.Game.Frame();
            // One frame after release the core is shorter but not yet gone, between 0.1 m and 99%
            // of its held length. After 0.3 s neither the core nor the filaments are drawn.
            Assert.InRange(Core(scene).GetPosition(1).z, .1f, length * .99f);
            scene.Game.Run(.3f);
            Assert.Null(Core(scene));
            Assert.Empty(Filaments(scene.Game.Camera));
        }

        [Fact]
        public void GlowFollowsFilamentCountAndWidthOverTheSurfaceAndZeroHidesIt()
        {
            Scene scene = Holding(out Vessel drifter);
            // The default width is read first so the check is relative: setting filamentWidth to
            // 200 must double the starting width.
            float width = Filaments(scene.Game.Camera)[0].startWidth;
            scene.Beam.Fields["filamentCount"].SetValue(3f, scene.Beam);
            scene.Beam.Fields["filamentWidth"].SetValue(200f, scene.Beam);
            scene.Game.Run(.6f);
            LineRenderer[] filaments = Filaments(scene.Game.Camera);
            Assert.Equal(3, filaments.Length);
            foreach (LineRenderer filament in filaments)
            {
                Assert.Equal(2f * width, filament.startWidth, 4);
                // Where the lead reaches the hull (after 16 lead steps) it lies on the 2 m box's face.
                Vector3 local = drifter.rootPart.transform.InverseTransformPoint(filament.transform.TransformPoint(filament.GetPosition(16)));
                // The largest absolute local coordinate on a 2 m box is 1 on its faces, so a value
                // of 0.98–1.1 puts the filament's 16th point on the hull.
                Assert.InRange(Mathf.Max(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z)), .98f, 1.1f);
            }

            // Turned half around, the filaments still run from the beam's side to the far side.
            scene.Beam.ActionFlip(null);
            // Three seconds is given for the flip to finish. Each filament's last point must then
            // sit more than 0.5 m past the object's centre on the side away from the emitter.
            scene.Game.Run(3f);
            Vector3 center = drifter.rootPart.transform.position, toward = (center - scene.Emitter.transform.position).normalized;
            foreach (LineRenderer filament in Filaments(scene.Game.Camera))
                Assert.True(Vector3.Dot(filament.transform.TransformPoint(filament.GetPosition(filament.positionCount - 1)) - center, toward) > .5f);

            // A filament count of 0 hides the filaments within one frame but leaves the core beam
            // drawn.
            scene.Beam.Fields["filamentCount"].SetValue(0f, scene.Beam);
            scene.Game.Frame();
            Assert.Empty(Filaments(scene.Game.Camera));
            Assert.NotNull(Core(scene));
        }

        [Fact]
        public void NothingShowsInMapViewOrForOtherCameras()
        {
            Scene scene = Holding(out _);
            // A freshly made camera draws none of the beam objects, even while the main camera
            // shows the held target.
            Camera other = new GameObject("Other camera").AddComponent<Camera>();
            other.Render();
            Assert.Null(Drawn(other, "White-hot core"));
            Assert.Empty(Filaments(other));
            Object.Destroy(other.gameObject);

            // In map view the beam is not drawn but the target stays held. After the map is closed
            // and 0.1 s has passed, the core is drawn again.
            MapView.MapIsEnabled = true;
            scene.Game.Frame();
            Assert.Null(Core(scene));
            Assert.Empty(Filaments(scene.Game.Camera));
            Assert.True(scene.Beam.HasTarget);

            MapView.MapIsEnabled = false;
            scene.Game.Run(.1f);
            Assert.NotNull(Core(scene));
        }
    }
}
