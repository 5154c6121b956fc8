/*
 * Each physics tick, logs a line for every part of the active vessel whose temperature is NaN,
 * tagging it with the vessel's distance from the scaled-space camera.
 */
using System.Collections.Generic;
using UnityEngine;


namespace HeatFix
{
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public class HeatFix : MonoBehaviour
	{
		private Dictionary<Part, double[]> saved = new Dictionary<Part, double[]>();

		public void FixedUpdate()
		{
			if (FlightGlobals.ActiveVessel == null) return;
			
			var parts = FlightGlobals.ActiveVessel.parts;
			Vector3d vesselAt = ScaledSpace.LocalToScaledSpace(FlightGlobals.ActiveVessel.GetWorldPos3D());
			Vector3d cameraAt = ScaledCamera.Instance.cam.transform.position;
			// The distance is taken between scaled-space positions, then multiplied by ScaleFactor
			// to give it in world units.
			double cameraDistance = (vesselAt - cameraAt).magnitude * ScaledSpace.ScaleFactor;

			foreach (Part part in parts)
			{
				if (double.IsNaN(part.temperature))
				{
					Debug.Log("[HeatFix] " + part.partInfo.title + " broken at camera distance " + cameraDistance);
				}
			}
		}
	}
}
