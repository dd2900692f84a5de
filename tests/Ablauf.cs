using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives App as a user does: starts it on a data folder in a temporary directory, calls the
/// handlers its buttons call and answers each modal dialog from a timer.
/// </summary>
static class Ablauf {
    public static readonly string Heim = Path.Combine(Path.GetTempPath(), "schluessel-test-" + Guid.NewGuid().ToString("N"));
    const BindingFlags Alle = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    static Ablauf() {
        foreach (var v in new[] { "HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME" }) Environment.SetEnvironmentVariable(v, Path.Combine(Heim, v));
    }
    public static string Profil(string datei) { return Path.Combine(Path.GetDirectoryName((string)typeof(App).GetField("config", Alle).GetValue(null)), datei); }
    public static string NeuerOrdner() { string o = Path.Combine(Heim, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(o); return o; }

    /// <summary>
    /// Starts App as Main does, with a stored user name and a stored data folder (an empty database
    /// is created there when it has none).
    /// </summary>
    public static App Starten(string ordner = null) {
        ordner = ordner ?? NeuerOrdner();
        if (!File.Exists(new Speicher(ordner).Datei)) new Speicher(ordner).Anlegen();
        Directory.CreateDirectory(Path.GetDirectoryName(Profil("x")));
        File.WriteAllText(Profil("Benutzer.txt"), "Prüferin"); File.WriteAllText(Profil("Ordner.txt"), ordner);
        var app = (App)Activator.CreateInstance(typeof(App), true);
        app.Show(); Warten(() => Lesen<Bestand>(app, "daten") != null);
        return app;
    }
    public static void Warten(Func<bool> bis, int ms = 10000) {
        var ende = DateTime.Now.AddMilliseconds(ms);
        while (!bis()) { Application.DoEvents(); System.Threading.Thread.Sleep(10); if (DateTime.Now > ende) throw new TimeoutException(); }
    }
    public static T Lesen<T>(object o, string feld) { return (T)o.GetType().GetField(feld, Alle).GetValue(o); }
    public static object Rufen(object o, string methode, params object[] werte) { return o.GetType().GetMethod(methode, Alle).Invoke(o, werte); }

    /// <summary>
    /// Runs the handler while a timer applies one step to each dialog that opens, in order. Each
    /// step is posted, so a step that opens another dialog does not block the timer.
    /// </summary>
    public static void Antworten(Action handler, params Action<Form>[] schritte) {
        var offen = new Queue<Action<Form>>(schritte); var erledigt = new HashSet<Form>(); Exception fehler = null; var ende = DateTime.Now.AddSeconds(40);
        using (var timer = new Timer { Interval = 60 }) {
            timer.Tick += (o, e) => {
                // A dialog left open would block the test run, so after the deadline every one closes, a
                // question with yes.
                if (DateTime.Now > ende) { fehler = fehler ?? new TimeoutException(); foreach (Form x in Application.OpenForms.Cast<Form>().Where(x => !(x is App)).ToList()) x.DialogResult = DialogResult.Yes; return; }
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => !(x is App) && x.Visible && !erledigt.Contains(x));
                if (f == null || offen.Count == 0) return;
                erledigt.Add(f); var schritt = offen.Dequeue();
                f.BeginInvoke(new Action(() => { try { schritt(f); } catch (Exception x) { fehler = fehler ?? x; ende = DateTime.Now; } }));
            };
            timer.Start(); handler(); timer.Stop();
        }
        if (fehler != null) throw new Exception("Schritt fehlgeschlagen", fehler);
        Assert.True(offen.Count == 0, offen.Count + " Dialoge sind nicht erschienen");
    }
    public static IEnumerable<Control> Alles(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (Control n in Alles(k)) yield return n; } }
    public static Button Knopf(Control c, string text) { return Alles(c).OfType<Button>().First(b => b.Text.StartsWith(text)); }
    public static void Klicken(Control c, string text) { Knopf(c, text).PerformClick(); }
    /// <summary>
    /// The text box that follows the caption, as Dialog.Feld and DatumFeld place them.
    /// </summary>
    public static TextBox Feld(Control c, string beschriftung) { return Alles(c).SkipWhile(x => !(x is Label && x.Text.StartsWith(beschriftung))).OfType<TextBox>().First(); }
    /// <summary>
    /// Answers a file dialog: the path goes into the file name box, then Open or Save.
    /// </summary>
    public static void Datei(Form f, string pfad) { Alles(f).OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First().Text = pfad; Alles(f).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick(); }
    public static string Texte(Control c) { return string.Join("\n", Alles(c).Select(x => x.Text)); }

    /// <summary>
    /// A data folder with cabinet «Flur»: back wall with 4 hooks in 2 columns, door 1 with 2 hooks
    /// of 2 places; key A1 on the back wall hook 1, key B2 on door 1 hook 1, out to Müller for ten days.
    /// </summary>
    public static string Beispiel() {
        string ordner = NeuerOrdner(); var db = new Speicher(ordner);
        db.Anlegen(); db.Aendern(1, b => {
            var k = new Kasten { Name = "Flur" }; b.Kaesten.Add(k);
            k.Flaechen.Add(new Flaeche { Haken = 4, Spalten = 2 }); k.Flaechen.Add(new Flaeche { Haken = 2, Spalten = 1, Standard = 2 });
            k.Schluessel.Add(new Schluessel { Nummer = "A1", Adresse = "Hauptstrasse 1", Beschreibung = "Keller", Wand = 0, Platz = 1 });
            var s = new Schluessel { Nummer = "B2", Adresse = "Bahnhofweg 2", Wand = 1, Platz = 1 }; k.Schluessel.Add(s);
            s.Buchen(k, "Müller", Ausgabe.Tag(DateTime.Today.AddDays(-10)), "");
        });
        return ordner;
    }
    public static Bestand Stand(App app) { return Lesen<Speicher>(app, "db").Laden(); }
}
