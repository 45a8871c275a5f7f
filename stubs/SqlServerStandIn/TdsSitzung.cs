// Stand-in für Microsoft SQL Server (Teil von stubs/): eine TDS-Sitzung eines Clients.
// PRELOGIN (ohne Verschlüsselung), LOGIN7 (Nutzer und Passwort gehen an PostgreSQL weiter),
// SQL-Batches mit Ergebnismengen, Zeilenzahlen und Fehlern. Eine PostgreSQL-Verbindung je Datenbank.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Npgsql;

namespace DraveNex.StandIn
{
    /// <summary>
    /// Serves one client connection. It reads each TDS message, answers PRELOGIN, and accepts
    /// LOGIN7 only once a PostgreSQL connection opens with the sent credentials. Each SQL batch is
    /// rewritten into steps, and each step runs on one PostgreSQL connection per database. All
    /// tokens are collected in one buffer, which is sent after each message.
    /// </summary>
    class TdsSitzung : IDisposable
    {
        private const byte PaketErgebnis = 0x04;
        private const ushort DoneMehr = 0x01, DoneFehler = 0x02, DoneAnzahl = 0x10;

        private readonly Stream stream;
        private readonly string pgHost;
        private readonly int pgPort;
        private readonly Dictionary<string, NpgsqlConnection> verbindungen = new Dictionary<string, NpgsqlConnection>();
        private readonly MemoryStream antwort = new MemoryStream();
        private string benutzer, passwort, datenbank;

        public TdsSitzung(Stream stream, string pgHost, int pgPort)
        {
            this.stream = stream;
            this.pgHost = pgHost;
            this.pgPort = pgPort;
        }

        public void Bedienen()
        {
            while (true)
            {
                var (typ, nachricht) = Lesen();
                switch (typ)
                {
                    case 0x12:
                        // Encryption is answered as not supported, so the login is sent in clear
                        // text, while SQL Server offers encryption.
                        PreLogin();
                        break;
                    case 0x10:
                        if (!Login(nachricht))
                        {
                            return;
                        }
                        break;
                    case 0x01:
                        // The ALL_HEADERS block is only skipped, so its transaction descriptor has
                        // no effect here, unlike SQL Server, which applies it.
                        var laenge = BitConverter.ToInt32(nachricht, 0);
                        Batch(Encoding.Unicode.GetString(nachricht, laenge, nachricht.Length - laenge));
                        break;
                    case 0x06:
                        Done(0x20, 0);
                        break;
                    // Any other message type ends the session here. That includes the RPC requests
                    // that SqlClient sends for parameterized commands and stored procedure calls,
                    // which SQL Server would execute.
                    default:
                        return;
                }
                Senden();
            }
        }

        // ===================
        // Pakete
        // ===================
        private (byte, byte[]) Lesen()
        {
            var nachricht = new MemoryStream();
            byte typ, status;
            do
            {
                var kopf = new byte[8];
                stream.ReadExactly(kopf);
                typ = kopf[0];
                status = kopf[1];
                var inhalt = new byte[(kopf[2] << 8 | kopf[3]) - 8];
                stream.ReadExactly(inhalt);
                nachricht.Write(inhalt);
            }
            while ((status & 0x01) == 0);
            return (typ, nachricht.ToArray());
        }

        private void Senden()
        {
            var daten = antwort.ToArray();
            antwort.SetLength(0);
            byte paketNummer = 1;
            // Packets are always cut at 4096 bytes, header included. The packet size the client
            // asked for in LOGIN7 is ignored, whereas SQL Server uses the negotiated size.
            for (int start = 0; start < daten.Length || start == 0; start += 4088)
            {
                var laenge = Math.Min(4088, daten.Length - start);
                var ende = start + laenge >= daten.Length;
                var kopf = new byte[] { PaketErgebnis, (byte)(ende ? 1 : 0), (byte)((laenge + 8) >> 8), (byte)(laenge + 8), 0, 0, paketNummer++, 0 };
                stream.Write(kopf);
                stream.Write(daten, start, laenge);
                if (ende)
                {
                    break;
                }
            }
            stream.Flush();
        }

        private void Byte(int wert) => antwort.WriteByte((byte)wert);
        private void UShort(int wert) => antwort.Write(BitConverter.GetBytes((ushort)wert));
        private void Int(int wert) => antwort.Write(BitConverter.GetBytes(wert));
        private void Long(long wert) => antwort.Write(BitConverter.GetBytes(wert));

        private void BVarChar(string wert)
        {
            Byte(wert.Length);
            antwort.Write(Encoding.Unicode.GetBytes(wert));
        }

        private void UsVarChar(string wert)
        {
            UShort(wert.Length);
            antwort.Write(Encoding.Unicode.GetBytes(wert));
        }

        /// <summary>Ein Token mit vorangestellter Länge (USHORT).</summary>
        private void MitLaenge(byte token, Action inhalt)
        {
            Byte(token);
            var stelle = antwort.Position;
            UShort(0);
            inhalt();
            var ende = antwort.Position;
            antwort.Position = stelle;
            UShort((int)(ende - stelle - 2));
            antwort.Position = ende;
        }

