/*
 * Runs both programs through the password prompt. The right password must lead to every client
 * listed in tmandant, including one the test inserts, and a wrong password must stop the run with
 * the server's login error before any client is offered.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace DraveNex.Tests
{
    [Collection("Wawi")]
    public class AnmeldungTests
    {
        [Theory]
        [InlineData(Programmlauf.MireRel)]
        [InlineData(Programmlauf.QuasaTix)]
        public void RichtigesPasswortNenntJedenMandanten(string programm)
        {
            Wawi.Beispieldaten(programm == Programmlauf.QuasaTix);
            Wawi.Ausfuehren("INSERT INTO dbo.tmandant VALUES ('Zweitmandant', 'mandant2')");

            // tMandant wird aus der Datenbank master heraus in eazybusiness gelesen
            var lauf = new Programmlauf(programm, $"j{Wawi.Passwort}\rnn\r");
            // The extra client is removed before the asserts, so a failing assert does not leave
            // it behind for the next test in the Wawi collection.
            Wawi.Ausfuehren("DELETE FROM dbo.tmandant WHERE cdb = 'mandant2'");

            Assert.Contains("Sollen im Mandant Standard Amazon", lauf.Ausgabe);
            Assert.Contains("Sollen im Mandant Zweitmandant Amazon", lauf.Ausgabe);
            // Each of the two n keys declines one client, which gives exactly two skip messages.
            Assert.Equal(2, Regex.Matches(lauf.Ausgabe, "Mandant übersprungen").Count);
            Assert.DoesNotContain("FEHLER", lauf.Ausgabe);
        }

        [Theory]
        [InlineData(Programmlauf.MireRel)]
        [InlineData(Programmlauf.QuasaTix)]
        public void FalschesPasswortGibtFehler(string programm)
        {
            var lauf = new Programmlauf(programm, "jfalsch\r\r");

            Assert.Matches(@"FEHLER:\s+Login failed for user 'sa'\.\s+Programm beendet!", lauf.Ausgabe);
            Assert.DoesNotContain("Sollen im Mandant", lauf.Ausgabe);
        }
    }
}
