namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// How a GPS arrow is drawn.
	/// </summary>
	public enum ArrowState
	{
		Default,
		Highlight
	}
}