        // ===================
        // Anmeldung
        // ===================
        private void PreLogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS
            var optionen = new (byte, byte[])[]
            {
                (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { 0 }),
            };
            var stelle = optionen.Length * 5 + 1;
            foreach (var (token, daten) in optionen)
            {
                antwort.Write(new byte[] { token, (byte)(stelle >> 8), (byte)stelle, (byte)(daten.Length >> 8), (byte)daten.Length });
                stelle += daten.Length;
            }
            Byte(0xFF);
            foreach (var (_, daten) in optionen)
            {
                antwort.Write(daten);
            }
        }

        private bool Login(byte[] login)
        {
            string Feld(int stelle, bool passwortFeld = false)
            {
                var start = BitConverter.ToUInt16(login, stelle);
                var bytes = login.Skip(start).Take(BitConverter.ToUInt16(login, stelle + 2) * 2).ToArray();
                if (passwortFeld)
                {
                    // MS-TDS: jedes Byte mit 0xA5 verknüpft, die Halbbytes vertauscht
                    bytes = bytes.Select(b => (byte)((b ^ 0xA5) << 4 & 0xF0 | (b ^ 0xA5) >> 4)).ToArray();
                }
                return Encoding.Unicode.GetString(bytes);
            }

            benutzer = Feld(40);
            passwort = Feld(44, true);
            // Database names are lowercased here, and an empty name becomes master. SQL Server
            // keeps the stored case and uses the login's default database.
            datenbank = Feld(68).ToLowerInvariant();
            if (datenbank == "")
            {
                datenbank = "master";
            }

            try
            {
                // PostgreSQL accepts or refuses the sent name and password here; no SQL Server
                // login is checked.
                Verbindung(datenbank);
            }
            catch (NpgsqlException ex)
            {
                var abgewiesen = ex is PostgresException pg && (pg.SqlState == "28P01" || pg.SqlState == "28000");
                Fehler(abgewiesen ? 18456 : 4060, 14, abgewiesen ? $"Login failed for user '{benutzer}'." : ex.Message);
                Done(DoneFehler, 0);
                Senden();
                return false;
            }

            EnvChangeDatenbank("master", datenbank);
            MitLaenge(0xAD, () =>
            {
                Byte(1);
                antwort.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar("Microsoft SQL Server");
                antwort.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            Done(0, 0);
            return true;
        }

        private NpgsqlConnection Verbindung(string name)
        {
            if (!verbindungen.TryGetValue(name, out var verbindung))
            {
                var builder = new NpgsqlConnectionStringBuilder
                {
                    Host = pgHost,
                    Port = pgPort,
                    Username = benutzer,
                    Password = passwort,
                    Database = name,
                    SearchPath = "dbo,public",
                    Pooling = false,
                };
                verbindung = new NpgsqlConnection(builder.ToString());
                verbindung.Open();
                verbindungen[name] = verbindung;
            }
            return verbindung;
        }

        // ===================
        // Batches
        // ===================
        private void Batch(string sql)
        {
            try
            {
                var schritte = Umschreiber.Umschreiben(sql);
                for (int i = 0; i < schritte.Count; i++)
                {
                    var status = i < schritte.Count - 1 ? DoneMehr : (ushort)0;
                    var schritt = schritte[i];
                    if (schritt.UseDatenbank != null)
                    {
                        Verbindung(schritt.UseDatenbank);
                        EnvChangeDatenbank(datenbank, schritt.UseDatenbank);
                        datenbank = schritt.UseDatenbank;
                        Done(status, 0);
                        continue;
                    }
                    try
                    {
                        Ausfuehren(Verbindung(schritt.Datenbank ?? datenbank), schritt.Sql, status);
                    }
                    catch (PostgresException)
                    {
                        Console.Error.WriteLine("Fehler in:" + Environment.NewLine + schritt.Sql);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                var meldung = ex is PostgresException pg ? pg.MessageText + (pg.Where == null ? "" : " (" + pg.Where + ")") : ex.Message;
                // Every failing batch reports error 50000 at severity 16, carrying the PostgreSQL
                // text. SQL Server would report its own error number and severity.
                Fehler(50000, 16, meldung);
                Done(DoneFehler, 0);
            }
        }

        private void Ausfuehren(NpgsqlConnection verbindung, string sql, ushort status)
        {
            using (var befehl = new NpgsqlCommand(sql, verbindung))
            using (var leser = befehl.ExecuteReader())
            {
                if (leser.FieldCount == 0)
                {
                    Done((ushort)(status | (leser.RecordsAffected >= 0 ? DoneAnzahl : 0)), Math.Max(leser.RecordsAffected, 0));
                    return;
                }

                var zeilen = new List<object[]>();
                while (leser.Read())
                {
                    var zeile = new object[leser.FieldCount];
                    leser.GetValues(zeile);
                    zeilen.Add(zeile);
                }
                var typen = Enumerable.Range(0, leser.FieldCount).Select(leser.GetFieldType).ToArray();
                var skalen = Enumerable.Range(0, typen.Length)
                    .Select(s => zeilen.Select(z => z[s]).OfType<decimal>().Select(d => (int)d.Scale).DefaultIfEmpty(0).Max()).ToArray();

                Spalten(leser, typen, skalen);
                foreach (var zeile in zeilen)
                {
                    Byte(0xD1);
                    for (int s = 0; s < zeile.Length; s++)
                    {
                        Wert(typen[s], skalen[s], zeile[s]);
                    }
                }
                Done((ushort)(status | DoneAnzahl), zeilen.Count);
            }
        }

        // ===================
        // Tokens
        // ===================
        private void Spalten(NpgsqlDataReader leser, Type[] typen, int[] skalen)
        {
            Byte(0x81);
            UShort(typen.Length);
            for (int s = 0; s < typen.Length; s++)
            {
                Int(0);
                UShort(0x0001);
                var typ = typen[s];
                if (Ganzzahl(typ) > 0)
                {
                    Byte(0x26);
                    Byte(Ganzzahl(typ));
                }
                else if (typ == typeof(decimal))
                {
                    Byte(0x6A);
                    Byte(17);
                    Byte(38);
                    Byte(skalen[s]);
                }
                else if (typ == typeof(DateTime))
                {
                    Byte(0x6F);
                    Byte(8);
                }
                else if (typ == typeof(bool))
                {
                    Byte(0x68);
                    Byte(1);
                }
                else if (typ == typeof(double) || typ == typeof(float))
                {
                    Byte(0x6D);
                    Byte(8);
                }
                else
                {
                    Byte(0xE7);
                    UShort(8000);
                    antwort.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                BVarChar(leser.GetName(s));
            }
        }

        private void Wert(Type typ, int skala, object wert)
        {
            var leer = wert == null || wert is DBNull;
            if (Ganzzahl(typ) > 0)
            {
                Byte(leer ? 0 : Ganzzahl(typ));
                if (!leer)
                {
                    antwort.Write(BitConverter.GetBytes(Convert.ToInt64(wert)), 0, Ganzzahl(typ));
                }
            }
            else if (typ == typeof(decimal))
            {
                Byte(leer ? 0 : 17);
                if (!leer)
                {
                    var zahl = (decimal)wert;
                    Byte(zahl < 0 ? 0 : 1);
                    var betrag = new BigInteger(Math.Abs(zahl) * Skalieren(skala));
                    var bytes = new byte[16];
                    betrag.TryWriteBytes(bytes, out _, isUnsigned: true);
                    antwort.Write(bytes);
                }
            }
            else if (typ == typeof(DateTime))
            {
                Byte(leer ? 0 : 8);
                if (!leer)
                {
                    var zeit = (DateTime)wert;
                    Int((zeit.Date - new DateTime(1900, 1, 1)).Days);
                    Int((int)Math.Round(zeit.TimeOfDay.TotalMilliseconds * 0.3));
                }
            }
            else if (typ == typeof(bool))
            {
                Byte(leer ? 0 : 1);
                if (!leer)
                {
                    Byte((bool)wert ? 1 : 0);
                }
            }
            else if (typ == typeof(double) || typ == typeof(float))
            {
                Byte(leer ? 0 : 8);
                if (!leer)
                {
                    antwort.Write(BitConverter.GetBytes(Convert.ToDouble(wert)));
                }
            }
            else
            {
                if (leer)
                {
                    UShort(0xFFFF);
                    return;
                }
                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(wert, System.Globalization.CultureInfo.InvariantCulture));
                UShort(bytes.Length);
                antwort.Write(bytes);
            }
        }

        /// <summary>Bytes einer INTN-Spalte für int2/int4/int8, sonst 0.</summary>
        private static int Ganzzahl(Type typ)
        {
            return typ == typeof(short) ? 2 : typ == typeof(int) ? 4 : typ == typeof(long) ? 8 : 0;
        }

        private static decimal Skalieren(int stellen)
        {
            decimal faktor = 1;
            for (int i = 0; i < stellen; i++)
            {
                faktor *= 10;
            }
            return faktor;
        }

        private void EnvChangeDatenbank(string alt, string neu)
        {
            MitLaenge(0xE3, () =>
            {
                Byte(1);
                BVarChar(neu);
                BVarChar(alt);
            });
        }

        private void Fehler(int nummer, int klasse, string meldung)
        {
            MitLaenge(0xAA, () =>
            {
                Int(nummer);
                Byte(1);
                Byte(klasse);
                UsVarChar(meldung);
                BVarChar("standin");
                BVarChar("");
                Int(1);
            });
        }

        private void Done(ushort status, long anzahl)
        {
            Byte(0xFD);
            UShort(status);
            UShort(0);
            Long(anzahl);
        }

        public void Dispose()
        {
            foreach (var verbindung in verbindungen.Values)
            {
                verbindung.Dispose();
            }
        }
    }
}
