namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// Reads the lane groups of a traffic car's route.
	/// </summary>
	public class RouteWrapperTraffic_v2 : RouteWrapper
	{
		private readonly TrafficCarBehaviour _car;

		public RouteWrapperTraffic_v2(TrafficCarBehaviour car)
		{
			_car = car;
		}

		public TrafficLineGroup GetCurrentGroup()
		{
			return _car.route.Count > 0 ? TrafficManager.Instance.trafficGroups[_car.route[0].groupId] : null;
		}

		public TrafficLineGroup GetNextGroup()
		{
			for (int i = 1; i < _car.route.Count; i++)
			{
				if (_car.route[i].groupId != _car.route[0].groupId)
				{
					return TrafficManager.Instance.trafficGroups[_car.route[i].groupId];
				}
			}

			return null;
		}
	}
}
