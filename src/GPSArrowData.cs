using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// Where one GPS arrow of the route stands and how it is drawn.
	/// </summary>
	public struct GPSArrowData
	{
		public Vector3 position;
		public Quaternion rotation;
		// Distance from the start of the arrow's transition.
		public float distance;
		// Fraction of the arrow's transition covered.
		public float time;
		public int pointId;
		public int groupId;
		public ArrowState state;
	}
}
