namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// A side of a crossing; the values 0 to 3 go round the crossing.
	/// </summary>
	public enum CrossroadSide
	{
		Bottom,
		Right,
		Top,
		Left
	}
}
