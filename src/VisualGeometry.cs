/*
 * Estimates sizes from collider and mesh bounds: a part's radius around its transform, whether a
 * renderer's mesh lies within a distance of its owner under a non-degenerate transform, and how
 * far a vessel's colliders reach along a direction. Boxes are measured by summing transformed
 * half-axis lengths, which over-estimates rotated or skewed shapes.
 */
using UnityEngine;

namespace KerbalTractorBeam {
    internal static class VisualGeometry {
        internal static float PartRadius(Part part) {
            float radius=.5f;
            foreach(Collider collider in part.GetComponentsInChildren<Collider>()) {
                // Uses each collider's local shape through its transform, so disabled colliders
                // still count; only the fallback for other collider types reads world bounds and
                // requires enabled. Colliders of child parts are skipped.
                if(collider.isTrigger||collider.GetComponentInParent<Part>()!=part) continue;
                Bounds bounds;
                BoxCollider box=collider as BoxCollider;
                SphereCollider sphere=collider as SphereCollider;
                CapsuleCollider capsule=collider as CapsuleCollider;
                MeshCollider mesh=collider as MeshCollider;
                if(box!=null) bounds=new Bounds(box.center,box.size);
                else if(sphere!=null) bounds=new Bounds(sphere.center,Vector3.one*sphere.radius*2f);
                else if(capsule!=null) {
                    Vector3 size=Vector3.one*capsule.radius*2f;
                    // A capsule spans its diameter on two axes and its height, never below the
                    // diameter, on its direction axis.
                    size[capsule.direction]=Mathf.Max(capsule.height,capsule.radius*2f);
                    bounds=new Bounds(capsule.center,size);
                }
                else if(mesh!=null&&mesh.sharedMesh!=null) bounds=mesh.sharedMesh.bounds;
                else {
                    if(!collider.enabled) continue;
                    Bounds fallback=collider.bounds;
                    float fallbackRadius=Vector3.Distance(fallback.center,part.transform.position)+fallback.extents.magnitude;
                    if(TractorMath.Finite(fallbackRadius)) radius=Mathf.Max(radius,fallbackRadius);
                    continue;
                }
                Matrix4x4 matrix=collider.transform.localToWorldMatrix;
                Vector3 worldCenter=matrix.MultiplyPoint3x4(bounds.center);
                // Summed transformed half-axes bound any rotation or scale; an identity unit box
                // gives 1.5, above its true half-diagonal of about 0.87.
                float worldExtent=matrix.MultiplyVector(Vector3.right*bounds.extents.x).magnitude
                                  +matrix.MultiplyVector(Vector3.up*bounds.extents.y).magnitude
                                  +matrix.MultiplyVector(Vector3.forward*bounds.extents.z).magnitude;
                float candidate=Vector3.Distance(worldCenter,part.transform.position)+worldExtent;
                if(TractorMath.Finite(candidate)) radius=Mathf.Max(radius,candidate);
            }
            return Mathf.Clamp(radius,.5f,1000f);
        }

        internal static bool Safe(Renderer renderer,Mesh mesh,Part owner,float limit,bool requireVisible=true) {
            if(renderer==null||mesh==null||owner==null) return false;
            if(requireVisible&&(!renderer.enabled||!renderer.gameObject.activeInHierarchy)) return false;
            Matrix4x4 matrix=renderer.transform.localToWorldMatrix;
            Bounds bounds=mesh.bounds;
            Vector3 ownerOffset=matrix.MultiplyPoint3x4(bounds.center)-owner.transform.position;
            Vector3 x=matrix.MultiplyVector(Vector3.right*bounds.extents.x);
            Vector3 y=matrix.MultiplyVector(Vector3.up*bounds.extents.y);
            Vector3 z=matrix.MultiplyVector(Vector3.forward*bounds.extents.z);
            float radius=x.magnitude+y.magnitude+z.magnitude;
            // Passes only when the mesh box, measured from the owner's position, fits within limit
            // and the transform's determinant is non-zero.
            return TractorMath.Finite(ownerOffset)&&TractorMath.Finite(radius)
                   &&ownerOffset.magnitude+radius<=limit
                   &&Mathf.Abs(matrix.determinant)>1e-12f;
        }

        internal static float ForwardExtent(Vessel vessel,Vector3 center,Vector3 direction) {
            float result=0f;
            foreach(Part part in vessel.Parts) {
                if(part==null) continue;
                foreach(Collider collider in part.GetComponentsInChildren<Collider>()) {
                    if(!collider.enabled||collider.isTrigger||collider.GetComponentInParent<Part>()!=part) continue;
                    Bounds bounds=collider.bounds;
                    Vector3 absolute=new Vector3(Mathf.Abs(direction.x),Mathf.Abs(direction.y),Mathf.Abs(direction.z));
                    // Support distance of each world box along direction: center projection plus
                    // extents dotted with the absolute direction. Example: direction forward, box
                    // 3 ahead with z extent 1 gives 4. Starting at 0 keeps the result
                    // non-negative.
                    result=Mathf.Max(result,Vector3.Dot(bounds.center-center,direction)+Vector3.Dot(bounds.extents,absolute));
                }
            }
            return result;
        }
    }
}
