namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// Where a car turns on a crossing.
	/// </summary>
	public enum Direction
	{
		Left,
		Right,
		Straight
	}
}
