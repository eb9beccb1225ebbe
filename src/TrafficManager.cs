using System.Collections.Generic;
using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// Holds the lane groups and the active traffic cars, and the timing of the traffic lights.
	/// </summary>
	public class TrafficManager : MonoBehaviour
	{
		private static TrafficManager _instance;

		public float greenLightTime = 10f;
		public float yellowLightTime = 3f;

		// Lane groups by groupId.
		[HideInInspector]
		public List<TrafficLineGroup> trafficGroups = new List<TrafficLineGroup>();
		[HideInInspector]
		public List<TrafficCarBehaviour> activeTrafficCars = new List<TrafficCarBehaviour>();

		public static TrafficManager Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<TrafficManager>();
				}

				return _instance;
			}
		}

		// Green, then yellow, then yellow and red for the other pair.
		public float TotalLightsTimeCycle => greenLightTime + 2f * yellowLightTime;

		public void DisableVehicle(TrafficCarBehaviour car, bool deactivate)
		{
			activeTrafficCars.Remove(car);

			TrafficCrossing crossing = car.RouteWrapper.lastCrossing;
			if (crossing != null)
			{
				crossing.RemoveCarFromCrossRoad(car);
				crossing.RemoveCarFromWaiting(car);
			}

			if (deactivate)
			{
				car.gameObject.SetActive(false);
			}
		}
	}
}
