using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// The content of the database file. Version rises with every stored change, on any PC.
/// GelbAb and RotAb are the day limits of the warning colours.
/// </summary>
public class Bestand {
    public int Version;
    public int GelbAb = 7, RotAb = 14;
    public List<Kasten> Kaesten = new List<Kasten>();
    public List<Gruppe> Gruppen = new List<Gruppe>();

    /// <summary>
    /// A passed return date is always red. Otherwise the days since issue decide; a loan without
    /// a known date stays normal.
    /// </summary>
    public Warnung Farbe(Schluessel s, DateTime tag) {
        if (s.Ueberfaellig(tag)) return Warnung.Rot;
        int? tage = Ausgabe.Tage(s.Seit, tag);
        if (tage == null) return Warnung.Normal;
        return tage >= RotAb ? Warnung.Rot : tage >= GelbAb ? Warnung.Gelb : Warnung.Normal;
    }

    /// <summary>
    /// Refuses a Bestand that must not be stored.
    /// </summary>
    public void Pruefen() {
        if (Kaesten.Any(k => k.Name.Trim() == "")) throw new InvalidDataException("Bitte einen Kastennamen angeben.");
        if (Gruppen.Any(g => g.Name.Trim() == "")) throw new InvalidDataException("Bitte einen Gruppennamen angeben.");
        if (Kaesten.Any(k => k.Schluessel.Any(s => s.Nummer.Trim() == ""))) throw new InvalidDataException("Bitte eine Schlüsselnummer angeben.");
        if (GelbAb >= RotAb) throw new InvalidDataException("Gelb muss mindestens einen Tag vor Rot beginnen.");
    }
}

/// <summary>
/// A cabinet. Surface 0 is the back wall, surface i is door i. Verlauf is the cabinet history,
/// Archiv keeps the histories of removed keys.
/// </summary>
public class Kasten {
    public string Name = "";
    public List<Flaeche> Flaechen = new List<Flaeche>();
    public List<Schluessel> Schluessel = new List<Schluessel>();
    public List<string> Verlauf = new List<string>();
    public List<Akte> Archiv = new List<Akte>();

    public static string Titel(int w) { return w == 0 ? "Rückwand" : "Tür " + w; }

    public void Entfernen(int si) {
        Schluessel s = Schluessel[si];
        s.Aenderung(this, "Schlüssel entfernt");
        Archiv.Add(new Akte { Titel = "Schlüssel " + s.Nummer + " · entfernt am " + DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), Eintraege = s.Historie });
        Schluessel.RemoveAt(si);
    }
}

/// <summary>
/// The history of a removed key.
/// </summary>
public class Akte { public string Titel = ""; public List<string> Eintraege = new List<string>(); }

/// <summary>
/// A surface with Haken hooks in Spalten columns. Standard is the capacity of every hook without
/// a limit of its own.
/// </summary>
public class Flaeche {
    public int Haken = 10, Spalten = 5, Standard = 1;
    public List<Grenze> Limits = new List<Grenze>();

    public int Limit(int p) { Grenze g = Limits.FirstOrDefault(l => l.Platz == p); return g == null ? Standard : g.Max; }
    /// <summary>
    /// null drops the hook's own limit.
    /// </summary>
    public void SetLimit(int p, int? max) { Limits.RemoveAll(l => l.Platz == p); if (max != null) Limits.Add(new Grenze { Platz = p, Max = max.Value }); }
}

public class Grenze { public int Platz, Max; }

/// <summary>
/// A key on hook Platz of surface Wand. Person is set while it is out; Seit and Bis are the
/// issue and return dates as dd.MM.yyyy text, "" when empty.
/// </summary>
public class Schluessel {
    public string Nummer = "", Adresse = "", Beschreibung = "", Person = "", Seit = "", Bis = "", ZurueckAm = "", ZurueckVon = "";
    public int Wand, Platz = 1;
    public List<string> Gruppen = new List<string>();
    public List<string> Historie = new List<string>();

    public bool Unterwegs() { return Person != ""; }
    /// <summary>
    /// Overdue from the day after the return date.
    /// </summary>
    public bool Ueberfaellig(DateTime tag) { return Unterwegs() && Bis != "" && Ausgabe.Zeitpunkt(Bis) < tag.Date; }
    public string Kurztext() { string z = Beschreibung.Split('\n')[0].Trim(); return z.Length > 60 ? z.Substring(0, 59) + "…" : z; }
    public string Details() {
        return "Schlüssel " + Nummer + "\n" + Adresse + (Beschreibung == "" ? "" : "\n" + Beschreibung)
            + (Unterwegs() ? "\nAusgegeben an " + Person + " seit " + Seit + (Bis == "" ? "" : ", Rückgabe bis " + Bis) : "\nIm Kasten");
    }
    public string Kalendertag() { DateTime t = Ausgabe.Zeitpunkt(Seit); return t == DateTime.MinValue ? "" : Ausgabe.Tag(t); }

