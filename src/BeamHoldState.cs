/*
 * Serializes one beam hold into a KTB_HOLD child node and parses it back with strict checks. Write
 * replaces any existing KTB_HOLD node and stores vectors and quaternions as comma-separated
 * round-trip floats in the invariant culture, so the saved text reads back the same in every
 * locale. Read returns null rather than a partial state when the identifiers, numeric fields,
 * rotation lengths or limits fail their checks, while a missing heading or missing flags fall back
 * to defaults. Ids is shared so a stored hold can be matched by carrier and target without parsing
 * the rest.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace KerbalTractorBeam {
	// Persisted state of one beam hold, read back when the carrier is restored.
	internal sealed class BeamHoldState {
		private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
		internal Guid Carrier, Target;
		internal uint Anchor;
		internal string Name;
		internal Vector3 Command, Surface;
		/// <summary>
		/// Defaulting to identity matters: an all-zero quaternion has squared length 0, which would
		/// make Read reject the whole hold.
		/// </summary>
		internal Quaternion Angle = Quaternion.identity, Frame = Quaternion.identity;
		internal BeamHeading Heading;
		internal float Minimum, Maximum;
		internal bool Tow, RestoreSas;
		internal bool ManualPlacement;
		internal bool Rails, RailsShared;
		internal Vector3 RailsOffset;
		internal Quaternion RailsRotation = Quaternion.identity;

		internal void Write(ConfigNode parent) {
			// Old nodes are removed first so that Read, which takes the first KTB_HOLD node, finds
			// this one.
			foreach (ConfigNode old in parent.GetNodes("KTB_HOLD")) parent.RemoveNode(old);
			ConfigNode n = parent.AddNode("KTB_HOLD");
			n.AddValue("carrier", Carrier.ToString());
			n.AddValue("target", Target.ToString());
			n.AddValue("anchor", Anchor.ToString(Culture));
			n.AddValue("name", Name ?? "Object");
			n.AddValue("command", Encode(Command.x,Command.y,Command.z));
			n.AddValue("surface", Encode(Surface.x,Surface.y,Surface.z));
			n.AddValue("angle", Encode(Angle.x,Angle.y,Angle.z,Angle.w));
			n.AddValue("frame", Encode(Frame.x,Frame.y,Frame.z,Frame.w));
			n.AddValue("heading", ((int)Heading).ToString(Culture));
			n.AddValue("minimum", Minimum.ToString("R",Culture));
			n.AddValue("maximum", Maximum.ToString("R",Culture));
			n.AddValue("tow", Tow.ToString());
			n.AddValue("sas", RestoreSas.ToString());
			n.AddValue("manualPlacement", ManualPlacement.ToString());
			// Rails fields are written only when set; Read treats a missing rails value as false
			// and leaves the offset and rotation at their defaults.
			if (Rails) {
				n.AddValue("rails", true);
				n.AddValue("railsShared", RailsShared);
				n.AddValue("railsOffset", Encode(RailsOffset.x,RailsOffset.y,RailsOffset.z));
				n.AddValue("railsRotation", Encode(RailsRotation.x,RailsRotation.y,RailsRotation.z,RailsRotation.w));
			}
		}
		private static string Encode(params float[] values) { return string.Join(",", Array.ConvertAll(values, delegate(float value) { return value.ToString("R", Culture); })); }
		/// <summary>
		/// Returns exactly count floats or null. A null value becomes an empty string that fails to
		/// parse, a wrong comma count fails, and any entry that fails TractorMath.Finite fails. For
		/// example "1,2,3" with count 3 gives [1,2,3], while "1,2" gives null.
		/// </summary>
		private static float[] Numbers(string value, int count) {
			string[] parts = (value ?? "").Split(',');
			if (parts.Length != count) return null;
			float[] result = new float[count];
			for (int i = 0; i < count; i++) if (!float.TryParse(parts[i], NumberStyles.Float, Culture, out result[i]) || !TractorMath.Finite(result[i])) return null;
			return result;
		}
		internal static bool Ids(ConfigNode node, out Guid carrier, out Guid target) {
			carrier = target = Guid.Empty;
			// Both ids must parse, be non-empty and differ, so a stored hold can never point a
			// carrier at itself.
			return node != null && Guid.TryParse(node.GetValue("carrier"), out carrier) && Guid.TryParse(node.GetValue("target"), out target) && carrier != Guid.Empty && target != Guid.Empty && carrier != target;
		}
		internal static BeamHoldState Read(ConfigNode parent) {
			ConfigNode node = parent.GetNode("KTB_HOLD");
			Guid carrier, target;
			uint anchor;
			if (!Ids(node, out carrier, out target) || !uint.TryParse(node.GetValue("anchor"), out anchor)) return null;
			float[] v = Numbers(node.GetValue("command"),3);
			float[] s = Numbers(node.GetValue("surface"),3);
			float[] a = Numbers(node.GetValue("angle"),4);
			float[] f = Numbers(node.GetValue("frame"),4);
			float[] mn = Numbers(node.GetValue("minimum"),1);
			float[] mx = Numbers(node.GetValue("maximum"),1);
			if (v==null || s==null || a==null || f==null || mn==null || mx==null) return null;
			// An unparsable or undefined heading falls back to Hold instead of rejecting the hold;
			// tow and sas default to false when absent.
			int heading; if (!int.TryParse(node.GetValue("heading"), out heading) || !Enum.IsDefined(typeof(BeamHeading), heading)) heading = (int)BeamHeading.Hold;
			bool tow, sas; bool.TryParse(node.GetValue("tow"), out tow); bool.TryParse(node.GetValue("sas"), out sas);
			Quaternion angle = new Quaternion(a[0],a[1],a[2],a[3]), frame = new Quaternion(f[0],f[1],f[2],f[3]);
			float angleLength = Quaternion.Dot(angle, angle), frameLength = Quaternion.Dot(frame, frame);
			// A damaged save cannot manufacture a rotation or a reversed voluntary limit.
			if (angleLength < 0.5f || angleLength > 1.5f || frameLength < 0.5f || frameLength > 1.5f ||
				mn[0] < 0 || mx[0] < mn[0] || mx[0] > 100000) return null;
			Vector3 command = new Vector3(v[0],v[1],v[2]);
			// The commanded offset may exceed Maximum by at most one unit. With Maximum 50,
			// (30,40,0) of length 50 passes, while (40,40,0) of length about 56.6 is rejected.
			if (command.magnitude > mx[0] + 1) return null;

			BeamHoldState result = new BeamHoldState{Carrier=carrier,Target=target,Anchor=anchor,Name=node.GetValue("name"),Command=command,Surface=new Vector3(s[0],s[1],s[2]),Angle=angle.normalized,Frame=frame.normalized,Heading=(BeamHeading)heading,Minimum=mn[0],Maximum=mx[0],Tow=tow,RestoreSas=sas};
			bool.TryParse(node.GetValue("manualPlacement"), out result.ManualPlacement);
			bool rails;
			if (bool.TryParse(node.GetValue("rails"), out rails) && rails) {
				float[] o=Numbers(node.GetValue("railsOffset"),3);
				float[] r=Numbers(node.GetValue("railsRotation"),4);
				// Once rails is true, a missing or malformed offset or rotation discards the whole
				// hold, not just the rails data.
				if (o==null || r==null) return null;
				Vector3 offset=new Vector3(o[0],o[1],o[2]);
				Quaternion rotation=new Quaternion(r[0],r[1],r[2],r[3]);
				float rotationLength=Quaternion.Dot(rotation, rotation);
				if (offset.magnitude>100000 || rotationLength<.5f || rotationLength>1.5f) return null;
				result.Rails=true; bool.TryParse(node.GetValue("railsShared"), out result.RailsShared); result.RailsOffset=offset; result.RailsRotation=rotation.normalized;
			}
			return result;
		}
	}
}
