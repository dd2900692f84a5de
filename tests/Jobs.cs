/*
 * Drives the main window through its jobs the way a user would. Each test starts an App on a
 * folder, triggers buttons, plan clicks or private methods, and answers the dialogs that open with
 * handlers given in the order the dialogs appear. Results are checked on both sides: live controls
 * are read from private fields by name, and the stored Bestand is read through Stand, so the
 * screen and the saved file must agree. Private methods are called by name through Rufen, so their
 * exceptions arrive wrapped in TargetInvocationException. Several tests first seed a state by
 * passing a change action to the window's Speichern.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Ablauf;

/// <summary>
/// One test for each job of the main window, driven through App as a user drives it.
/// </summary>
public class Jobs {
    /// <summary>
    /// A first start asks for a name and a folder, and both must survive a restart of the window.
    /// </summary>
    [Fact] public void StartFragtNameUndOrdnerUndOeffnetGespeichertenOrdner() {
        // Deleting both profile files makes the App treat this as a first start. The static name
        // is reset to the Windows user so the «Später» answer can be checked against it.
        File.Delete(Profil("Benutzer.txt")); File.Delete(Profil("Ordner.txt")); Benutzer.Name = Environment.UserName;
        // Activator with nonPublic true reaches a constructor that plain new could not call from
        // here.
        var app = (App)Activator.CreateInstance(typeof(App), true); string ordner = NeuerOrdner();
        // «Später» keeps the Windows name; the folder dialog is then cancelled.
        Antworten(() => { app.Show(); Warten(() => Lesen<Label>(app, "titel").Text != ""); },
            f => Klicken(f, "Später"), f => Klicken(f, "Cancel"));
        // The name is unchanged and the title asks for a folder again, because the folder dialog
        // was cancelled and no data is open.
        Assert.Equal(Environment.UserName, Benutzer.Name); Assert.Equal("Datenordner wählen", Lesen<Label>(app, "titel").Text);
        // Verbinden with true treats a folder without data as a new database and asks first.
        // Answering Yes creates the file, so the title moves on to the first-cabinet step.
        Antworten(() => Rufen(app, "Verbinden", ordner, true), f => f.DialogResult = DialogResult.Yes);
        Assert.Equal("Ersten Kasten anlegen", Lesen<Label>(app, "titel").Text);
        // The name is typed with spaces on both sides; the button text asserted next shows it
        // trimmed.
        Antworten(() => Rufen(app, "Profil", false), f => { Feld(f, "Benutzername").Text = " Berta "; Klicken(f, "Speichern"); });
        Assert.Equal("Benutzer ändern\nBerta", Lesen<Button>(app, "profilKnopf").Text); app.Close();
        // Clearing the static name proves that the second window reads the name back from the
        // profile rather than finding it still in memory.
        Benutzer.Name = "";
        // Loading on Show does not finish at once, so the test polls until the data field is set.
        var wieder = (App)Activator.CreateInstance(typeof(App), true); wieder.Show(); Warten(() => Lesen<Bestand>(wieder, "daten") != null);
        // Datei is the full path of Bestand.xml. Removing the separator and the file name must
        // give back the folder that was chosen before the restart.
        Assert.Equal("Berta", Benutzer.Name); Assert.Equal(ordner, Lesen<Speicher>(wieder, "db").Datei.Replace(Path.DirectorySeparatorChar + "Bestand.xml", "")); wieder.Close();
    }

    /// <summary>
    /// An existing folder opens directly, while an empty folder only becomes a new database after
    /// confirmation.
    /// </summary>
    [Fact] public void DatenordnerWaehlenOeffnetOderLegtAn() {
        var app = Starten(); string vorhanden = Beispiel(), leer = NeuerOrdner();
        Rufen(app, "Verbinden", vorhanden, true);
        Assert.Equal("Flur", Lesen<Label>(app, "titel").Text);
        // Declining the new database keeps the open folder.
        Antworten(() => Rufen(app, "Verbinden", leer, true), f => f.DialogResult = DialogResult.No);
        Assert.False(File.Exists(Path.Combine(leer, "Bestand.xml"))); Assert.Equal("Flur", Lesen<Label>(app, "titel").Text);
        // A stored folder whose file has gone is an error, not a new database.
        Assert.IsType<FileNotFoundException>(Assert.Throws<System.Reflection.TargetInvocationException>(() => Rufen(app, "Verbinden", leer, false)).InnerException);
        // The refused call must not create the file as a side effect.
        Assert.False(File.Exists(Path.Combine(leer, "Bestand.xml"))); app.Close();
    }

    [Fact] public void KastenAnlegenUndEinrichtenBehaeltGrenzenUndSchluessel() {
        var app = Starten(Beispiel());
        Antworten(() => Rufen(app, "KastenBearbeiten", true), f => {
            // The NumericUpDown controls are addressed only by their position in the form. The
            // values set below come back in the assertions as surfaces with 6, 10 and 0 hooks and
            // a capacity of 2 on hook 1.
            Feld(f, "Kastenname").Text = "Keller"; var z = Alles(f).OfType<NumericUpDown>().ToList();
            z[0].Value = 2; z[1].Value = 6; z[2].Value = 3; z[3].Value = 2; z[7].Value = 0; Klicken(f, "Speichern"); });
        // The new cabinet is appended after the example's one, so it sits at index 1, and it
        // becomes the shown cabinet.
        Kasten neu = Stand(app).Kaesten[1];
        Assert.Equal("Keller", neu.Name); Assert.Equal(new[] { 6, 10, 0 }, neu.Flaechen.Select(x => x.Haken)); Assert.Equal(2, neu.Flaechen[0].Limit(1));
        Assert.Equal("Keller", Lesen<Label>(app, "titel").Text);
        // Selecting index 0 switches back to the first cabinet before it is edited.
        Lesen<ListBox>(app, "liste").SelectedIndex = 0;
        // Limits are seeded on hooks 2 and 4. Cutting the first surface down to 3 hooks must keep
        // the limit on hook 2 and drop the one on hook 4, which no longer exists.
        Rufen(app, "Speichern", (Action<Bestand>)(b => { b.Kaesten[0].Flaechen[0].SetLimit(2, 3); b.Kaesten[0].Flaechen[0].SetLimit(4, 3); }));
        Antworten(() => Rufen(app, "KastenBearbeiten", false), f => { Alles(f).OfType<NumericUpDown>().ElementAt(1).Value = 3; Klicken(f, "Speichern"); });
        Kasten flur = Stand(app).Kaesten[0];
        Assert.Equal(3, flur.Flaechen[0].Haken); Assert.Equal(3, flur.Flaechen[0].Limit(2)); Assert.DoesNotContain(flur.Flaechen[0].Limits, l => l.Platz == 4);
        // Both keys survive the smaller surface, so the key count stays at 2.
        Assert.Equal(2, flur.Schluessel.Count); app.Close();
    }

    [Fact] public void KastenansichtZeigtKennzahlenUndZoomt() {
        var app = Starten(Beispiel()); var schrank = Lesen<Schrank>(app, "schrank");
        Assert.Contains("1 im Kasten\n↗ 1 ausgegeben\n6 freie Plätze", Texte(Lesen<FlowLayoutPanel>(app, "statistik")));
        // After loading, Faktor is the fitting factor. Each «−» click lowers it by 0.2 and each
        // «+» raises it by 0.2: two minus and one plus leave it at passend − 0.2.
        float passend = schrank.Faktor; Klicken(app, "−"); Klicken(app, "−");
        Assert.Equal(passend - .4f, schrank.Faktor, 3); Klicken(app, "+"); Assert.Equal(passend - .2f, schrank.Faktor, 3);
        // Einpassen returns exactly to the fitting factor. The comparisons use 3 decimal places to
        // absorb float rounding.
        Klicken(app, "Einpassen"); Assert.Equal(passend, schrank.Faktor, 3); app.Close();
    }

    /// <summary>
    /// Clicks the centre of the i-th clickable area of the plan: key boxes come before their hook.
    /// </summary>
    static void PlanKlick(App app, int i) {
        // ziele is the Schrank's private list of rectangles paired with actions; the index picks
        // one rectangle.
        var schrank = Lesen<Schrank>(app, "schrank"); var r = Lesen<System.Collections.Generic.List<Tuple<System.Drawing.Rectangle, Action>>>(schrank, "ziele")[i].Item1;
        // OnMouseClick is invoked directly with the rectangle's centre, using integer halves, so
        // the plan's own hit test finds that same target.
        Rufen(schrank, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
    }

    [Fact] public void HakenDialogSpeichertKapazitaet() {
        var app = Starten(Beispiel());
        // Area 2 is hook 2 of the back wall, after key A1 and hook 1.
        Antworten(() => PlanKlick(app, 2), f => { Assert.Contains("Haken 02", Texte(f)); Alles(f).OfType<NumericUpDown>().First().Value = 3; Klicken(f, "Kapazität speichern"); },
            f => { Assert.Contains("0 von 3 Plätzen", Texte(f)); Alles(f).OfType<CheckBox>().First().Checked = true; Klicken(f, "Kapazität speichern"); },
            f => Klicken(f, "Schliessen"));
        // The limit list is empty, so the second save removed the per-hook limit that the first
        // save had set.
        Assert.Empty(Stand(app).Kaesten[0].Flaechen[0].Limits); app.Close();
    }

    [Fact] public void SchluesselAnlegenAendernEntfernen() {
        var app = Starten(Beispiel());
        // Adding a key from hook 2's dialog places the new key on wall 0, place 2. The answers
        // are: open the form, fill it and save, then close the hook dialog.
        Antworten(() => PlanKlick(app, 2), f => Klicken(f, "+   Schlüssel hinzufügen"),
            f => { Feld(f, "Schlüsselnummer").Text = "C3"; Feld(f, "Adresse").Text = "Seeweg 3"; Klicken(f, "Daten speichern"); }, f => Klicken(f, "Schliessen"));
        // The new key comes third, after the example's two keys.
        Schluessel c3 = Stand(app).Kaesten[0].Schluessel[2];
        Assert.Equal(new object[] { "C3", "Seeweg 3", 0, 2 }, new object[] { c3.Nummer, c3.Adresse, c3.Wand, c3.Platz });
        // Hook 2 over-full (A1 and C3, limit 1): C3 keeps its own place when edited.
        Rufen(app, "Speichern", (Action<Bestand>)(b => { b.Kaesten[0].Schluessel[0].Platz = 2; b.Kaesten[0].Flaechen[0].SetLimit(2, 1); }));
        // SchluesselDialog takes the cabinet, the key, the wall and the hook. Both arguments are
        // read from the window's current data, so they are the objects the dialog edits.
        Antworten(() => Rufen(app, "SchluesselDialog", Lesen<Bestand>(app, "daten").Kaesten[0], Lesen<Bestand>(app, "daten").Kaesten[0].Schluessel[2], 0, 2),
            f => { Feld(f, "Schlüsselnummer").Text = "C4"; Klicken(f, "Daten speichern"); });
        // The rename is written to the key's Historie, and the place stays at 2 although the hook
        // is over its limit.
        Assert.Contains("Neue Schlüsselnummer C4", Stand(app).Kaesten[0].Schluessel[2].Historie.Last()); Assert.Equal(2, Stand(app).Kaesten[0].Schluessel[2].Platz);
        // A hook beyond the surface's hook count stays C4's place as well.
        Rufen(app, "Speichern", (Action<Bestand>)(b => b.Kaesten[0].Schluessel[2].Platz = 99));
        Antworten(() => Rufen(app, "SchluesselDialog", Lesen<Bestand>(app, "daten").Kaesten[0], Lesen<Bestand>(app, "daten").Kaesten[0].Schluessel[2], 0, 99),
            f => { Feld(f, "Adresse").Text = "Seeweg 4"; Klicken(f, "Daten speichern"); });
        Assert.Equal(new object[] { "Seeweg 4", 99 }, new object[] { Stand(app).Kaesten[0].Schluessel[2].Adresse, Stand(app).Kaesten[0].Schluessel[2].Platz });
        // Removing asks for confirmation. After Yes, the key leaves the list and its history moves
        // to the cabinet's Archiv, under a title naming its last number.
        Antworten(() => Rufen(app, "SchluesselDialog", Lesen<Bestand>(app, "daten").Kaesten[0], Lesen<Bestand>(app, "daten").Kaesten[0].Schluessel[2], 0, 2),
            f => Klicken(f, "Entfernen"), f => f.DialogResult = DialogResult.Yes);
        Kasten k = Stand(app).Kaesten[0];
        Assert.Equal(2, k.Schluessel.Count); Assert.Contains("Neue Schlüsselnummer C4", k.Archiv.Single().Eintraege[0]); Assert.StartsWith("Schlüssel C4", k.Archiv[0].Titel); app.Close();
    }

    [Fact] public void AusgebenKorrigierenUndZuruecknehmen() {
        var app = Starten(Beispiel());
        // Area 0 is key A1's box, because key boxes come before their hook. The planned return is
        // set 3 days ahead, in the format Ausgabe.Tag produces.
        Antworten(() => PlanKlick(app, 0), f => { Feld(f, "Ausgabe an").Text = "Schmid"; Feld(f, "Geplante Rückgabe").Text = Ausgabe.Tag(DateTime.Today.AddDays(3)); Klicken(f, "Ausgabe buchen"); });
        Schluessel a1 = Stand(app).Kaesten[0].Schluessel[0];
        // The history line must end with exactly the Seit and Bis texts that are stored on the
        // key.
        Assert.Equal("Schmid", a1.Person); Assert.Equal(Ausgabe.Tag(DateTime.Today), a1.Kalendertag()); Assert.EndsWith("Prüferin   Ausgabe an Schmid seit " + a1.Seit + ", Rückgabe bis " + a1.Bis, a1.Historie.Last());
        // Loan list: «Bearbeiten» corrects the open loan, «Rückgabe» books the return.
        Rufen(app, "Ansicht", true); var grid = Alles(app).OfType<DataGridView>().Single();
        // Korrektur changes the open loan in place. An empty return date clears Bis.
        Antworten(() => Rufen(app, "Korrektur", app, Lesen<Bestand>(app, "daten").Kaesten[0], Lesen<Bestand>(app, "daten").Kaesten[0].Schluessel[0]),
            f => { Feld(f, "Empfänger").Text = "Schmidt"; Feld(f, "Geplante Rückgabe").Text = ""; Klicken(f, "Speichern"); });
        Assert.Equal(new[] { "Schmidt", "" }, new[] { Stand(app).Kaesten[0].Schluessel[0].Person, Stand(app).Kaesten[0].Schluessel[0].Bis });
        // DirektBuchen on a lent key offers the return. After the return, ZurueckVon holds the
        // corrected name, not the original one.
        Antworten(() => Rufen(app, "DirektBuchen", Lesen<Bestand>(app, "daten").Kaesten[0], Lesen<Bestand>(app, "daten").Kaesten[0].Schluessel[0]), f => Klicken(f, "Rückgabe buchen"));
        a1 = Stand(app).Kaesten[0].Schluessel[0];
        Assert.False(a1.Unterwegs()); Assert.Equal("Schmidt", a1.ZurueckVon); Assert.Contains("Rückgabe von Schmidt", Stand(app).Kaesten[0].Verlauf.Last()); app.Close();
    }

    [Fact] public void SucheUeberAlleKaesten() {
        var app = Starten(Beispiel());
        // Setting Text starts the search. The search word is in lower case while the stored name
        // is not, so the match must ignore case.
        Lesen<TextBox>(app, "suche").Text = "müller";
        Assert.Equal("1 Treffer", Lesen<Label>(app, "zahlen").Text); Assert.StartsWith("Flur   ·   Tür 1 / 1   ·   B2", Alles(Lesen<Panel>(app, "plan")).OfType<Button>().Single().Text);
        // The cabinet's name matches both of its keys.
        Lesen<TextBox>(app, "suche").Text = "Flur"; Assert.Equal("2 Treffer", Lesen<Label>(app, "zahlen").Text); app.Close();
    }

    [Fact] public void AusleihlisteMitWarnfarbenUndGrenzen() {
        var app = Starten(Beispiel()); Rufen(app, "Ansicht", true);
        // Row 0 is the example's only loan, at 10 days, which the example's limits colour yellow.
        var zeile = Alles(app).OfType<DataGridView>().Single().Rows[0];
        Assert.Equal(new object[] { "B2", "Müller", 10 }, new[] { zeile.Cells["Nummer"].Value, zeile.Cells["Person"].Value, zeile.Cells["Tage"].Value });
        Assert.Equal(Warnfarben.Hintergrund(Warnung.Gelb), zeile.Cells["Nummer"].Style.BackColor);
        // Raising yellow to 11 and red to 12 puts a 10-day loan below both limits, so the row
        // turns back to normal.
        Antworten(() => Klicken(app, "Warnfarben einstellen"), f => { var z = Alles(f).OfType<NumericUpDown>().ToList(); z[0].Value = 11; z[1].Value = 12; Klicken(f, "Speichern"); });
        Assert.Equal(new[] { 11, 12 }, new[] { Stand(app).GelbAb, Stand(app).RotAb });
        Assert.Equal(Warnfarben.Hintergrund(Warnung.Normal), Alles(app).OfType<DataGridView>().Single().Rows[0].Cells["Nummer"].Style.BackColor); app.Close();
    }

    [Fact] public void NeuLadenZeigtFremdeAenderungUndVerweigertAltenStand() {
        // Two windows on the same folder each hold their own loaded version.
        string ordner = Beispiel(); var app = Starten(ordner); var andere = Starten(ordner);
        Rufen(andere, "Speichern", (Action<Bestand>)(b => b.Kaesten[0].Name = "Eingang"));
        // Laden with false reloads the file, and the first window then shows the other window's
        // rename.
        Rufen(app, "Laden", false); Assert.Equal("Eingang", Lesen<Label>(app, "titel").Text);
        // This save raises the stored version again, so the other window's copy is now stale.
        Rufen(app, "Speichern", (Action<Bestand>)(b => b.GelbAb = 1));
        // The stale window's save is refused. RotAb keeps the example's value of 14, so nothing of
        // the refused change was stored.
        var fehler = Assert.Throws<System.Reflection.TargetInvocationException>(() => Rufen(andere, "Speichern", (Action<Bestand>)(b => b.RotAb = 50)));
        Assert.Contains("anderen PC", fehler.InnerException.Message); Assert.Equal(14, Stand(app).RotAb);
        // A busy file turns the status line red and keeps the data.
        using (new FileStream(Path.Combine(ordner, "Bestand.xml"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) Rufen(app, "Laden", false);
        Assert.Equal(System.Drawing.Color.DarkRed, Lesen<Label>(app, "status").ForeColor); Assert.Equal("Eingang", Lesen<Label>(app, "titel").Text);
        app.Close(); andere.Close();
    }


    [Fact] public void GruppeMitPlanDokumentenUndSchluesseln() {
        // The plan and the document are kept in a folder outside the data folder, and the same two
        // files are picked in both rounds.
        string ordner = Beispiel(), plan = Path.Combine(NeuerOrdner(), "Plan.pdf"), dok = Path.Combine(Path.GetDirectoryName(plan), "Liste.txt");
        File.WriteAllText(plan, "Plan"); File.WriteAllText(dok, "Liste"); var app = Starten(ordner);
        // The handler fills the group dialog in a fixed order: name, plan picker, document picker,
        // first key ticked, save. The two Datei answers that follow it feed the two file pickers
        // in that order.
        Action<Form> bearbeiten = f => { Feld(f, "Gruppenname").Text = "Nord"; Klicken(f, "Schliessplan auswählen"); Klicken(f, "+  Dokumente hinzufügen"); Alles(f).OfType<CheckedListBox>().Single().SetItemChecked(0, true); Klicken(f, "Speichern"); };
        // The group is created, then reopened by clicking its name and saved again with the same
        // files, which produces the numbered copies asserted below.
        Antworten(() => Rufen(app, "GruppenDialog"), f => Klicken(f, "+  Gruppe anlegen"), bearbeiten, f => Datei(f, plan), f => Datei(f, dok),
            f => Klicken(f, "Nord"), bearbeiten, f => Datei(f, plan), f => Datei(f, dok), f => Klicken(f, "Schliessen"));
        Bestand b = Stand(app); Gruppe g = b.Gruppen.Single(); var db = Lesen<Speicher>(app, "db");
        // The second save copied the same files again: earlier copies stay, the new ones are numbered.
        Assert.Equal("Plan (2).pdf", g.Plan); Assert.True(File.Exists(Path.Combine(db.PlanOrdner(g), "Plan.pdf")));
        // Ticking list item 0 assigned the new group to key A1.
        Assert.Equal(new[] { "Liste (2).txt", "Liste.txt" }, db.Dokumente(g).Select(Path.GetFileName)); Assert.Equal(new[] { g.Id }, b.Kaesten[0].Schluessel[0].Gruppen);
        // The group overview lists the group's keys; «Dokumente» shows its files.
        Rufen(app, "AnsichtGruppe", "");
        var zeile = Alles(app).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single();
        Assert.Equal(new object[] { "A1", "Rückwand", "Im Kasten", "Ausgabe" }, new[] { zeile.Cells["Nummer"].Value, zeile.Cells["Flaeche"].Value, zeile.Cells["Status"].Value, zeile.Cells["Aktion"].Value });
        Antworten(() => Klicken(app, "Dokumente"), f => { Assert.Contains("2 Dokumente\nListe (2).txt\nListe.txt", Texte(f)); Klicken(f, "Schliessen"); });
        // When the search finds no key, the plan panel shows a message instead of rows.
        Lesen<TextBox>(app, "suche").Text = "Bahnhof"; Assert.Contains("Keine passenden Schlüssel", Texte(Lesen<Panel>(app, "plan"))); app.Close();
    }

    [Fact] public void HistorieUndKastenverlaufMitArchiv() {
        var app = Starten(Beispiel()); Kasten k = Lesen<Bestand>(app, "daten").Kaesten[0];
        // The history form opens from within the key dialog. The key dialog is then cancelled, and
        // the next answer handles the history form.
        Antworten(() => Rufen(app, "SchluesselDialog", k, k.Schluessel[1], 1, 1), f => { Klicken(f, "Historie anzeigen"); Klicken(f, "Abbrechen"); },
            f => { Assert.Contains("Prüferin   Ausgabe an Müller", Alles(f).OfType<TextBox>().Single().Text); Klicken(f, "Schliessen"); });
        // Entfernen(0) removes the first key, and its entries go to the cabinet's archive.
        Rufen(app, "Speichern", (Action<Bestand>)(b => b.Kaesten[0].Entfernen(0)));
        Antworten(() => Klicken(app, "Verlauf"), f => {
            var auswahl = Alles(f).OfType<ComboBox>().Single(); var text = Alles(f).OfType<TextBox>().Single();
            // Item 1 of the combo box is the archive of the removed key. Selecting it replaces the
            // text with that key's history.
            Assert.Equal(2, text.Lines.Length); Assert.StartsWith("Archiv · Schlüssel A1 · entfernt", (string)auswahl.Items[1]);
            auswahl.SelectedIndex = 1; Assert.EndsWith("Schlüssel entfernt", text.Text.Trim()); Klicken(f, "Schliessen"); });
        app.Close();
    }
}
