namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// How the pavements of a crossing are joined.
	/// </summary>
	public enum PavementConnectionType
	{
		FourSide
	}
}
