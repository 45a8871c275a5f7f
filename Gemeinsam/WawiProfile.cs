using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraveNex
{
    /// <summary>
    /// Ein Wawi-Profil: Name, SQL-Server und Datenbanknutzer.
    /// Die Profile stehen in WawiProfile.txt neben dem Programm, eines je Zeile: Name;Server;User
    /// </summary>
    class WawiProfile
    {
        public string Name;
        public string Server;
        public string User;

        public static IEnumerable<WawiProfile> ReadAll()
        {
            var datei = Path.Combine(AppContext.BaseDirectory, "WawiProfile.txt");
            return File.ReadAllLines(datei)
                .Where(zeile => !string.IsNullOrWhiteSpace(zeile))
                .Select(zeile => zeile.Split(';'))
                .Select(teile => new WawiProfile { Name = teile[0].Trim(), Server = teile[1].Trim(), User = teile[2].Trim() })
                .ToList();
        }
    }
}
