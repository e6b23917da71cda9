using System;

namespace org.fentetix.lorretix.gis.gps
{
	/// <summary>A position of a user or unit.</summary>
	public class Location
	{
		private readonly double myLongitude, myLatitude, myAltitude;
		private string myId = string.Empty;

		/// <summary>
		/// The coordinates are fixed here and cannot change afterwards; only Id is settable, and it
		/// starts as an empty string rather than null.
		/// </summary>
		public Location(double longitude, double latitude, double altitude)
		{
			myLongitude = longitude;
			myLatitude = latitude;
			myAltitude = altitude;
		}

		/// <summary>Whose position it is.</summary>
		public string Id { get { return myId; } set { myId = value; } }

		public double Longitude { get { return myLongitude; } }
		public double Latitude { get { return myLatitude; } }
		public double Altitude { get { return myAltitude; } }
	}

	public class LocationUpdateEventArgs : EventArgs
	{
		private readonly Location myLocation;

		/// <summary>
		/// location is stored as given, even null.
		/// </summary>
		public LocationUpdateEventArgs(Location location)
		{
			myLocation = location;
		}

		public Location Location { get { return myLocation; } }
	}

	public delegate void LocationEventHandler(object sender, LocationUpdateEventArgs e);
}
