/*
 * Holds an RGBA color as four bytes, compares two colors field by field, and packs the bytes into
 * one 32-bit value that serves both as hash code and as hex text.
 */
using System;
using System.Numerics;

namespace Assemble.Public.Data.Geometry
{
	public class Color : IEquatable<Color>
	{
		public static Color FromRgba( byte red, byte green, byte blue, byte alpha )
		{
			return new Color( red, green, blue, alpha );
		}

		public Color( byte red, byte green, byte blue, byte alpha )
		{ 
			Red = red;
			Green = green;
			Blue = blue;
			Alpha = alpha;
		}

		public byte Red { get; set; }
		public byte Green { get; set; }
		public byte Blue { get; set; }
		public byte Alpha { get; set; }

		public bool Equals( Color other )
		{
			return other != null 
				&& Red == other.Red 
				&& Green == other.Green 
				&& Blue == other.Blue 
				&& Alpha == other.Alpha;
		}
		
		public override int GetHashCode()
		{
			// Packs the bytes as ARGB. For example, alpha 255, red 16, green 32 and blue 48 give
			// 0xFF102030. Any alpha of 128 or more sets the sign bit, so the int is negative.
			return ( ( Alpha << 24 ) + ( Red << 16 ) + ( Green << 8 ) + Blue );
		}

		public override string ToString()
		{
			// X8 prints the int's bits as eight hex digits, so a negative hash still prints as
			// FF102030.
			return GetHashCode().ToString( "X8" );
		}
	}
}
