// Stand-in for KSP's vessels, celestial bodies and orbits, written for this
// plug-in; not KSP's code. Orbit vectors use KSP's swapped x-z-y frame.
using System;
using System.Collections.Generic;
using UnityEngine;

[Flags]
public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64 }

public class ActionGroupList
{
    KSPActionGroup on;
    public bool this[KSPActionGroup group] => (on & group) != 0;
    public void SetGroup(KSPActionGroup group, bool active) => on = active ? on | group : on & ~group;
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public ConfigNode moduleValues;
}

public class ProtoPartSnapshot
{
    public uint flightID;
    public string partName;
    public readonly List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
}

public class ProtoVessel
{
    public Guid vesselID;
    public string vesselName;
    public readonly List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();
}

public class CelestialBody : MonoBehaviour
{
    public double Radius = 600000.0, gravParameter = 3.5316e12, atmosphereDepth = 70000.0;
    public bool atmosphere = true, ocean = true, inverseRotation;
    public Vector3d position;
    public Transform bodyTransform => transform;
    public double GetAltitude(Vector3d world) => (world - position).magnitude - Radius;
    /// <summary>
    /// Always zero in this stub; in KSP it gives the velocity of the body's rotating frame at that
    /// point, which is not zero for a rotating body.
    /// </summary>
    public Vector3d getRFrmVel(Vector3d world) => Vector3d.zero;
}

/// <summary>A two-body orbit from state vectors, propagated with Kepler's equation in universal variables.</summary>
public class Orbit
{
    public CelestialBody referenceBody;
    Vector3d position, velocity;
    double epoch;

    public Vector3d h => Vector3d.Cross(position, velocity);

    public void UpdateFromStateVectors(Vector3d relativePosition, Vector3d orbitalVelocity, CelestialBody body, double ut)
    {
        referenceBody = body;
        position = relativePosition;
        velocity = orbitalVelocity;
        epoch = ut;
    }

    public Vector3d getRelativePositionAtUT(double ut) { Propagate(ut - epoch, out Vector3d r, out _); return r; }
    public Vector3d getOrbitalVelocityAtUT(double ut) { Propagate(ut - epoch, out _, out Vector3d v); return v; }

    static double C(double z) => z > 1e-9 ? (1 - Math.Cos(Math.Sqrt(z))) / z : z < -1e-9 ? (Math.Cosh(Math.Sqrt(-z)) - 1) / -z : .5;
    static double S(double z) => z > 1e-9 ? (Math.Sqrt(z) - Math.Sin(Math.Sqrt(z))) / Math.Pow(z, 1.5)
        : z < -1e-9 ? (Math.Sinh(Math.Sqrt(-z)) - Math.Sqrt(-z)) / Math.Pow(-z, 1.5) : 1.0 / 6.0;

    void Propagate(double dt, out Vector3d r, out Vector3d v)
    {
        double mu = referenceBody.gravParameter, root = Math.Sqrt(mu);
        double r0 = position.magnitude, radial = Vector3d.Dot(position, velocity) / r0;
        double alpha = 2.0 / r0 - velocity.sqrMagnitude / mu;
        double x = Math.Abs(alpha) > 1e-12 ? root * Math.Abs(alpha) * dt : root * dt / r0;
        for (int i = 0; i < 60; i++)
        {
            double z = alpha * x * x, c = C(z), s = S(z);
            double f = r0 * radial / root * x * x * c + (1 - alpha * r0) * x * x * x * s + r0 * x - root * dt;
            double df = r0 * radial / root * x * (1 - z * s) + (1 - alpha * r0) * x * x * c + r0;
            double step = f / df;
            x -= step;
            if (Math.Abs(step) < 1e-10) break;
        }
        double zz = alpha * x * x, cc = C(zz), ss = S(zz);
        r = position * (1 - x * x / r0 * cc) + velocity * (dt - x * x * x / root * ss);
        double rm = r.magnitude;
        v = position * (root / (rm * r0) * (alpha * x * x * x * ss - x)) + velocity * (1 - x * x / rm * cc);
    }
}

public class OrbitDriver
{
    public Orbit orbit = new Orbit();
    /// <summary>World-axis offset of the vessel's centre of mass from its body.</summary>
    public Vector3d pos, vel;

    public void updateFromParameters()
    {
        double now = Planetarium.GetUniversalTime();
        pos = orbit.getRelativePositionAtUT(now).xzy;
        vel = orbit.getOrbitalVelocityAtUT(now).xzy;
    }
}

public class Vessel : MonoBehaviour
{
    public Guid id = Guid.NewGuid();
    public string vesselName = "Vessel";
    public readonly List<Part> Parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true, packed, HoldPhysics, Landed, Splashed;
    public CelestialBody mainBody;
    public readonly OrbitDriver orbitDriver = new OrbitDriver();
    public readonly ActionGroupList ActionGroups = new ActionGroupList();
    public ProtoVessel protoVessel;
    public Vector3 localCoM;
    public double altitude, radarAltitude;
    public float heightFromTerrain = -1f;
    public Vector3d acceleration, graviticAcceleration, obt_velocity, upAxis, CoM;

    public Orbit orbit => orbitDriver.orbit;
    public Transform vesselTransform => rootPart != null ? rootPart.transform : transform;
    Transform referenceTransform;
    public Transform ReferenceTransform => referenceTransform != null ? referenceTransform : vesselTransform;
    /// <summary>"Control from here": the ship's forward (up) axis is then this part's.</summary>
    public void SetReferenceTransform(Part part) => referenceTransform = part.transform;
    public bool LandedOrSplashed => Landed || Splashed;

    public void Translate(Vector3 offset) => vesselTransform.position += offset;

    public void ChangeWorldVelocity(Vector3d change)
    {
        foreach (Part part in Parts)
            if (part != null && part.Rigidbody != null) part.Rigidbody.velocity += (Vector3)change;
    }

    public void SetPosition(Vector3d world, bool usePristineCoords = false) => vesselTransform.position = (Vector3)world;
    public void SetRotation(Quaternion rotation, bool setPosition = true) => vesselTransform.rotation = rotation;

    public void ResetGroundContact() => Landed = Splashed = false;

    /// <summary>Landed while the lowest collider is within 5 cm of a ground collider.</summary>
    public void UpdateLandedSplashed()
    {
        float clearance = float.PositiveInfinity;
        foreach (Part part in Parts)
            foreach (Collider collider in part.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                Bounds bounds = collider.bounds;
                Vector3 down = -(Vector3)upAxis;
                foreach (RaycastHit hit in Physics.RaycastAll(new Ray(bounds.center, down), bounds.extents.magnitude + 1f))
                    if (hit.collider.GetComponentInParent<Part>() == null)
                        clearance = Mathf.Min(clearance, Vector3.Dot(collider.ClosestPoint(bounds.center + down * 1000f) - hit.point, (Vector3)upAxis));
            }
        // Splashed is never set in this stub, unlike KSP, which sets it when the vessel rests in
        // water.
        Landed = clearance < .05f;
    }
}
