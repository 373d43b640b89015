using System;
using System.IO;

namespace Security.Tests
{
    /// <summary>Files of the sample card that ships in stubs/SmartCard/SampleCard.</summary>
    static class TestData
    {
        public static readonly string SampleCard = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleCard");

        public static byte[] Read(string relativePath)
        {
            return File.ReadAllBytes(Path.Combine(SampleCard, relativePath));
        }
    }
}
