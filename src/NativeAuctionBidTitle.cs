using System.Security.Cryptography;
using System.Text;

namespace DraleNo;

/// <summary>Localizes the odd-bid confirmation title of verified, unmodified Silver builds.</summary>
internal static class NativeAuctionBidTitle {
    private const string PreviousSilverSha256 = "cae8fe433d8fd9be70600e0695ad033d388bd2c2d01c513d95b9e16dae4a81c5";
    private const string CurrentSilverSha256 = "cdaa45eff2df7d0cd64a93f82449a3157e6bfd2ff17d54e2a9c7f0e866842ced";
    private const uint BidTitleRva = 0x500960;

    internal static bool Apply(nint process, uint silver, string image) {
        using FileStream data = File.OpenRead(image);
        // The whole image file is hashed, and only the listed Silver builds are patched. Any other
        // hash returns false and writes nothing.
        switch (Convert.ToHexStringLower(SHA256.HashData(data))) {
        case PreviousSilverSha256:
        case CurrentSilverSha256:
        case "46374254b8ba48afb0f1ae67b87e797f83c4555d2938b612d085e27ceaeafe42":
        case "042b4414e713aae2ec1b7502e35f458f5ed074b0a3c38880d3f5d45374b8a871":
        case "c4246171012d4e70969e849d4123824c6437b45584d3417ea58873d822a258cb":
        case "45ae266752818ac9bf70a3bd85a3b856e23db6e9a0193c297eda7d84521a70e3":
        case "f9aeb6c0673d6be7b957d4f9b2e4a20a92c08aef0264ee304febbb2e556eda0e":
        case "4073b16d0e5709e5e630ce679fd06e2d3b22fe5f39f116ebba57e5c5fe66137f":
        case "347a315d1e627243b15e1b85139f7bbe7cd9ba3d978647aec5a5f2ccaa6341d4":
        case "6c28f8222f984df609f9801399883e9f0911b9193df9bef516c8fdaee2759272":
        case "e0bc64cc4bfbb85b41accbf0378ab9b07f6345f9ef637481cf12cbbb9a9abf28":
        case "64d83918b8eea95317f4dbc8609cd29c70d06f3a62b73f981532e2b154bb7f27":
        case "4d383a96f3289a5985ef2c44a22eaed336e8d529cdba96af6d09b39eb6312c75":
            break;
        default: return false;
        }
        // Both strings are six UTF-16 characters including the terminator, 12 bytes each. A base
        // whose sum with the offset passes uint.MaxValue throws OverflowException.
        NativeTlsRoute.GuardedPatch(process, checked(silver + BidTitleRva),
            Encoding.Unicode.GetBytes("m1219\0"), Encoding.Unicode.GetBytes("m1240\0"));
        return true;
    }
}
