using System;
using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// A point of a lane and the transition that leads into it.
	/// </summary>
	[Serializable]
	public class TrafficPointData
	{
		// Relative to the lane's transform.
		public Vector3 position;
		[HideInInspector]
		public Vector3 cachedGlobalPosition;
		[HideInInspector]
		public int groupId;
		[HideInInspector]
		public int pointId;
		public TransitionType transitionType;
		[HideInInspector]
		public float transitionLength;
		public Vector3 curvePoint1;
		public Vector3 curvePoint2;

		public TrafficPointData Copy()
		{
			return (TrafficPointData)MemberwiseClone();
		}
	}
}
