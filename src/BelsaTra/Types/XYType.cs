/*
 * A mutable double x/y pair whose int accessors round to nearest, ties to even.
 */
using System;

namespace BelsaTra.Types {
	public class XYType {
		public double x;
		public double y;

		public XYType(double x, double y) {
			this.x = x;
			this.y = y;
		}

		public int intX() => Convert.ToInt32(x);
		public int intY() => Convert.ToInt32(y);
	}
}
