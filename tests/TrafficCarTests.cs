/*
 * Checks that a crashed car whose body goes out of view is deactivated and dropped from the active
 * list, while a car back in view or not crashed stays. Each test reloads the scene and plays 0.1 s
 * frames.
 */
using Example;
using ParkingGame.Traffic_v2;
using UnityEngine;
using Xunit;

namespace Tests
{
	public class TrafficCarTests
	{
		private static GameObject Body(TrafficCarBehaviour car) => car.transform.FindChild("Body").gameObject;

		[Fact]
		public void CrashedCarOutOfViewIsDespawnedAfterItsInvisibleTime()
		{
			var scene = Play.Load();
			var car = scene.AddCar("Crashed", "BottomIn", 2, Direction.Straight, "TopOut");
			scene.Ask(car, "BottomIn");
			car.Crashed = true;
			// Visibility messages go to the Body child, as the renderer would send them when the
			// camera loses sight of it.
			Body(car).SendMessage("OnBecameInvisible");

			scene.Run(2.5f);
			Assert.True(car.gameObject.activeSelf);
			// So removal falls between 2.5 and 3.5 seconds out of view.
			scene.Run(1f);
			Assert.False(car.gameObject.activeSelf);
			Assert.DoesNotContain(car, scene.trafficManager.activeTrafficCars);
			Assert.False(car.OnCrossroad || car.WaitingOnCrossroad);
		}

		[Fact]
		public void CarIsKeptWhenBackInViewInTimeOrNotCrashed()
		{
			var scene = Play.Load();
			var backInView = scene.AddCar("BackInView", "BottomIn", 0, Direction.Straight);
			var notCrashed = scene.AddCar("NotCrashed", "TopIn", 0, Direction.Straight);
			backInView.Crashed = true;
			Body(backInView).SendMessage("OnBecameInvisible");
			Body(notCrashed).SendMessage("OnBecameInvisible");

			scene.Run(1f);
			Body(backInView).SendMessage("OnBecameVisible");
			scene.Run(5f);
			Assert.True(backInView.gameObject.activeSelf);
			Assert.True(notCrashed.gameObject.activeSelf);
		}
	}
}
