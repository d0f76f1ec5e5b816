namespace Assemble.Public.Data.Projects
{
	public class RgbColor
	{
		public RgbColor()
		{
		}

		public RgbColor(byte r, byte g, byte b, byte a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}

		public byte R { get; set; }
		public byte G { get; set; }
		public byte B { get; set; }
		public byte A { get; set; }
	}
}
