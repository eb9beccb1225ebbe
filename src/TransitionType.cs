namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// How a lane runs from one point to the next.
	/// </summary>
	public enum TransitionType
	{
		Line,
		CurveBezier2,
		CurveBezier3
	}
}
