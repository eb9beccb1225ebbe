namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// What a car's route knows of the crossings it passes.
	/// </summary>
	public class RouteWrapper
	{
		// The crossing the car asked last.
		public TrafficCrossing lastCrossing;
	}
}
