using UnityEngine;

namespace ParkingGame.Traffic_v2
{
	/// <summary>
	/// Curve, line and gizmo helpers of the traffic system.
	/// </summary>
	public static class TrafficUtils
	{
		public static Vector3 Bezier2(Vector3 start, Vector3 end, Vector3 control, float t)
		{
			float u = 1f - t;
			return u * u * start + 2f * u * t * control + t * t * end;
		}

		public static Vector3 Bezier3(Vector3 start, Vector3 end, Vector3 control1, Vector3 control2, float t)
		{
			float u = 1f - t;
			return u * u * u * start + 3f * u * u * t * control1 + 3f * u * t * t * control2 + t * t * t * end;
		}

		// The point of segment a-b nearest to point.
		public static Vector3 ClosestPointOnLine(Vector3 a, Vector3 b, Vector3 point)
		{
			Vector3 ab = b - a;
			float t = ab.sqrMagnitude > 0f ? Vector3.Dot(point - a, ab) / ab.sqrMagnitude : 0f;
			return a + ab * Mathf.Clamp01(t);
		}

		public static void DrawGLCube(Vector3 center, float size, Color color)
		{
			Gizmos.color = color;
			Gizmos.DrawWireCube(center, Vector3.one * size);
		}
	}
}
