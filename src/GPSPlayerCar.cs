using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// Added to the player's vehicle by the GPS; tells it while the vehicle is on a crossing.
	/// </summary>
	public class GPSPlayerCar : MonoBehaviour
	{
		private void OnTriggerEnter(Collider other)
		{
			if (other.GetComponent<TrafficCrossing>() != null)
			{
				TrafficGPS.Instance.isPlayerOnCrossroad = true;
			}
		}

		private void OnTriggerExit(Collider other)
		{
			if (other.GetComponent<TrafficCrossing>() != null)
			{
				TrafficGPS.Instance.isPlayerOnCrossroad = false;
			}
		}
	}
}