    /// <summary>
    /// Issues the key when it is in the cabinet, else takes it back.
    /// </summary>
    public void Buchen(Kasten k, string person, string datum, string bis) {
        if (Unterwegs()) {
            ZurueckAm = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture); ZurueckVon = Person;
            Aenderung(k, "Rückgabe von " + Person);
            Person = Seit = Bis = "";
            return;
        }
        Ausleihe(person, datum, bis, out string seit, out string frist);
        Person = person.Trim(); Seit = seit; Bis = frist;
        Aenderung(k, "Ausgabe an " + Person + " seit " + Seit + (Bis == "" ? "" : ", Rückgabe bis " + Bis));
    }

    /// <summary>
    /// Corrects an open loan. An empty issue date or the same day keeps the stored issue date.
    /// </summary>
    public void Korrigieren(Kasten k, string person, string datum, string bis) {
        if (!Unterwegs()) throw new InvalidOperationException("Der Schlüssel ist nicht ausgeliehen.");
        bool gleich = string.IsNullOrWhiteSpace(datum) || datum.Trim() == Kalendertag();
        Ausleihe(person, gleich ? Seit : datum, bis, out string seit, out string frist);
        Person = person.Trim(); Seit = gleich ? Seit : seit; Bis = frist;
        Aenderung(k, "Ausleihe korrigiert: an " + Person + " seit " + Seit + (Bis == "" ? ", ohne Frist" : ", Rückgabe bis " + Bis));
    }

    /// <summary>
    /// Checks the fields of a loan. An empty issue date means now, an empty return date no deadline.
    /// </summary>
    static void Ausleihe(string person, string datum, string bis, out string seit, out string frist) {
        if (string.IsNullOrWhiteSpace(person)) throw new ArgumentException("Bitte angeben, wer den Schlüssel erhält.");
        DateTime ab = string.IsNullOrWhiteSpace(datum) ? DateTime.Now : Datum(datum, "Ausgabedatum");
        if (ab.Date > DateTime.Today) throw new ArgumentException("Das Ausgabedatum liegt in der Zukunft.");
        seit = string.IsNullOrWhiteSpace(datum) ? ab.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) : Ausgabe.Tag(ab);
        frist = "";
        if (string.IsNullOrWhiteSpace(bis)) return;
        DateTime ende = Datum(bis, "Rückgabedatum");
        if (ende < ab.Date) throw new ArgumentException("Die geplante Rückgabe liegt vor dem Ausgabedatum.");
        frist = Ausgabe.Tag(ende);
    }

    static DateTime Datum(string text, string feld) {
        DateTime t = Ausgabe.Zeitpunkt(text.Trim());
        if (t == DateTime.MinValue) throw new ArgumentException(feld + " bitte als TT.MM.JJJJ eingeben, zum Beispiel 03.11.2025.");
        return t;
    }

    /// <summary>
    /// Writes a dated line with the user's name to the key's history and the cabinet's Verlauf.
    /// </summary>
    public void Aenderung(Kasten k, string text) {
        string stempel = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + "   " + Benutzer.Name + "   ";
        Historie.Add(stempel + text); k.Verlauf.Add(stempel + "Schlüssel " + Nummer + " · " + text);
    }
}

/// <summary>
/// Id stays the same for the life of the group. Ordner is its folder under the data folder, ""
/// until it has one.
/// </summary>
public class Gruppe {
    public string Id = Guid.NewGuid().ToString("N"), Name = "", Plan = "", Ordner = "";
    /// <summary>
    /// The folder name follows from the id alone, so every copy of the group gets the same one.
    /// </summary>
    public void Ablage() { if (Ordner == "") Ordner = "Gruppe " + Id; }
    public override string ToString() { return Name; }
}

public enum Warnung { Normal, Gelb, Rot }

static class Warnfarben {
    public static Color Hintergrund(Warnung w) { return w == Warnung.Rot ? Color.FromArgb(250, 214, 210) : w == Warnung.Gelb ? Color.FromArgb(252, 238, 188) : Color.FromArgb(220, 233, 246); }
    public static Color Text(Warnung w) { return w == Warnung.Rot ? Color.FromArgb(150, 28, 20) : w == Warnung.Gelb ? Color.FromArgb(112, 78, 0) : Fenster.Blau; }
}

static class Ausgabe {
    static readonly string[] formate = { "dd.MM.yyyy HH:mm", "dd.MM.yyyy" };
    /// <summary>
    /// Calendar days since the issue; the issue day is 0. null when the date is unknown.
    /// </summary>
    public static int? Tage(string seit, DateTime tag) { DateTime t = Zeitpunkt(seit); return t == DateTime.MinValue ? (int?)null : (int)(tag.Date - t.Date).TotalDays; }
    /// <summary>
    /// Parses a stored date text. Anything else gives DateTime.MinValue, below every calendar range.
    /// </summary>
    public static DateTime Zeitpunkt(string text) { return DateTime.TryParseExact(text ?? "", formate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? t : DateTime.MinValue; }
    public static string Tag(DateTime t) { return t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture); }
}
