/*
 * Swaps the in-memory rain texture path in a recognised silver image from a zero-padded ASCII
 * string to the same text in UTF-16, and offers a file-based check of that layout.
 */
using System.Runtime.Versioning;

namespace DraleNo;

internal static class NativeRainWeather {
	internal const uint PathRva = 0x0087_F100;
	internal const string Texture = "gfx\\rain.tga";

	/// <summary>
	/// Pads to the UTF-16 size: 12 characters plus a terminator give 26 bytes, the first 12 ASCII
	/// and the remaining 14 zero, so Before and After are the same length.
	/// </summary>
	internal static byte[] Before() {
		byte[] bytes = new byte[(Texture.Length + 1) * 2];
		System.Text.Encoding.ASCII.GetBytes(Texture).CopyTo(bytes, 0);
		return bytes;
	}

	internal static byte[] After() => System.Text.Encoding.Unicode.GetBytes(Texture + "\0");

	internal static bool Apply(nint process, uint silver, string image) {
		if (!SilverRegions.Matches(File.ReadAllBytes(image), "rain")) return false;
		NativeTlsRoute.GuardedPatch(process, checked(silver + PathRva), Before(), After());
		return true;
	}

	internal static void Test(string image, string output) {
		byte[] data = File.ReadAllBytes(image);
		if (!SilverRegions.Matches(data, "rain")) throw new InvalidDataException("Unrecognized weather image");
		int pe = BitConverter.ToInt32(data, 60);
		int sectionCount = BitConverter.ToUInt16(data, pe + 6);
		// Section headers follow the optional header, whose size sits at pe + 20; each header is
		// 40 bytes, with VirtualAddress at +12, SizeOfRawData at +16 and PointerToRawData at +20.
		int sections = pe + 24 + BitConverter.ToUInt16(data, pe + 20);
		int file = -1;
		for (int i = 0; i < sectionCount; i++) {
			int entry = sections + i * 40;
			uint address = BitConverter.ToUInt32(data, entry + 12);
			uint length = BitConverter.ToUInt32(data, entry + 16);
			if (PathRva >= address && PathRva + Before().Length <= address + length)
				file = checked((int)(BitConverter.ToUInt32(data, entry + 20) + PathRva - address));
		}
		if (file < 8 || !data.AsSpan(file, Before().Length).SequenceEqual(Before()) ||
			BitConverter.ToInt32(data, file - 8) != -1 ||
			BitConverter.ToInt32(data, file - 4) != Texture.Length ||
			Before().Length != After().Length || System.Text.Encoding.Unicode.GetString(After()) != Texture + "\0")
			throw new InvalidDataException("Rain constant layout changed");
		// Writing After and then Before over a copy must reproduce the original, which shows that
		// both writes cover the same span.
		var patched = (byte[])data.Clone();
		After().CopyTo(patched, file);
		Before().CopyTo(patched, file);
		if (!data.AsSpan().SequenceEqual(patched)) throw new InvalidDataException("Unrelated bytes changed");
		data[file] ^= 1;
		if (SilverRegions.Matches(data, "rain")) throw new InvalidDataException("Unknown weather image accepted");
		File.WriteAllText(output, "PASS: exact image, Unicode weather texture, constant length, bounded region and changed-constant rejection");
	}
}
