using System;
using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// A way from the last point of a lane to the first point of the next lane.
	/// </summary>
	[Serializable]
	public class GroupConnection
	{
		public TrafficLineGroup group;
		public Direction direction;
		public TransitionType transitionType;
		// Relative to the transform of the lane that owns the connection.
		public Vector3 curvePoint;
		[HideInInspector]
		public float transitionLength;
	}
}
