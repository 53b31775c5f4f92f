using System.IO;

namespace DantesInferno
{
    // Reads the few fields of an Xbox 360 executable's XEX2 header that the disc check needs:
    // the title ID, the media ID and the region flags. Every number in the header is big-endian.
    public static class XexParser
    {
        /// <summary>
        /// The fields stay zero only if the execution info is never found, and in that case Parse
        /// returns null instead.
        /// </summary>
        public sealed class XexInfo
        {
            public uint TitleId;
            public uint MediaId;
            public uint Region;
        }

        const uint Xex2Magic = 0x58455832; // "XEX2"
        const uint ExecutionInfoKey = 0x00040006;

        public static XexInfo Parse(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Parse(stream);
            }
        }

        // Null when the data is not an Xbox 360 executable: a wrong magic, or a header that ends
        // before the fields are read.
        public static XexInfo Parse(Stream stream)
        {
            try
            {
                if (ReadUInt32(stream, 0) != Xex2Magic)
                {
                    return null;
                }
                // The security info block holds the region flags at +0x178.
                uint securityInfo = ReadUInt32(stream, 0x10);
                uint headerCount = ReadUInt32(stream, 0x14);
                // The header count is read from the file. A count too large for the data runs the
                // pair offset past the end, and ReadUInt32 then throws, which gives null.
                for (uint i = 0; i < headerCount; i++)
                {
                    // Optional headers are (key, value) pairs; the execution info's value is the
                    // offset of its block: media ID at +0x0, title ID at +0xC.
                    long pair = 0x18 + i * 8L;
                    if (ReadUInt32(stream, pair) == ExecutionInfoKey)
                    {
                        uint executionInfo = ReadUInt32(stream, pair + 4);
                        return new XexInfo
                        {
                            MediaId = ReadUInt32(stream, executionInfo),
                            TitleId = ReadUInt32(stream, executionInfo + 0xCL),
                            Region = ReadUInt32(stream, securityInfo + 0x178L)
                        };
                    }
                }
                return null;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        static uint ReadUInt32(Stream stream, long offset)
        {
            byte[] data = new byte[4];
            stream.Position = offset;
            // The length is checked before the read because a short read may return fewer bytes.
            // Both cases throw, and Parse turns that into null.
            if (offset + data.Length > stream.Length || stream.Read(data, 0, data.Length) != data.Length)
            {
                throw new EndOfStreamException("the header ends too soon");
            }
            // Big-endian: the bytes 58 45 58 32 give 0x58455832, the XEX2 magic.
            return ((uint)data[0] << 24) | ((uint)data[1] << 16) | ((uint)data[2] << 8) | data[3];
        }
    }
}
