using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Audio
{
	/// <summary>
	/// Window functions for the spectrum (FFT) of audio.
	/// </summary>
	public enum WindowType
	{
		Rectangular,
		Hann,
		Hamming,
		Blackman,
		BlackmanHarris,
		FlatTop,
	}

	/// <summary>
	/// Halves of a Hann window, to fade audio in or out.
	/// </summary>
	public enum HalfWindowType
	{
		FadeIn,
		FadeOut,
	}

	/// <summary>
	/// Names of the window functions, as the FFT options list them.
	/// </summary>
	public static class WindowTypeEnumExtension
	{
		private static readonly Dictionary<WindowType, string> names = new Dictionary<WindowType, string>
		{
			{ WindowType.Rectangular, "Rectangular" },
			{ WindowType.Hann, "Hann" },
			{ WindowType.Hamming, "Hamming" },
			{ WindowType.Blackman, "Blackman" },
			{ WindowType.BlackmanHarris, "Blackman-Harris" },
			{ WindowType.FlatTop, "Flat top" },
		};

		public static IList<string> GetWindowTypeNames()
		{
			return names.Values.ToList();
		}

		/// <summary>
		/// Style 0 gives the name the lists show; any other style the name of the member.
		/// </summary>
		public static string ToString(this WindowType type, int style)
		{
			return style == 0 ? names[type] : type.ToString();
		}

		/// <summary>
		/// The window of a name from the list (or a member name); Hann when the name is unknown.
		/// </summary>
		public static WindowType GetWindowType(string name)
		{
			foreach (KeyValuePair<WindowType, string> pair in names)
				if (pair.Value == name || pair.Key.ToString() == name)
					return pair.Key;
			return WindowType.Hann;
		}
	}

	public static class AudioTools
	{
		/// <summary>
		/// The weight of point i (0 .. n-1) of an n-point symmetric window.
		/// </summary>
		public static double Window(WindowType type, int i, int n)
		{
			if (n <= 1)
				return 1;
			double x = 2 * Math.PI * i / (n - 1);
			switch (type)
			{
				case WindowType.Hann:
					return 0.5 - 0.5 * Math.Cos(x);
				case WindowType.Hamming:
					return 0.54 - 0.46 * Math.Cos(x);
				case WindowType.Blackman:
					return 0.42 - 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2 * x);
				case WindowType.BlackmanHarris:
					return 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
				case WindowType.FlatTop:
					return 0.21557895 - 0.41663158 * Math.Cos(x) + 0.277263158 * Math.Cos(2 * x) - 0.083578947 * Math.Cos(3 * x) + 0.006947368 * Math.Cos(4 * x);
				default:
					return 1;
			}
		}

		/// <summary>
		/// The weight of point i (0 .. n-1) of a fade over n points: rising from 0 towards 1 for a
		/// fade in, falling from 1 towards 0 for a fade out (halves of a Hann window).
		/// </summary>
		public static double HalfWindow(HalfWindowType type, int i, int n)
		{
			if (n <= 0)
				return 1;
			double rise = 0.5 - 0.5 * Math.Cos(Math.PI * i / n);
			return type == HalfWindowType.FadeIn ? rise : 1 - rise;
		}
	}
}
