using System;

namespace mp.wiz
{
	/// <summary>
	/// Distances on the sphere and rounding of coordinates.
	/// </summary>
	static class mpw_math
	{
		/// <summary>
		/// The earth's radius as AreaSqm takes it: 40 000 km over the full circle.
		/// </summary>
		const double EARTH_RADIUS = 20000000.0 / Math.PI;

		/// <summary>
		/// Great-circle distance of two points in metres (haversine); x is the longitude and y
		/// the latitude in degrees.
		/// </summary>
		public static double spheric_distance(Vertex a, Vertex b)
		{
			if (a == b)
			{
				return 0.0;
			}

			double lat1 = a.y * Math.PI / 180.0;
			double lat2 = b.y * Math.PI / 180.0;
			double dlat = lat2 - lat1;
			double dlon = (b.x - a.x) * Math.PI / 180.0;

			double h = Math.Sin(dlat / 2) * Math.Sin(dlat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);

			return 2.0 * EARTH_RADIUS * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
		}

		/// <summary>
		/// Rounds half away from zero to the given number of decimals.
		/// </summary>
		public static double MROUND(double v, byte decimals)
		{
			return Math.Round(v, decimals, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Uniform random number in [0,1) from the program's one generator.
		/// </summary>
		public static double drand()
		{
			return Program.orand.NextDouble();
		}
	}
}
