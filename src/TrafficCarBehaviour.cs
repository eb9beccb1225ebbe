using System.Collections.Generic;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// A traffic car: its route ahead, whether it has crashed, and whom it waits for on a crossing.
	/// </summary>
	public class TrafficCarBehaviour : TrafficClientBase
	{
		// The points ahead of the car; route[0] is on the lane it drives now.
		public List<TrafficPointData> route = new List<TrafficPointData>();

		// The car this one waits for on a crossing.
		public TrafficCarBehaviour waitingFor;

		public bool Crashed { get; set; }

		public RouteWrapper RouteWrapper { get; private set; }

		protected override void Awake()
		{
			base.Awake();
			RouteWrapper = new RouteWrapperTraffic_v2(this);
		}

		private void OnEnable()
		{
			TrafficManager.Instance.activeTrafficCars.Add(this);
		}

		// Called by a crossing that lets this car go from its queue.
		public void NotifyIsGreenLight()
		{
			Braking = false;
		}
	}
}
