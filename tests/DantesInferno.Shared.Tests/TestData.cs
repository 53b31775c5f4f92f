using System;
using System.IO;

namespace DantesInferno.Tests
{
    // Small inputs the tests make for themselves, and a folder of their own for each test.
    public abstract class TestData : IDisposable
    {
        protected const uint OtherGame = 0x4D5307E6;

        /// <summary>
        /// The GUID gives every test instance a folder of its own, so tests never see each other's
        /// files.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "dantes_inferno_test_" + Guid.NewGuid().ToString("N"));

        protected TestData()
        {
            Directory.CreateDirectory(Root);
        }

        public void Dispose()
        {
            // A recursive delete removes everything the test wrote under Root.
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Big-endian, like the numbers in XEX and content package headers.
        /// </summary>
        protected static void PutUInt32BE(byte[] data, int offset, uint value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }
    }
}
