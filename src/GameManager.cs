using System;
using UnityEngine;

namespace ParkingGame.Gameplay
{
	/// <summary>
	/// Keeps the game clock and the player's vehicle, and tells the level when it has loaded.
	/// </summary>
	public class GameManager : MonoBehaviour
	{
		private static GameManager _instance;

		public event Action LevelLoaded;
		public event Action VehicleLoaded;

		private GameObject _vehicle;
		private bool _levelLoaded;

		public static GameManager Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<GameManager>();
				}

				return _instance;
			}
		}

		public float ElapsedTime { get; private set; }

		public GameObject Vehicle
		{
			get => _vehicle;

			set
			{
				_vehicle = value;
				VehicleLoaded?.Invoke();
			}
		}

		private void Update()
		{
			ElapsedTime += Time.deltaTime;

			// Every Awake and Start of the level has run before the first Update.
			if (!_levelLoaded)
			{
				_levelLoaded = true;
				LevelLoaded?.Invoke();
			}
		}
	}
}
