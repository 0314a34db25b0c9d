/*
 * Delays and fades in control after a handoff. Two steps must pass while FlightGlobals is ready,
 * restarting whenever it is not, then Blend eases from 0 to 1 over 0.35 s.
 */
namespace KerbalTractorBeam;

using UnityEngine;

internal sealed class BeamHandoff {
	internal float Blend => Mathf.SmoothStep(0f, 1f, elapsed / .35f);
	internal bool Recovering => readySteps > 0 || elapsed < .35f;
	float elapsed = .35f;
	int readySteps;

	internal void Begin() {
		readySteps = 2;
		elapsed = 0f;
	}

	internal void Clear() {
		readySteps = 0;
		elapsed = .35f;
	}

	internal bool Wait(float dt) {
		if (!FlightGlobals.ready) {
			Begin();
			return true;
		}
		if (readySteps > 0) {
			readySteps--;
			return true;
		}
		elapsed = Mathf.Min(.35f, elapsed + dt);
		return false;
	}
}
