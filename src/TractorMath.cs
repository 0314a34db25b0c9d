/*
 * Shapes drag input, eases and clamps a desired offset, and derives capped accelerations for
 * moving a held vessel. VesselPhysics samples a loaded vessel's non-kinematic rigidbodies into
 * mass, mass-weighted center, velocity and angular velocity, then pushes every sampled body by one
 * linear acceleration plus a rotation term. Sample must run first: Accelerate, Radius and
 * SharesBodiesWith read the Bodies and Center it fills, and ShiftCenter moves that Center between
 * samples.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KerbalTractorBeam {
    internal static class TractorMath {
        /// <summary>
        /// Near-zero vectors fall back to a straight move. Otherwise length first grows to the
        /// larger magnitude, then direction turns along an arc of length step on that sphere, and
        /// length shrinks only once aligned. Example: current (2,0,0), goal (0,5,0), step 1 gives
        /// (3,0,0).
        /// </summary>
        internal static Vector3 MoveAround(Vector3 current, Vector3 goal, float step) {
            float a=current.magnitude,b=goal.magnitude;
            if(a<.01f||b<.01f) return Vector3.MoveTowards(current,goal,step);
            if(Vector3.Angle(current,goal)*Mathf.Deg2Rad>.001f) {
                float c=Mathf.Max(a,b);
                if(a<c-.01f) return current.normalized*Mathf.MoveTowards(a,c,step);
                return Vector3.RotateTowards(current.normalized,goal.normalized,step/c,0f)*c;
            }
            return goal.normalized*Mathf.MoveTowards(a,b,step);
        }

        /// <summary>
        /// Deadzone of 8 units, full deflection at 96, with a 1.35 power curve so small drags give
        /// proportionally less. Example: 52 gives (44/88)^1.35, about 0.39.
        /// </summary>
        internal static Vector2 Stick(Vector2 displacement) {
            float magnitude=displacement.magnitude;
            if(magnitude<=8f) return Vector2.zero;
            float amount=Mathf.Pow(Mathf.Clamp01((magnitude-8f)
                /88f),1.35f);
            return displacement/magnitude*amount;
        }

        /// <summary>
        /// smoothing is a 0..100 percentage; at 0.1 or less wanted passes through. The time
        /// constant rises quadratically from 0.025 to 0.65 and the exponential blend keeps easing
        /// independent of dt. Example: smoothing 50, dt 0.02 gives tau 0.181 and a blend of about
        /// 0.10.
        /// </summary>
        internal static Vector3 SmoothVelocity(Vector3 current,Vector3 wanted,float smoothing,float dt) {
            float amount=Mathf.Clamp01(smoothing*.01f);
            if(amount<=.001f) return wanted;
            float tau=Mathf.Lerp(.025f,.65f,amount*amount);
            return Vector3.Lerp(current,wanted,1f-Mathf.Exp(-dt/tau));
        }

        /// <summary>
        /// Turns the offset's direction by sideways velocity as speed*dt/distance radians, capped
        /// at 0.25, then keeps it within halfAngle (clamped 5..180 degrees) of up. The cone widens
        /// to the offset's current angle, so an offset already outside is held, not pulled back;
        /// the result has length distance.
        /// </summary>
        internal static Vector3 SteerAtDistance(Vector3 offset,Vector3 velocity,
                                                float distance,float dt,float halfAngle) {
            Vector3 axis=offset.sqrMagnitude>1e-05f?offset.normalized:Vector3.up;
            Vector3 lateral=velocity-axis*Vector3.Dot(velocity,axis);
            float speed=lateral.magnitude;
            if(speed>1e-05f&&distance>.001f) {
                float step=Mathf.Min(speed*dt/distance,.25f);
                axis=axis*Mathf.Cos(step)+lateral/speed*Mathf.Sin(step);
            }
            float bending=Mathf.Max(Mathf.Clamp(halfAngle,5f,180f),
                                    Vector3.Angle(Vector3.up,offset));
            if(bending>=180f) return axis.normalized*distance;
            return Vector3.RotateTowards(Vector3.up,axis,bending*Mathf.Deg2Rad,0f)
                   .normalized*distance;
        }

        /// <summary>
        /// Fails, leaving point at planePoint, when the ray is parallel, the hit lies behind the
        /// origin, or a value is not finite.
        /// </summary>
        internal static bool CursorOnPlane(Ray ray,Vector3 planePoint,Vector3 planeNormal,out Vector3 point) {
            point=planePoint;
            float denominator=Vector3.Dot(ray.direction,planeNormal);
            if(Mathf.Abs(denominator)<1e-05f) return false;
            float distance=Vector3.Dot(planePoint-ray.origin,planeNormal)/denominator;
            if(distance<0f||!Finite(distance)) return false;
            point=ray.GetPoint(distance);
            return Finite(point);
        }

        internal static Vector3 ClampOffset(Vector3 offset,float minimum,float maximum,float halfAngle) {
            // A non-finite or near-zero offset becomes straight up at minimum length; otherwise
            // direction stays within halfAngle of up and length is clamped to minimum..maximum.
            if(!Finite(offset)||offset.sqrMagnitude<1e-05f) return Vector3.up*minimum;
            Vector3 direction=halfAngle>=180f?offset.normalized:
                Vector3.RotateTowards(Vector3.up,offset.normalized,
                Mathf.Clamp(halfAngle,5f,180f)*Mathf.Deg2Rad,0f).normalized;
            return direction*Mathf.Clamp(offset.magnitude,minimum,maximum);
        }

        // PD+feed-forward acceleration.
        internal static Vector3 Acceleration(Vector3 error,Vector3 targetVelocity,Vector3 goalVelocity,
                                             Vector3 feedForward,float moveSpeed,float accelerationLimit) {
            // Error gain 1.2, capped at moveSpeed: a 10-unit error with moveSpeed 5 asks for 5,
            // not 12. Velocity mismatch then gets gain 3 and the total is capped; both caps have a
            // floor of 0.1.
            Vector3 correction=Vector3.ClampMagnitude(error*1.2f,
                               Mathf.Max(.1f,moveSpeed));
            Vector3 desired=(goalVelocity+correction-targetVelocity)*3f+feedForward;
            return Vector3.ClampMagnitude(desired,
                   Mathf.Max(.1f,accelerationLimit));
        }

        internal static bool Finite(this float value) {
            return !float.IsNaN(value)&&!float.IsInfinity(value);
        }

        internal static bool Finite(this Vector3 value) {
            return Finite(value.x)&&Finite(value.y)&&Finite(value.z);
        }
    }

    internal sealed class VesselPhysics {
        internal readonly List<Rigidbody> Bodies=new List<Rigidbody>();
        /// <summary>
        /// Mirrors Bodies to reject duplicates and give SharesBodiesWith fast lookups.
        /// </summary>
        readonly HashSet<Rigidbody> unique=new HashSet<Rigidbody>();
        internal float Mass {get;private set;}
        internal Vector3 Center {get;private set;}
        internal Vector3 Velocity {get;private set;}
        internal Vector3 AngularVelocity {get;private set;}
        internal float RotationScale {get;private set;}

        internal void ShiftCenter(Vector3 offset) { Center+=offset; }

        internal bool SharesBodiesWith(VesselPhysics other) {
            foreach(Rigidbody body in Bodies) if(other.unique.Contains(body)) return true;
            return false;
        }

        internal bool Sample(Vessel vessel) {
            // Reset comes first, so a false return leaves no body list from an earlier sample.
            // Positions accumulate relative to the first body's center of mass, and origin is
            // added back after dividing by mass.
            Bodies.Clear(); unique.Clear(); Mass=0f; Velocity=AngularVelocity=Center=Vector3.zero;
            if(vessel==null||!vessel.loaded||vessel.packed) return false;
            Vector3 origin=Vector3.zero;
            foreach(Part part in vessel.Parts) {
                if(part==null) continue;
                if(part.vessel!=vessel) { Bodies.Clear(); unique.Clear(); Mass=0f; return false; }
                AddBody(part.Rigidbody,ref origin);
                AddBody(part.servoRb,ref origin);
            }
            if(Mass<=0f) return false;
            Center=origin+Center/Mass; Velocity/=Mass; AngularVelocity/=Mass;
            return TractorMath.Finite(Center)&&TractorMath.Finite(Velocity)&&TractorMath.Finite(AngularVelocity);
        }

        void AddBody(Rigidbody rb,ref Vector3 origin) {
            // Skips null, kinematic, inactive, massless and already-added bodies, so a body
            // reached twice counts once.
            if(rb==null||rb.isKinematic||!rb.gameObject.activeInHierarchy||rb.mass<=0f||!unique.Add(rb)) return;
            if(Bodies.Count==0) origin=rb.worldCenterOfMass;
            Bodies.Add(rb);
            Mass+=rb.mass;
            Center+=(rb.worldCenterOfMass-origin)*rb.mass;
            Velocity+=rb.velocity*rb.mass;
            AngularVelocity+=rb.angularVelocity*rb.mass;
        }

        internal void Accelerate(Vector3 acceleration,Vector3 angularAcceleration,Vector3 wantedOmega,
                                 float rotationLimit=15f) {
            // First pass finds the largest rotation-induced acceleration (angular term plus
            // centripetal term of wantedOmega); RotationScale shrinks it to rotationLimit, e.g.
            // peak 30, limit 15 gives 0.5. The second pass applies it with ForceMode.Acceleration,
            // which ignores mass, so bodies move together.
            float peak=0f;
            foreach(Rigidbody rb in Bodies) {
                Vector3 arm=rb.worldCenterOfMass-Center;
                Vector3 total=Vector3.Cross(angularAcceleration,arm)
                              +Vector3.Cross(wantedOmega,Vector3.Cross(wantedOmega,arm));
                peak=Mathf.Max(peak,total.magnitude);
            }
            RotationScale=peak>rotationLimit?Mathf.Max(0f,rotationLimit)/peak:
                          1f;
            foreach(Rigidbody rb in Bodies) {
                Vector3 arm=rb.worldCenterOfMass-Center;
                Vector3 total=Vector3.Cross(angularAcceleration,arm)
                              +Vector3.Cross(wantedOmega,Vector3.Cross(wantedOmega,arm));
                rb.AddForce(acceleration+total*RotationScale,ForceMode.Acceleration);
                if(angularAcceleration.sqrMagnitude>1e-06f) {
                    // Torque = I·alpha, computed in the body's principal-axis frame with the
                    // inertia tensor diagonal, then rotated back to world.
                    Quaternion inertiaFrame=rb.rotation*rb.inertiaTensorRotation;
                    Vector3 localTorque=Quaternion.Inverse(inertiaFrame)*(angularAcceleration*RotationScale);
                    Vector3 torque=inertiaFrame*Vector3.Scale(localTorque,rb.inertiaTensor);
                    if(TractorMath.Finite(torque)) rb.AddTorque(torque,ForceMode.Force);
                }
            }
        }

        internal float Radius() {
            // At least 0.5: each attached, enabled, solid collider adds its bounds center distance
            // from Center plus its half-diagonal.
            float result=.5f;
            foreach(Rigidbody rb in Bodies) {
                foreach(Collider collider in rb.GetComponentsInChildren<Collider>()) {
                    if(!collider.enabled||collider.isTrigger||collider.attachedRigidbody!=rb) continue;
                    result=Mathf.Max(result,Vector3.Distance(Center,collider.bounds.center)+collider.bounds.extents.magnitude);
                }
            }
            return result;
        }
    }
}
