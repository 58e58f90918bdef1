using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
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

        // Ein STA-Thread mit Nachrichtenschleife, wie ihn das Programm für seine Fenster hat.
        private static readonly Control Bote = UiThreadStarten();

        private static Control UiThreadStarten()
        {
            Control bote = null;
            var bereit = new ManualResetEvent(false);
            var faden = new Thread(() =>
            {
                bote = new Control();
                bote.CreateControl();
                bereit.Set();
                Application.Run();
            }) { IsBackground = true };
            faden.SetApartmentState(ApartmentState.STA);
            faden.Start();
            bereit.WaitOne();
            return bote;
        }

        public static T AufUi<T>(Func<T> f) { return (T)Bote.Invoke(f); }
        public static void AufUi(Action a) { Bote.Invoke(a); }

        // Wartet bis zu zehn Sekunden, bis die Bedingung gilt.
        public static bool Warten(Func<bool> bedingung)
        {
            for (int i = 0; i < 100; i++) { if (bedingung()) return true; Thread.Sleep(100); }
            return bedingung();
        }
    }
}
