namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// A point of a crossing, named by TrafficCrossing.outgoingPoints.
	/// </summary>
	public class TrafficPoint
	{
	}
}
