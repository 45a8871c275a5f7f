/*
 * Finds marketplace orders whose recorded promotion discounts differ from the promotion amounts in
 * the settlement data and, with the operator's consent, corrects them in the order database. Main
 * walks the profiles and, for each client database listed in tMandant, builds the staging table
 * dbo.AmazonPromotion_Fix. It holds one row per mismatched order, with settlement-minus-order
 * fix-up amounts and the linked order, invoice and credit-note keys. A fixed sequence of methods
 * then reads that shared table; most only export CSV reports, while three can also change data
 * before exporting. All batches share one SqlConnection and select the client database with a USE
 * prefix, and DropFixTable removes the staging table at the end.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DraveNex
{
	/// <summary>
	/// Static console entry point; the only state shared between its methods is the staging table
	/// in the client database and the client's output folder.
	/// </summary>
	class Program
	{
		/// <summary>
		/// Row read from tMandant: Name is used in prompts and as the output folder name, Database
		/// is the catalog each batch switches to with USE.
		/// </summary>
		private class Mandant
		{
			public string Name;
			public string Database;
		}

		/// <summary>
		/// Removes, or replaces, every character the platform forbids in file names, so a client
		/// name can serve as a folder name; with the default empty replacement a name containing
		/// '/' simply loses that character.
		/// </summary>
		public static string StripInvalidFileNameChars(string filename, string replacement = "")
		{
			return StripCharacters(filename, Path.GetInvalidFileNameChars(), replacement);
		}

		private static string StripCharacters(string input, char[] characters, string replacement)
		{
			// The escaped character list becomes one regex character class, so each single
			// occurrence of any listed character is matched and replaced on its own.
			return Regex.Replace(input, "[" + Regex.Escape(new string(characters)) + "]", Regex.Escape(replacement));
		}
		/// <summary>
		/// Directory.CreateDirectory also creates missing parent folders, so the shared desktop
		/// folder appears together with the first client subfolder.
		/// </summary>
		private static void CreatePathIfNotExists(string path)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}

		/// <summary>
		/// Doubles each closing bracket so a database name can sit inside [ ] in a USE statement
		/// without ending the identifier early; a]b becomes a]]b. Null is returned unchanged.
		/// </summary>
		private static string EscapeIdentifier(string name)
		{
			return name == null ? name : name.Replace("]", "]]");
		}

		/// <summary>
		/// Interactive driver: it asks per profile and per client, and no existing business table
		/// is changed unless a later step gets a J key. Only the staging table is created and
		/// dropped without asking.
		/// </summary>
		static void Main(string[] args)
		{
			Console.WriteLine("Tool zum Korrigieren der Amazon-Rabattaktionen (Amazon-Promotions) in der CYLATRO-Wawi Datenbank.");
			Console.WriteLine("Durch unterschiedlliche Umstände (fehlerhafte Einstellungen im Amazon-Seller Central, Probleme bei der Datenübertragung) ist es möglich,");
			Console.WriteLine("dass Rabatt/Werbeaktionen bei Amazon-Aufträgen nicht korrekt in der CYLATRO-Wawi berücksichtigt wurden.");
			Console.WriteLine("Dieses Tool kann diese Fehler in der Datenbank korrigieren. Sie können dieses Tool vor jedem Arbeitsschritt.");
			Console.WriteLine("abbrechen. Wenn Sie bei einer Auswahl unsicher sind, besprechen Sie das Vorgehen bitte mit Ihrem Steuerberater.");
			Console.WriteLine("Version: 1.4");
			Console.WriteLine();

			// The try/catch sits inside this loop, so a wrong password or unreachable server is
			// reported and the next profile is still processed.
			foreach (WawiProfile profil in WawiProfile.ReadAll())
			{
				Console.WriteLine("Wawi-Profil: " + profil.Name);
				Console.Write("Sollen in diesem Profil Amazon-Rabattaktionen (Amazon-Promotions) korrigiert werden? (J/N)");
				// The check compares ConsoleKey values, so j and J both count; any other key skips
				// the profile.
				var korrigierenTaste = Console.ReadKey();
				if (korrigierenTaste.Key != ConsoleKey.J)
				{
					Console.WriteLine();
					Console.WriteLine("Profil übersprungen");
					continue;
				}

				Console.WriteLine();
				Console.Write("Bitte das Passwort für den Datenbanknutzer " + profil.User + " für den SQL-Server " + profil.Server + " eingeben: ");
				// ReadLine echoes the typed password; it is kept only in the connection string
				// builder below.
				string passwort = Console.ReadLine();
				List<Mandant> mandanten = new List<Mandant>();
				// The connection opens on master; each later batch selects the client database
				// itself with USE, so this one connection serves every client of the profile.
				SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
				{
					DataSource = profil.Server,
					UserID = profil.User,
					Password = passwort,
					InitialCatalog = "master"
				};

				try
				{
					using (SqlConnection sqlConnection = new SqlConnection(builder.ToString()))
					{
						sqlConnection.Open();

						using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
						{
							// The client list comes from a catalog named in the query, independent
							// of InitialCatalog. GetString throws on a NULL column, which lands in
							// the outer catch and skips the whole profile.
							sqlCommand.CommandText = "SELECT cName, cDB FROM eazybusiness.dbo.tMandant";
							using (SqlDataReader reader = sqlCommand.ExecuteReader())
							{
								while (reader.Read())
								{
									mandanten.Add(new Mandant { Name = reader.GetString(0), Database = reader.GetString(1) });
								}
							}
						}

						// All clients share this desktop folder; each gets a subfolder named after
						// its sanitized client name.
						var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Amazon Promotion");
						foreach (var m in mandanten)
						{
							Console.Write(Environment.NewLine + "Sollen im Mandant " + m.Name + " Amazon-Rabattaktionen (Amazon-Promotions) korrigiert werden? (J/N)");
							var korrigierenMandantTaste = Console.ReadKey();
							if (korrigierenMandantTaste.Key == ConsoleKey.J)
							{
								Console.WriteLine();

								var pathMandant = Path.Combine(path, StripInvalidFileNameChars(m.Name, ""));
								CreatePathIfNotExists(pathMandant);
								// Snapshot of files already present, so that at the end only files
								// written in this run decide whether the client counts as
								// affected.
								var vorhandeneDateien = Directory.GetFiles(pathMandant);

								try
								{
									Console.WriteLine(Environment.NewLine + "Betroffene Amazon-Rabattaktionen (Amazon-Promotions) werden ermittelt. Dies kann einige Augenblicke in Anspruch nehmen.");

									// Orders side of the batch below: discounts are summed over
									// all pf_amazon_bestellung rows of each kUser and original
									// order id that has at least one row after a fixed cutoff.
									// OUTER APPLY attaches one order, invoice and credit-note
									// combination, preferring cancelled orders, then the highest
									// credit-note key, the newest invoice and the newest order.
									// The column list after WawiDaten renames the selected columns
									// by position.
									using (var sqlCommand = sqlConnection.CreateCommand())
									{
										// Settlement side: only Order transactions count;
										// Promotion amounts described as Shipping or TaxDiscount
										// go to the ship bucket and all others to the item bucket,
										// so SUM is never NULL for a matched order. A row is
										// stored only when the sides differ after NULL becomes 0.
										// Fix-up is settlement minus order: order 0 and settlement
										// -4.20 give -4.20. An order without settlement keeps NULL
										// settlement and fix-up columns, which later steps read as
										// no settlement data yet.
										sqlCommand.CommandText = @"USE [" + EscapeIdentifier(m.Database) + @"];

IF(OBJECT_ID('dbo.AmazonPromotion_Fix')) IS NOT NULL
BEGIN
	DROP TABLE dbo.AmazonPromotion_Fix;
END

CREATE TABLE dbo.AmazonPromotion_Fix (cOrderId NVARCHAR(30) NOT NULL, kUser INT NOT NULL, dErstellt DATETIME NOT NULL, fOrderItemPromotionDiscount DECIMAL (28,14) NOT NULL, fOrderShipPromotionDiscount DECIMAL (28,14) NOT NULL, fSettlementItemPromotionDiscount DECIMAL (28,14), fSettlementShipPromotionDiscount DECIMAL (28,14), fFixupItemPromotionDiscount DECIMAL (28,14), fFixupShipPromotionDiscount DECIMAL (28,14), kBestellung INT NULL, cBestellNr NVARCHAR(60) NULL, dBestellungErstellt DATETIME, kRechnung INT NULL, cRechnungsNr NVARCHAR(60) NULL, dRechnungErstellt DATETIME NULL, nBestellungStorno INT NULL, kGutschrift INT NULL, nIstVcs BIT NULL);

;WITH Orders AS
(
SELECT
	cOrderId,
	kUser, 
	fItemPromotionDiscount,
	fShipPromotionDiscount,
	dErstellt,
	WawiDaten.kBestellung,
	WawiDaten.cBestellNr,
	WawiDaten.dBestellungErstellt,
	WawiDaten.kRechnung,
	WawiDaten.cRechnungsNr,
	WawiDaten.dRechnungErstellt,
	WawiDaten.nBestellungStorno,
	WawiDaten.kGutschrift,
	WawiDaten.nIstVcs
FROM (
	SELECT 
		pf_amazon_bestellung.cOriginalOrderId AS cOrderId, 
		pf_amazon_bestellung.kUser, 
		SUM(fItemPromotionDiscount) AS fItemPromotionDiscount, 
		SUM(fShipPromotionDiscount) AS fShipPromotionDiscount,
		MAX(dErstellt) AS dErstellt
	FROM 
	(
		SELECT 
			cOriginalOrderId, 
			kUser
		FROM dbo.pf_amazon_bestellung 
		WHERE pf_amazon_bestellung.dErstellt > '2021-01-01'
		GROUP BY kUser, cOriginalOrderId
	) AS Sub
	JOIN pf_amazon_bestellung ON pf_amazon_bestellung.kUser = Sub.kUser
		AND pf_amazon_bestellung.cOriginalOrderId = Sub.cOriginalOrderId
	GROUP BY pf_amazon_bestellung.kUser, pf_amazon_bestellung.cOriginalOrderId
) AS AmazonOrders
OUTER APPLY (
	SELECT TOP(1) tAuftrag.kAuftrag, tAuftrag.cAuftragsNr, tAuftrag.dErstellt, tAuftrag.nStorno, trechnung.kRechnung, trechnung.cRechnungsNr, trechnung.dErstellt, tgutschrift.kGutschrift,
		CASE WHEN tRechnung.nIstExterneRechnung IN (1, 2) THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS nIstVcs
	FROM dbo.pf_amazon_bestellung AS ab
	JOIN dbo.pf_amazon_bestellungpos ON pf_amazon_bestellungpos.kAmazonBestellung = ab.kAmazonBestellung
	JOIN Verkauf.tAuftragPosition ON tAuftragPosition.kAmazonBestellungPos = pf_amazon_bestellungpos.kAmazonBestellungPos
	JOIN Verkauf.tAuftrag ON tAuftrag.kAuftrag = tAuftragPosition.kAuftrag
	LEFT JOIN Verkauf.tAuftragRechnung ON tAuftragRechnung.kAuftrag = tAuftrag.kAuftrag
	LEFT JOIN Rechnung.tRechnung ON tRechnung.kRechnung = tAuftragRechnung.kRechnung
	LEFT JOIN dbo.tgutschrift ON tgutschrift.kRechnung = tAuftragRechnung.kRechnung
	WHERE ab.cOriginalOrderId = AmazonOrders.cOrderId
	ORDER BY tAuftrag.nStorno DESC, tgutschrift.kGutschrift DESC, trechnung.dErstellt DESC, tAuftrag.dErstellt DESC) AS WawiDaten(kBestellung, cBestellNr, dBestellungErstellt, nBestellungStorno, kRechnung, cRechnungsNr, dRechnungErstellt, kGutschrift, nIstVcs)
), Settlements AS 
(
SELECT 
	OrderID AS cOrderId, 
	kUser,  
	SUM(CASE WHEN pf_amazon_settlementpos.AmountType = 'Promotion' AND AmountDescription NOT IN ('Shipping', 'TaxDiscount') THEN Amount ELSE 0.0 END) AS fItemPromotionDiscount,  
	SUM(CASE WHEN pf_amazon_settlementpos.AmountType = 'Promotion' AND AmountDescription IN ('Shipping', 'TaxDiscount') THEN Amount ELSE 0.0 END) AS fShipPromotionDiscount 
FROM dbo.pf_amazon_settlementpos 
WHERE pf_amazon_settlementpos.TransactionType = 'Order' 
GROUP BY kUser, OrderID
)
INSERT INTO dbo.AmazonPromotion_Fix (cOrderId, kUser, dErstellt, fOrderItemPromotionDiscount, fOrderShipPromotionDiscount, fSettlementItemPromotionDiscount, fSettlementShipPromotionDiscount, fFixUpItemPromotionDiscount, fFixUpShipPromotionDiscount, kBestellung, cBestellNr, dBestellungErstellt, kRechnung, cRechnungsNr, dRechnungErstellt, nBestellungStorno, kGutschrift, nIstVcs)
SELECT 
	Orders.cOrderId,
	Orders.kUser,
	Orders.dErstellt,
	Orders.fItemPromotionDiscount AS fOrderItemPromotionDiscount,
	Orders.fShipPromotionDiscount AS fOrderShipPromotionDiscount,
	Settlements.fItemPromotionDiscount AS fSettlementItemPromotionDiscount,
	Settlements.fShipPromotionDiscount AS fSettlementShipPromotionDiscount,
	Settlements.fItemPromotionDiscount - Orders.fItemPromotionDiscount AS fFixUpItemPromotionDiscount,
	Settlements.fShipPromotionDiscount - Orders.fShipPromotionDiscount AS fFixUpShipPromotionDiscount,
	Orders.kBestellung,
	Orders.cBestellNr,
	Orders.dBestellungErstellt,
	Orders.kRechnung,
	Orders.cRechnungsNr,
	Orders.dRechnungErstellt,
	Orders.nBestellungStorno,
	Orders.kGutschrift,
	Orders.nIstVcs
FROM Orders
LEFT JOIN Settlements ON Settlements.cOrderId = Orders.cOrderId AND Settlements.kUser = Orders.kUser
WHERE ISNULL(Orders.fItemPromotionDiscount, 0.0) <> ISNULL(Settlements.fItemPromotionDiscount, 0.0) OR ISNULL(Orders.fShipPromotionDiscount, 0.0) <> ISNULL(Settlements.fShipPromotionDiscount, 0.0)
ORDER BY Orders.dErstellt, Orders.cOrderId, Settlements.cOrderID;";
										// 0 removes the client-side time limit; the batch scans
										// all orders and settlements of the client.
										sqlCommand.CommandTimeout = 0;
										sqlCommand.ExecuteNonQuery();
									}

									// The steps run in this order and all read the same staging
									// rows, which are never recomputed after a correction. Apart
									// from the first step, each group needs at least one negative
									// fix-up, so mismatches with only positive or zero fix-ups
									// appear in no report. The filters on kBestellung,
									// nBestellungStorno, kRechnung, kGutschrift and nIstVcs keep
									// the groups apart, so each staging row is handled by at most
									// one step.
									KeineSettlementDaten(sqlConnection, m, pathMandant);
									StornierManuellePruefung(sqlConnection, m, pathMandant);

									BetroffenAberKeineBestellungVorhanden(sqlConnection, m, pathMandant);
									
									BetroffenAberKeineRechnungErstellt(sqlConnection, m, pathMandant);
									BetroffenVcsRechnung(sqlConnection, m, pathMandant);
									BetroffenRechnungOhneGutschrift(sqlConnection, m, pathMandant);
									BetroffenAberGutschriftVorhanden(sqlConnection, m, pathMandant);

									// Dropped before the file check; if any step throws, this call
									// is skipped and the table stays until the next run's build
									// step drops it.
									DropFixTable(sqlConnection, m);
									// A client counts as affected only if this run created at
									// least one file; every export returns without creating a file
									// when its query has no rows.
									if (!Directory.Exists(pathMandant) || !Directory.GetFiles(pathMandant).Except(vorhandeneDateien).Any())
									{
										Console.WriteLine("Der Mandant ist nicht von diesem Problem betroffen");
									}
									else
									{
										Console.WriteLine("Amazon-Rabattaktionen (Amazon-Promotions) Korrektur beendet");
										Console.WriteLine("Ergebnisse unter '" + pathMandant + "' gespeichert.");
										Console.WriteLine("Bitte prüfen Sie die Ergebnisse.");
									}
								}
								catch (Exception ex)
								{
									// Errors for one client are reported and the loop continues
									// with the next client on the same connection.
									Console.WriteLine("FEHLER beim Korrigieren der Amazon Promotion in Mandant " + m.Name + ":");
									Console.WriteLine(ex.Message);
								}
							}
							else
							{
								Console.WriteLine();
								Console.WriteLine("Mandant übersprungen");
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Catches connection and client-list failures for the whole profile.
					Console.WriteLine("FEHLER:");
					Console.WriteLine(ex.Message);
				}
			}

			Console.WriteLine("Programm beendet!");
			Console.WriteLine("Bitte eine Taste drücken");
			// Waits for a key so the console window stays open after the run.
			Console.ReadKey();
		}

		/// <summary>
		/// Creates, or overwrites, a CSV named name_database_day.month.year hour-minute-second.csv
		/// in the client folder. The date and time parts are not zero-padded, and File.Create
		/// replaces a file of the same name.
		/// </summary>
		private static FileStream GetFile(String path, String name, String database)
		{
			return File.Create(
				Path.Combine(path, 
					string.Format("{0}_{1}_{2}.{3}.{4} {5}-{6}-{7}.csv", name, database, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second)));
		}

		/// <summary>
		/// Lists staging rows without any settlement data, that is, orders whose LEFT JOIN found no
		/// settlement group; they are reported for a later rerun and never corrected.
		/// </summary>
		private static void KeineSettlementDaten(SqlConnection sqlConnection, Mandant mandant, String path)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT cOrderId, kUser, dErstellt, 'Möglicherweise betroffen, noch keine Settlementdaten => bitte Tool in 7 Tagen erneut ausführen' AS cErklaerung 
FROM dbo.AmazonPromotion_Fix 
WHERE fSettlementItemPromotionDiscount IS NULL 
ORDER BY dErstellt, cOrderId;";
				using (SqlDataReader reader = sqlCommand.ExecuteReader())
				{
					// Returning here leaves no file behind, which Main relies on when it decides
					// whether the client was affected.
					if (!reader.HasRows)
					{
						return;
					}

					using (FileStream fileWriter = GetFile(path, "Keine_Settlementdaten", mandant.Database))
					{
						// Header and rows are encoded with Encoding.Default, so the bytes of the
						// German text depend on the runtime and machine.
						Byte[] data = Encoding.Default.GetBytes("cOrderId;kUser;dErstellt;cErklaerung" + Environment.NewLine);
						fileWriter.Write(data, 0, data.Length);

						while (reader.Read())
						{
							// Environment.NewLine fills the last placeholder after a separator, so
							// each data line ends with a ';' the header lacks; NULL columns become
							// empty fields.
							var text = string.Format("{0};{1};{2};{3};{4}", reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), Environment.NewLine);
							Byte[] bytes = Encoding.Default.GetBytes(text);
							fileWriter.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
		}

		/// <summary>
		/// Lists mismatches whose linked order is flagged cancelled (nBestellungStorno = 1) for
		/// manual review; no data is changed.
		/// </summary>
		private static void StornierManuellePruefung(SqlConnection sqlConnection, Mandant mandant, String path)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				// Settlement data must exist here, so these rows never also appear in the
				// no-settlement report.
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT cOrderId, kUser, dErstellt, fFixUpItemPromotionDiscount, fFixUpShipPromotionDiscount, 
	'Betroffen aber Bestellung storniert => manuelle Prüfung' AS cErklaerung 
FROM dbo.AmazonPromotion_Fix 
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0) 
	AND fSettlementItemPromotionDiscount IS NOT NULL 
	AND kBestellung IS NOT NULL 
	AND nBestellungStorno = 1 
ORDER BY dErstellt, cOrderId;";
				using (SqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (!reader.HasRows)
					{
						return;
					}

					using (FileStream fileWriter = GetFile(path, "Stornierte_Bestellung_manuell_pruefen", mandant.Database))
					{
						Byte[] data = Encoding.Default.GetBytes("cOrderId;kUser;dErstellt;fFixUpItemPromotionDiscount;fFixUpShipPromotionDiscount;cErklaerung" + Environment.NewLine);
						fileWriter.Write(data, 0, data.Length);

						while (reader.Read())
						{
							var text = string.Format("{0};{1};{2};{3};{4};{5};{6}", reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4), reader.GetValue(5), Environment.NewLine);
							Byte[] bytes = Encoding.Default.GetBytes(text);
							fileWriter.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles mismatches with no linked order: after a count and a J key it adds the fix-up to
		/// the marketplace order row, otherwise it only exports.
		/// </summary>
		private static void BetroffenAberKeineBestellungVorhanden(SqlConnection sqlConnection, Mandant mandant, String path)
		{
			Int32 anzahl = 0;
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				// Same filter as ExportKeineWawiBestellung, so the count in the prompt matches the
				// rows listed afterwards.
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT COUNT(*) AS nAnzahl
FROM dbo.AmazonPromotion_Fix 
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0) 
	AND fSettlementItemPromotionDiscount IS NOT NULL 
	AND kBestellung IS NULL";

				// COUNT(*) returns int, so the unboxing cast holds.
				anzahl = (Int32)sqlCommand.ExecuteScalar();
			}

			// With no affected rows there is no prompt and no file.
			if (anzahl <= 0)
			{
				return;
			}

			Console.Write($@"{Environment.NewLine}Sollen im Mandant {mandant.Name} {anzahl} Amazon-Rabattaktionen (Amazon-Promotions) in Amazon-Bestellungen korrigiert werden? (J/N)
Die CYLATRO-Wawi Aufträge wurden noch nicht erstellt. Dadurch werden bei den Amazon-Bestellungen die Promotions angelegt und die CYLATRO-Wawi-Aufträge werden mit den Promotions im normalen CYLATRO-Wawi-Proozess angelegt.");
			var korrigierenTaste = Console.ReadKey();
			if (korrigierenTaste.Key == ConsoleKey.J)
			{
				Console.Write(Environment.NewLine + @"Dies kann einige Augenblicke in Anspruch nehmen. 
SCHLIESSEN SIE DIESES FENSTER UNTER KEINEN UMSTÄNDEN!" + Environment.NewLine);

				using (var sqlCommand = sqlConnection.CreateCommand())
				{
					// Adds the fix-up to exactly one pf_amazon_bestellung row per original order
					// id, the one with the lowest kAmazonBestellung (RowNum = 1). The order-side
					// total was summed over all rows of that id, so adding it once is enough: rows
					// of 0 and 0 against a settlement of -4.20 give fix-up -4.20, and afterwards
					// the rows sum to -4.20.
					sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

UPDATE dbo.pf_amazon_bestellung
SET pf_amazon_bestellung.fItemPromotionDiscount = pf_amazon_bestellung.fItemPromotionDiscount + Promotions.fFixupItemPromotionDiscount,
	pf_amazon_bestellung.fShipPromotionDiscount = pf_amazon_bestellung.fShipPromotionDiscount + Promotions.fFixupShipPromotionDiscount
FROM dbo.pf_amazon_bestellung
JOIN
(
	SELECT
		pf_amazon_bestellung.kAmazonBestellung,
		pf_amazon_bestellung.kUser,
		fFixupItemPromotionDiscount,
		fFixupShipPromotionDiscount,
	ROW_NUMBER() OVER (PARTITION BY pf_amazon_bestellung.cOriginalOrderId ORDER BY pf_amazon_bestellung.kAmazonBestellung ASC) AS RowNum
	FROM dbo.AmazonPromotion_Fix
	JOIN dbo.pf_amazon_bestellung ON pf_amazon_bestellung.cOriginalOrderId = dbo.AmazonPromotion_Fix.cOrderId
		AND pf_amazon_bestellung.kUser = dbo.AmazonPromotion_Fix.kUser
	WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
		AND fSettlementItemPromotionDiscount IS NOT NULL
		AND kBestellung IS NULL		
) AS Promotions ON Promotions.kAmazonBestellung = pf_amazon_bestellung.kAmazonBestellung
	AND Promotions.RowNum = 1;";
					sqlCommand.CommandTimeout = 0;
					sqlCommand.ExecuteNonQuery();
				}

				// The file name tells whether the rows were corrected or only listed; the staging
				// rows and the exported content are the same either way.
				ExportKeineWawiBestellung(sqlConnection, mandant, path, "Keine_Wawi_Bestellung_Korrigiert");
			}
			else
			{
				ExportKeineWawiBestellung(sqlConnection, mandant, path, "Keine_Wawi_Bestellung_Betroffen");
			}
		}

		/// <summary>
		/// Lists staging rows without a linked order under the file name chosen by the caller.
		/// </summary>
		private static void ExportKeineWawiBestellung(SqlConnection sqlConnection, Mandant mandant, String path, string name)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT cOrderId, kUser, dErstellt, fFixUpItemPromotionDiscount, fFixUpShipPromotionDiscount, 
	'Betroffen, noch keine Wawi-Bestellung erzeugt' AS cErklaerung 
FROM dbo.AmazonPromotion_Fix 
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0) 
	AND fSettlementItemPromotionDiscount IS NOT NULL 
	AND kBestellung IS NULL 
ORDER BY dErstellt, cOrderId;";
				using (SqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (!reader.HasRows)
					{
						return;
					}

					using (FileStream fileWriter = GetFile(path, name, mandant.Database))
					{
						Byte[] data = Encoding.Default.GetBytes("cOrderId;kUser;dErstellt;fFixUpItemPromotionDiscount;fFixUpShipPromotionDiscount;cErklaerung" + Environment.NewLine);
						fileWriter.Write(data, 0, data.Length);

						while (reader.Read())
						{
							var text = string.Format("{0};{1};{2};{3};{4};{5};{6}", reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4), reader.GetValue(5), Environment.NewLine);
							Byte[] bytes = Encoding.Default.GetBytes(text);
							fileWriter.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles non-cancelled mismatches that have an order but no invoice: after J it adds a
		/// promotion position to each order, raises a payment, recalculates the orders and updates
		/// the marketplace order row.
		/// </summary>
		private static void BetroffenAberKeineRechnungErstellt(SqlConnection sqlConnection, Mandant mandant, String path)
		{
			Int32 anzahl = 0;
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				// ISNULL treats an order without a cancellation flag as not cancelled, matching
				// the filter in the batch and export below.
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT COUNT(*) AS nAnzahl
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
	  AND kBestellung IS NOT NULL
      AND kRechnung IS NULL";

				anzahl = (Int32)sqlCommand.ExecuteScalar();
			}

			if (anzahl <= 0)
			{
				return;
			}

			Console.Write($@"{Environment.NewLine}Sollen im Mandant {mandant.Name} {anzahl} Amazon-Rabattaktionen (Amazon-Promotions) in Aufträgen korrigiert werden? (J/N) 
Es wurde noch keine Rechnung erstellt, die Aufträge werden korrigiert.");
			var korrigierenTaste = Console.ReadKey();
			if (korrigierenTaste.Key == ConsoleKey.J)
			{
				Console.Write(Environment.NewLine + @"Dies kann einige Augenblicke in Anspruch nehmen. 
SCHLIESSEN SIE DIESES FENSTER UNTER KEINEN UMSTÄNDEN!" + Environment.NewLine);

				// XACT_ABORT ON makes any runtime error roll back the whole transaction, so an
				// order never keeps the new position without the payment and marketplace updates.
				using (var sqlCommand = sqlConnection.CreateCommand())
				{
					// Each affected order takes tax rate, tax class, tax key and fFaktor from its
					// first position with nType 2 (0 or NULL if none). The cursor inserts one
					// position of quantity 1 whose gross is item plus ship fix-up and whose net is
					// gross / (1 + rate/100): -11.90 at 19 gives -10.00. The new position has
					// nType 2 itself.
					sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SET XACT_ABORT ON;
BEGIN TRANSACTION;

IF(OBJECT_ID(N'tempdb..#BestellungenOhneRechnung')) IS NOT NULL
BEGIN
	DROP TABLE #BestellungenOhneRechnung;
END

CREATE TABLE #BestellungenOhneRechnung
(
	kBestellung INT NOT NULL,
	fFixupItemPromotionDiscount DECIMAL(25,13),
	fFixupShipPromotionDiscount DECIMAL(25,13),
	fMwSt DECIMAL(25,13),
	kSteuerklasse INT NULL,
	kSteuerschluessel INT NULL,
	fFaktor DECIMAL(25,13)
)

IF(OBJECT_ID(N'tempdb..#Zahlung')) IS NOT NULL
BEGIN
	DROP TABLE #Zahlung;
END

CREATE TABLE #Zahlung
(
	kZahlung [INT] NOT NULL,
	kAuftrag [INT] NOT NULL,	
	fPromotion [DECIMAL](25, 13) NOT NULL,	
);

INSERT INTO #BestellungenOhneRechnung (kBestellung, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, fMwSt, kSteuerklasse, kSteuerschluessel, fFaktor)
	SELECT
		kBestellung,
		fFixupItemPromotionDiscount,
		fFixupShipPromotionDiscount,
		ISNULL(PosMwst.fMwSt, 0),
		ISNULL(PosMwst.kSteuerklasse, NULL),
		ISNULL(PosMwst.kSteuerschluessel, NULL),
		ISNULL(PosMwst.fFaktor, 0)
	FROM dbo.AmazonPromotion_Fix
	OUTER APPLY 
	(
		SELECT TOP(1) tAuftragPosition.fMwSt,
			tAuftragPosition.kSteuerklasse,
			tAuftragPosition.kSteuerschluessel,
			tAuftragPosition.fFaktor
		FROM Verkauf.tAuftragPosition
		WHERE tAuftragPosition.kAuftrag = AmazonPromotion_Fix.kBestellung
			AND tAuftragPosition.nType = 2
	) AS PosMwst
	WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
		AND fSettlementItemPromotionDiscount IS NOT NULL
		AND ISNULL(nBestellungStorno, 0) = 0
		AND kBestellung IS NOT NULL
		AND kRechnung IS NULL
	ORDER BY dErstellt, cOrderId;


DECLARE curs CURSOR LOCAL FAST_FORWARD FOR 
	SELECT
		#BestellungenOhneRechnung.kBestellung,
		#BestellungenOhneRechnung.fFixupItemPromotionDiscount,
		#BestellungenOhneRechnung.fFixupShipPromotionDiscount,
		#BestellungenOhneRechnung.fMwSt,
		#BestellungenOhneRechnung.kSteuerklasse,
		#BestellungenOhneRechnung.kSteuerschluessel,
		#BestellungenOhneRechnung.fFaktor
	FROM #BestellungenOhneRechnung;

DECLARE @kBestellung INT;
DECLARE @fItemPromotion DECIMAL(25,13);
DECLARE @fShipPromotion DECIMAL(25,13);
DECLARE @fMwst DECIMAL(25,13);
DECLARE @kSteuerklasse INT = NULL;
DECLARE @kSteuerschluessel INT = NULL;
DECLARE @fFaktor DECIMAL(25,13);

OPEN curs;
FETCH NEXT FROM curs INTO @kBestellung, @fItemPromotion, @fShipPromotion, @fMwst, @kSteuerklasse, @kSteuerschluessel, @fFaktor;

WHILE (@@FETCH_STATUS = 0)
BEGIN
	DECLARE @Sum DECIMAL(25,13) = @fItemPromotion + @fShipPromotion;
	DECLARE @kBestellpos INT;
	DECLARE @netto DECIMAL(25,13) = @Sum / (1 + (@fMwst / 100));

	INSERT INTO Verkauf.tAuftragPosition (kArtikel, kAuftrag, cArtNr, nReserviert, cName, cHinweis, fAnzahl, fEkNetto, fVkNetto, fRabatt, fMwSt, nSort,
								  cNameStandard, kSteuerklasse, nType, cEinheit, nHatUpload, kKonfigVater, kKonfigItem, kAmazonBestellungPos, kAuftragStueckliste, 
								  kEbayTransaction, fFaktor, kSteuerschluessel, fWertNettoGesamtFixiert, fWertBruttoGesamtFixiert, cFNSKU)
		VALUES (0, @kBestellung, '', 1, 'Promotion', 'Autokorrektur', 1, 0, @netto, 0, @fMwst, 0, '', @kSteuerklasse, 2, '', 0, NULL, NULL, NULL, NULL, NULL, @fFaktor, @kSteuerschluessel, @netto, @Sum, '');

	INSERT INTO #Zahlung (kZahlung, kAuftrag, fPromotion) 
	SELECT TOP(1) tZahlung.kZahlung, @kBestellung AS kAuftrag, @Sum AS fBetrag
	FROM dbo.tZahlung 
	WHERE tZahlung.kBestellung = @kBestellung;

	FETCH NEXT FROM curs INTO @kBestellung, @fItemPromotion, @fShipPromotion, @fMwst, @kSteuerklasse, @kSteuerschluessel, @fFaktor;
END 

CLOSE curs;
DEALLOCATE curs;                    

UPDATE dbo.tZahlung
SET tZahlung.fBetrag = tZahlung.fBetrag + #Zahlung.fPromotion
FROM dbo.tZahlung
JOIN #Zahlung ON #Zahlung.kZahlung = tZahlung.kZahlung;

DECLARE @auftrag Verkauf.TYPE_spAuftragEckdatenBerechnen;
INSERT INTO @auftrag(kAuftrag)
SELECT #Zahlung.kAuftrag
FROM #Zahlung;

EXEC Verkauf.spAuftragEckdatenBerechnen @Auftrag = @auftrag;


UPDATE dbo.pf_amazon_bestellung
SET pf_amazon_bestellung.fItemPromotionDiscount = pf_amazon_bestellung.fItemPromotionDiscount + Promotions.fFixupItemPromotionDiscount,
	pf_amazon_bestellung.fShipPromotionDiscount = pf_amazon_bestellung.fShipPromotionDiscount + Promotions.fFixupShipPromotionDiscount
FROM dbo.pf_amazon_bestellung
JOIN 
(
	SELECT
		pf_amazon_bestellung.kAmazonBestellung,
		#BestellungenOhneRechnung.fFixupItemPromotionDiscount,
		#BestellungenOhneRechnung.fFixupShipPromotionDiscount,
		ROW_NUMBER() OVER (PARTITION BY pf_amazon_bestellung.cOriginalOrderId ORDER BY pf_amazon_bestellung.kAmazonBestellung ASC) AS RowNum
	FROM #BestellungenOhneRechnung
	JOIN Verkauf.tAuftragPosition ON tAuftragPosition.kAuftrag = #BestellungenOhneRechnung.kBestellung
	JOIN dbo.pf_amazon_bestellungpos ON pf_amazon_bestellungpos.kAmazonBestellungPos = tAuftragPosition.kAmazonBestellungPos
	JOIN dbo.pf_amazon_bestellung ON pf_amazon_bestellung.kAmazonBestellung = pf_amazon_bestellungpos.kAmazonBestellung
) AS Promotions ON Promotions.kAmazonBestellung = pf_amazon_bestellung.kAmazonBestellung
	AND Promotions.RowNum = 1;

COMMIT TRANSACTION;";
					// One tZahlung row per order (TOP(1) without ORDER BY) grows by the same gross
					// sum; only orders with a payment row reach #Zahlung and
					// spAuftragEckdatenBerechnen. The final update adds the fix-up to one
					// pf_amazon_bestellung row per original order id, reached through the order
					// positions.
					sqlCommand.CommandTimeout = 0;
					sqlCommand.ExecuteNonQuery();
				}

				// The batch leaves the staging rows unchanged, so the corrected export lists the
				// orders that were just changed.
				ExportKeineRechnungErstellt(sqlConnection, mandant, path, "Keine_Wawi_Rechnung_Korrigiert");
			}
			else
			{
				ExportKeineRechnungErstellt(sqlConnection, mandant, path, "Keine_Wawi_Rechnung_Betroffen");
			}
		}

		private static void ExportKeineRechnungErstellt(SqlConnection sqlConnection, Mandant mandant, String path, string name)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				// Besides the fix-up amounts, this export includes the order key and number, so
				// each listed order can be found in the order list.
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr,
       'Betroffen, noch keine Wawi-Rechnung erzeugt' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
	  AND kBestellung IS NOT NULL
      AND kRechnung IS NULL
ORDER BY dErstellt, cOrderId;";
				using (SqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (!reader.HasRows)
					{
						return;
					}

					using (FileStream fileWriter = GetFile(path, name, mandant.Database))
					{
						Byte[] data = Encoding.Default.GetBytes("cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;cErklaerung" + Environment.NewLine);
						fileWriter.Write(data, 0, data.Length);

						while (reader.Read())
						{
							var text = string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8}", reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4), reader.GetValue(5), reader.GetValue(6), reader.GetValue(7), Environment.NewLine);
							Byte[] bytes = Encoding.Default.GetBytes(text);
							fileWriter.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
		}

		/// <summary>
		/// Lists non-cancelled invoiced mismatches without credit note whose invoice had
		/// nIstExterneRechnung 1 or 2 (nIstVcs = 1); these are only reported.
		/// </summary>
		private static void BetroffenVcsRechnung(SqlConnection sqlConnection, Mandant mandant, String path)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				// These are the rows the credit-note step leaves out, since that step needs
				// ISNULL(nIstVcs, 0) = 0.
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr, kRechnung, cRechnungsNr,
	'Betroffen, jedoch VCS Rechnung => Manuell prüfen' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
      AND kGutschrift IS NULL
	  AND kBestellung IS NOT NULL
	  AND ISNULL(AmazonPromotion_Fix.nIstVcs, 0) = 1
ORDER BY dErstellt, cOrderId;";
				using (SqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (!reader.HasRows)
					{
						return;
					}

					using (FileStream fileWriter = GetFile(path, "VcsRechnung_manuell_pruefen", mandant.Database))
					{
						Byte[] data = Encoding.Default.GetBytes("cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;kRechnung;cRechnungsNr;cErklaerung" + Environment.NewLine);
						fileWriter.Write(data, 0, data.Length);

						while (reader.Read())
						{
							var text = string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}", reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4), reader.GetValue(5), reader.GetValue(6), reader.GetValue(7), reader.GetValue(8), reader.GetValue(9), Environment.NewLine);
							Byte[] bytes = Encoding.Default.GetBytes(text);
							fileWriter.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
		}

		/// <summary>
		/// Handles non-cancelled invoiced mismatches with nIstVcs 0 or NULL and no credit note by
		/// creating one credit note and one payment per invoice.
		/// </summary>
		private static void BetroffenRechnungOhneGutschrift(SqlConnection sqlConnection, Mandant mandant, String path)
		{
			Int32 anzahl = 0;
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				// The credit-note batch below repeats these conditions in its own filter.
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT COUNT(*) AS nAnzahl
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
      AND kGutschrift IS NULL
	  AND kBestellung IS NOT NULL
	  AND ISNULL(AmazonPromotion_Fix.nIstVcs, 0) = 0";

				anzahl = (Int32)sqlCommand.ExecuteScalar();
			}

			if (anzahl <= 0)
			{
				return;
			}

			// The number counts staging rows, that is orders; several orders on one invoice end up
			// in a single credit note.
			Console.Write($@"{Environment.NewLine}Sollen im Mandant {mandant.Name} {anzahl} Amazon-Rabattaktionen (Amazon-Promotions) mit Rechnungskorrekturen korrigiert werden? (J/N) 
Es sind bereits Rechnungen vorhanden, um die Amazon-Rabattaktionen (Amazon-Promotions) zu korrigieren werden Rechnungskorrekturen erstellt.");
			var korrigierenTaste = Console.ReadKey();
			if (korrigierenTaste.Key == ConsoleKey.J)
			{
				// 1 dates credit notes and payments with GETDATE(), 0 with the invoice's creation
				// date; the value is written into the SQL as a literal.
				int jetzigerZeitpunkt = 1;

				Console.Write(Environment.NewLine + @"Soll die Rechnungskorrektur zum jetzigen Zeitpunkt erstellt werden? (Z)
Oder zum Zeitpunkt der Rechnungserstellung (R)
Ein Abbruch erfolgt mit (N)" + Environment.NewLine);
				// Only N cancels, exporting the rows as merely affected, and only R selects the
				// invoice date; Z or any other key keeps the current time.
				var zeitpunktTaste = Console.ReadKey();
				if (zeitpunktTaste.Key == ConsoleKey.N)
				{
					ExportRechnungOhneGutschrift(sqlConnection, mandant, path, "Rechnung_vorhanden_ohne_Gutschrift_Betroffen");
					return;
				}
				else if (zeitpunktTaste.Key == ConsoleKey.R)
				{
					jetzigerZeitpunkt = 0;
				}

				Console.Write(Environment.NewLine + @"Dies kann einige Augenblicke in Anspruch nehmen. 
SCHLIESSEN SIE DIESES FENSTER UNTER KEINEN UMSTÄNDEN!" + Environment.NewLine);

				// The whole batch runs in one XACT_ABORT transaction, so addresses, credit notes,
				// payments and the marketplace update are committed together or not at all.
				using (var sqlCommand = sqlConnection.CreateCommand())
				{
					// Staging rows go into #BestellungenOhneGutschriften with kFirma looked up
					// through pf_user, item plus ship fix-up as fPromotion, the rate of the
					// order's first nType 2 position (0 if none) and the chosen date. The cursor
					// runs once per distinct invoice with a key above 0, summing all its orders
					// and taking MAX of kBestellung, date and rate. Fix-ups -8.00 and -3.90 at 19
					// give @fVKPreis -11.90, @fVKNetto -10.00, and +11.90 gross and +10.00 net on
					// the credit position.
					sqlCommand.CommandText = $@"USE [{EscapeIdentifier(mandant.Database)}];
SET XACT_ABORT ON;
BEGIN TRANSACTION;
IF(OBJECT_ID(N'tempdb..#BestellungenOhneGutschriften')) IS NOT NULL
BEGIN
	DROP TABLE #BestellungenOhneGutschriften;
END

CREATE TABLE #BestellungenOhneGutschriften
(
	kBestellung INT NOT NULL,
	kRechnung INT NOT NULL,
	kUser INT NOT NULL,
	kFirma INT NOT NULL,
	fPromotion DECIMAL(25,13) NOT NULL,
	fMwSt DECIMAL(25,13) NOT NULL,
	dErstellt DATETIME NOT NULL,
);

IF(OBJECT_ID(N'tempdb..#Zahlungen')) IS NOT NULL
BEGIN
	DROP TABLE #Zahlungen;
END

CREATE TABLE #Zahlungen
(
	kZahlung [INT] NOT NULL,
	cName [NVARCHAR](255) NULL,
	dDatum [DATETIME] NULL,
	fBetrag [DECIMAL](25, 13) NOT NULL,
	kBestellung [INT] NULL,
	kBenutzer [INT] NULL,
	nAnzahlung [TINYINT] NULL,
	cHinweis [NVARCHAR](2000) NULL,
	[kZahlungsart] [INT] NULL,
	[nKeinExport] [TINYINT] NULL,
	[cSKRManuell] [NVARCHAR](255) NULL,
	[cExternalTransactionId] [NVARCHAR](255) NULL,
	[kZahlungsabgleichUmsatz] [INT] NULL,
	[nZuweisungstyp] [TINYINT] NULL,
	[nZahlungstyp] [TINYINT] NOT NULL,
	[cZuweisungsinfo] [NVARCHAR](1000) NULL,
	[nZuweisungswertung] [INT] NULL,
	[kRechnung] [INT] NULL,
	[kGutschrift] [INT] NULL,
	[kEingangsrechnung] [INT] NULL,
);

INSERT INTO #BestellungenOhneGutschriften (kBestellung, kRechnung, kUser, kFirma, fPromotion, fMwSt, dErstellt)
	SELECT 
		AmaPromotion.kBestellung,
		AmaPromotion.kRechnung,
		AmaPromotion.kUser,
		tfirma.kFirma,
		AmaPromotion.fFixupItemPromotionDiscount + AmaPromotion.fFixupShipPromotionDiscount AS fPromotion,
		ISNULL(PosMwst.fMwSt, 0),
		CASE WHEN 1 = {jetzigerZeitpunkt} THEN GETDATE() ELSE trechnung.dErstellt END AS dErstellt
	FROM dbo.AmazonPromotion_Fix AS AmaPromotion
	JOIN dbo.pf_user ON pf_user.kUser = AmaPromotion.kUser
	JOIN dbo.tfirma ON tfirma.kFirma = pf_user.kFirma
	JOIN Rechnung.tRechnung ON trechnung.kRechnung = AmaPromotion.kRechnung
	OUTER APPLY 
	(
		SELECT TOP(1) tAuftragPosition.fMwSt
		FROM Verkauf.tAuftragPosition
		WHERE tAuftragPosition.kAuftrag = AmaPromotion.kBestellung
			AND tAuftragPosition.nType = 2
	) AS PosMwst
	WHERE (AmaPromotion.fFixupItemPromotionDiscount < 0 OR AmaPromotion.fFixupShipPromotionDiscount < 0)
		AND AmaPromotion.fSettlementItemPromotionDiscount IS NOT NULL
		AND ISNULL(AmaPromotion.nBestellungStorno, 0) = 0
		AND AmaPromotion.kRechnung IS NOT NULL
		AND AmaPromotion.kGutschrift IS NULL
		AND AmaPromotion.kBestellung IS NOT NULL
		AND ISNULL(AmaPromotion.nIstVcs, 0) = 0;

DECLARE @kBenutzer INT = 0;

SELECT TOP(1)
	@kBenutzer = tbenutzer.kBenutzer
FROM dbo.tbenutzer;

DECLARE cRechnung CURSOR LOCAL FOR
SELECT DISTINCT #BestellungenOhneGutschriften.kRechnung
FROM #BestellungenOhneGutschriften
WHERE #BestellungenOhneGutschriften.kRechnung > 0;

DECLARE @kRechnung INT;

OPEN cRechnung;
FETCH NEXT FROM cRechnung INTO @kRechnung;

WHILE @@FETCH_STATUS = 0  
BEGIN
	DECLARE @kGutschrift INT = 0;
	DECLARE @cGutschriftNr VARCHAR(50) = '';
	DECLARE @kFirma INT = 0;
	DECLARE @kBestellung INT = 0;
	DECLARE @dErstellt DATETIME = GETDATE();
	DECLARE @fVKPreis DECIMAL(25,13) = 0;
	DECLARE @fVKNetto DECIMAL(25,13) = 0;
	DECLARE @fMwSt DECIMAL(25,13) = 0;
	DECLARE @fVKPreisGutschrift DECIMAL(25,13) = 0;
	DECLARE @fVKNettoGutschrift DECIMAL(25,13) = 0;
	DECLARE @kRechnungsAdresse INT = 0;

	SELECT 
		@kBestellung = MAX(#BestellungenOhneGutschriften.kBestellung),
		@kFirma = MAX(#BestellungenOhneGutschriften.kFirma),
		@dErstellt = MAX(#BestellungenOhneGutschriften.dErstellt),
		@fVKPreis = SUM(#BestellungenOhneGutschriften.fPromotion),
		@fVKNetto = SUM(#BestellungenOhneGutschriften.fPromotion / (1 + (#BestellungenOhneGutschriften.fMwSt / 100))),
		@fMwSt = MAX(#BestellungenOhneGutschriften.fMwSt),
		@fVKPreisGutschrift = SUM(#BestellungenOhneGutschriften.fPromotion) * -1,
		@fVKNettoGutschrift = SUM(#BestellungenOhneGutschriften.fPromotion / (1 + (#BestellungenOhneGutschriften.fMwSt / 100))) * -1
	FROM #BestellungenOhneGutschriften 
	WHERE #BestellungenOhneGutschriften.kRechnung = @kRechnung;		

	EXEC dbo.spGetAndUpdatePK 'tGutschrift', @kGutschrift OUTPUT;
	EXEC dbo.spGetNextNummer 'Gutschrift', @kFirma, 0, @cGutschriftNr OUTPUT;
	EXEC dbo.spGetAndUpdatePK 'trechnungsadresse', @kRechnungsAdresse OUTPUT;

	--
	--Rechnungsadresse anlegen
	--
	INSERT INTO dbo.trechnungsadresse
	(kRechnungsAdresse, kKunde, cFirma, cAnrede, cTitel, cVorname, cName, cStrasse, cPLZ, cOrt, cLand, cTel, cZusatz, cAdressZusatz, cPostID, cMobil, cMail, cFax, cBundesland, cISO, cKundenNr)
	SELECT @kRechnungsAdresse AS kRechnungsAdresse,
		vRechnungRechnungsadresse.kKunde,
		vRechnungRechnungsadresse.cFirma,
		vRechnungRechnungsadresse.cAnrede,
		vRechnungRechnungsadresse.cTitel,
		vRechnungRechnungsadresse.cVorname,
		vRechnungRechnungsadresse.cName,
		vRechnungRechnungsadresse.cStrasse,
		vRechnungRechnungsadresse.cPLZ,
		vRechnungRechnungsadresse.cOrt,
		vRechnungRechnungsadresse.cLand,
		vRechnungRechnungsadresse.cTel,
		vRechnungRechnungsadresse.cZusatz,
		vRechnungRechnungsadresse.cAdressZusatz,
		vRechnungRechnungsadresse.cPostID,
		vRechnungRechnungsadresse.cMobil,
		vRechnungRechnungsadresse.cMail,
		vRechnungRechnungsadresse.cFax,
		vRechnungRechnungsadresse.cBundesland,
		vRechnungRechnungsadresse.cISO,
		tRechnung.cKundennr
	FROM Rechnung.tRechnung
	JOIN Rechnung.vRechnungRechnungsadresse ON vRechnungRechnungsadresse.kRechnung = tRechnung.kRechnung
	WHERE tRechnung.kRechnung = @kRechnung;

	--
	-- Rechnungskorrektur anlegen
	--
	INSERT INTO dbo.tgutschrift(kGutschrift, kRechnung, kKunde, cGutschriftNr, fPreis, fMwSt, dErstellt, cWaehrung, fFaktor, kFirma, kSprache, kBenutzer, kRechnungsAdresse, 
		kPlattform, cVersandlandWaehrung, fVersandlandWaehrungFaktor, cText)
	SELECT @kGutschrift, trechnung.kRechnung, trechnung.kKunde, @cGutschriftNr, 0, 0, @dErstellt, tRechnung.cWaehrung, tRechnung.fWaehrungsfaktor, tRechnung.kFirmaHistory, tRechnung.kSprache, @kBenutzer, 
		@kRechnungsAdresse, tRechnung.kPlattform, tRechnung.cVersandlandWaehrung, tRechnung.fVersandlandWaehrungsfaktor,
		'Rechnungskorrektur erstellt aufgrund von fehlender Promotion'
	FROM Rechnung.tRechnung	
	WHERE trechnung.kRechnung = @kRechnung;

	--
	-- Positionen anlegen
	--	
	DECLARE @kGutschriftpos INT;
	EXEC Gutschrift.spGutschriftposAnlegen @kArtikel = 0,                        
	                                       @kGutschrift = @kGutschrift,          
	                                       @fVKPreis = @fVKPreisGutschrift,                
	                                       @fMwSt = @fMwSt,                      
	                                       @nAnzahl = 1,                         
	                                       @fRabatt = 0,                         
	                                       @cString = 'Promotion',                  
	                                       @fVKNetto = @fVKNettoGutschrift,                   
	                                       @cArtNr = '',                            
	                                       @nLager = 0,                             
	                                       @kBestellpos = 0,                        
	                                       @kGutschriftStueckliste = 0,
										   @kRechnungPosition = 0,                  
	                                       @nEckdatenberechnen = 0,              
	                                       @nAuftragsmengeReduzieren = 0,           
	                                       @nLiefermengeReduzieren = 0,              
	                                       @kGutschriftpos = @kGutschriftpos OUTPUT; 

	

	DECLARE @kZahlung INT;
	EXEC dbo.spGetAndUpdatePK 'tZahlung', @kZahlung OUTPUT;

	INSERT INTO #Zahlungen (kZahlung, cName, dDatum, fBetrag, kBestellung, kBenutzer, nAnzahlung, cHinweis, kZahlungsart,
						  nKeinExport, cSKRManuell, cExternalTransactionId, kZahlungsabgleichUmsatz, nZuweisungstyp, nZahlungstyp,
						  cZuweisungsinfo, nZuweisungswertung, kGutschrift, kEingangsrechnung, kRechnung)
	SELECT
		@kZahlung AS kZahlung,
		'Amazon' AS cName,
		@dErstellt,
		SUM(#BestellungenOhneGutschriften.fPromotion),
		MAX(#BestellungenOhneGutschriften.kBestellung),
		@kBenutzer,
		0 AS nAnzahlung,
		'Promotion-Autokorrektur' AS cHinweis,
		0 AS kZahlungsart,
		0 AS nKeinExport,
		'' AS cSKRManuell,
		'' AS cExternalTransactionId,
		0 AS kZahlungsabgleichUmsatz,
		0 AS nZuweisungstyp,
		0 AS nZahlungstyp,
		'' AS cZuweisungsinfo,
		0 AS nZuweisungswertung,
		@kGutschrift AS kGutschrift,
		0 AS kEingangsrechnung,
		@kRechnung AS kRechnung
	FROM #BestellungenOhneGutschriften
	WHERE #BestellungenOhneGutschriften.kRechnung = @kRechnung;	

	FETCH NEXT FROM cRechnung INTO @kRechnung;
END;

CLOSE cRechnung;
DEALLOCATE cRechnung;

INSERT INTO dbo.tZahlung(kZahlung, cName, dDatum, fBetrag, kBestellung, kBenutzer, nAnzahlung, cHinweis, kZahlungsart,
						  nKeinExport, cSKRManuell, cExternalTransactionId, kZahlungsabgleichUmsatz, nZuweisungstyp, nZahlungstyp,
						  cZuweisungsinfo, nZuweisungswertung, kRechnung, kEingangsrechnung, kGutschrift)
SELECT #Zahlungen.kZahlung,
       #Zahlungen.cName,
       #Zahlungen.dDatum,
       #Zahlungen.fBetrag,
       #Zahlungen.kBestellung,
       #Zahlungen.kBenutzer,
       #Zahlungen.nAnzahlung,
       #Zahlungen.cHinweis,
       #Zahlungen.kZahlungsart,
       #Zahlungen.nKeinExport,
       #Zahlungen.cSKRManuell,
       #Zahlungen.cExternalTransactionId,
       #Zahlungen.kZahlungsabgleichUmsatz,
       #Zahlungen.nZuweisungstyp,
       #Zahlungen.nZahlungstyp,
       #Zahlungen.cZuweisungsinfo,
       #Zahlungen.nZuweisungswertung,
       #Zahlungen.kRechnung,
	   #Zahlungen.kEingangsrechnung, 
       #Zahlungen.kGutschrift 
FROM #Zahlungen;

UPDATE dbo.pf_amazon_bestellung
SET pf_amazon_bestellung.fItemPromotionDiscount = pf_amazon_bestellung.fItemPromotionDiscount + Promotions.fFixupItemPromotionDiscount,
	pf_amazon_bestellung.fShipPromotionDiscount = pf_amazon_bestellung.fShipPromotionDiscount + Promotions.fFixupShipPromotionDiscount
FROM dbo.pf_amazon_bestellung
JOIN 
(
	SELECT
		pf_amazon_bestellung.kAmazonBestellung,
		AmazonPromotions.fFixupItemPromotionDiscount,
		AmazonPromotions.fFixupShipPromotionDiscount,
		ROW_NUMBER() OVER (PARTITION BY pf_amazon_bestellung.cOriginalOrderId ORDER BY pf_amazon_bestellung.kAmazonBestellung ASC) AS RowNum
	FROM 
	(
		SELECT 
			dbo.AmazonPromotion_Fix.kBestellung,
			dbo.AmazonPromotion_Fix.fFixupItemPromotionDiscount,
			dbo.AmazonPromotion_Fix.fFixupShipPromotionDiscount
		FROM dbo.AmazonPromotion_Fix
		WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
			AND fSettlementItemPromotionDiscount IS NOT NULL
			AND ISNULL(nBestellungStorno, 0) = 0
			AND kRechnung IS NOT NULL
			AND kGutschrift IS NULL
			AND kBestellung IS NOT NULL
			AND ISNULL(nIstVcs, 0) = 0
	) AS AmazonPromotions
	JOIN Verkauf.tAuftragPosition ON tAuftragPosition.kAuftrag = AmazonPromotions.kBestellung
	JOIN dbo.pf_amazon_bestellungpos ON pf_amazon_bestellungpos.kAmazonBestellungPos = tAuftragPosition.kAmazonBestellungPos
	JOIN dbo.pf_amazon_bestellung ON pf_amazon_bestellung.kAmazonBestellung = pf_amazon_bestellungpos.kAmazonBestellung
) AS Promotions ON Promotions.kAmazonBestellung = pf_amazon_bestellung.kAmazonBestellung
	AND Promotions.RowNum = 1;

COMMIT TRANSACTION;";
					// Per invoice, keys come from spGetAndUpdatePK and the number from
					// spGetNextNummer; the billing address is copied into a new trechnungsadresse
					// row. The credit-note header is inserted with fPreis and fMwSt 0 and one
					// position is added through spGutschriftposAnlegen. A payment of the negative
					// sum, linked to invoice and credit note and booked to the first tbenutzer row
					// found, is queued in #Zahlungen and inserted after the loop.
					sqlCommand.CommandTimeout = 0;
					sqlCommand.ExecuteNonQuery();
				}

				// Runs after the commit and reads the unchanged staging rows.
				ExportRechnungOhneGutschrift(sqlConnection, mandant, path, "Rechnung_vorhanden_ohne_Gutschrift_Korrigiert");
			}
			else
			{
				ExportRechnungOhneGutschrift(sqlConnection, mandant, path, "Rechnung_vorhanden_ohne_Gutschrift_Betroffen");
			}
		}

		/// <summary>
		/// Lists the invoiced mismatches without credit note and with nIstVcs 0 or NULL under the
		/// file name chosen by the caller.
		/// </summary>
		private static void ExportRechnungOhneGutschrift(SqlConnection sqlConnection, Mandant mandant, String path, string name)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr, kRechnung, cRechnungsNr,
	'Betroffen' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
      AND kGutschrift IS NULL
	  AND kBestellung IS NOT NULL
	  AND ISNULL(AmazonPromotion_Fix.nIstVcs, 0) = 0
ORDER BY dErstellt, cOrderId;";
				using (SqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (!reader.HasRows)
					{
						return;
					}

					using (FileStream fileWriter = GetFile(path, name, mandant.Database))
					{
						Byte[] data = Encoding.Default.GetBytes("cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;kRechnung;cRechnungsNr;cErklaerung" + Environment.NewLine);
						fileWriter.Write(data, 0, data.Length);

						while (reader.Read())
						{
							var text = string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10}", reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4), reader.GetValue(5), reader.GetValue(6), reader.GetValue(7), reader.GetValue(8), reader.GetValue(9), Environment.NewLine);
							Byte[] bytes = Encoding.Default.GetBytes(text);
							fileWriter.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
		}

		/// <summary>
		/// Lists mismatches whose invoice already has a credit note, for manual checking; no data
		/// is changed.
		/// </summary>
		private static void BetroffenAberGutschriftVorhanden(SqlConnection sqlConnection, Mandant mandant, String path)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				// nIstVcs is not filtered here, so any invoice with a credit note lands in this
				// report whatever its nIstVcs value.
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

SELECT cOrderId, kUser, dErstellt, fFixupItemPromotionDiscount, fFixupShipPromotionDiscount, kBestellung, cBestellNr, kRechnung, cRechnungsNr, kGutschrift,
       'Betroffen, aber Gutschrift vorhanden => manuelle Prüfung' AS cErklaerung
FROM dbo.AmazonPromotion_Fix
WHERE (fFixupItemPromotionDiscount < 0 OR fFixupShipPromotionDiscount < 0)
      AND fSettlementItemPromotionDiscount IS NOT NULL
      AND ISNULL(nBestellungStorno, 0) = 0
      AND kRechnung IS NOT NULL
	  AND kBestellung IS NOT NULL
      AND kGutschrift IS NOT NULL
ORDER BY dErstellt, cOrderId;";
				using (SqlDataReader reader = sqlCommand.ExecuteReader())
				{
					if (!reader.HasRows)
					{
						return;
					}

					using (FileStream fileWriter = GetFile(path, "Gutschrift_vorhanden_manuell_pruefen", mandant.Database))
					{
						Byte[] data = Encoding.Default.GetBytes("cOrderId;kUser;dErstellt;fFixupItemPromotionDiscount;fFixupShipPromotionDiscount;kBestellung;cBestellNr;kRechnung;cRechnungsNr;kGutschrift;cErklaerung" + Environment.NewLine);
						fileWriter.Write(data, 0, data.Length);

						while (reader.Read())
						{
							var text = string.Format("{0};{1};{2};{3};{4};{5};{6};{7};{8};{9};{10};{11}", reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4), reader.GetValue(5), reader.GetValue(6), reader.GetValue(7), reader.GetValue(8), reader.GetValue(9), reader.GetValue(10), Environment.NewLine);
							Byte[] bytes = Encoding.Default.GetBytes(text);
							fileWriter.Write(bytes, 0, bytes.Length);
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes the staging table once all steps for the client have run; the IF keeps the batch
		/// from failing when the table is already gone.
		/// </summary>
		private static void DropFixTable(SqlConnection sqlConnection, Mandant mandant)
		{
			using (var sqlCommand = sqlConnection.CreateCommand())
			{
				sqlCommand.CommandText = "USE [" + EscapeIdentifier(mandant.Database) + @"];

IF(OBJECT_ID('dbo.AmazonPromotion_Fix')) IS NOT NULL
BEGIN
	DROP TABLE dbo.AmazonPromotion_Fix;
END";
				sqlCommand.CommandTimeout = 0;
				sqlCommand.ExecuteNonQuery();
			}
		}
	}
}
