/*
 * Ten named heading choices; Hold is the default zero value.
 */
using UnityEngine;

namespace KerbalTractorBeam {
    internal enum BeamHeading { Hold, MatchShip, FaceShip, FaceAway, Prograde, Retrograde,
                                Normal, AntiNormal, RadialOut, RadialIn }
}
