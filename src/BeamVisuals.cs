/*
 * Builds and animates an energy beam between two world points from Unity line renderers and
 * generated meshes and textures. The constructor looks for an additive shader, makes three
 * materials from textures drawn in code, parents every renderer under one root object and hides
 * it. Draw is meant to run each frame: it places the root at the start point facing the end,
 * advances a shared phase at most once per frame, then rewrites positions and colors for the core,
 * halo, tube, spiral strands, rings, flares and sparks in root-local space. Hide deactivates the
 * root, and Dispose destroys it along with every asset recorded through Own.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace KerbalTractorBeam {
    internal sealed class BeamVisuals : System.IDisposable {
        // Topology is fixed: overlapping solids, stable filaments, traveling phase markers.
        private const int TubeSteps = 36, TubeSides = 24, StrandPoints = 96, RingPoints = 49, RingCount = 24, SparkCount = 36;
        private GameObject root;
        /// <summary>
        /// Holds every material, mesh and texture created through Own so Dispose can destroy them;
        /// the child GameObjects and their components go with the root instead.
        /// </summary>
        private readonly List<Object> owned = new List<Object>();
        private Material lineMaterial, tubeMaterial, flareMaterial;
        private LineRenderer core, halo;
        private readonly LineRenderer[] strands = new LineRenderer[3];
        private readonly LineRenderer[] rings = new LineRenderer[RingCount];
        private readonly Vector3[][] strandVertices = new Vector3[3][];
        private readonly Vector3[][] ringVertices = new Vector3[RingCount][];
        private readonly Vector3[] beamVertices = new Vector3[2];
        private Mesh tube, sparkMesh;
        private Vector3[] tubeVertices, sparkVertices;
        private Color[] tubeColors, sparkColors;
        private MeshFilter sourceFlare, contactFlare;
        private MeshRenderer contactRenderer;
        /// <summary>
        /// Frame number of the last phase advance, so several Draw calls in one frame move the
        /// phase only once; -1 lets the first Draw always advance it.
        /// </summary>
        private int phaseFrame = -1;
        /// <summary>
        /// Reused four-entry buffers for the flare quads' vertex colors, so Draw allocates no new
        /// arrays.
        /// </summary>
        private readonly Color[] sourceColors = new Color[4], contactColors = new Color[4];
        private float phase;
        internal float Phase { get { return phase; } }
        internal string ShaderName { get; private set; }

        internal BeamVisuals() {
            // The first shader found in this fallback chain is used for all three materials.
            var shader = Shader.Find("Particles/Additive") ?? Shader.Find("KSP/Particles/Additive") ??
                Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Unlit/Transparent");
            ShaderName = shader == null ? "MISSING" : shader.name;
            // With no shader the root stays null, so Draw and Hide do nothing and Dispose only
            // clears an empty list.
            if (shader == null) { Debug.LogError("[KTB 0.95] No compatible beam shader was found."); return; }
            root = new GameObject("KTB energy conduit"); root.layer = 0;
            lineMaterial = MakeMaterial(shader, SoftTexture(false));
            tubeMaterial = MakeMaterial(shader, EnergyTexture());
            flareMaterial = MakeMaterial(shader, SoftTexture(true));
            core = MakeLine("White-hot core", 2, lineMaterial);
            halo = MakeLine("Core bloom", 2, lineMaterial);
            for (int i = 0; i < 3; i++) { strands[i] = MakeLine("Spiral filament " + i, StrandPoints, lineMaterial); strandVertices[i] = new Vector3[StrandPoints]; }
            for (int i = 0; i < RingCount; i++) { rings[i] = MakeLine("Traveling wave " + i, RingPoints, lineMaterial); ringVertices[i] = new Vector3[RingPoints]; }
            BuildTube(); sourceFlare = MakeQuad("Emitter corona", flareMaterial); contactFlare = MakeQuad("Contact corona", flareMaterial);
            // Starts hidden so nothing shows until the first Draw with usable endpoints.
            contactRenderer = contactFlare.GetComponent<MeshRenderer>(); BuildSparks(); Hide();
        }

        private T Own<T>(T value) where T : Object { owned.Add(value); return value; }
        private Material MakeMaterial(Shader shader, Texture2D texture) {
            var mat = Own(new Material(shader));
            // Tint and main colors are set to white where the shader has them, so the material
            // adds no color of its own and the texture supplies only the alpha shape.
            mat.mainTexture = texture; if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", Color.white);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            mat.renderQueue = (int)RenderQueue.Transparent; return mat;
        }
        /// <summary>
        /// SetParent with worldPositionStays false leaves each child at the root's origin, so child
        /// positions are in beam-local space.
        /// </summary>
        private GameObject Child(string name) { var go = new GameObject(name) { layer = 0 }; go.transform.SetParent(root.transform, false); return go; }
        private void Configure(Renderer renderer, Material mat) {
            renderer.sharedMaterial = mat; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }
        private LineRenderer MakeLine(string name, int count, Material material) {
            var line = Child(name).AddComponent<LineRenderer>(); Configure(line, material);
            // Local-space points mean each position's z is its distance from the start along the
            // beam, because the root faces the end point.
            line.useWorldSpace = false; line.alignment = LineAlignment.View; line.textureMode = LineTextureMode.Stretch;
            line.positionCount = count; line.numCapVertices = 4; line.numCornerVertices = 2; return line;
        }
        private MeshFilter MakeMesh(string name, Mesh mesh, Material mat) {
            var go = Child(name); var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = mesh; Configure(go.AddComponent<MeshRenderer>(), mat); return filter;
        }
        private MeshFilter MakeQuad(string name, Material mat) {
            var mesh = Own(new Mesh()); mesh.name = name;
            mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 }; mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white }; mesh.RecalculateBounds();
            return MakeMesh(name, mesh, mat);
        }
        private void BuildTube() {
            // The grid has TubeSteps+1 rings along the beam and TubeSides+1 columns around it, the
            // last column repeating the first angle so the texture coordinate can reach 1 at the
            // seam: 37 × 25 = 925 vertices and 36 × 24 × 6 = 5184 triangle indices.
            const int columns = TubeSides + 1; tubeVertices = new Vector3[(TubeSteps + 1) * columns]; tubeColors = new Color[tubeVertices.Length];
            var uvs = new Vector2[tubeVertices.Length]; var triangles = new int[TubeSteps * TubeSides * 6]; int cursor;
            for (int r = 0; r <= TubeSteps; r++) for (int c = 0; c <= TubeSides; c++) uvs[r * columns + c] = new Vector2((float)r / TubeSteps, (float)c / TubeSides);
            cursor = 0; for (int r = 0; r < TubeSteps; r++) for (int c = 0; c < TubeSides; c++) {
                // a is the vertex at row r and column c, and b is the same column one row further
                // along; the two triangles cover the cell between them.
                int a = r * columns + c, b = a + columns; triangles[cursor++] = a; triangles[cursor++] = b; triangles[cursor++] = a + 1; triangles[cursor++] = a + 1; triangles[cursor++] = b; triangles[cursor++] = b + 1;
            }
            // Vertices and colors stay zeroed until Draw fills them; MarkDynamic suits meshes that
            // are rewritten every frame.
            tube = Own(new Mesh()); tube.name = "Tapered plasma envelope"; tube.MarkDynamic(); tube.vertices = tubeVertices; tube.uv = uvs; tube.colors = tubeColors; tube.triangles = triangles;
            MakeMesh(tube.name, tube, tubeMaterial);
        }
        private void BuildSparks() {
            // Thirty-six separate quads give 144 vertices and 216 indices; positions are placed by
            // Draw to face the camera.
            sparkVertices = new Vector3[SparkCount * 4]; sparkColors = new Color[sparkVertices.Length];
            var uvs = new Vector2[sparkVertices.Length]; var triangles = new int[SparkCount * 6];
            for (int i = 0; i < SparkCount; i++) { int v = i * 4, t = i * 6; uvs[v] = Vector2.zero; uvs[v+1] = Vector2.right; uvs[v+2] = Vector2.one; uvs[v+3] = Vector2.up;
                triangles[t] = v; triangles[t+1] = v+2; triangles[t+2] = v+1; triangles[t+3] = v; triangles[t+4] = v+3; triangles[t+5] = v+2; }
            sparkMesh = Own(new Mesh()); sparkMesh.name = "Energy motes"; sparkMesh.MarkDynamic(); sparkMesh.vertices = sparkVertices; sparkMesh.colors = sparkColors; sparkMesh.uv = uvs; sparkMesh.triangles = triangles;
            MakeMesh(sparkMesh.name, sparkMesh, flareMaterial);
        }

        internal void Draw(Vector3 start, Vector3 end, Camera camera, Color tint, float width, int ringCount, bool locked, int reelDirection, bool candidate, bool extracting = false, float opacity = 1f, float captureWave = 1f, bool arriving = false) {
            if (root == null || camera == null) return;
            var delta = end - start; float length = delta.magnitude;
            // Non-finite or very short beams are hidden, which also keeps the division by length
            // inside LookRotation away from near-zero values.
            if (!TractorMath.Finite(delta) || length < .15f) { Hide(); return; }
            // The root's forward axis points at the end, so every generated point uses z for
            // distance along the beam and x and y for its cross-section.
            root.transform.position = start; root.transform.rotation = Quaternion.LookRotation(delta / length); root.transform.localScale = Vector3.one; root.SetActive(true);
            width = Mathf.Clamp(width, .5f, 3f); ringCount = Mathf.Clamp(ringCount, 0, RingCount);
            // Phase speed per second: extracting gives -1.1; with no reeling, locked gives .18 and
            // unlocked .32; reeling gives reelDirection × .75, with reelDirection used unclamped.
            float now = Time.unscaledTime, phaseRate = extracting ? -1.1f : reelDirection == 0 ? (locked ? .18f : .32f) : reelDirection * .75f;
            // Frame time is capped at .1 s so a stall cannot jump the animation, and Repeat keeps
            // phase in [0, 1): with phase .95, rate .75 and a .5 s frame, .95 + .1 × .75 = 1.025
            // wraps to .025.
            if (phaseFrame != Time.frameCount) { phase = Mathf.Repeat(phase + Mathf.Min(Time.unscaledDeltaTime, .1f) * phaseRate, 1f); phaseFrame = Time.frameCount; }
            // Brightness is 1 when locked, .85 for a candidate and .55 otherwise, times clamped
            // opacity; flicker swings between .8 and 1 while extracting and between .88 and 1
            // otherwise.
            float visible = (locked ? 1f : (candidate ? .85f : .55f)) * Mathf.Clamp01(opacity), flicker = extracting ? .9f + .1f * Mathf.Sin(now * 14f) : .94f + .06f * Mathf.Sin(now * 9f);
            // While a lock's capture wave is below 1, the tint is blended from a fixed blue toward
            // the given tint, and it is pure blue at 0.
            if (locked && captureWave < 1f) tint = Color.Lerp(new Color(.12f, .65f, 1f), tint, Mathf.Clamp01(captureWave));
            // The end size is length × .012 clamped to .38–.85, scaled by width / 1.5: a 50-unit
            // beam at width 1.5 gives .6.
            var sourceSize = Vector2.one * Mathf.Clamp(length * .012f, .38f, .85f) * (width / 1.5f);
            // endRatio stays (1, 1) unless the size drops below .25: at width .5 with the .38
            // minimum, size is about .127, envelopeScale .25, and the ratio about .51, which
            // pinches the far end.
            float envelopeScale = Mathf.Max(.25f, Mathf.Max(sourceSize.x, sourceSize.y)); var endRatio = sourceSize / envelopeScale;
            float lineScale = .17f * width;
            var hot = Color.Lerp(tint, Color.white, .72f);
            beamVertices[0] = Vector3.zero; beamVertices[1] = Vector3.forward * length;
            core.SetPositions(beamVertices); halo.SetPositions(beamVertices);
            core.startWidth = .10f * width; core.endWidth = .15f * width; halo.startWidth = .5f * width; halo.endWidth = .9f * width;
            core.startColor = core.endColor = Alpha(hot, .85f * visible * flicker); halo.startColor = halo.endColor = Alpha(tint, .14f * visible);
            // The plasma texture repeats about once per 8 units along the beam, at least twice,
            // and twice around it; the offset scrolls lengthwise with phase and around the tube
            // with time.
            tubeMaterial.mainTextureScale = new Vector2(Mathf.Max(2f, length / 8f), 2f);
            tubeMaterial.mainTextureOffset = new Vector2(-phase * 4f, now * (extracting ? -.18f : .08f));
            for (int r = 0; r <= TubeSteps; r++) {
                // Radius grows from the thin line scale at the emitter to the envelope size by the
                // square root of t, so most of the widening happens near the start: with .255 and
                // .6, t = .25 gives .4275.
                float t = r / (float)TubeSteps; float radius = Radius(t, lineScale, envelopeScale); Vector2 scale = Vector2.Lerp(Vector2.one, endRatio, Mathf.SmoothStep(0, 1, t));
                // Shimmer is .3 at both ends and peaks at 1 midway.
                float shimmer = Mathf.Sin(t * Mathf.PI) * .7f + .3f;
                for (int c = 0; c <= TubeSides; c++) {
                    float angle = c / (float)TubeSides * Mathf.PI * 2f;
                    float ripple = extracting ? 1f + .07f * Mathf.Sin(t * 42f + now * 12f + angle * 2f) : 1f + .045f * Mathf.Sin(t * 30f - now * 4f + angle * 3f);
                    int index = r * (TubeSides + 1) + c;
                    tubeVertices[index] = new Vector3(Mathf.Cos(angle) * radius * ripple * scale.x, Mathf.Sin(angle) * radius * ripple * scale.y, t * length);
                    float pulse = extracting ? .7f + .3f * Mathf.Pow(.5f + .5f * Mathf.Sin(t * 50f + now * 16f), 4f) : 1;
                    // Each tube vertex is faded by its own distance to the camera, so the part
                    // passing close to the viewer dims instead of filling the screen.
                    float near = NearFade(camera, root.transform.TransformPoint(tubeVertices[index]));
                    tubeColors[index] = Alpha(tint, .10f * shimmer * visible * pulse * near);
                }
            }
            // The arrays are assigned again because a mesh copies them on assignment, so edits to
            // the arrays alone do not reach it; bounds follow the new shape.
            tube.vertices = tubeVertices; tube.colors = tubeColors; tube.RecalculateBounds();
            // Spiral turns scale with length at one per 9 units, clamped to 1.5–8.
            float cycles = Mathf.Clamp(length / 9f, 1.5f, 8f);
            for (int s = 0; s < strands.Length; s++) {
                for (int p = 0; p < StrandPoints; p++) {
                    // Each of the three strands is offset by a third of a turn, and phase × 2
                    // turns the spirals twice per phase cycle.
                    float t = p / (float)(StrandPoints - 1), theta = (t * cycles - phase * 2f + s / 3f) * Mathf.PI * 2f;
                    float radius = Radius(t, lineScale, envelopeScale) * .88f; Vector2 scale = Vector2.Lerp(Vector2.one, endRatio, Mathf.SmoothStep(0, 1, t));
                    strandVertices[s][p] = new Vector3(Mathf.Cos(theta) * radius * scale.x, Mathf.Sin(theta) * radius * scale.y, t * length);
                }
                strands[s].SetPositions(strandVertices[s]); strands[s].startWidth = .045f * width; strands[s].endWidth = .075f * width;
                strands[s].startColor = strands[s].endColor = Alpha(Color.Lerp(tint, hot, .25f), visible * .6f);
            }
            for (int i = 0; i < RingCount; i++) {
                rings[i].enabled = i < ringCount;
                if (i >= ringCount) continue;
                // Rings are spaced evenly along the beam and shifted by phase, wrapping at the
                // end: with 4 rings and phase .9, ring 1 sits at .25 + .9 = 1.15, which wraps to
                // .15.
                float t = Mathf.Repeat(i / (float)ringCount + phase, 1f);
                // Extracting rings hug the envelope and grow toward the end; otherwise they sit
                // 1.45 times outside it, plus a width-based gap.
                float radius = Radius(t, lineScale, envelopeScale)*(extracting ? 1.15f + .3f*t : 1.45f) + .08f * width;
                Vector2 scale = Vector2.Lerp(Vector2.one, endRatio, Mathf.SmoothStep(0, 1, t));
                // The first and last of the points share angle 0 and 2π, so the line closes into a
                // full loop.
                for (int p = 0; p < RingPoints; p++) {
                    float angle = p / (float)(RingPoints - 1) * Mathf.PI * 2f; ringVertices[i][p] = new Vector3(Mathf.Cos(angle) * radius * scale.x, Mathf.Sin(angle) * radius * scale.y, t * length);
                }
                rings[i].SetPositions(ringVertices[i]); rings[i].startWidth = rings[i].endWidth = (.085f + .05f * t) * width*(extracting ? 1.2f : 1);
                // Alpha follows sin(tπ), so a ring fades to nothing at both ends where it wraps
                // around; while extracting, even-numbered rings use a fixed green-yellow.
                rings[i].startColor = rings[i].endColor = Alpha(extracting && i % 2 == 0 ? new Color(.8f, 1f, .5f) : hot, Mathf.Sin(t * Mathf.PI) * visible * .9f);
            }
            // The camera's rotation expressed in root-local space, so the flare and spark quads
            // can be turned to face the viewer.
            var orientation = Quaternion.Inverse(root.transform.rotation) * camera.transform.rotation;
            sourceFlare.transform.localPosition = root.transform.InverseTransformDirection(-camera.transform.forward * .04f);
            // A locked contact flare rides the capture wave from the start (wave 0) to the end
            // (wave 1); both flares are nudged toward the camera so they draw in front of the
            // beam.
            contactFlare.transform.localPosition = Vector3.forward * (length * (locked ? Mathf.Clamp01(captureWave) : 1f)) + root.transform.InverseTransformDirection(-camera.transform.forward * .1f);
            contactRenderer.enabled = locked || candidate || arriving;
            sourceFlare.transform.localRotation = orientation; contactFlare.transform.localRotation = orientation;
            sourceFlare.transform.localScale = Vector3.one * (1.15f * width* flicker); contactFlare.transform.localScale = Vector3.one * (Mathf.Clamp(envelopeScale * 2.5f, 1.2f, 2.2f) * flicker);
            SetFlareColor(sourceFlare.sharedMesh, Alpha(hot, visible * .65f * NearFade(camera, start)), sourceColors);
            SetFlareColor(contactFlare.sharedMesh, Alpha(tint, visible * .5f * NearFade(camera, end)), contactColors);
            // These are the camera's right and up directions in root-local space, used to span
            // each spark quad facing the viewer.
            var worldRight = orientation * Vector3.right; var worldUp = orientation * Vector3.up;
            for (int i = 0; i < SparkCount; i++) {
                // Stepping t by .618034 and the angle by the golden angle in radians spreads the
                // sparks evenly along and around the beam; the radius factor cycles from .3 to .84
                // with i % 7.
                float t = Mathf.Repeat(i * .618034f + phase, 1f), angle = i * 2.399963f + now * .7f, radius = Radius(t, lineScale, envelopeScale) * (.3f + (i % 7) * .09f);
                Vector2 scale = Vector2.Lerp(Vector2.one, endRatio, Mathf.SmoothStep(0, 1, t));
                var point = new Vector3(Mathf.Cos(angle) * radius * scale.x, Mathf.Sin(angle) * radius * scale.y, t * length);
                float size = (.035f + (i % 4) * .018f) * width*(extracting ? 1.6f : 1), twinkle = Mathf.Sin(t * Mathf.PI) * visible * NearFade(camera, root.transform.TransformPoint(point));
                int v = i * 4;
                sparkVertices[v] = point - worldRight * size - worldUp * size; sparkVertices[v+1] = point + worldRight * size - worldUp * size;
                sparkVertices[v+2] = point + worldRight * size + worldUp * size; sparkVertices[v+3] = point - worldRight * size + worldUp * size;
                var spark = Alpha(hot, twinkle); sparkColors[v] = sparkColors[v+1] = sparkColors[v+2] = sparkColors[v+3] = spark;
            }
            sparkMesh.vertices = sparkVertices; sparkMesh.colors = sparkColors; sparkMesh.RecalculateBounds();
        }
        internal static float NearFade(Camera camera, Vector3 point) { return NearFade(camera.transform.position, point); }
        /// <summary>
        /// Returns 0 within .25 units of the camera and 1 beyond 1.75, easing between them: a
        /// distance of 1 gives (1 − .25) / 1.5 = .5, which SmoothStep keeps at .5.
        /// </summary>
        internal static float NearFade(Vector3 cameraPosition, Vector3 point) { return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Vector3.Distance(cameraPosition, point) - .25f) / 1.5f)); }
        /// <summary>
        /// Writes one color to the buffer's four entries and assigns it, so the flare quad is
        /// tinted evenly.
        /// </summary>
        private static void SetFlareColor(Mesh mesh, Color color, Color[] buffer) { for (int i = 0; i < 4; i++) buffer[i] = color; mesh.colors = buffer; }
        /// <summary>
        /// t is a position from 0 at the emitter to 1 at the contact point; the square root makes
        /// the radius widen fastest near the emitter.
        /// </summary>
        private static float Radius(float t, float source, float end) { return Mathf.Lerp(source, end, Mathf.Sqrt(t)); }
        private static Color Alpha(Color color, float alpha) { color.a = alpha; return color; }
        /// <summary>
        /// The radial glow (128 × 64) fades with squared distance from the center; the filament (64
        /// × 64) fades only across its height, so it stays bright along the line's length.
        /// </summary>
        private Texture2D SoftTexture(bool radial) {
            int w = radial ? 128 : 64, h = 64; var texture = Own(new Texture2D(w, h, TextureFormat.RGBA32, false)); texture.name = radial ? "KTB radial glow" : "KTB soft filament";
            texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear; var pixels = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                float u = x / (float)(w - 1) * 2f - 1f, v = y / (float)(h - 1) * 2f - 1f;
                float distance = radial ? u * u + v * v : v * v;
                // The second factor forces alpha to zero where the distance from the center
                // reaches 1, so the Gaussian tail does not leave a hard edge at the texture
                // border.
                float alpha = Mathf.Exp(-distance * (radial ? 5.5f : 7f)); alpha *= Mathf.Clamp01((1f - Mathf.Sqrt(distance)) * 6f);
                pixels[y * w + x] = new Color(1, 1, 1, alpha);
            }
            // Uploads without mipmaps and drops the readable CPU copy, so later SetPixels calls on
            // this texture would fail.
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }
        private Texture2D EnergyTexture() {
            const int size = 128; var texture = Own(new Texture2D(size, size, TextureFormat.RGBA32, false)); texture.name = "KTB flowing plasma";
            texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = FilterMode.Bilinear; var pixels = new Color[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
                // Dividing by size rather than size − 1 makes the angles cover exactly one period,
                // so the repeating texture tiles without a seam.
                float a = x / (float)size * Mathf.PI * 2f, b = y / (float)size * Mathf.PI * 2f;
                float v = Mathf.Sin(a * 2f + Mathf.Sin(b * 3f)) * Mathf.Sin(b * 4f - a);
                float hot = Mathf.Pow(.5f + .5f * Mathf.Cos(a * 3f + b * 2f), 5f);
                // The wave term gives alpha .16–.68 and the hot bands add up to .28, so alpha
                // stays between .16 and .96.
                pixels[y * size + x] = new Color(1, 1, 1, .16f + .26f * (v + 1f) + hot * .28f);
            }
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }
        internal void Hide() { if (root != null) root.SetActive(false); }
        /// <summary>
        /// Destroys the root and its children, then the owned assets; nulling the root makes later
        /// Draw and Hide calls do nothing.
        /// </summary>
        public void Dispose() { if (root != null) Object.Destroy(root); foreach (Object o in owned) if (o != null) Object.Destroy(o); owned.Clear(); root = null; }
    }
}
