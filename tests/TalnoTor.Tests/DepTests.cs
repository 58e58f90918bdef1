using System;
using System.Collections.Generic;
using TalnoTor.Rksv;
using Xunit;

namespace TalnoTor.Tests
{
    public class DepTests
    {
        static string Beleg(string serie, int nr)
        {
            return RksvCodec.Jws(RksvCodec.Payload("K1", nr.ToString(), DateTime.Now, new long[5], "Zm9v", serie, "dmVy"), new byte[64]);
        }

        [Fact]
        public void Kartenwechsel_oeffnet_neue_Gruppe()
        {
            var belege = new List<string> { Beleg("A1", 1), Beleg("a1", 2), Beleg("B2", 3), Beleg("A1", 4) };
            var dep = Dep.Erstellen(belege, s => "Zert-" + s);
            Assert.Equal(new[] { "A1", "B2", "A1" }, Dep.Karten(dep));
            Assert.Equal(belege, Dep.Belege(dep));
            var gruppe = (Dictionary<string, object>)((List<object>)dep["Belege-Gruppe"])[1];
            Assert.Equal("Zert-B2", gruppe["Signaturzertifikat"]);
        }
    }
}
