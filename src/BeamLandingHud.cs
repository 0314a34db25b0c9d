/*
 * Draws a ground-clearance readout, during the repaint pass only, for held targets of beams
 * involving the active vessel. For each qualifying beam it projects the target's lowest point to
 * the screen and brackets it. Where it can, it draws a ray down to the ground and then places a
 * small box with the distance and vertical rate. The box avoids the target's projected envelope,
 * the carrier's projected collider envelope, the occupied rectangle while the panel is visible,
 * and boxes already placed this frame, which are tracked in placed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalTractorBeam {
	internal sealed class BeamLandingHud {
		private static readonly Color Teal = new Color(.37f,.96f,.85f), Amber = new Color(1,.75f,.35f);
		private const float Width = 116, Height = 38;
		private readonly List<Rect> placed=new List<Rect>();
		/// <summary>
		/// The carrier envelope is kept in vessel-local space, so the cached union follows the
		/// carrier as it moves and turns. Only one carrier is cached, so beams on different
		/// carriers drawn in the same frame rebuild it in turn.
		/// </summary>
		private GUIStyle number, small; private Vessel carrier; private Bounds carrierEnvelope; private bool carrierEnvelopeValid; private int carrierParts; private float nextEnvelope;

		internal void Draw(OrbitalSkin skin, Rect occupied, bool panelVisible) {
			if (Event.current.type != EventType.Repaint || FlightCamera.fetch == null || FlightGlobals.ActiveVessel == null) return;
			Camera camera=FlightCamera.fetch.mainCamera; if (camera==null || (CameraManager.Instance!=null && (CameraManager.Instance.currentCameraMode==CameraManager.CameraMode.IVA || CameraManager.Instance.currentCameraMode==CameraManager.CameraMode.Internal))) return;
			// Styles are built from the skin on the first draw and kept afterward, so later skin
			// changes do not reach them.
			if (number==null) { number=new GUIStyle(skin.Label){fontSize=18,fontStyle=FontStyle.Bold}; small=new GUIStyle(skin.Label){fontSize=10}; }
			placed.Clear();
			foreach (ModuleTractorBeam beam in ModuleTractorBeam.Instances) {
				if (beam==null || !beam.landingHud || !beam.HasTarget || beam.HeldVessel==null) continue;
				Vessel target=beam.HeldVessel, active=FlightGlobals.ActiveVessel; if (beam.vessel!=active && target!=active) continue; // only beams involving the active vessel
				if (!target.loaded || target.vesselTransform==null) continue;
				BeamGroundClearance reading=beam.GroundReading;
				if (!reading.HasReading || beam.IsSuspended || beam.RailsLocked) continue;
				Vector3 bottom=reading.Bottom(target);
				Vector2 pin; if (!Project(camera, bottom,out pin) || !OnScreen(pin)) continue;
				// Amber applies only to a measured reading that is neither manual placement nor
				// landing, when the reading is Active or the target is descending faster than 1
				// m/s with under two seconds of fall left. At -5 m/s, a clearance under 10 m
				// warns.
				bool warning=!reading.Estimated && !reading.ManualPlacement && !reading.Landing && (reading.Active || (reading.VerticalSpeed < -1 && reading.Clearance < -reading.VerticalSpeed * 2));
				Color color=(reading.ManualPlacement || reading.Landing?Teal:warning ? Amber : OrbitalSkin.Pink); Color saved=GUI.color; GUI.color=new Color(color.r,color.g,color.b,.65f); Bracket(pin);
				// A ray along the body radius down to the ground below the target;
				// dashed while the reading is only an estimate.
				Vector2 label=pin;
				// The ground point is the bottom moved down by the clearance along the direction
				// from the body's centre. The ray is skipped for clearances outside 0.03 to 1000.
				if (reading.Clearance > .03f && reading.Clearance<1000 && target.mainBody!=null) {
					Vector3 up=((Vector3)((Vector3d)bottom-target.mainBody.position)).normalized; Vector2 ground;
					if (Project(camera,bottom-up*reading.Clearance,out ground) && OnScreen(ground)) {
						// The ray starts min(9, 40% of the gap) away from the pin so it clears the
						// bracket: a 100 px gap starts 9 px out, and a 10 px gap starts 4 px out.
						GUI.color=new Color(color.r,color.g,color.b,.45f); Vector2 start=pin+(ground-pin).normalized*Mathf.Min(9,Vector2.Distance(ground,pin)*.4f);
						if (reading.Estimated) Dashed(start,ground); else Line(start,ground,1); GUI.color=color;
						Line(ground+new Vector2(-9,0),ground+new Vector2(9,0),1.5f); Line(ground+new Vector2(-4,3),ground+new Vector2(4,3),1); label=ground;
					}
				}
				Rect envelope=Envelope(camera,target,reading), shipArea=CarrierArea(camera,beam.vessel), rect;
				// When no slot is free, the bracket and ray stay but the label is omitted.
				if (Place(label,envelope,shipArea,occupied,panelVisible,out rect)) {
					placed.Add(rect);
					GUI.color=new Color(.025f,.045f,.075f,.32f); GUI.DrawTexture(rect,Texture2D.whiteTexture); GUI.color=color; Line(new Vector2(rect.x,rect.y+5),new Vector2(rect.x,rect.y+19),1.5f);
					string text=(reading.Estimated?"~ ":"")+Distance(reading.Clearance); ShadowLabel(new Rect(rect.x+7,rect.y,Width-10,24),text,number,Color.white);
					// Speeds under 0.05 m/s in magnitude read "Level"; -2.34 reads "Down 2.3 m/s".
					string rate=Mathf.Abs(reading.VerticalSpeed)<.05f?"Level":(reading.VerticalSpeed<0?"Down ":"Up ")+Mathf.Abs(reading.VerticalSpeed).ToString("0.0")+" m/s"; ShadowLabel(new Rect(rect.x+7,rect.y+23,Width-10,14),rate,small,color);
				}
				GUI.color=saved;
			}
		}
		private Rect CarrierArea(Camera camera, Vessel vessel) {
			// Only enabled, solid colliders owned directly by each part count.
			// Their local union is cached for half a second.
			if (vessel==null || !vessel.loaded || vessel.vesselTransform==null) return new Rect();
			if (carrier!=vessel || carrierParts!=vessel.Parts.Count || Time.unscaledTime>=nextEnvelope) {
				carrier=vessel; carrierParts=vessel.Parts.Count; nextEnvelope=Time.unscaledTime+.5f; carrierEnvelopeValid=false;
				// Each collider's world bounds contribute eight corners converted to carrier-local
				// space. Non-finite corners are skipped, and the first corner seeds a zero-size
				// box that later corners expand.
				foreach (Part part in vessel.Parts) { if (part==null) continue; foreach (Collider collider in part.GetComponentsInChildren<Collider>()) { if (collider==null || !collider.enabled || collider.isTrigger || collider.GetComponentInParent<Part>()!=part) continue; Bounds bounds=collider.bounds; for (int i=0;i<8;i++) { Vector3 local=vessel.vesselTransform.InverseTransformPoint(Corner(bounds,i)); if (!TractorMath.Finite(local)) continue; if (!carrierEnvelopeValid) { carrierEnvelope=new Bounds(local,Vector3.zero); carrierEnvelopeValid=true; } else carrierEnvelope.Encapsulate(local); } } }
			}
			Vector2 low=Vector2.one*float.PositiveInfinity, high=Vector2.one*float.NegativeInfinity;
			// If no corner projects in front of the camera, low stays infinite and Area returns an
			// empty rectangle.
			if (carrierEnvelopeValid) for (int i=0;i<8;i++) { Vector2 point; if (Project(camera, vessel.vesselTransform.TransformPoint(Corner(carrierEnvelope,i)), out point)) { low=Vector2.Min(low,point); high=Vector2.Max(high,point); } }
			return Area(low,high);
		}
		/// <summary>
		/// Bits 0, 1 and 2 of i pick the x, y and z sign; i=5 gives (+x,-y,+z).
		/// </summary>
		private static Vector3 Corner(Bounds bounds,int i) { return bounds.center+Vector3.Scale(bounds.extents, new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1)); }
		private static Rect Envelope(Camera camera, Vessel target, BeamGroundClearance reading) {
			Vector2 low=Vector2.one*float.PositiveInfinity, high=Vector2.one*float.NegativeInfinity;
			for (int i=0;i<8;i++) { Vector2 point; if (Project(camera, reading.Corner(target, i), out point)) { low=Vector2.Min(low,point); high=Vector2.Max(high,point); } }
			return Area(low,high);
		}
		private static Rect Area(Vector2 low,Vector2 high) {
			// Pads 8 px on every side. The empty fallback sits at the origin, where a label
			// clamped to x ≥ 10 never overlaps it.
			return TractorMath.Finite(low.x) && TractorMath.Finite(high.x)
				? new Rect(low.x-8,low.y-8,high.x-low.x+16,high.y-low.y+16) : new Rect();
		}
		private bool Place(Vector2 pin, Rect target, Rect ship, Rect panel, bool panelVisible, out Rect result) {
			// Try beside the pin first, then below and above both envelopes;
			// every candidate is clamped onscreen.
			for (int shifts=0;shifts<8;shifts++) {
				// Candidates 0 and 1 sit right and left of the pin, slightly below it. Candidates
				// 2 and 3 sit right and left just above it, since -46 is Height plus 8. Candidates
				// 4 and 5 go 12 px below both envelopes, and 6 and 7 go just above both.
				float x=pin.x+(shifts%2==0?15:-131), y=pin.y+(shifts<2?8:shifts<4?-46:8);
				if (shifts>=4) y=Mathf.Max(target.yMax,ship.yMax)+12; if (shifts>=6) y=Mathf.Min(target.yMin,ship.yMin)-Height-12;
				// Clamping keeps a 10 px side margin and a top of at least 36; the Max guards
				// screens too small for the box.
				result=new Rect(Mathf.Clamp(x,10,Mathf.Max(10,Screen.width-Width-10)),Mathf.Clamp(y,36,Mathf.Max(36,Screen.height-Height-12)),Width,Height);
				if (result.Overlaps(target)||result.Overlaps(ship)||(panelVisible&&result.Overlaps(panel))) continue;
				bool overlap=false; foreach(Rect other in placed) if(result.Overlaps(other)){overlap=true;break;}
				if (!overlap) return true;
			}
			result=new Rect(); return false;
		}
		/// <summary>
		/// The y axis is flipped because screen points start at the bottom-left while GUI
		/// coordinates start at the top-left. Points at or behind the near plane are rejected.
		/// </summary>
		private static bool Project(Camera camera,Vector3 world,out Vector2 point) { Vector3 v=camera.WorldToScreenPoint(world); point=new Vector2(v.x,Screen.height-v.y); return TractorMath.Finite(v) && v.z>camera.nearClipPlane; }
		private static bool OnScreen(Vector2 point) { return point.x>8&&point.x<Screen.width-8&&point.y>8&&point.y<Screen.height-8; }
		/// <summary>
		/// 12345 gives "12.3 km", 250.4 gives "250 m", 42.17 gives "42.2 m", 3.456 gives "3.46 m",
		/// and negatives show as zero.
		/// </summary>
		private static string Distance(float value) { value=Mathf.Max(0,value); return value>=10000?(value/1000).ToString("0.0")+" km":value>=100?value.ToString("0")+" m":value.ToString(value<10?"0.00":"0.0")+" m"; }
		private static void ShadowLabel(Rect rect,string text,GUIStyle style,Color color) { GUI.color=new Color(0,0,0,.9f); GUI.Label(new Rect(rect.x+1,rect.y+1,rect.width,rect.height),text,style); GUI.color=color; GUI.Label(rect,text,style); }
		/// <summary>
		/// Four corner marks sit 5 px diagonally from the point, each with two 3 px arms pointing
		/// back toward it.
		/// </summary>
		private static void Bracket(Vector2 point) { for (int side=-1;side<=1;side+=2) for (int end=-1;end<=1;end+=2) { Vector2 c=point+new Vector2(side,end)*5; Line(c,c-new Vector2(side*3,0),1); Line(c,c-new Vector2(0,end*3),1); } }
		/// <summary>
		/// Dashes are 3 px long and repeat every 8 px; the last is cut at the end point.
		/// </summary>
		private static void Dashed(Vector2 start,Vector2 end) { Vector2 delta=end-start; float length=delta.magnitude; for (float at=0;at<length;at+=8) Line(start+delta.normalized*at,start+delta.normalized*Mathf.Min(at+3,length),1); }
		/// <summary>
		/// Rotates the GUI matrix about start, draws a strip centred on the line's axis, then
		/// restores the matrix so later drawing is unrotated.
		/// </summary>
		private static void Line(Vector2 start,Vector2 end,float width) { Matrix4x4 prior=GUI.matrix; Vector2 delta=end-start; GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg,start); GUI.DrawTexture(new Rect(start.x,start.y-width*.5f,delta.magnitude,width),Texture2D.whiteTexture); GUI.matrix=prior; }
	}
}
