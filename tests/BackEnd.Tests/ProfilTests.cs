/*
 * Answering n at the first prompt must skip the offered Wawi profile and end the program, for both
 * programs.
 */
using Xunit;

namespace DraveNex.Tests
{
    public class ProfilTests
    {
        [Theory]
        [InlineData(Programmlauf.MireRel)]
        [InlineData(Programmlauf.QuasaTix)]
        public void ProfilMitNUeberspringen(string programm)
        {
            var lauf = new Programmlauf(programm, "n\r");

            Assert.Contains("Wawi-Profil: Stand-in SQL-Server", lauf.Ausgabe);
            Assert.Contains("Profil übersprungen", lauf.Ausgabe);
            Assert.Contains("Programm beendet!", lauf.Ausgabe);
        }
    }
}
