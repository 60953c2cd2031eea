/*
 * Checks the silver adapters against a real image by laying its sections out in this process's
 * memory at the preferred base, then letting each adapter patch that copy through the current
 * process handle. The results, the image's SHA-256 and any patched mail values go into a JSON
 * report. The exit code is 0 only when the auction and moderation patches both applied.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraleNo;

internal static class NativeSilverAdaptersSelfTest {
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern nint VirtualAlloc(nint address, nuint size, uint type, uint protection);
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern bool VirtualFree(nint address, nuint size, uint type);

	internal static void Run(string image, string report) {
		byte[] data = File.ReadAllBytes(image);
		using var reader = new PEReader(new MemoryStream(data));
		PEHeader header = reader.PEHeaders.PEHeader ?? throw new InvalidDataException("Silver has no PE header.");
		uint preferredBase = checked((uint)header.ImageBase);
		// Reserves and commits (0x3000) read-write (4) memory at the image's own base, so the RVAs
		// used by the adapters land on the copied bytes; no relocation is done, so the call fails
		// if that address is taken.
		nint silver = VirtualAlloc(new IntPtr(preferredBase), checked((nuint)header.SizeOfImage), 0x3000, 4);
		if (silver == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
		try {
			foreach (SectionHeader section in reader.PEHeaders.SectionHeaders) {
				if (section.SizeOfRawData == 0) continue;
				if (section.VirtualAddress < 0 || section.SizeOfRawData < 0 ||
					(long)section.VirtualAddress + section.SizeOfRawData > header.SizeOfImage)
					throw new InvalidDataException("Silver section exceeds the image.");
				Marshal.Copy(data, section.PointerToRawData, silver + section.VirtualAddress, section.SizeOfRawData);
			}
			using Process current = Process.GetCurrentProcess();
			bool auction = NativeAuctionBidTitle.Apply(current.Handle, preferredBase, image);
			bool moderation = NativePlayerModeration.Apply(current.Handle, preferredBase, image);
			bool mail = NativeMailCredits.Apply(current.Handle, preferredBase, image);
			var mailValues = mail
				? NativeMailCredits.Patches.Select(p => new { Rva = p.Item1, Value = Convert.ToHexStringLower(NativeStartupProbe.ReadBytes(
					current.Handle,
					preferredBase + p.Item1, p.Item3.Length / 2)) }).ToArray()
				: Array.Empty<object>();
			if (auction && Marshal.PtrToStringUni(silver + 0x50_0960) != "m1240")
				throw new InvalidDataException("Auction bid title was not updated.");
			File.WriteAllText(report, JsonSerializer.Serialize(new {
				succeeded = auction && moderation, imageSha256 = Convert.ToHexStringLower(SHA256.HashData(data)),
				auctionChanged = auction, playerModerationChanged = moderation, mailCreditChanged = mail,
				mailValues
			}));
			Environment.ExitCode = auction && moderation ? 0 : 1;
		} finally {
			// MEM_RELEASE (0x8000) requires a size of 0 and frees the whole region whether or not
			// the checks passed.
			VirtualFree(silver, 0, 0x8000);
		}
	}
}
