/*
 * Draws glowing filaments that run from a point just short of the beam contact, down onto a target
 * vessel's mesh surfaces and across them. Draw checks its inputs and catches failures.
 * DrawInternal then rescans the vessel's renderers at most once a second, reads their geometry a
 * few surfaces per frame and samples triangles into a shared pool. Every half second it picks one
 * anchor sample per branch. Each branch's surface path is rebuilt in the root part's local frame,
 * so it moves with the vessel between rebuilds. DrawBranches joins a curved lead segment to that
 * path, fades anchors in and out, and writes LineRenderer positions and colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace KerbalTractorBeam
{
    /// <summary>
    /// Creates Unity objects (material, texture, GameObjects, baked meshes) that are released only
    /// through DestroyMeshes, Clear and Dispose.
    /// </summary>
    internal sealed class TargetGlow:IDisposable
    {
        /// <summary>
        /// One renderer whose triangles can be sampled. Mesh is either Source itself or, for
        /// skinned renderers, a baked copy flagged by OwnsMesh that this class must destroy. Matrix
        /// and NormalMatrix are refreshed on every draw while Visible.
        /// </summary>
        private sealed class Surface
        {
            public Part Owner;
            public Renderer Renderer;
            public MeshFilter Filter;
            public SkinnedMeshRenderer Skin;
            public Mesh Source,Mesh;
            public bool Ready,OwnsMesh,Visible;
            public float Limit;
            public Matrix4x4 Matrix,NormalMatrix;
            public int[] Submeshes;
            public readonly List<Vector3> Vertices=new List<Vector3>(),Normals=new List<Vector3>();
        }

        /// <summary>
        /// One triangle of a surface, given by indices into Surface.Vertices; its centroid is a
        /// candidate anchor. Point and Normal are in world space, the Local values are in the
        /// root-part frame, and Direction is the unit vector from localCenter to LocalPoint.
        /// </summary>
        private sealed class Sample
        {
            public Surface Surface;
            public int A,B,C;
            public bool Valid;
            public Vector3 Point,Normal,LocalPoint,LocalNormal,Direction;
        }

        /// <summary>
        /// One filament. Anchor is what is drawn now and Pending is the latest choice; the filament
        /// fades to zero before Anchor takes Pending. Points holds 17 lead positions (0..16)
        /// followed by Path[1..48], 65 in all; Path[0] is used as the lead's end point.
        /// </summary>
        private sealed class Branch
        {
            public Sample Anchor,Pending;
            public float Fade,NextPath;
            public bool PathReady;
            public LineRenderer Core,Halo;
            public readonly Vector3[] Points=new Vector3[LeadSteps+SurfaceSteps+1];
            public readonly Vector3[] Path=new Vector3[SurfaceSteps+1];
            public readonly Gradient Glow=new Gradient();
            public readonly GradientColorKey[] Colors=new GradientColorKey[2];
            public readonly GradientAlphaKey[] Alphas=new GradientAlphaKey[8];
        }

        /// <summary>
        /// The vertex and surface budgets cap what Scan accepts. SampleBudget caps the shared
        /// sample pool. The step counts fix the number of line segments in the lead and in the
        /// surface part.
        /// </summary>
        private const int VertexBudget=60000,SurfaceBudget=256,SampleBudget=4096,LeadSteps=16,SurfaceSteps=48;
        private readonly List<Surface> surfaces=new List<Surface>();
        private readonly List<Sample> samples=new List<Sample>();
        private readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
        /// <summary>
        /// Filled by CreateMaterials on first draw, so entries stay null until then; filamentCount
        /// is clamped to this length.
        /// </summary>
        private readonly Branch[] branches=new Branch[32];
        private int activeBranches=8;
        /// <summary>
        /// updateFrame stores the last frame that did update work, so repeated Draw calls within
        /// one frame only redraw. buildIndex is the next surface for BuildPending, and pathCursor
        /// rotates which branch is refreshed first.
        /// </summary>
        private int partCount,updateFrame=-1,buildIndex,pathCursor;
        /// <summary>
        /// The timers hold Time.unscaledTime deadlines. radius is the vessel's rough extent around
        /// center and scales the lift, widths and lead length.
        /// </summary>
        private float nextScan,nextAnchors,retryAt,fade,filamentWidth=1,coverage=1,radius=1;
        private Vessel bound;
        private Part framePart;
        private GameObject branchRoot;
        private Material branchMaterial;
        /// <summary>
        /// Root part position and rotation without scale; paths and sample local points live in
        /// this space.
        /// </summary>
        private Matrix4x4 frame,inverseFrame;
        /// <summary>
        /// patternAxis is the beam direction in frame space. It is captured once and recaptured
        /// after each anchor selection, with patternRight and patternUp completing its basis.
        /// </summary>
        private Vector3 localCenter,patternAxis,patternRight,patternUp;
        private bool patternReady;

        internal void Draw(
            Vessel vessel,
            Vector3 center,
            Vector3 emitter,
            Vector3 contact,
            Camera camera,
            Color tint,
            float brightness,
            float phase,
            bool extracting,
            int filamentCount,
            float width,
            float surfaceCoverage)
        {
            // A different vessel drops all cached geometry first; bound is stored even when vessel
            // is null.
            if(bound!=vessel)
            {
                Clear();
                bound=vessel;
            }
            // retryAt keeps drawing paused for five seconds after a caught failure.
            if(vessel==null||camera==null||Time.unscaledTime<retryAt) return;

            int requested=Mathf.Clamp(filamentCount,0,branches.Length);
            float requestedCoverage=Mathf.Clamp(surfaceCoverage,0.1f,1f);
            // Changes below 0.0001 in coverage are ignored. A real change in count or coverage
            // forces new anchors and rebuilds every path on the next update frame.
            if(activeBranches!=requested||Mathf.Abs(requestedCoverage-coverage)>0.0001f)
            {
                activeBranches=requested;
                coverage=requestedCoverage;
                nextAnchors=0;
                foreach(Branch branch in branches)
                {
                    if(branch!=null) branch.NextPath=0;
                }
            }
            filamentWidth=Mathf.Clamp(width,0.5f,4f);
            // Any exception while drawing clears the cache, keeps the binding and schedules a
            // retry; the caller never sees the exception.
            try
            {
                DrawInternal(vessel,center,emitter,contact,camera,tint,brightness,phase);
            }
            catch(Exception error)
            {
                Clear();
                bound=vessel;
                retryAt=Time.unscaledTime+5;
                Debug.LogError("[KTB 0.95] Surface filaments paused; tractor unaffected: "+error);
            }
        }

        /// <summary>
        /// Registers the object so that Dispose destroys it.
        /// </summary>
        private T Own<T>(T value) where T:UnityEngine.Object
        {
            owned.Add(value);
            return value;
        }

        private void CreateMaterials()
        {
            // Runs once; the shader, texture, root object and all 32 branches are created
            // together.
            if(branchMaterial!=null) return;

            // Uses the first of the three shader names that resolves.
            Shader shader=Shader.Find("Particles/Additive")??
                Shader.Find("KSP/Particles/Additive")??
                Shader.Find("Legacy Shaders/Particles/Additive");
            if(shader==null) throw new InvalidOperationException("No additive filament shader available.");
            branchMaterial=Own(new Material(shader));
            branchMaterial.mainTexture=FilamentTexture();
            // 3001 draws just after Unity's standard Transparent queue (3000).
            branchMaterial.renderQueue=3001;
            if(branchMaterial.HasProperty("_TintColor")) branchMaterial.SetColor("_TintColor",Color.white);
            if(branchMaterial.HasProperty("_Color")) branchMaterial.SetColor("_Color",Color.white);
            branchRoot=new GameObject("KTB wrapping filaments") { layer=0 };
            for(int i=0;i<branches.Length;i++) branches[i]=new Branch();
            // The root stays hidden until DrawBranches activates it.
            HideForCamera();
        }

        private LineRenderer MakeLine(string name)
        {
            GameObject go=new GameObject(name) { layer=0 };
            go.transform.SetParent(branchRoot.transform,false);
            LineRenderer line=go.AddComponent<LineRenderer>();
            line.sharedMaterial=branchMaterial;
            line.shadowCastingMode=ShadowCastingMode.Off;
            line.receiveShadows=false;
            line.lightProbeUsage=LightProbeUsage.Off;
            line.reflectionProbeUsage=ReflectionProbeUsage.Off;
            // Positions are local to branchRoot; DrawBranches converts world points with
            // inverseLead.
            line.useWorldSpace=false;
            line.alignment=LineAlignment.View;
            line.textureMode=LineTextureMode.Stretch;
            // 65 positions, matching Branch.Points.
            line.positionCount=LeadSteps+SurfaceSteps+1;
            line.numCapVertices=3;
            line.numCornerVertices=2;
            return line;
        }

        /// <summary>
        /// Alpha depends only on the loop's x: a Gaussian exp(-7a²) times clamp(6(1-|a|)), which
        /// forces zero at both edges. For example, x=0 gives a=-1 and alpha 0, and the middle gives
        /// alpha near 1. SetPixels is row-major, so x selects the row and the falloff runs along v,
        /// which a stretched line maps across its width.
        /// </summary>
        private Texture2D FilamentTexture()
        {
            Texture2D texture=Own(new Texture2D(64,64,TextureFormat.RGBA32,false));
            texture.name="KTB soft field filament";
            texture.wrapMode=TextureWrapMode.Clamp;
            texture.filterMode=FilterMode.Bilinear;
            Color[] pixels=new Color[64*64];
            for(int x=0;x<64;x++)
            {
                for(int y=0;y<64;y++)
                {
                    float across=(float)x/63*2-1;
                    float along=1-Mathf.Abs(across);
                    float alpha=Mathf.Exp(-across*across*7)*Mathf.Clamp01(along*6);
                    pixels[x*64+y]=new Color(1,1,1,alpha);
                }
            }
            texture.SetPixels(pixels);
            // No mipmaps, and the CPU copy of the pixels is released after upload.
            texture.Apply(false,true);
            return texture;
        }

        /// <summary>
        /// Called only from Draw inside its try. Updates that run once per frame (scan, build,
        /// fade, anchor choice) are separated from per-call work (visibility, matrices, drawing).
        /// </summary>
        private void DrawInternal(
            Vessel vessel,
            Vector3 center,
            Vector3 emitter,
            Vector3 contact,
            Camera camera,
            Color tint,
            float brightness,
            float phase)
        {
            CreateMaterials();
            if(activeBranches==0)
            {
                HideForCamera();
                return;
            }
            // Line renderers are created lazily, only for branches up to the active count.
            for(int i=0;i<activeBranches;i++)
            {
                if(branches[i].Core==null)
                {
                    branches[i].Core=MakeLine("Field filament "+i);
                    branches[i].Halo=MakeLine("Field filament glow "+i);
                }
            }

            Vector3 toTarget=contact-emitter;
            // 0.0225 is 0.15², so an emitter within 0.15 of the contact hides everything and
            // resets the fade.
            if(!TractorMath.Finite(toTarget)||toTarget.sqrMagnitude<0.0225f)
            {
                Hide();
                return;
            }
            // The root part is the reference frame; when it changes, the pattern basis is
            // recaptured.
            if(framePart==null||framePart.vessel!=vessel)
            {
                framePart=vessel.rootPart;
                patternReady=false;
            }
            if(framePart==null)
            {
                Hide();
                return;
            }
            frame=Matrix4x4.TRS(framePart.transform.position,framePart.transform.rotation,Vector3.one);
            inverseFrame=frame.inverse;
            localCenter=inverseFrame.MultiplyPoint3x4(center);
            if(!patternReady)
            {
                patternAxis=inverseFrame.MultiplyVector(toTarget.normalized).normalized;
                Quaternion basis=Quaternion.LookRotation(patternAxis);
                patternRight=basis*Vector3.right;
                patternUp=basis*Vector3.up;
                patternReady=true;
            }
            // Time.frameCount gating lets several calls in one frame (for example one per camera)
            // share a single update.
            bool newFrame=updateFrame!=Time.frameCount;
            if(newFrame)
            {
                updateFrame=Time.frameCount;
                if(Time.unscaledTime>=nextScan)
                {
                    // A rescan is needed when there are no surfaces yet, the part count changed,
                    // or any surface lost its part, vessel or renderer, or had its mesh swapped.
                    bool rescan=surfaces.Count==0||partCount!=vessel.Parts.Count;
                    foreach(Surface existing in surfaces)
                    {
                        Mesh sourceMesh=existing.Skin!=null?existing.Skin.sharedMesh:existing.Filter!=null?existing.Filter.sharedMesh:null;
                        if(existing.Owner==null||existing.Owner.vessel!=vessel||existing.Renderer==null||sourceMesh!=existing.Source)
                        {
                            rescan=true;
                            break;
                        }
                    }
                    if(rescan) Scan(vessel,center);
                    nextScan=Time.unscaledTime+1;
                }
                // The global fade reaches 1 over 0.4 s. The frame delta is capped at 0.1, so one
                // long hitch advances it by at most a quarter.
                BuildPending();
                fade=Mathf.MoveTowards(fade,1,Mathf.Min(Time.unscaledDeltaTime,0.1f)/0.4f);
            }
            // Runs on every call. The inverse-transpose keeps transformed normals perpendicular to
            // the surface under non-uniform scale.
            foreach(Surface surface in surfaces)
            {
                surface.Visible=surface.Ready&&Usable(surface);
                if(surface.Visible)
                {
                    surface.Matrix=surface.Renderer.transform.localToWorldMatrix;
                    surface.NormalMatrix=surface.Matrix.inverse.transpose;
                }
            }
            // Anchors are reselected at most every half second; clearing patternReady makes the
            // next draw recapture the axis from the current beam direction.
            if(newFrame&&Time.unscaledTime>=nextAnchors)
            {
                SelectAnchors(center,contact,toTarget.normalized);
                nextAnchors=Time.unscaledTime+0.5f;
                patternReady=false;
            }
            // Brightness is clamped to 0..2 and multiplied by the global fade.
            DrawBranches(emitter,contact,camera,tint,Mathf.Clamp(brightness,0,2)*fade,phase,newFrame);
        }

        /// <summary>
        /// Visibility needs a live owner part and a passing VisualGeometry.Safe check with the last
        /// argument true; Scan uses false.
        /// </summary>
        private static bool Usable(Surface surface)
        {
            return surface.Owner!=null&&VisualGeometry.Safe(surface.Renderer,surface.Source,surface.Owner,surface.Limit,true);
        }

        /// <summary>
        /// Rebuilds the surface list from scratch. radius becomes the largest distance from center
        /// to a part plus that part's radius, clamped to 0.5..1000. Reaching SurfaceBudget only
        /// ends the inner loop, so radius still covers every part.
        /// </summary>
        private void Scan(Vessel vessel,Vector3 center)
        {
            DestroyMeshes();
            int totalVertices=0;
            radius=.5f;
            HashSet<Renderer> seen=new HashSet<Renderer>();
            foreach(Part part in vessel.Parts)
            {
                if(part==null) continue;
                float partRadius=VisualGeometry.PartRadius(part);
                radius=Mathf.Max(radius,Vector3.Distance(center,part.transform.position)+partRadius);
                foreach(Renderer renderer in part.FindModelComponents<Renderer>())
                {
                    if(surfaces.Count>=SurfaceBudget) break;
                    if(renderer==null||!seen.Add(renderer)) continue;
                    // Skips renderers that belong to a child part, so each renderer is owned by
                    // one Part.
                    if(renderer.GetComponentInParent<Part>()!=part) continue;
                    if(renderer.GetComponentInParent<InternalModel>()!=null) continue;
                    SkinnedMeshRenderer skin=renderer as SkinnedMeshRenderer;
                    MeshFilter filter=renderer is MeshRenderer?renderer.GetComponent<MeshFilter>():null;
                    Mesh source=skin!=null?skin.sharedMesh:filter!=null?filter.sharedMesh:null;
                    // For example, a part radius of 1.25 gives a limit of 10.
                    float limit=Mathf.Min(3000,partRadius*4+5);
                    if(source==null||source.vertexCount==0) continue;
                    // Unreadable meshes are kept only for skinned renderers, whose baked copy can
                    // be read.
                    if(!source.isReadable&&skin==null) continue;
                    // Uses continue rather than break, so smaller meshes later on can still fit
                    // the budget.
                    if(totalVertices+source.vertexCount>VertexBudget) continue;
                    if(!VisualGeometry.Safe(renderer,source,part,limit,false)) continue;
                    Material[] materials=renderer.sharedMaterials;
                    List<int> submeshes=new List<int>();
                    // Only submeshes with a material, a queue at or below 2500 (the last opaque
                    // geometry queue) and triangle topology are sampled.
                    for(int submesh=0;submesh<source.subMeshCount&&submesh<materials.Length;submesh++)
                    {
                        Material material=materials[submesh];
                        if(material==null||material.renderQueue>2500) continue;
                        if(source.GetTopology(submesh)!=MeshTopology.Triangles) continue;
                        submeshes.Add(submesh);
                    }
                    if(submeshes.Count==0) continue;
                    surfaces.Add(new Surface {
                        Owner=part,
                        Renderer=renderer,
                        Filter=filter,
                        Skin=skin,
                        Source=source,
                        Limit=limit,
                        Submeshes=submeshes.ToArray()
                    });
                    totalVertices+=source.vertexCount;
                }
            }
            radius=Mathf.Clamp(radius,.5f,1000);
            partCount=vessel.Parts.Count;
            // Restarts incremental building and forces an anchor pass once samples exist.
            buildIndex=0;
            nextAnchors=0;
        }

        /// <summary>
        /// Processes at most 12 surfaces per call. The 12000-vertex limit is checked before each
        /// surface, so one large surface can go past it. A failed surface is left not Ready, and
        /// because buildIndex has already moved on it is not retried until the next Scan.
        /// </summary>
        private void BuildPending()
        {
            int vertices=0;
            int built=0;
            while(buildIndex<surfaces.Count&&vertices<12000&&built<12)
            {
                Surface surface=surfaces[buildIndex++];
                try
                {
                    surface.Mesh=surface.Source;
                    if(surface.Skin!=null)
                    {
                        surface.Mesh=new Mesh();
                        surface.OwnsMesh=true;
                        surface.Skin.BakeMesh(surface.Mesh);
                    }
                    ReadGeometry(surface);
                    surface.Ready=true;
                    AddSamples(surface);
                    vertices+=surface.Vertices.Count;
                    built++;
                }
                catch(Exception)
                {
                    if(surface.OwnsMesh&&surface.Mesh!=null) UnityEngine.Object.Destroy(surface.Mesh);
                    surface.Mesh=null;
                    surface.OwnsMesh=surface.Ready=false;
                }
            }
            // New samples invalidate the current anchors and paths.
            if(built>0)
            {
                nextAnchors=0;
                foreach(Branch branch in branches)
                {
                    if(branch!=null) branch.NextPath=0;
                }
            }
        }

        /// <summary>
        /// Refills the lists from the mesh. A non-finite vertex throws; BuildPending catches it,
        /// but during SelectAnchors it reaches Draw's handler.
        /// </summary>
        private static void ReadGeometry(Surface surface)
        {
            surface.Mesh.GetVertices(surface.Vertices);
            surface.Mesh.GetNormals(surface.Normals);
            foreach(Vector3 vertex in surface.Vertices)
            {
                if(!TractorMath.Finite(vertex)) throw new InvalidOperationException("Non-finite target geometry.");
            }
        }

        private void AddSamples(Surface surface)
        {
            int remaining=SampleBudget-samples.Count;
            // buildIndex was already incremented, so the divisor counts this surface plus those
            // still unbuilt. For example, with 4096 free samples and 10 surfaces, the first
            // surface gets 409, and no surface gets more than 1024.
            int quota=Mathf.Min(1024,remaining/Mathf.Max(1,surfaces.Count-buildIndex+1));
            if(quota<=0) return;
            int stride=Mathf.Max(1,quota/surface.Submeshes.Length);
            foreach(int submesh in surface.Submeshes)
            {
                int[] triangles=surface.Mesh.GetTriangles(submesh);
                int triangleCount=triangles.Length/3;
                // The quota is split evenly across submeshes and triangles are taken at a fixed
                // step; 5000 triangles at a stride of 409 give a step of 13, about 385 samples.
                int step=Mathf.Max(1,Mathf.CeilToInt((float)triangleCount/stride));
                for(int triangle=0;triangle<triangleCount&&samples.Count<SampleBudget;triangle+=step)
                {
                    int a=triangles[triangle*3],b=triangles[triangle*3+1],c=triangles[triangle*3+2];
                    if(a<0||b<0||c<0||a>=surface.Vertices.Count||b>=surface.Vertices.Count||c>=surface.Vertices.Count) continue;
                    // Skips degenerate triangles whose doubled area squared is below 1e-8.
                    if(Vector3.Cross(surface.Vertices[b]-surface.Vertices[a],surface.Vertices[c]-surface.Vertices[a]).sqrMagnitude<0.00000001f) continue;
                    samples.Add(new Sample { Surface=surface,A=a,B=b,C=c });
                }
            }
        }

        /// <summary>
        /// Places the sample at its triangle's centroid. It averages vertex normals when every
        /// vertex has one, otherwise it uses the winding's face normal. It fails when the point is
        /// beyond Limit from the owner part's position.
        /// </summary>
        private static bool SamplePoint(Sample sample,out Vector3 point,out Vector3 normal)
        {
            normal=point=Vector3.zero;
            if(sample==null||!sample.Surface.Ready||!sample.Surface.Visible) return false;
            Surface surface=sample.Surface;
            if(sample.A>=surface.Vertices.Count||sample.B>=surface.Vertices.Count||sample.C>=surface.Vertices.Count)
                return false;
            Vector3 a=surface.Vertices[sample.A],b=surface.Vertices[sample.B],c=surface.Vertices[sample.C];
            Vector3 localPoint=(a+b+c)/3;
            Vector3 localNormal=surface.Normals.Count==surface.Vertices.Count?
                (surface.Normals[sample.A]+surface.Normals[sample.B]+surface.Normals[sample.C])/3:
                Vector3.Cross(b-a,c-a);
            point=surface.Matrix.MultiplyPoint3x4(localPoint);
            normal=surface.NormalMatrix.MultiplyVector(localNormal).normalized;
            return TractorMath.Finite(point)&&TractorMath.Finite(normal)&&
                Vector3.Distance(point,surface.Owner.transform.position)<=surface.Limit;
        }

        /// <summary>
        /// Re-bakes visible skinned surfaces, refreshes every sample's world and local data, then
        /// picks one Pending sample per active branch. The branches are spread evenly around the
        /// beam axis.
        /// </summary>
        private void SelectAnchors(Vector3 center,Vector3 contact,Vector3 axis)
        {
            foreach(Surface surface in surfaces)
            {
                if(surface.Ready&&surface.Skin!=null&&surface.Visible)
                {
                    surface.Skin.BakeMesh(surface.Mesh);
                    ReadGeometry(surface);
                }
            }
            Quaternion basis=Quaternion.LookRotation(axis);
            Vector3 basisRight=basis*Vector3.right,basisUp=basis*Vector3.up;
            foreach(Sample sample in samples)
            {
                sample.Valid=SamplePoint(sample,out sample.Point,out sample.Normal);
                if(sample.Valid)
                {
                    sample.LocalPoint=inverseFrame.MultiplyPoint3x4(sample.Point);
                    sample.LocalNormal=inverseFrame.MultiplyVector(sample.Normal).normalized;
                    sample.Direction=(sample.LocalPoint-localCenter).normalized;
                }
            }

            for(int index=0;index<activeBranches;index++)
            {
                float slot=index*Mathf.PI*2/activeBranches;
                Vector3 around=basisRight*Mathf.Cos(slot)+basisUp*Mathf.Sin(slot);
                Vector3 acrossAxis=Vector3.Cross(axis,around);
                Sample best=null;
                float bestScore=float.NegativeInfinity;
                foreach(Sample sample in samples)
                {
                    if(!sample.Valid) continue;
                    float facing=Vector3.Dot(sample.Normal,-axis);
                    // Rejects samples facing away from the emitter by more than a small margin.
                    if(facing<-0.15f) continue;
                    Vector3 offset=sample.Point-center;
                    // Rewards reach along this branch's direction and penalises sideways spread
                    // and distance past the contact along the beam, all divided by radius. For
                    // example, with radius 5, reach 4, sideways 1, nothing past the contact and
                    // facing 0.8, the score is (4-0.9)/5+0.2=0.82.
                    float frontier=(Vector3.Dot(offset,around)-Mathf.Abs(Vector3.Dot(offset,acrossAxis))*.9f-
                        Mathf.Max(0,Vector3.Dot(sample.Point-contact,axis))*.55f)/radius+facing*.25f;
                    // A sample already taken by an earlier branch loses 0.25 per taker.
                    for(int used=0;used<index;used++)
                        if(branches[used].Pending==sample) frontier-=.25f;
                    // The current anchor gets a 0.12 bonus, so it is kept unless another sample
                    // clearly beats it.
                    if(sample==branches[index].Anchor) frontier+=.12f;
                    if(frontier>bestScore)
                    {
                        bestScore=frontier;
                        best=sample;
                    }
                }
                branches[index].Pending=best;
            }
        }

        /// <summary>
        /// Keeps the three valid samples whose Direction best matches the given direction and
        /// blends their local points with weights 1/(1.002-dot), capped at 500. If the best dot is
        /// below 0.65 the fallback is returned. For dots 0.99, 0.95 and 0.9, the weights are about
        /// 83, 19 and 10.
        /// </summary>
        private Vector3 SurfaceAt(Vector3 direction,Vector3 fallback)
        {
            Sample first=null,second=null,third=null;
            float firstDot=-2,secondDot=-2,thirdDot=-2;
            foreach(Sample sample in samples)
            {
                if(!sample.Valid) continue;
                float dot=Vector3.Dot(direction,sample.Direction);
                if(dot>firstDot)
                {
                    third=second; thirdDot=secondDot;
                    second=first; secondDot=firstDot;
                    first=sample; firstDot=dot;
                }
                else if(dot>secondDot)
                {
                    third=second; thirdDot=secondDot;
                    second=sample; secondDot=dot;
                }
                else if(dot>thirdDot)
                {
                    third=sample; thirdDot=dot;
                }
            }
            if(first==null||firstDot<.65f) return fallback;
            float firstWeight=1/Mathf.Max(.002f,1.002f-firstDot);
            float secondWeight=second==null?0:1/Mathf.Max(.002f,1.002f-secondDot);
            float thirdWeight=third==null?0:1/Mathf.Max(.002f,1.002f-thirdDot);
            return (first.LocalPoint*firstWeight+
                (second==null?Vector3.zero:second.LocalPoint*secondWeight)+
                (third==null?Vector3.zero:third.LocalPoint*thirdWeight))/
                (firstWeight+secondWeight+thirdWeight);
        }

        /// <summary>
        /// Builds the branch's surface path in frame space. It starts at the anchor and runs along
        /// a great arc from the anchor's angle toward the pole opposite the emitter. Each step
        /// snaps to nearby samples, is raised along its direction, and the path is then smoothed.
        /// </summary>
        private void BuildPath(Branch branch,int index)
        {
            if(branch.Anchor==null||!branch.Anchor.Valid)
            {
                branch.PathReady=false;
                return;
            }
            Vector3 anchor=branch.Anchor.LocalPoint;
            Vector3 outward=(anchor-localCenter).normalized;
            if(outward.sqrMagnitude<.5f)
            {
                branch.PathReady=false;
                return;
            }
            // An angle of 0 means the anchor lies on the side facing the emitter along the beam; π
            // means the far side.
            float centralAngle=Mathf.Acos(Mathf.Clamp(Vector3.Dot(outward,-patternAxis),-1,1));
            // Adding axis·cos removes the component of outward along the beam, leaving the part
            // perpendicular to it. When the anchor lies on the axis this vanishes, and the
            // branch's slot direction is used instead.
            Vector3 sideways=outward+patternAxis*Mathf.Cos(centralAngle);
            if(sideways.sqrMagnitude<.00001f)
            {
                float slot=index*Mathf.PI*2/Mathf.Max(1,activeBranches);
                sideways=patternRight*Mathf.Cos(slot)+patternUp*Mathf.Sin(slot);
            }
            sideways.Normalize();
            Vector3 balance=Vector3.Cross(patternAxis,sideways).normalized;
            // The sweep runs toward angle π, scaled by coverage. For an anchor at π/3 with
            // coverage 1 it ends at π; with coverage 0.5 it ends at 2π/3.
            float sweep=Mathf.Max(.1f,Mathf.PI-centralAngle)*coverage;
            float distanceFromFocus=Vector3.Distance(anchor,localCenter);
            // The lift keeps the line off the mesh, growing with vessel size within 0.025..3.
            float lift=Mathf.Clamp(radius*.004f,.025f,3);
            branch.Path[0]=anchor+branch.Anchor.LocalNormal*lift;
            for(int step=1;step<=SurfaceSteps;step++)
            {
                float progress=(float)step/SurfaceSteps;
                float angle=centralAngle+sweep*progress;
                // A small sideways wobble of at most 0.12 rad, zero at both ends and offset per
                // branch.
                float balanceAngle=Mathf.Sin(progress*Mathf.PI*2+index*1.3f)*Mathf.Sin(progress*Mathf.PI)*.12f;
                Vector3 balanced=sideways*Mathf.Cos(balanceAngle)+balance*Mathf.Sin(balanceAngle);
                Vector3 shell=(-patternAxis*Mathf.Cos(angle)+balanced*Mathf.Sin(angle)).normalized;
                Vector3 point=SurfaceAt(shell,localCenter+shell*distanceFromFocus);
                branch.Path[step]=point+shell*lift;
            }
            // Two in-place passes of a 1-2-1 average over interior points; both ends stay fixed.
            for(int pass=0;pass<2;pass++)
            {
                for(int step=1;step<SurfaceSteps;step++)
                    branch.Path[step]=(branch.Path[step-1]+branch.Path[step]*2+branch.Path[step+1])*.25f;
            }
            branch.PathReady=true;
            // Without a reset elsewhere, each path is rebuilt at most once per second.
            branch.NextPath=Time.unscaledTime+1;
        }

        /// <summary>
        /// Places the root at leadOrigin, facing along the beam, and writes every active branch's
        /// points relative to it. On update frames it also advances fades and anchor swaps and
        /// rebuilds at most two paths.
        /// </summary>
        private void DrawBranches(Vector3 emitter,Vector3 contact,Camera camera,Color tint,float power,float phase,bool update)
        {
            Vector3 toTarget=contact-emitter;
            float distance=toTarget.magnitude;
            if(distance<.15f)
            {
                HideForCamera();
                return;
            }
            Vector3 forward=toTarget/distance;
            // For example, distance 20 and radius 10 give min(7, 2.8) = 2.8.
            float lead=Mathf.Min(distance*.35f,Mathf.Clamp(radius*.28f,.65f,35));
            Vector3 leadOrigin=contact-forward*lead;
            Quaternion leadRotation=Quaternion.LookRotation(forward);
            Quaternion inverseLead=Quaternion.Inverse(leadRotation);
            branchRoot.transform.position=leadOrigin;
            branchRoot.transform.rotation=leadRotation;
            branchRoot.transform.localScale=Vector3.one;
            branchRoot.SetActive(true);
            // For example, radius 24 gives 8^0.6 ≈ 3.48 before the user width factor.
            float widthScale=Mathf.Clamp(Mathf.Pow(radius/3,.6f),1,32)*filamentWidth;
            int refreshes=0;
            for(int offset=0;offset<activeBranches;offset++)
            {
                // Starting at pathCursor rotates which branches get the limited path rebuilds.
                int index=(pathCursor+offset)%activeBranches;
                Branch branch=branches[index];
                if(update)
                {
                    float desiredFade=branch.Anchor==branch.Pending&&branch.Anchor!=null?1:0;
                    // At a rate of 7 per second, a fade takes about 0.14 s. A branch fades out
                    // whenever Pending differs from Anchor and switches only once fully out, so a
                    // null Pending leaves it dark.
                    branch.Fade=Mathf.MoveTowards(branch.Fade,desiredFade,Mathf.Min(Time.unscaledDeltaTime,.1f)*7);
                    if(branch.Fade<=0&&branch.Anchor!=branch.Pending)
                    {
                        branch.Anchor=branch.Pending;
                        branch.PathReady=false;
                        branch.NextPath=0;
                    }
                    if(branch.Anchor!=null&&Time.unscaledTime>=branch.NextPath&&refreshes<2)
                    {
                        BuildPath(branch,index);
                        refreshes++;
                    }
                }
                Vector3 surfacePoint=Vector3.zero;
                // SamplePoint only confirms the anchor is still valid; the drawn end point is the
                // lifted Path[0] set below.
                bool surfaceValid=branch.PathReady&&SamplePoint(branch.Anchor,out surfacePoint,out _);
                bool enabled=surfaceValid&&branch.Fade>0;
                branch.Halo.enabled=enabled;
                branch.Core.enabled=enabled;
                if(!surfaceValid) continue;

                surfacePoint=frame.MultiplyPoint3x4(branch.Path[0]);
                float slot=index*Mathf.PI*2/activeBranches;
                Vector3 sideways=leadRotation*new Vector3(Mathf.Cos(slot),Mathf.Sin(slot),0);
                // A cubic Bezier starts slightly off the beam at leadOrigin. It bends forward,
                // approaches from outside along the anchor's normal, and ends at the surface
                // point, where the surface path continues.
                Vector3 first=leadOrigin+sideways*Mathf.Min(.18f,lead*.3f);
                Vector3 second=first+forward*lead*.55f+
                    sideways*Mathf.Min(.7f,lead*.25f);
                Vector3 third=surfacePoint+frame.MultiplyVector(branch.Anchor.LocalNormal).normalized*
                    Mathf.Clamp(radius*.04f,.18f,4);
                third-=forward*lead*.15f;
                for(int step=0;step<=LeadSteps;step++)
                {
                    float progress=(float)step/LeadSteps,inverse=1-progress;
                    Vector3 point=first*(inverse*inverse*inverse)+second*(3*inverse*inverse*progress)+
                        third*(3*inverse*progress*progress)+surfacePoint*(progress*progress*progress);
                    // A travelling ripple of at most 0.035, zero at both ends, animated by phase.
                    point+=sideways*(Mathf.Sin(progress*17-phase*Mathf.PI*8+index)*Mathf.Sin(progress*Mathf.PI)*.035f);
                    branch.Points[step]=inverseLead*(point-leadOrigin);
                }
                for(int step=1;step<=SurfaceSteps;step++)
                {
                    branch.Points[LeadSteps+step]=inverseLead*(frame.MultiplyPoint3x4(branch.Path[step])-leadOrigin);
                }
                branch.Core.SetPositions(branch.Points);
                branch.Halo.SetPositions(branch.Points);

                float pulse=.8f+.2f*Mathf.Sin(phase*Mathf.PI*4+index*1.7f);
                // Each end dims near the camera through BeamVisuals.NearFade; the smaller factor
                // is used.
                float alpha=power*branch.Fade*pulse*Mathf.Min(BeamVisuals.NearFade(camera,leadOrigin),BeamVisuals.NearFade(camera,surfacePoint));
                branch.Core.startWidth=.032f*widthScale;
                branch.Core.endWidth=.065f*widthScale;
                branch.Halo.startWidth=.1f*widthScale;
                branch.Halo.endWidth=.2f*widthScale;
                branch.Colors[0]=new GradientColorKey(Color.Lerp(tint,Color.white,.55f),0);
                branch.Colors[1]=new GradientColorKey(tint,1);
                for(int step=0;step<branch.Alphas.Length;step++)
                {
                    float progress=(float)step/(branch.Alphas.Length-1);
                    // Raising to the 4th power sharpens the moving pulses, and the base alpha
                    // rises from 0.48 to 0.62 along the line.
                    float currentPulse=Mathf.Pow(.5f+.5f*Mathf.Sin(progress*Mathf.PI*4-phase*Mathf.PI*8+index),4);
                    float shape=Mathf.Lerp(.48f,.62f,progress)*(.72f+.28f*currentPulse);
                    branch.Alphas[step]=new GradientAlphaKey(alpha*shape,progress);
                }
                branch.Glow.SetKeys(branch.Colors,branch.Alphas);
                branch.Core.colorGradient=branch.Glow;
                // The halo stays a flat, faint version of the tint.
                branch.Halo.startColor=branch.Halo.endColor=WithAlpha(tint,alpha*.08f);
            }
            // Advances by the number of rebuilds (at least 1), so the next update starts with
            // branches that were not refreshed.
            if(update) pathCursor=(pathCursor+Mathf.Max(1,refreshes))%activeBranches;
            // Inactive branches are switched off and reset, so raising the count later starts them
            // faded out with no anchor.
            for(int index=activeBranches;index<branches.Length;index++)
            {
                Branch unused=branches[index];
                if(unused.Core!=null)
                    unused.Halo.enabled=unused.Core.enabled=false;
                unused.Anchor=unused.Pending=null;
                unused.Fade=0;
                unused.PathReady=false;
            }
        }

        private static Color WithAlpha(Color color,float alpha)
        {
            color.a=alpha;
            return color;
        }

        /// <summary>
        /// Hides without touching the fade, so drawing resumes at full strength.
        /// </summary>
        internal void HideForCamera()
        {
            if(branchRoot!=null) branchRoot.SetActive(false);
        }

        /// <summary>
        /// Also resets the global fade, so the next draws ramp up again over 0.4 s.
        /// </summary>
        internal void Hide()
        {
            HideForCamera();
            fade=0;
        }

        /// <summary>
        /// Makes the next Draw a new update frame, allows an immediate scan check and anchor pass,
        /// and lifts any failure pause.
        /// </summary>
        internal void InvalidateFrame()
        {
            HideForCamera();
            updateFrame=-1;
            nextScan=nextAnchors=retryAt=0;
        }

        /// <summary>
        /// Only baked meshes (OwnsMesh) are destroyed; source meshes belong to their renderers.
        /// </summary>
        private void DestroyMeshes()
        {
            HideForCamera();
            samples.Clear();
            foreach(Branch branch in branches)
            {
                if(branch==null) continue;
                branch.Anchor=branch.Pending=null;
                branch.Fade=0;
                branch.PathReady=false;
            }
            foreach(Surface surface in surfaces)
            {
                if(surface.OwnsMesh&&surface.Mesh!=null) UnityEngine.Object.Destroy(surface.Mesh);
            }
            surfaces.Clear();
        }

        /// <summary>
        /// Returns to the unbound state but keeps the material, texture, root object and line
        /// renderers for reuse.
        /// </summary>
        internal void Clear()
        {
            DestroyMeshes();
            bound=null;
            framePart=null;
            patternReady=false;
            fade=nextScan=nextAnchors=retryAt=0;
            updateFrame=-1;
            pathCursor=0;
        }

        /// <summary>
        /// Destroying branchRoot also removes the line renderer children; the owned material and
        /// texture go next.
        /// </summary>
        public void Dispose()
        {
            Clear();
            if(branchRoot!=null) UnityEngine.Object.Destroy(branchRoot);
            foreach(UnityEngine.Object item in owned)
            {
                if(item!=null) UnityEngine.Object.Destroy(item);
            }
            owned.Clear();
            branchRoot=null;
            branchMaterial=null;
        }
    }
}
