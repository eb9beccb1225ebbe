using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// The GPS destination marker on the minimap or the map.
	/// </summary>
	public class GPSMarker : MonoBehaviour
	{
		public void SetTargetPosition(Vector3 position)
		{
			transform.position = position;
		}
	}
}
