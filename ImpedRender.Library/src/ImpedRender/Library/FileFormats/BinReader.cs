/*
 * Reads the stream as consecutive little-endian floats until it ends. Trailing bytes too few for a
 * whole float are dropped, and disposing the reader closes the stream.
 */
using System.Collections.Generic;
using System.IO;

namespace ImpedRender.Library.FileFormats {

	public static class BinReader {

		public static float[] ReadResistances(Stream stream) {
			// read floats
			var floats = new List<float>();
			using(var reader = new BinaryReader(stream)) {
				while(true) {
					try {
						floats.Add(reader.ReadSingle());
					} catch(EndOfStreamException) {
						break;
					}
				}
			}
			return floats.ToArray();
		}
	}

}
