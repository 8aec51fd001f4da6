/*
 * Reads pixel dimensions from the header bytes of a PNG or JPEG without decoding the image. For a
 * PNG, TryReadSize reads the IHDR fields at offsets 16 and 20, where BigEndian32 maps values above
 * int.MaxValue to -1 so they fail the positive check. For a JPEG, it walks the segments until it
 * reaches a frame header.
 */
namespace Quanera.UI.Forum
{
public static class ForumImageHeader
{
    /// <summary>Reads width and height from a PNG or JPEG header; false when the header is unrecognized, invalid or truncated.</summary>
    public static bool TryReadSize(byte[] b, out int width, out int height)
    {
        width = height = 0;
        // Twenty-four bytes reach the end of the PNG height field, which occupies offsets 20 to
        // 23.
        if (b == null || b.Length < 24) return false;
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 &&
            b[12] == (byte)'I' && b[13] == (byte)'H' && b[14] == (byte)'D' && b[15] == (byte)'R')
        {
            width = BigEndian32(b, 16);
            height = BigEndian32(b, 20);
            return width > 0 && height > 0;
        }

        if (b[0] == 0xFF && b[1] == 0xD8)
        {
            int at = 2;
            while (at + 9 < b.Length)
            {
                if (b[at] != 0xFF) return false;
                byte marker = b[at + 1];
                if (marker == 0xFF) { at++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { at += 2; continue; }

                int len = (b[at + 2] << 8) | b[at + 3];
                if (len < 2) return false;
                // Markers C4, C8 and CC fall inside C0 to CF but are not frame headers, so they
                // are skipped.
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    height = (b[at + 5] << 8) | b[at + 6];
                    width = (b[at + 7] << 8) | b[at + 8];
                    return width > 0 && height > 0;
                }

                // The length counts its own two bytes but not the marker, so a length of 16 moves
                // at forward by 18.
                at += 2 + len;
            }
        }

        return false;
    }

    static int BigEndian32(byte[] b, int at)
    {
        long v = ((long)b[at] << 24) | ((long)b[at + 1] << 16) | ((long)b[at + 2] << 8) | b[at + 3];
        return v <= int.MaxValue ? (int)v : -1;
    }

}
}
