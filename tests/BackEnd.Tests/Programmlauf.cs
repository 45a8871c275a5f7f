/*
 * Runs one built program and collects what it produced. It feeds the given keystrokes, captures
 * the whole screen output, then reads every report file written for the client Standard and keys
 * it by report kind. The fresh HOME is deleted at the end, so no report reaches a later run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DraveNex.Tests
{
    /// <summary>
    /// Startet eines der beiden Programme in einem Terminal (script), tippt die Tasten ein
    /// und liefert die Bildschirmausgabe. HOME ist ein eigener Ordner des Tests mit Desktop.
    /// </summary>
    public class Programmlauf
    {
        public const string MireRel = "src/MireRel/bin/{0}/net10.0/MireRel.dll";
        public const string QuasaTix = "src/QuasaTix/bin/{0}/net10.0/QuasaTix.dll";

        public static readonly string Wurzel = FindeWurzel();

        private readonly Dictionary<string, string[]> berichte = new Dictionary<string, string[]>();

        public string Ausgabe { get; private set; }

        /// <summary>Die Namen der Berichte des Mandanten Standard, ohne Datenbank und Zeitpunkt.</summary>
        public string[] Berichte => berichte.Keys.OrderBy(n => n).ToArray();

        /// <summary>Die Datenzeilen eines Berichts, ohne Kopfzeile.</summary>
        public string[] Bericht(string name)
        {
            // Skip(1) drops the header line; a kind with no report throws KeyNotFoundException.
            return berichte[name].Skip(1).ToArray();
        }

        /// <param name="fruehererBericht">Name eines Berichts, der von einem früheren Lauf schon im Ordner des Mandanten liegt.</param>
        public Programmlauf(string programm, string tasten, string fruehererBericht = null)
        {
            var home = Path.Combine(Path.GetTempPath(), "backend-test-" + Guid.NewGuid().ToString("N"));
            var ordner = Path.Combine(home, "Desktop", "Amazon Promotion", "Standard");
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            if (fruehererBericht != null)
            {
                Directory.CreateDirectory(ordner);
                File.WriteAllText(Path.Combine(ordner, fruehererBericht), "cOrderId" + Environment.NewLine);
            }
            // The folder above the test's output folder names the build configuration, for example
            // Debug for .../bin/Debug/net10.0, which fills {0} in MireRel or QuasaTix.
            var konfiguration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var dll = Path.Combine(Wurzel, string.Format(programm, konfiguration));

            // script -q -e -c runs the command in a pseudo-terminal and returns the child's exit
            // code. /dev/null discards the typescript file, so the output arrives only through
            // stdout.
            var start = new ProcessStartInfo("script", $"-qec \"dotnet '{dll}'\" /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.Environment["HOME"] = home;
            // Invariant globalization makes number and date formatting independent of the
            // machine's culture.
            start.Environment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1";

            using (var prozess = Process.Start(start))
            {
                // Reading starts before the keys are written, so a program that prints a lot
                // cannot block on a full pipe.
                var lesen = prozess.StandardOutput.ReadToEndAsync();
                prozess.StandardInput.Write(tasten);
                prozess.StandardInput.Flush();
                // Waits at most 180000 ms. A hung program is killed together with its child
                // processes, and what it printed so far is still returned.
                if (!prozess.WaitForExit(180000))
                {
                    prozess.Kill(true);
                }
                prozess.StandardInput.Close();
                Ausgabe = lesen.Result;
            }

            // The folder exists only if the program wrote a report or one was planted; otherwise
            // Berichte stays empty.
            foreach (var datei in Directory.Exists(ordner) ? Directory.GetFiles(ordner) : new string[0])
            {
                // Keeps the part of the file name before the database name, so reports that differ
                // only in date and time map to the same kind.
                berichte[Path.GetFileName(datei).Split("_eazybusiness_")[0]] = File.ReadAllLines(datei);
            }
            Directory.Delete(home, true);
        }

        private static string FindeWurzel()
        {
            var ordner = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs parent folders from the test output to the folder holding BackEnd.slnx, which
            // the program paths are relative to.
            while (!File.Exists(Path.Combine(ordner.FullName, "BackEnd.slnx")))
            {
                ordner = ordner.Parent;
            }
            return ordner.FullName;
        }
    }
}
