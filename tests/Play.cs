using System;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Loads the example scene afresh and plays its frames.
	/// </summary>
	internal static class Play
	{
		public static ExampleScene Load(bool allwaysGreen = false)
		{
			Engine.UnloadScene();
			return ExampleScene.Build(allwaysGreen);
		}

		public static void Run(this ExampleScene scene, float seconds)
		{
			for (int frame = 0; frame < (int)Math.Round(seconds * 10f); frame++)
			{
				scene.Frame(0.1f);
			}
		}

		// Plays until the condition holds, for at most two light cycles.
		public static void RunUntil(this ExampleScene scene, Func<bool> condition)
		{
			for (int frame = 0; frame < 400 && !condition(); frame++)
			{
				scene.Frame(0.1f);
			}
			Assert.True(condition());
		}
	}
}
