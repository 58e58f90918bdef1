using System;
using System.IO;
using Xunit;

// Kassenstand.Ordner folgt TALNOTOR_DATEN – Tests, die ihn umstellen, laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalnoTor.Tests
{
    static class Hilfe
    {
        // Ein frischer Datenordner für einen Test.
        public static string NeuerDatenordner()
        {
            string ordner = Path.Combine(Path.GetTempPath(), "talnotor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            Environment.SetEnvironmentVariable("TALNOTOR_DATEN", ordner);
            return ordner;
        }
    }
}
