/*
 * Runs the main window of a key-cabinet manager. A left column holds the cabinet list and admin
 * buttons, and the right side's plan panel shows one of four things: a cabinet drawing, a
 * cross-cabinet search, the list of lent keys or a group table. Zeigen rebuilds every view from
 * scratch out of the snapshot in daten. Every data change goes to the store db together with
 * daten.Version, and Setzen then replaces the snapshot and redraws. Change delegates edit the
 * store's Bestand, so dialogs keep cabinet and key positions (ki, si) rather than object
 * references. A five-second timer reloads quietly and redraws only when the stored version
 * differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;

class App : Fenster {
    /// <summary>
    /// Path of a text file holding the chosen data folder. The user name file and the tablet
    /// pairing file live in the same directory under local application data, so all three belong to
    /// one Windows account on one PC.
    /// </summary>
    static string config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Schluesselkasten", "Ordner.txt");
    static string profil = Path.Combine(Path.GetDirectoryName(config), "Benutzer.txt");
    /// <summary>
    /// Stays null until a data folder is connected; commands that need it either call Ordner first
    /// or are disabled by Zeigen.
    /// </summary>
    Speicher db;
    /// <summary>
    /// Last snapshot read from db. Its Version goes back to the store with every write, and the
    /// timer compares it with the stored one to decide whether to redraw.
    /// </summary>
    Bestand daten;
    /// <summary>
    /// Position of the shown cabinet in daten.Kaesten; -1 means none. Setzen clamps it to the
    /// current cabinet count after each load.
    /// </summary>
    int index = -1;
    ListBox liste = new ListBox { Width = 215, Height = 195, BorderStyle = BorderStyle.None, BackColor = Blau,
        ForeColor = Color.White, Font = new Font("Segoe UI", 13) };
    TextBox suche = new TextBox { Width = 290 };
    Label status = Textfeld("", 900, 34, 10), titel = Textfeld("", 780, 46, 18), zahlen = Textfeld("", 800, 34, 10);
    Panel plan = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
    FlowLayoutPanel menue = Zeile(900, 46), statistik = Zeile(850, 43);
    /// <summary>
    /// baut is true while Setzen refills the list, so the selection handler does not treat that as
    /// a user choice. zoom 0 means fit to width; any other value is a fixed scale. schrank is the
    /// current cabinet drawing and is null in every other view.
    /// </summary>
    bool baut; float zoom; Schrank schrank;
    /// <summary>
    /// ausleihen and gruppenAnsicht pick the view Zeigen renders; Ansicht and AnsichtGruppe set
    /// them so that at most one is true. gruppenId remembers the chosen group across redraws and
    /// reloads.
    /// </summary>
    bool ausleihen, gruppenAnsicht; string gruppenId = "";
    Button gruppenKnopf, profilKnopf;
    Label suchTitel = Textfeld("Alle Kästen durchsuchen", 184, 27, 10);
    /// <summary>
    /// Combo box entry for a fixed place, with W as the surface index and P as the hook number;
    /// ToString supplies the visible text.
    /// </summary>
    class Ort { public int W; public int P; public override string ToString() { return Kasten.Titel(W) + "   ·   Haken " + P; } }
    /// <summary>
    /// Day the current view was built for. Laden redraws when the date has moved on, so day counts,
    /// warning colours and overdue marks follow midnight even without a data change.
    /// </summary>
    DateTime anzeigeTag = DateTime.Today;
    Button ausleihKnopf;
    /// <summary>
    /// Sort column name and direction of the lent-keys grid, kept across redraws and reapplied each
    /// time that grid is built.
    /// </summary>
    string sortierung = "Seit"; ListSortDirection richtung = ListSortDirection.Ascending;

    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new App()); }

    App() {
        Text = "Schlüsselraum 1.0   |   Verwaltung   ·   BRIRERIX Applikationen"; ClientSize = new Size(1320, 860); MinimumSize = new Size(990, 620);
        var links = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 248, Padding = new Padding(12, 18, 8, 0), BackColor = Blau, ForeColor = Color.White, AutoScroll = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false };
        links.Controls.Add(Textfeld("Schlüsselraum", 216, 58, 18));
        // Two-line caption with the live loan count, hence the taller button.
        links.Controls.Add(ausleihKnopf = Knopf("Ausgeliehene Schlüssel", 210, () => Ansicht(true)));
        ausleihKnopf.Height = 58;
        links.Controls.Add(gruppenKnopf = Knopf("Gruppenübersicht", 210, () => AnsichtGruppe("")));
        links.Controls.Add(Textfeld("K Ä S T E N", 210, 42, 9));
        links.Controls.Add(liste);
        links.Controls.Add(Knopf("+  Kasten anlegen", 210, () => KastenBearbeiten(true), true));
        links.Controls.Add(Textfeld("VERWALTUNG", 210, 44, 9));
        links.Controls.Add(Knopf("Gruppen und Schliesspläne", 210, GruppenDialog));
        links.Controls.Add(Knopf("Datenordner wählen", 210, Ordner));
        links.Controls.Add(Knopf("Tablet verbinden", 210, TabletEinrichten));
        links.Controls.Add(Knopf("Neu laden", 210, () => Laden(true)));
        links.Controls.Add(profilKnopf = Knopf("", 210, () => Profil(false)));
        profilKnopf.Height = 54; profilKnopf.AutoEllipsis = true; ProfilAnzeige();
        // Owner drawing lets ListeZeichnen colour the selected cabinet only while the cabinet view
        // is active.
        liste.DrawMode = DrawMode.OwnerDrawFixed; liste.ItemHeight = 42; liste.DrawItem += ListeZeichnen;
        // Resizing the plan rescales the cabinet drawing, which matters in fit-to-width mode.
        plan.SizeChanged += (o, e) => Anpassen();
        var rechts = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 12, 0) };
        var kopf = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 187, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var zeileSuche = Zeile(850, 38);
        zeileSuche.Controls.Add(suchTitel);
        var hintergrundSuche = new Panel { Width = 298, Height = 29, BackColor = Color.White, Padding = new Padding(7, 4, 7, 3), BorderStyle = BorderStyle.FixedSingle };
        suche.BorderStyle = BorderStyle.None; suche.Dock = DockStyle.Fill;
        hintergrundSuche.Controls.Add(suche); zeileSuche.Controls.Add(hintergrundSuche);
        zeileSuche.Controls.Add(Textfeld("Nummer, Adresse, Beschreibung oder Person", 315, 27, 9));
        kopf.Controls.Add(zeileSuche);
        kopf.Controls.Add(titel);
        kopf.Controls.Add(zahlen);
        kopf.Controls.Add(statistik);
        kopf.Controls.Add(menue);
        status.Dock = DockStyle.Bottom;
        rechts.Controls.Add(plan); rechts.Controls.Add(kopf); rechts.Controls.Add(status);
        Controls.Add(rechts); Controls.Add(links);
        // A real selection change picks the cabinet, returns to fit-to-width and leaves the lent
        // or group view. Changes made by Setzen are ignored through baut.
        liste.SelectedIndexChanged += (o, e) => { if (!baut) { index = liste.SelectedIndex; zoom = 0; Ansicht(false); } };
        // Clicking the cabinet that is already selected raises no SelectedIndexChanged, so from
        // the lent or group view this click is what brings the cabinet back.
        liste.Click += (o, e) => { if ((ausleihen || gruppenAnsicht) && liste.SelectedIndex >= 0) Ansicht(false); };
        // Each keystroke in the search box rebuilds the current view with the new filter.
        suche.TextChanged += (o, e) => Zeigen();
        Shown += (o, e) => {
            bool neu = false;
            // Benutzer.Laden reports whether a stored name was found; when it was not, or when
            // reading throws, the welcome dialog asks for one.
            try { neu = Benutzer.Laden(profil); } catch (Exception x) { Fehler(x); }
            if (!neu) Profil(true);
            ProfilAnzeige();
            try {
                // A remembered folder is reopened with neu false, so no creation prompt appears;
                // without one the folder picker opens. Zeigen runs afterwards in every case, so a
                // failed connection still leaves the empty-state hints on screen.
                if (File.Exists(config)) Verbinden(File.ReadAllText(config), false); else Ordner();
            } catch (Exception x) { Fehler(x); }
            Zeigen();
        };
        var timer = new System.Windows.Forms.Timer { Interval = 5000 };
        // Polls only when the main window is enabled, no other form is open and a folder is
        // connected, so a reload never rebuilds the view under an open dialog. Laden(false)
        // reports failures in the status line only.
        timer.Tick += (o, e) => { if (Enabled && Application.OpenForms.Count == 1 && db != null) Laden(false); };
        // The timer is not a child control, so it is disposed explicitly when the window closes.
        timer.Start(); FormClosed += (o, e) => timer.Dispose();
    }

    /// <summary>
    /// The second line shows the current name; this runs again after every save of the profile.
    /// </summary>
    void ProfilAnzeige() { profilKnopf.Text = "Benutzer ändern\n" + Benutzer.Name; }
    void Profil(bool neu) {
        using (Dialog f = new Dialog(neu ? "Willkommen im Schlüsselraum" : "Benutzer ändern", 315)) {
            f.Inhalt.Controls.Add(Textfeld(neu ? "Wie möchtest du heissen?" : "Benutzername", 438, 42, 16));
            f.Info("Dieser Name erscheint bei deinen Buchungen im Verlauf. Er wird auf diesem PC für dein Windows-Konto gespeichert. Du kannst ihn jederzeit links ändern.", 80);
            TextBox name = f.Feld("Benutzername", Benutzer.Name); name.MaxLength = 80;
            // On first start the first button of the bar is relabelled, so closing without a name
            // reads as postponing; only the Speichern action writes a name.
            if (neu) { f.Leiste.Controls[0].Text = "Später"; f.Info("Mit «Später» verwendest du vorerst deinen Windows-Namen.", 39); }
            f.Aktion("Speichern", () => { Benutzer.Speichern(profil, name.Text); ProfilAnzeige(); }, true);
            // Leiste.Controls[1] is the button added by Aktion just above, so Enter saves.
            f.AcceptButton = (IButtonControl)f.Leiste.Controls[1]; f.Shown += (o, e) => { name.Focus(); name.SelectAll(); }; f.ShowDialog(this);
        }
    }

    void Ordner() {
        // A folder picked by hand is connected with neu true, so an empty folder can get a new
        // database after confirmation. Failures are reported, and db stays as it was because
        // Verbinden assigns it last.
        using (var d = new FolderBrowserDialog { Description = "Gemeinsamen Ordner auf dem Netzlaufwerk wählen. Zum Testen ist auch ein lokaler Ordner möglich." }) if (d.ShowDialog(this) == DialogResult.OK) try { Verbinden(d.SelectedPath, true); } catch (Exception x) { Fehler(x); }
    }

    /// <summary>
    /// Opens or creates the database in pfad; declining the creation prompt returns before anything
    /// changes. The folder is written to config only after loading or creating succeeded, so a
    /// folder that fails is not remembered. index is reset to the first cabinet before Setzen
    /// redraws.
    /// </summary>
    void Verbinden(string pfad, bool neu) {
        Speicher speicher = new Speicher(pfad);
        Bestand bestand;
        if (neu && !File.Exists(speicher.Datei)) {
            if (!Ja("Neue leere Datenbank anlegen?\n" + speicher.Datei)) return;
            bestand = speicher.Anlegen();
        }
        else bestand = speicher.Laden();
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, pfad);
        db = speicher; index = 0; Setzen(bestand);
    }

    void Laden(bool manuell) {
        // Redraws when the view was built on an earlier day; this runs before the early return
        // below.
        if (anzeigeTag != DateTime.Today) Zeigen();
        if (db == null) { Ordner(); return; }
        try {
            Bestand aktuell = db.Laden();
            // A manual reload always redraws. A timer reload redraws only for a new stored version
            // and otherwise just refreshes the check time, which leaves grids, scroll position and
            // sorting untouched.
            if (manuell || aktuell.Version != daten.Version) Setzen(aktuell);
            else Status();
        }
        catch (Exception x) {
            // After a failed read the old snapshot stays on screen and the status line warns that
            // it may be stale. Only a manual reload also reports the error through Fehler.
            status.ForeColor = Color.DarkRed;
            status.Text = "Stand möglicherweise veraltet. Zugriff fehlgeschlagen oder Datei belegt. " + x.Message;
            if (manuell) Fehler(x);
        }
    }

    void Status() { status.ForeColor = Gruen; status.Text = "Geprüft um " + DateTime.Now.ToString("HH:mm:ss") + "    ·    " + db.Datei; }

    /// <summary>
    /// Replaces the snapshot and refills the cabinet list with baut set, so assigning SelectedIndex
    /// does not run the user-selection handler.
    /// </summary>
    void Setzen(Bestand b) {
        daten = b; baut = true; liste.Items.Clear();
        foreach (Kasten k in b.Kaesten) liste.Items.Add(k.Name);
        // Clamps the selection to the new list. Index 5 with three cabinets becomes 2. With no
        // cabinets, Min(Max(5, 0), -1) gives -1, and Zeigen then shows the first-cabinet hint.
        index = Math.Min(Math.Max(index, 0), b.Kaesten.Count - 1);
        liste.SelectedIndex = index; baut = false; Status(); Zeigen();
    }

    /// <summary>
    /// Sends one change to the store. db.Aendern receives the version of daten and a delegate that
    /// edits the store's Bestand, and it returns the new state, which Setzen shows. Callers
    /// therefore address cabinets and keys by index inside the delegate.
    /// </summary>
    void Speichern(Action<Bestand> aendern) {
        try {
            Point position = plan.AutoScrollPosition;
            Setzen(db.Aendern(daten.Version, aendern));
            // AutoScrollPosition reads back as negative offsets but is set with positive ones,
            // hence the sign flip to restore the previous scroll.
            plan.AutoScrollPosition = new Point(-position.X, -position.Y);
        } catch {
            // The status line marks the save as unconfirmed, and the exception is rethrown so the
            // calling dialog or handler can show it.
            status.ForeColor = Color.DarkRed;
            status.Text = "Speichern nicht bestätigt. Bitte neu laden und den Stand prüfen.";
            throw;
        }
    }

    /// <summary>
    /// Disposing a child removes it from its parent's collection, so the loop keeps taking the
    /// first entry until none remain.
    /// </summary>
    static void Leeren(Control c) { while (c.Controls.Count > 0) c.Controls[0].Dispose(); }

    /// <summary>
    /// Clearing a non-empty search box raises TextChanged, which calls Zeigen, so either branch
    /// redraws exactly once.
    /// </summary>
    void Ansicht(bool offen) { gruppenAnsicht = false; ausleihen = offen; liste.Invalidate(); if (suche.Text.Length > 0) suche.Clear(); else Zeigen(); }

    /// <summary>
    /// Rebuilds the whole right side. Header, menu and statistics are reset first, then the view is
    /// chosen in this order: group table, lent keys, empty hint, search hits, cabinet drawing.
    /// Layout stays suspended until the end so the many added controls are laid out once.
    /// </summary>
    void Zeigen() {
        anzeigeTag = DateTime.Today;
        plan.SuspendLayout();
        try {
        schrank = null; Leeren(plan); Leeren(menue); Leeren(statistik); statistik.Visible = false;
        zahlen.Visible = true; plan.AutoScrollPosition = Point.Empty;
        // Counts lent keys over all cabinets for the button caption; the same figure goes to
        // AusleihListe as the overall total.
        int aktiveAusleihen = daten == null ? 0 : daten.Kaesten.Sum(k => k.Schluessel.Count(s => s.Unterwegs()));
        // Both view buttons are disabled without a folder and turn gold while their view is
        // active.
        ausleihKnopf.Text = "Ausgeliehene Schlüssel\n(" + aktiveAusleihen + ")"; ausleihKnopf.Enabled = db != null; ausleihKnopf.BackColor = ausleihen ? Gold : Color.White; gruppenKnopf.Enabled = db != null; gruppenKnopf.BackColor = gruppenAnsicht ? Gold : Color.White;
        suchTitel.Text = gruppenAnsicht ? "Gruppe durchsuchen" : "Alle Kästen durchsuchen";
        if (gruppenAnsicht && daten != null) { GruppenListe(); return; }
        if (ausleihen && daten != null) { AusleihListe(aktiveAusleihen); return; }
        if (index < 0) {
            titel.Text = db == null ? "Datenordner wählen" : "Ersten Kasten anlegen";
            zahlen.Text = "Verwende dazu die Schaltfläche links.";
            return;
        }
        string begriff = suche.Text.Trim();
        int y = 0;
        if (begriff != "") {
            titel.Text = "Suche in allen Kästen";
            int anzahl = 0;
            foreach (Kasten k in daten.Kaesten) foreach (Schluessel s in k.Schluessel)
            {
                // Matches against one joined string of number, address, short text, person, group
                // names and cabinet name, ignoring case for the current culture. A term can
                // therefore also match across the space between two fields.
                string ziel = s.Nummer + " " + s.Adresse + " " + s.Kurztext() + " " + s.Person + " " + Gruppennamen(s) + " " + k.Name;
                if (ziel.IndexOf(begriff, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                Button r = Knopf(k.Name + "   ·   " + Kasten.Titel(s.Wand) + " / " + s.Platz + "   ·   " + s.Nummer + "   ·   " + s.Adresse + "   ·   "
                    + (s.Unterwegs() ? s.Person : "Im Kasten") + (s.Kurztext() == "" ? "" : "   ·   " + s.Kurztext()), 650,
                    () => SchluesselDialog(k, s, s.Wand, s.Platz));
                // Hits are stacked as buttons 44 pixels apart, in the order cabinets and keys are
                // stored; each opens the key dialog at the key's own place.
                r.AutoEllipsis = true; r.Location = new Point(0, y); plan.Controls.Add(r); y += 44; anzahl++;
            }
            zahlen.Text = anzahl + " Treffer";
            menue.Controls.Add(Knopf("Suche beenden", 155, suche.Clear));
            return;
        }
        Kasten kasten = daten.Kaesten[index];
        titel.Text = kasten.Name;
        int ausgegeben = kasten.Schluessel.Count(s => s.Unterwegs());
        // Capacity is summed hook by hook. A surface with three hooks whose limits are 2, 4 and 2
        // offers 8 places; with 7 keys on it, frei is 1. frei can drop below zero, because a key
        // may stay on a hook beyond its limit.
        int plaetze = kasten.Flaechen.Sum(f => Enumerable.Range(1, f.Haken).Sum(p => f.Limit(p)));
        int frei = plaetze - kasten.Schluessel.Count;
        zahlen.Visible = false; statistik.Visible = true;
        // The report is built only when a button is clicked, from the cabinet and day captured
        // here.
        BerichtKnopfe(statistik, this, () => Bericht.Kastenliste(daten, kasten, anzeigeTag), true);
        Kennzahl((kasten.Schluessel.Count - ausgegeben) + " im Kasten", Color.FromArgb(207, 239, 229), Gruen, 132);
        Kennzahl("↗ " + ausgegeben + " ausgegeben", Warnfarben.Hintergrund(Warnung.Normal), Blau, 132);
        Kennzahl(frei + " freie Plätze", Color.FromArgb(222, 231, 238), Blau, 132);
        menue.Controls.Add(Knopf("Kasten einrichten", 155, () => KastenBearbeiten(false), true));
        menue.Controls.Add(Knopf("Verlauf", 90, () => Verlauf(kasten)));
        menue.Controls.Add(Knopf("−", 44, () => Zoom(-0.2f))); menue.Controls.Add(Knopf("+", 44, () => Zoom(0.2f)));
        menue.Controls.Add(Knopf("Einpassen", 100, () => { zoom = 0; Anpassen(); }));
        menue.Controls.Add(Textfeld("Nummer zum Buchen anklicken\nPro Haken: zugewiesen / maximal", 245, 36, 9));
        // The drawing calls HakenDialog when a hook is clicked and DirektBuchen when a key is
        // clicked; Anpassen then scales and centres it.
        schrank = new Schrank(kasten, HakenDialog, s => DirektBuchen(kasten, s), daten, anzeigeTag); plan.Controls.Add(schrank); Anpassen();
        } finally { plan.ResumeLayout(); }
    }

    /// <summary>
    /// Both thresholds are saved into the shared Bestand rather than locally, and both are written
    /// in one change.
    /// </summary>
    void Grenzen() {
        using (var f = new Dialog("Warnfarben für Ausleihen", 355)) {
            f.Info("Die Grenzen gelten für alle Kästen und alle PCs in dieser Datenbank. Der Ausgabetag zählt als Tag 0.", 58);
            f.Info("Gelb ab wie vielen Tagen?", 30); NumericUpDown gelb = Zahl(daten.GelbAb, 0, 99998); f.Inhalt.Controls.Add(gelb);
            f.Info("Rot ab wie vielen Tagen?", 30); NumericUpDown rot = Zahl(daten.RotAb, 1, 99999); f.Inhalt.Controls.Add(rot);
            f.Info("Eine überschrittene Rückgabefrist ist immer rot. Ohne Frist gelten nur die Tagesgrenzen.", 54);
            f.Aktion("Speichern", () => Speichern(b => { b.GelbAb = (int)gelb.Value; b.RotAb = (int)rot.Value; }), true);
            f.ShowDialog(this);
        }
    }

    /// <summary>
    /// Shared read-only grid for the group and lent-key views. Wrapped cells with row autosizing
    /// let long addresses grow a row beyond the 45 pixel minimum.
    /// </summary>
    DataGridView Tabelle() {
        var tabelle = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Hell, BorderStyle = BorderStyle.None, GridColor = Color.FromArgb(218, 228, 234), CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 42 };
        tabelle.ColumnHeadersDefaultCellStyle.BackColor = Blau; tabelle.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; tabelle.ColumnHeadersDefaultCellStyle.SelectionBackColor = Blau;
        tabelle.DefaultCellStyle.SelectionBackColor = Color.FromArgb(205, 235, 230); tabelle.DefaultCellStyle.SelectionForeColor = Blau;
        tabelle.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        tabelle.RowTemplate.Height = 45; tabelle.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        tabelle.RowTemplate.MinimumHeight = 45; tabelle.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCellsExceptHeaders;
        tabelle.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 250, 251);
        return tabelle;
    }
    /// <summary>
    /// An empty id keeps the group shown last, so the left button returns to it.
    /// </summary>
    void AnsichtGruppe(string id) { if (id != "") gruppenId = id; gruppenAnsicht = true; ausleihen = false; liste.Invalidate(); if (suche.Text.Length > 0) suche.Clear(); else Zeigen(); }
    void GruppenListe() {
        titel.Text = "Gruppenübersicht";
        List<Gruppe> gruppen = daten.Gruppen.OrderBy(x => x.Name).ToList();
        if (gruppen.Count == 0) { zahlen.Text = "Noch keine Gruppen vorhanden. Lege eine Gruppe an und wähle die zugehörigen Schlüssel aus."; menue.Controls.Add(Knopf("+  Gruppe anlegen", 180, () => GruppeBearbeiten(null), true)); return; }
        // Falls back to the first group by name when the remembered id is empty or no longer
        // exists, and stores the choice so later redraws keep it.
        Gruppe auswahl = gruppen.FirstOrDefault(x => x.Id == gruppenId) ?? gruppen[0]; gruppenId = auswahl.Id;
        titel.Text = "Gruppenübersicht   ·   " + auswahl.Name;
        ContextMenuStrip gruppenMenue = new ContextMenuStrip();
        foreach (Gruppe g in gruppen) {
            // Doubling ampersands keeps them visible instead of turning the next letter into a
            // menu mnemonic.
            var eintrag = new ToolStripMenuItem(g.Name.Replace("&", "&&")) { Checked = g.Id == auswahl.Id };
            // Switching groups rebuilds the menu row, which disposes the button and with it this
            // menu. The switch is therefore posted to run after the click has been processed.
            eintrag.Click += (x, y) => BeginInvoke(new Action(() => AnsichtGruppe(g.Id)));
            gruppenMenue.Items.Add(eintrag);
        }
        Button gruppenAuswahl = null;
        // The variable is declared first so the click lambda can use the button itself to place
        // the drop-down under it.
        gruppenAuswahl = Knopf("Gruppe wechseln  ▼", 185, () => gruppenMenue.Show(gruppenAuswahl, new Point(0, gruppenAuswahl.Height)), true);
        // The context menu is not a child of the button, so it is disposed together with the
        // button when the menu row is cleared.
        gruppenAuswahl.Disposed += (x, y) => gruppenMenue.Dispose();
        menue.Controls.Add(gruppenAuswahl);
        menue.Controls.Add(Knopf("Gruppe bearbeiten", 158, () => GruppeBearbeiten(auswahl)));
        if (auswahl.Plan != "") menue.Controls.Add(Knopf("Schliessplan öffnen", 166, () => PlanOeffnen(auswahl)));
        menue.Controls.Add(Knopf("Dokumente", 115, () => Dokumente(auswahl)));
        string q = suche.Text.Trim();
        if (q != "") menue.Controls.Add(Knopf("Filter löschen", 118, suche.Clear));
        var grid = Tabelle();
        string[] spalten = { "Nummer", "Kasten", "Flaeche", "Haken", "Status", "Person", "Adresse" };
        string[] ueberschriften = { "Nummer", "Kasten", "Tür / Rückwand", "Haken", "Status", "Ausgegeben an", "Adresse" };
        int[] breiten = { 80, 132, 126, 66, 130, 142, 155 };
        for (int i = 0; i < spalten.Length; i++) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = spalten[i], HeaderText = ueberschriften[i], MinimumWidth = breiten[i], FillWeight = breiten[i], SortMode = DataGridViewColumnSortMode.Automatic });
        // Integer hooks sort numerically, so hook 10 follows hook 9.
        grid.Columns["Haken"].ValueType = typeof(int);
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Aktion", HeaderText = "", MinimumWidth = 99, FillWeight = 99, FlatStyle = FlatStyle.Flat });
        int gesamt = 0, aus = 0, faellig = 0;
        foreach (Kasten k in daten.Kaesten)
            foreach (Schluessel s in k.Schluessel.Where(x => x.Gruppen.Contains(auswahl.Id)).OrderBy(x => x.Wand).ThenBy(x => x.Platz).ThenBy(x => x.Nummer))
            {
                bool unterwegs = s.Unterwegs();
                bool ueberfaellig = s.Ueberfaellig(anzeigeTag);
                // The counters take every key of the group before the text filter, so the figures
                // describe the whole group while the grid shows only the matches.
                gesamt++; if (unterwegs) aus++; if (ueberfaellig) faellig++;
                string flaeche = Kasten.Titel(s.Wand); string status = unterwegs ? (ueberfaellig ? "Ausgeliehen · überfällig" : "Ausgeliehen") : "Im Kasten";
                // With an empty filter IndexOf returns 0, so every key passes.
                if (string.Join(" ", new[] { k.Name, flaeche, "Haken " + s.Platz, s.Nummer, s.Adresse, s.Kurztext(), s.Person, status }).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                int zeile = grid.Rows.Add(s.Nummer, k.Name, flaeche, s.Platz, status, unterwegs ? s.Person : "–", s.Adresse, unterwegs ? "Rückgabe" : "Ausgabe");
                // The (cabinet, key) pair travels with the row, so clicks and reports read it from
                // the row in the current sort order.
                grid.Rows[zeile].Tag = Tuple.Create(k, s);
                Warnung w = daten.Farbe(s, anzeigeTag);
                DataGridViewCellStyle style = grid.Rows[zeile].Cells["Status"].Style;
                // Equal selection colours keep the warning colour visible while a row is selected.
                style.BackColor = style.SelectionBackColor = unterwegs ? Warnfarben.Hintergrund(w) : Color.FromArgb(207, 239, 229);
                style.ForeColor = style.SelectionForeColor = unterwegs ? Warnfarben.Text(w) : Gruen;
                grid.Rows[zeile].Cells["Status"].ToolTipText = grid.Rows[zeile].Cells["Nummer"].ToolTipText = s.Details();
                DataGridViewCellStyle aktion = grid.Rows[zeile].Cells["Aktion"].Style;
                aktion.BackColor = aktion.SelectionBackColor = Gruen; aktion.ForeColor = aktion.SelectionForeColor = Color.White;
            }
        zahlen.Visible = false; statistik.Visible = true;
        // The PDF target is resolved on click: the group is read fresh from the store, Ablage is
        // called on it, and PlanOrdner gives the folder. Tabellenzeilen is also read on click, so
        // the report follows the grid's sort order at that moment.
        BerichtKnopfe(statistik, this, () => Bericht.Gruppenliste(daten, auswahl, Tabellenzeilen(grid), q, anzeigeTag), false, () => { Gruppe live = db.Laden().Gruppen.Single(x => x.Id == auswahl.Id); live.Ablage(); return db.PlanOrdner(live); });
        Kennzahl(gesamt + " Schlüssel", Color.White, Blau, 99); Kennzahl((gesamt - aus) + " im Kasten", Color.FromArgb(207, 239, 229), Gruen, 96);
        Kennzahl(aus + " ausgeliehen", Warnfarben.Hintergrund(Warnung.Normal), Blau, 115); Kennzahl(faellig + " überfällig", faellig > 0 ? Warnfarben.Hintergrund(Warnung.Rot) : Color.White, Blau, 99);
        if (q != "") titel.Text += "   ·   " + grid.Rows.Count + " Treffer";
        // With no rows the grid is disposed and never added; Tabellenzeilen then yields nothing.
        if (grid.Rows.Count == 0) { grid.Dispose(); plan.Controls.Add(Textfeld(gesamt == 0 ? "Dieser Gruppe sind noch keine Schlüssel zugeordnet." : "Keine passenden Schlüssel in dieser Gruppe.", 610, 42, 10)); return; }
        grid.CellContentClick += (o, e) => {
            if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["Aktion"].Index) return;
            var ziel = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex].Tag;
            // Booking redraws the view and disposes this grid, so it runs after the click event
            // has finished. It is skipped if a redraw has already replaced the grid.
            BeginInvoke(new Action(() => { if (!grid.IsDisposed) DirektBuchen(ziel.Item1, ziel.Item2); }));
        };
        plan.Controls.Add(grid); grid.ClearSelection();
    }
    /// <summary>
    /// Yields the row tags in display order; a disposed grid yields an empty sequence instead of
    /// touching its rows.
    /// </summary>
    static IEnumerable<Tuple<Kasten, Schluessel>> Tabellenzeilen(DataGridView grid) { return grid.IsDisposed ? Enumerable.Empty<Tuple<Kasten, Schluessel>>() : grid.Rows.Cast<DataGridViewRow>().Select(r => (Tuple<Kasten, Schluessel>)r.Tag); }
    void BerichtKnopfe(FlowLayoutPanel leiste, Form owner, Func<Bericht> erstellen, bool liste = false, Func<string> ordner = null) {
        // When a folder function is given, a null result such as a cancelled group choice skips
        // the export; without one, the export gets a null target. The report is built anew on each
        // click, and errors are shown instead of thrown.
        leiste.Controls.Add(Knopf(liste ? "Liste als PDF" : "PDF speichern", 135, () => { try { string ziel = ordner == null ? null : ordner(); if (ordner == null || ziel != null) erstellen().Export(owner, ziel); } catch (Exception x) { Fehler(x); } }, true));
        leiste.Controls.Add(Knopf(liste ? "Liste drucken" : "Drucken", liste ? 120 : 100, () => { try { erstellen().Drucken(owner); } catch (Exception x) { Fehler(x); } }));
    }

    void AusleihListe(int gesamt) {
        titel.Text = "Ausgeliehene Schlüssel";
        // Sets the day again here, since day counts and overdue marks depend on it.
        anzeigeTag = DateTime.Today;
        string q = suche.Text.Trim();
        menue.Controls.Add(Knopf("Zur Kastenansicht", 164, () => Ansicht(false)));
        if (q != "") menue.Controls.Add(Knopf("Filter löschen", 125, suche.Clear));
        menue.Controls.Add(Knopf("Warnfarben einstellen", 186, Grenzen, true));
        menue.Controls.Add(Textfeld("Gelb ab Tag " + daten.GelbAb + "    ·    Rot ab Tag " + daten.RotAb, 240, 36, 9));
        var grid = Tabelle();
        string[] spalten = { "Nummer", "Person", "Seit", "Tage", "Bis", "Kasten", "Platz", "Adresse" };
        string[] ueberschriften = { "Nummer", "Empfänger", "Ausgeliehen seit", "Tage", "Rückgabe bis", "Kasten", "Haken", "Adresse" };
        int[] breiten = { 72, 100, 139, 58, 115, 114, 103, 110 };
        for (int i = 0; i < spalten.Length; i++) grid.Columns.Add(new DataGridViewTextBoxColumn { Name = spalten[i], HeaderText = ueberschriften[i], MinimumWidth = breiten[i], FillWeight = breiten[i], SortMode = DataGridViewColumnSortMode.Automatic });
        // Integer values sort numerically; a null value shows a dash.
        DataGridViewColumn tage = grid.Columns["Tage"]; tage.ValueType = typeof(int); tage.DefaultCellStyle.NullValue = "–";
        tage.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        tage.ToolTipText = "Kalendertage seit der Ausgabe. Heute = 0, gestern = 1.";
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Bearbeiten", HeaderText = "", Text = "Bearbeiten", UseColumnTextForButtonValue = true, MinimumWidth = 98, FillWeight = 98, FlatStyle = FlatStyle.Flat });
        grid.Columns.Add(new DataGridViewButtonColumn { Name = "Aktion", HeaderText = "", Text = "Rückgabe", UseColumnTextForButtonValue = true, MinimumWidth = 100, FillWeight = 100, FlatStyle = FlatStyle.Flat });
        grid.Columns["Aktion"].DefaultCellStyle.BackColor = Gruen; grid.Columns["Aktion"].DefaultCellStyle.ForeColor = Color.White; grid.Columns["Aktion"].DefaultCellStyle.SelectionBackColor = Gruen; grid.Columns["Aktion"].DefaultCellStyle.SelectionForeColor = Color.White;
        foreach (Kasten k in daten.Kaesten) foreach (Schluessel s in k.Schluessel.Where(x => x.Unterwegs()))
        {
            string ort = Kasten.Titel(s.Wand) + " / " + s.Platz;
            // The filter also covers the dates, the place text and group names; with an empty
            // filter no key is skipped.
            if (q != "" && (k.Name + " " + s.Nummer + " " + s.Person + " " + s.Seit + " " + s.Adresse + " " + s.Kurztext() + " " + ort + " " + s.Bis + " " + Gruppennamen(s)).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
            // A blank issue date shows as unknown. A due date past the display day gets a trailing
            // exclamation mark, the mark the summary line refers to.
            int zeile = grid.Rows.Add(s.Nummer, s.Person, string.IsNullOrWhiteSpace(s.Seit) ? "Unbekannt" : s.Seit, Ausgabe.Tage(s.Seit, anzeigeTag), s.Bis == "" ? "–" : s.Bis + (s.Ueberfaellig(anzeigeTag) ? "  !" : ""), k.Name, ort, s.Adresse);
            grid.Rows[zeile].Tag = Tuple.Create(k, s);
            Warnung w = daten.Farbe(s, anzeigeTag);
            if (s.Ueberfaellig(anzeigeTag)) grid.Rows[zeile].Cells["Bis"].ToolTipText = "Rückgabetermin überschritten";
            // All text cells of the row take the colours of the key's warning level; button cells
            // keep their own style.
            foreach (DataGridViewCell z in grid.Rows[zeile].Cells) {
                if (z is DataGridViewButtonCell) continue;
                z.Style.SelectionBackColor = z.Style.BackColor = Warnfarben.Hintergrund(w);
                z.Style.SelectionForeColor = z.Style.ForeColor = Warnfarben.Text(w);
            }
            grid.Rows[zeile].Cells["Aktion"].Style.BackColor = Gruen;
            grid.Rows[zeile].Cells["Adresse"].ToolTipText = s.Details();
        }
        int anzahl = grid.Rows.Count;
        // With 12 loans and a filter matching 3, the line reads "3 von 12 Ausleihen"; without a
        // filter it reads "12". The overdue figure counts all cabinets regardless of the filter.
        // With zero loans a single sentence replaces it all.
        zahlen.Text = gesamt == 0 ? "Aktuell ist kein Schlüssel ausgeliehen."
            : (q == "" ? gesamt.ToString() : anzahl + " von " + gesamt) + (gesamt == 1 ? " Ausleihe" : " Ausleihen") + "   ·   Alle Kästen   ·   "
            + daten.Kaesten.Sum(k => k.Schluessel.Count(s => s.Ueberfaellig(anzeigeTag))) + " überfällig insgesamt (!)";
        zahlen.Visible = false; statistik.Visible = true;
        BerichtKnopfe(statistik, this, () => Bericht.Ausleihen(daten, Tabellenzeilen(grid), q, anzeigeTag));
        // zahlen is hidden in this view, so its text is repeated as a label in the statistics row.
        statistik.Controls.Add(Textfeld(zahlen.Text, 438, 36, 9));
        if (anzahl == 0) { grid.Dispose(); if (gesamt > 0) plan.Controls.Add(Textfeld("Keine Ausleihe passt zum Suchbegriff.", 500, 42, 10)); return; }
        // The due column shows text with marks or a dash, so due dates are compared through the
        // key's stored Bis value. Issue dates are compared as points in time rather than as text.
        grid.SortCompare += (o, e) => {
            if (e.Column.Name == "Bis") {
                var a = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex1].Tag;
                var b = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex2].Tag;
                e.SortResult = Ausgabe.Zeitpunkt(a.Item2.Bis).CompareTo(Ausgabe.Zeitpunkt(b.Item2.Bis));
                e.Handled = true;
            } else if (e.Column.Name == "Seit") {
                e.SortResult = Ausgabe.Zeitpunkt((string)e.CellValue1).CompareTo(Ausgabe.Zeitpunkt((string)e.CellValue2));
                e.Handled = true;
            }
        };
        // Remembers the user's sort, so the next rebuild restores it, including timer reloads with
        // new data.
        grid.Sorted += (o, e) => { if (grid.SortedColumn == null) return; sortierung = grid.SortedColumn.Name; richtung = grid.SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending; };
        grid.CellContentClick += (o, e) => {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            bool bearbeiten = grid.Columns.Contains("Bearbeiten") && e.ColumnIndex == grid.Columns["Bearbeiten"].Index;
            if (!bearbeiten && e.ColumnIndex != grid.Columns["Aktion"].Index) return;
            var eintrag = (Tuple<Kasten, Schluessel>)grid.Rows[e.RowIndex].Tag;
            // Editing and booking both redraw and dispose the grid, so they run after the click
            // event, and not at all if the grid is already gone.
            BeginInvoke(new Action(() => { if (grid.IsDisposed) return; if (bearbeiten) Korrektur(this, eintrag.Item1, eintrag.Item2); else DirektBuchen(eintrag.Item1, eintrag.Item2); }));
        };
        // sortierung is either the initial "Seit" or a name read from this grid's own columns, so
        // the lookup finds a column.
        plan.Controls.Add(grid); grid.Sort(grid.Columns[sortierung], richtung); grid.ClearSelection();
    }
    void Kennzahl(string text, Color hintergrund, Color farbe, int breite = 132) {
        var z = Textfeld(text, breite, 31, 10); z.TextAlign = ContentAlignment.MiddleCenter; z.BackColor = hintergrund; z.ForeColor = farbe; statistik.Controls.Add(z);
    }

    void ListeZeichnen(object sender, DrawItemEventArgs e) {
        if (e.Index < 0) return;
        // A selected entry turns green only in the cabinet view; in the other views every entry
        // stays plain, so no cabinet looks active.
        using (SolidBrush hintergrund = new SolidBrush(!ausleihen && !gruppenAnsicht && (e.State & DrawItemState.Selected) != 0 ? Gruen : Blau)) e.Graphics.FillRectangle(hintergrund, e.Bounds);
        Rectangle text = e.Bounds; text.X += 12; text.Width -= 16;
        // NoPrefix shows ampersands in cabinet names literally.
        TextRenderer.DrawText(e.Graphics, liste.Items[e.Index].ToString(), liste.Font, text, Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }

    void Anpassen() {
        if (schrank == null) return;
        // ClientSize already excludes a visible scroll bar; otherwise the bar's width is
        // subtracted. The drawing is thus scaled to the same width whether or not a bar is
        // showing, and Math.Max keeps that width at least 1.
        int breite = Math.Max(1, plan.ClientSize.Width - (plan.VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth));
        schrank.Skalieren(breite, zoom);
        // Centres the drawing horizontally when it is narrower than the panel. The scroll offsets
        // are added because child locations are given relative to the scrolled view.
        schrank.Location = new Point(Math.Max(0, (breite - schrank.Width) / 2) + plan.AutoScrollPosition.X, plan.AutoScrollPosition.Y);
    }

    /// <summary>
    /// Leaving fit mode starts from the factor currently in use, then steps by 0.2 within 0.4 to 2.
    /// From 0.9, plus gives 1.1; from 1.95, plus stops at 2.
    /// </summary>
    void Zoom(float delta) { if (zoom == 0) zoom = schrank.Faktor; zoom = Math.Max(.4f, Math.Min(2f, zoom + delta)); Anpassen(); }

    /// <summary>
    /// Adds a date text box with a calendar button and returns the box so callers can read its
    /// text. The issue date cannot be picked in the future; due dates have no upper limit.
    /// </summary>
    static TextBox DatumFeld(Dialog d, string bisher = null, bool frist = false) {
        d.Info(frist ? "Geplante Rückgabe (optional, leer für keine Frist)" : (bisher == null ? "Ausgabedatum (leer für heute)" : "Ausgabedatum (leer für unverändert)"), 30);
        var zeile = Zeile(440, 45); var feld = new TextBox { Width = 260, Text = bisher ?? "", Margin = new Padding(3, 8, 5, 3) }; zeile.Controls.Add(feld);
        zeile.Controls.Add(Knopf("Kalender öffnen", 164, () => {
            using (var fenster = new Form { Text = frist ? "Geplante Rückgabe wählen" : "Ausgabedatum wählen", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = d.Font }) {
                var kal = new MonthCalendar { MaxSelectionCount = 1, MaxDate = frist ? DateTimePicker.MaximumDateTime : DateTime.Today, Location = new Point(14, 14), FirstDayOfWeek = Day.Monday };
                // Preselects the date already typed when it falls inside the calendar's range,
                // otherwise today.
                DateTime bisherDatum = Ausgabe.Zeitpunkt(feld.Text.Trim()); kal.SetDate(bisherDatum >= kal.MinDate && bisherDatum <= kal.MaxDate ? bisherDatum.Date : DateTime.Today);
                int breite = Math.Max(300, kal.Width + 28); kal.Left = (breite - kal.Width) / 2;
                Button ok = Knopf("Übernehmen", 136, () => fenster.DialogResult = DialogResult.OK, true), abbrechen = Knopf("Abbrechen", 124, () => fenster.DialogResult = DialogResult.Cancel);
                abbrechen.Location = new Point(14, kal.Bottom + 12); ok.Location = new Point(breite - 150, abbrechen.Top);
                fenster.ClientSize = new Size(breite, ok.Bottom + 14); fenster.Controls.AddRange(new Control[] { kal, abbrechen, ok });
                fenster.AcceptButton = ok; fenster.CancelButton = abbrechen;
                // Writes the chosen day as dd.MM.yyyy with the invariant culture, whatever the
                // Windows settings are.
                if (fenster.ShowDialog(d) == DialogResult.OK) feld.Text = kal.SelectionStart.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
        }));
        d.Inhalt.Controls.Add(zeile); return feld;
    }

    /// <summary>
    /// Edits an open loan without closing it. Positions are taken from daten before the dialog
    /// opens, because the change runs on the store's Bestand. Returns true when the dialog ended
    /// with OK, which lets callers close their own dialog.
    /// </summary>
    bool Korrektur(Form owner, Kasten k, Schluessel s) {
        int ki = daten.Kaesten.IndexOf(k), si = k.Schluessel.IndexOf(s);
        using (var f = new Dialog("Ausleihe bearbeiten", 535)) {
            f.Inhalt.Controls.Add(Textfeld("Schlüssel " + s.Nummer, 438, 43, 18));
            f.Info(k.Name + "   ·   " + Kasten.Titel(s.Wand) + "   ·   Haken " + s.Platz, 30); f.Info(s.Adresse, 36);
            TextBox person = f.Feld("Empfänger", s.Person), datum = DatumFeld(f, s.Kalendertag()), bis = DatumFeld(f, s.Bis, true);
            f.Info("Die Ausleihe bleibt offen. Änderungen werden im Verlauf gespeichert.", 52);
            // Nothing is written when person and due date are unchanged and the date is either
            // unchanged or left blank.
            f.Aktion("Speichern", () => { if (bis.Text.Trim() == s.Bis && person.Text.Trim() == s.Person && (datum.Text.Trim() == s.Kalendertag() || string.IsNullOrWhiteSpace(datum.Text))) return; Speichern(b => { Kasten alt = b.Kaesten[ki]; alt.Schluessel[si].Korrigieren(alt, person.Text, datum.Text, bis.Text); }); }, true);
            f.Shown += (o, e) => person.Focus();
            return f.ShowDialog(owner) == DialogResult.OK;
        }
    }

    /// <summary>
    /// Whether this is a return is decided from the key's state when the dialog opens. A return
    /// needs no input; an issue asks for the recipient, the issue date and an optional due date.
    /// </summary>
    void DirektBuchen(Kasten k, Schluessel s) {
        int ki = daten.Kaesten.IndexOf(k), si = k.Schluessel.IndexOf(s); bool rueckgabe = s.Unterwegs();
        using (var d = new Dialog(rueckgabe ? "Schlüssel zurücknehmen" : "Schlüssel ausgeben", rueckgabe ? 520 : 620)) {
            d.Inhalt.Controls.Add(Textfeld("Schlüssel " + s.Nummer, 438, 44, 18));
            d.Info(k.Name + "   ·   " + Kasten.Titel(s.Wand) + "   ·   Haken " + s.Platz, 30); d.Info(s.Adresse, 40);
            if (s.Beschreibung.Length > 0) d.Info(s.Beschreibung, 56);
            TextBox person = null, datum = null, bis = null;
            if (rueckgabe) { if (s.Bis != "") d.Info("Geplante Rückgabe " + s.Bis + (s.Ueberfaellig(DateTime.Today) ? "  ·  Überfällig" : ""), 30); d.Info("Ausgegeben an " + s.Person + (s.Seit.Length > 0 ? "\nSeit " + s.Seit : ""), 58); d.Inhalt.Controls.Add(Knopf("Ausleihe bearbeiten", 220, () => { if (Korrektur(d, k, s)) d.Close(); })); }
            else { person = d.Feld("Ausgabe an", ""); datum = DatumFeld(d); bis = DatumFeld(d, "", true); }
            CheckBox protokoll = ProtokollOption(d, rueckgabe);
            SchluesselLinks(d, s);
            d.Aktion(rueckgabe ? "Rückgabe buchen" : "Ausgabe buchen", () => {
                Point position = plan.AutoScrollPosition;
                try {
                    // The booking goes to the store with the snapshot version; a return passes
                    // empty strings for person and dates.
                    Setzen(db.Buchen(daten.Version, ki, si, rueckgabe, rueckgabe ? "" : person.Text, rueckgabe ? "" : datum.Text, rueckgabe ? "" : bis.Text));
                    plan.AutoScrollPosition = new Point(-position.X, -position.Y);
                }
                catch { status.ForeColor = Color.DarkRed; status.Text = "Buchung nicht bestätigt. Bitte neu laden und prüfen."; throw; }
                // Runs after Setzen, so the protocol is built from the new snapshot that already
                // contains the booking.
                if (protokoll.Checked) Protokoll(d, daten.Kaesten[ki], daten.Kaesten[ki].Schluessel[si]);
            }, true);
            // Enter books only for an issue, where the recipient field has focus; a return puts
            // focus on the booking button instead.
            if (!rueckgabe) d.AcceptButton = (IButtonControl)d.Leiste.Controls[1];
            d.Shown += (o, e) => { if (person != null) person.Focus(); else d.Leiste.Controls[1].Focus(); }; d.ShowDialog(this);
        }
    }

    /// <summary>
    /// Reopens itself after each action. On every pass the cabinet is read from daten by the
    /// position captured on entry, so a saved capacity or an edited key shows up at once. Closing
    /// without an action ends the loop.
    /// </summary>
    void HakenDialog(int w, int p) {
        int ki = index;
        while (true) {
        Kasten k = daten.Kaesten[ki];
        Flaeche f = k.Flaechen[w]; List<Schluessel> dran = k.Schluessel.Where(s => s.Wand == w && s.Platz == p).ToList();
        Schluessel ziel = null; bool bearbeiten = false, erneut = false;
        using (var d = new Dialog(k.Name + "   ·   " + Kasten.Titel(w), 555)) {
            d.Leiste.Controls[0].Text = "Schliessen";
            d.Inhalt.Controls.Add(Textfeld("Haken " + p.ToString("00"), 430, 42, 19));
            d.Info(dran.Count + " von " + f.Limit(p) + " Plätzen zugewiesen     ·     " + dran.Count(s => s.Unterwegs()) + " ausgegeben", 30);
            // Ticked when no individual limit is stored for this hook.
            CheckBox standard = new CheckBox { Text = "Standard dieser Fläche verwenden (" + f.Standard + ")", Width = 438, Height = 30, Checked = !f.Limits.Any(l => l.Platz == p) };
            d.Inhalt.Controls.Add(standard);
            var zahlenzeile = Zeile(440, 46); zahlenzeile.Controls.Add(Textfeld("Max. Schlüssel", 115, 31, 10));
            NumericUpDown max = Zahl(f.Limit(p), 1, 999); zahlenzeile.Controls.Add(max);
            max.ValueChanged += (o, e) => standard.Checked = false;
            // Setting the value back to the standard raises ValueChanged, which unticks the box,
            // so the box is ticked again afterwards.
            standard.CheckedChanged += (o, e) => { if (standard.Checked) { max.Value = f.Standard; standard.Checked = true; } };
            zahlenzeile.Controls.Add(Knopf("Kapazität speichern", 185, () => {
                try {
                    // A ticked box passes null instead of a number for this hook.
                    Speichern(b => { Flaeche g = b.Kaesten[ki].Flaechen[w]; g.SetLimit(p, standard.Checked ? null : (int?)max.Value); });
                    erneut = true; d.Close();
                } catch (Exception x) { Fehler(x); }
            }));
            d.Inhalt.Controls.Add(zahlenzeile);
            d.Info("Schlüssel auswählen, um ihn auszugeben, zurückzunehmen oder zu bearbeiten.", 50);
            var neu = Knopf("+   Schlüssel hinzufügen", 430, () => { ziel = null; bearbeiten = true; d.Close(); }, true);
            // A full hook disables adding and says why.
            neu.Enabled = dran.Count < f.Limit(p); d.Inhalt.Controls.Add(neu);
            if (!neu.Enabled) d.Info("Haken voll. Für weitere Schlüssel zuerst die Kapazität erhöhen.", 44);
            foreach (Schluessel s in dran) {
                var knopf = Knopf(s.Nummer + "    ·    " + s.Adresse + "\n" + (s.Unterwegs() ? "Ausgegeben an " + s.Person : "Im Kasten") + (s.Kurztext() == "" ? "" : "\n" + s.Kurztext()), 430,
                    () => { ziel = s; bearbeiten = true; d.Close(); });
                knopf.Height = 82; knopf.TextAlign = ContentAlignment.MiddleLeft; knopf.Padding = new Padding(10,0,0,0); knopf.AutoEllipsis=true; knopf.BackColor = s.Unterwegs() ? Warnfarben.Hintergrund(daten.Farbe(s, anzeigeTag)) : Color.FromArgb(207,239,229); d.Inhalt.Controls.Add(knopf);
            }
            d.ShowDialog(this);
        }
        // After the key dialog the loop continues and the hook is shown again; only a plain close
        // leaves.
        if (bearbeiten) SchluesselDialog(k, ziel, w, p); else if (!erneut) return;
        }
    }

    string Gruppennamen(Schluessel s) { return string.Join(", ", daten.Gruppen.Where(g => s.Gruppen.Contains(g.Id)).Select(g => g.Name)); }

    /// <summary>
    /// Returns an empty array when cancelled.
    /// </summary>
    static string[] DateienWaehlen(Form owner) {
        using (OpenFileDialog d = new OpenFileDialog { Title = "Gruppendokumente auswählen", Multiselect = true, CheckFileExists = true, RestoreDirectory = true }) return d.ShowDialog(owner) == DialogResult.OK ? d.FileNames : new string[0];
    }
    void OrdnerOeffnen(Gruppe g) { try { Process.Start(new ProcessStartInfo(db.PlanOrdner(g)) { UseShellExecute = true }); } catch (Exception x) { Fehler(x); } }
    void Dokumente(Gruppe gruppe) { DokumenteZeigen(this, gruppe); }
    /// <summary>
    /// Reopens after files were added so the list shows them; each pass looks the group up again by
    /// id in the current snapshot.
    /// </summary>
    void DokumenteZeigen(Form owner, Gruppe gruppe) {
        string id = gruppe.Id;
        while (true) {
            Gruppe g = daten.Gruppen.Single(x => x.Id == id);
            bool erneut = false;
            using (var d = new Dialog("Dokumente · " + g.Name, 525)) {
                d.Leiste.Controls[0].Text = "Schliessen";
                d.Info("Die App kopiert die ausgewählten Dateien in den Unterordner «Dokumente» dieser Gruppe. Gleichnamige Dateien erhalten eine Nummer.", 75);
                d.Inhalt.Controls.Add(Knopf("+  Dokumente hinzufügen", 430, () => {
                    string[] dateien = DateienWaehlen(d);
                    if (dateien.Length == 0) return;
                    // The files are copied inside the change passed to Speichern, addressed to the
                    // group read by id from the store's Bestand.
                    try { Speichern(b => db.DokumenteKopieren(b.Gruppen.Single(x => x.Id == id), dateien)); erneut = true; d.Close(); } catch (Exception x) { Fehler(x); }
                }, true));
                if (g.Ordner != "") d.Leiste.Controls.Add(Knopf("Planordner öffnen", 190, () => OrdnerOeffnen(g)));
                // A failure to list the documents is shown inside the dialog instead of stopping
                // it.
                try { string[] z = db.Dokumente(g); d.Info(z.Length + " Dokumente", 34);
                    foreach (string dokument in z) {
                        var knopf = Knopf(Path.GetFileName(dokument), 430, () => DateiOeffnen(dokument));
                        knopf.AutoEllipsis = true; knopf.TextAlign = ContentAlignment.MiddleLeft; d.Inhalt.Controls.Add(knopf);
                    }
                }
                catch (Exception x) { d.Info(x.Message, 75); }
                d.ShowDialog(owner);
            }
            if (!erneut) return;
        }
    }
    void PlanOeffnen(Gruppe g) { try { DateiOeffnen(db.PlanPfad(g)); } catch (Exception x) { Fehler(x); } }
    /// <summary>
    /// Files with a listed extension open with their associated program; any other file opens its
    /// containing folder instead. A missing file is reported as an error.
    /// </summary>
    void DateiOeffnen(string pfad) {
        try {
            if (!File.Exists(pfad)) throw new IOException("Datei nicht gefunden: " + pfad);
            string endung = Path.GetExtension(pfad).ToLowerInvariant();
            bool direkt = new[] { ".pdf", ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif", ".webp", ".xlsx", ".docx", ".ods", ".odt", ".odp", ".dwg", ".dxf", ".txt", ".pptx", ".csv", ".rtf", ".doc", ".xls", ".ppt" }.Contains(endung);
            if (!direkt) pfad = Path.GetDirectoryName(pfad);
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
        } catch (Exception x) { Fehler(x); }
    }

    /// <summary>
    /// Returns "" when the key belongs to no group and the single group's id when there is one;
    /// otherwise it asks. null means the choice was cancelled, which callers treat as an abort.
    /// </summary>
    string Zielgruppe(Form owner, Schluessel s) {
        Gruppe[] gruppen = daten.Gruppen.Where(g => s.Gruppen.Contains(g.Id)).OrderBy(g => g.Name).ToArray();
        if (gruppen.Length == 0) return "";
        if (gruppen.Length == 1) return gruppen[0].Id;
        using (var d = new Dialog("Gruppe für die PDF-Ablage", 230)) {
            d.Info("In welcher Gruppe soll das Protokoll abgelegt werden?", 52);
            var auswahl = new ComboBox { Width = 430, DropDownStyle = ComboBoxStyle.DropDownList };
            auswahl.Items.AddRange(gruppen); auswahl.SelectedIndex = 0; d.Inhalt.Controls.Add(auswahl);
            d.Aktion("Übernehmen", () => { }, true);
            return d.ShowDialog(owner) == DialogResult.OK ? ((Gruppe)auswahl.SelectedItem).Id : null;
        }
    }
    CheckBox ProtokollOption(Dialog d, bool ausgeliehen) {
        // The option is ticked by default only when a tablet pairing is stored.
        bool tablet = File.Exists(TabletDatei);
        var option = new CheckBox { Width = 435, Height = 36, Checked = tablet,
            Text = (ausgeliehen ? "Rückgabeprotokoll" : "Übergabeprotokoll") + (tablet ? " automatisch ans Tablet senden" : " nach der Buchung öffnen") };
        d.Inhalt.Controls.Add(option); return option;
    }
    /// <summary>
    /// Builds the protocol for the key's current state and shows it with print and PDF buttons.
    /// Returns true only when the tablet step reports a confirmed filing, and the data is then
    /// reloaded so the new record appears. Failures are reported without undoing the booking.
    /// </summary>
    bool Protokoll(Form owner, Kasten k, Schluessel s) {
        try {
        string gruppe = Zielgruppe(owner, s);
        if (gruppe == null) return false;
        var bericht = Bericht.Uebergabe(k, s);
        using (var d = new Dialog(s.Unterwegs() ? "Übergabeprotokoll" : "Rückgabeprotokoll", 380)) {
            d.Leiste.Controls[0].Text = "Schliessen";
            // A lent key produces the issue protocol; a returned key shows the last return date
            // and borrower.
            d.Info("Schlüssel " + s.Nummer + "   ·   " + (s.Unterwegs() ? s.Person : "Rückgabe " + s.ZurueckAm + " · Ausleihe an " + s.ZurueckVon), 55);
            d.Info("Für die Unterschrift auf Papier direkt drucken.", 44);
            BerichtKnopfe(d.Leiste, d, () => bericht, false, () => db.Zielordner(k.Name, s, gruppe));
            if (TabletAnzeige(d, owner, k, s, bericht, gruppe)) { Laden(true); return true; }
        }
        } catch (Exception x) { Fehler(new Exception("Die Buchung bleibt bestehen. Das Protokoll konnte nicht geöffnet werden. " + x.Message)); }
        return false;
    }

    void SchluesselLinks(Dialog d, Schluessel s) {
        // The protocol button appears while the key is lent, or once a return date is stored.
        if (s.Unterwegs() || s.ZurueckAm != "") d.Inhalt.Controls.Add(Knopf(s.Unterwegs() ? "Übergabeprotokoll" : "Letztes Rückgabeprotokoll", 260, () => { if (Protokoll(d, daten.Kaesten.First(x => x.Schluessel.Contains(s)), s)) d.Close(); }));
        d.Inhalt.Controls.Add(Knopf("Historie anzeigen", 218, () => {
            string[] eintraege = s.Historie.Count == 0 ? new[] { "Noch keine Buchungen für diesen Schlüssel." } : s.Historie.ToArray();
            // Speicher.Beleg maps each history line to a path or null; nulls are dropped, and the
            // rest fill the PDF chooser.
            var belege = eintraege.Select(Speicher.Beleg).Where(x => x != null).ToArray();
            using (var h = new Dialog("Historie · Schlüssel " + s.Nummer + " · Nur lesen", 520)) {
                h.Width = 890; h.Leiste.Controls[0].Text = "Schliessen";
                h.Info(s.Unterwegs() ? "Aktuell ausgeliehen an " + s.Person + " seit " + s.Seit : "Aktuell im Kasten", 42);
                if (belege.Length > 0) { h.Height += 66; var zeile = Zeile(820, 46);
                    var auswahl = new ComboBox { Width = 560, DropDownStyle = ComboBoxStyle.DropDownList }; auswahl.Items.AddRange(belege.Select(x => Path.GetFileName(x) + "   ·   " + x).ToArray()); auswahl.SelectedIndex = 0; zeile.Controls.Add(auswahl);
                    // Each stored path is combined with the folder of the database file.
                    zeile.Controls.Add(Knopf("Unterschriebene PDF öffnen", 240, () => DateiOeffnen(Path.Combine(Path.GetDirectoryName(db.Datei), belege[auswahl.SelectedIndex]))));
                    h.Inhalt.Controls.Add(zeile);
                }
                h.Inhalt.Controls.Add(new TextBox { Width = 820, Height = 340, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Lines = eintraege });
                // The history report uses the key's current place and state; its PDF folder
                // follows the same group choice as protocols.
                BerichtKnopfe(h.Leiste, h, () => { Kasten kasten = daten.Kaesten.First(x => x.Schluessel.Contains(s)); return Bericht.Historie(s.Nummer, kasten.Name + "   ·   " + Kasten.Titel(s.Wand) + "   ·   Haken " + s.Platz, new[] { s.Adresse, s.Beschreibung, s.Unterwegs() ? "Ausgeliehen an " + s.Person + " seit " + s.Seit + (s.Bis == "" ? "" : "   ·   Rückgabe bis " + s.Bis) : "Im Kasten" }, s.Historie); }, false, () => { string gruppe = Zielgruppe(h, s); return gruppe == null ? null : db.Zielordner(daten.Kaesten.First(x => x.Schluessel.Contains(s)).Name, s, gruppe); });
                h.ShowDialog(d);
            }
        }));
        foreach (Gruppe g in daten.Gruppen.Where(x => s.Gruppen.Contains(x.Id))) {
            // A group without a plan is only named; a plan or a folder adds the matching button.
            if (g.Plan == "") d.Info("Gruppe · " + g.Name, 30);
            else d.Inhalt.Controls.Add(Knopf("Schliessplan öffnen · " + g.Name, 430, () => PlanOeffnen(g)));
            if (g.Ordner != "") d.Inhalt.Controls.Add(Knopf("Planordner und Dokumente · " + g.Name, 430, () => OrdnerOeffnen(g)));
        }
    }
    /// <summary>
    /// Lists the groups and reopens after each edit so counts and plan states stay current. A null
    /// selection means a new group.
    /// </summary>
    void GruppenDialog() {
        if (db == null) { Ordner(); if (db == null) return; }
        while (true) {
            Gruppe auswahl = null; bool weiter = false;
            using (var d = new Dialog("Gruppen und Schliesspläne", 540)) {
                d.Leiste.Controls[0].Text = "Schliessen";
                d.Inhalt.Controls.Add(Knopf("+  Gruppe anlegen", 430, () => { weiter = true; d.Close(); }, true));
                d.Info("Gruppe auswählen, um Schlüssel zuzuordnen, einen Schliessplan zu hinterlegen oder Dokumente hinzuzufügen.", 55);
                foreach (Gruppe g in daten.Gruppen.OrderBy(x => x.Name)) {
                    // Counts member keys across all cabinets.
                    int anzahl = daten.Kaesten.Sum(k => k.Schluessel.Count(s => s.Gruppen.Contains(g.Id)));
                    var knopf = Knopf(g.Name + "    ·    " + anzahl + " Schlüssel    ·    " + (g.Plan == "" ? "Ohne Plan" : "Plan vorhanden"), 430, () => { auswahl = g; weiter = true; d.Close(); });
                    knopf.AutoEllipsis = true; d.Inhalt.Controls.Add(knopf);
                }
                d.ShowDialog(this);
            }
            if (!weiter) return;
            GruppeBearbeiten(auswahl);
        }
    }

    /// <summary>
    /// Creates or edits a group, its plan file, extra documents and its member keys, all in one
    /// store change.
    /// </summary>
    void GruppeBearbeiten(Gruppe alt) {
        using (var d = new Dialog(alt == null ? "Gruppe anlegen" : "Gruppe bearbeiten", 650)) {
            TextBox name = d.Feld("Gruppenname", alt == null ? "" : alt.Name); string quelle = "";
            Label hinweis;
            if (alt != null && alt.Ordner != "") {
                if (alt.Plan != "") d.Info("Aktueller Plan · " + alt.Plan, 48);
                var zeile = Zeile(440, 46);
                if (alt.Plan != "") { zeile.Controls.Add(Knopf("Schliessplan öffnen", 205, () => PlanOeffnen(alt))); }
                zeile.Controls.Add(Knopf("Planordner öffnen", 205, () => OrdnerOeffnen(alt)));
                d.Inhalt.Controls.Add(zeile);
            }
            hinweis = Textfeld("Beim Speichern wird die Datei in den gemeinsamen Datenordner kopiert. Frühere Kopien bleiben erhalten.", 430, 55, 10);
            d.Inhalt.Controls.Add(Knopf("Schliessplan auswählen …", 250, () => {
                using (OpenFileDialog browser = new OpenFileDialog { Title = "Schliessplan auswählen", Filter = "Alle Dateien (*.*)|*.*", CheckFileExists = true, RestoreDirectory = true })
                    if (browser.ShowDialog(d) == DialogResult.OK) { quelle = browser.FileName; hinweis.Text = "Wird beim Speichern kopiert · " + quelle; }
            }));
            d.Inhalt.Controls.Add(hinweis);
            List<string> anhaenge = new List<string>(); Label auswahl = Textfeld("Zusätzliche Dateien werden beim Speichern in den Unterordner «Dokumente» kopiert.", 430, 48, 10);
            d.Inhalt.Controls.Add(Knopf("+  Dokumente hinzufügen", 250, () => {
                foreach (string pfad in DateienWaehlen(d))
                    if (!anhaenge.Contains(pfad, StringComparer.OrdinalIgnoreCase)) anhaenge.Add(pfad);
                auswahl.Text = anhaenge.Count + " zum Kopieren ausgewählt · " + string.Join(", ", anhaenge.Select(Path.GetFileName));
            }));
            d.Inhalt.Controls.Add(auswahl);
            d.Info("Zugehörige Schlüssel aus allen Kästen auswählen", 35);
            CheckedListBox schluesselListe = new CheckedListBox { Width = 432, Height = 250, CheckOnClick = true, HorizontalScrollbar = true };
            // Maps each checklist row to cabinet and key positions in daten as of opening, which
            // the save then applies to the store's Bestand.
            List<Tuple<int, int>> positionen = new List<Tuple<int, int>>();
            for (int ki = 0; ki < daten.Kaesten.Count; ki++) {
                Kasten k = daten.Kaesten[ki];
                for (int si = 0; si < k.Schluessel.Count; si++) {
                    Schluessel s = k.Schluessel[si];
                    positionen.Add(Tuple.Create(ki, si)); schluesselListe.Items.Add(k.Name + "   ·   " + s.Nummer + "   ·   " + s.Adresse + "   " + s.Kurztext(), alt != null && s.Gruppen.Contains(alt.Id));
                }
            }
            d.Inhalt.Controls.Add(schluesselListe);
            d.Aktion("Speichern", () => Speichern(b => {
                Gruppe g = alt == null ? new Gruppe() : b.Gruppen.Single(x => x.Id == alt.Id);
                if (alt == null) b.Gruppen.Add(g);
                else if (g.Ordner == "") { g.Ablage(); if (!Directory.Exists(db.PlanOrdner(g))) g.Ordner = ""; }
                g.Name = name.Text.Trim();
                for (int i = 0; i < positionen.Count; i++) {
                    var position = positionen[i]; var ids = b.Kaesten[position.Item1].Schluessel[position.Item2].Gruppen;
                    // Every occurrence of the id is removed before it is re-added, so a key never
                    // lists the group twice.
                    ids.RemoveAll(id => id == g.Id); if (schluesselListe.GetItemChecked(i)) ids.Add(g.Id);
                }
                // Pruefen runs after the membership changes and before any file is copied.
                b.Pruefen();
                if (quelle != "") db.PlanKopieren(g, quelle);
                db.DokumenteKopieren(g, anhaenge);
                // Makes the group view show the group just saved.
                gruppenId = g.Id;
            }), true);
            d.ShowDialog(this);
        }
    }

    void Verlauf(Kasten k) {
        using (var d = new Dialog("Verlauf · " + k.Name, 510)) {
            d.Width = 850; d.Leiste.Controls[0].Text = "Schliessen";
            var auswahl = new ComboBox { Width = 775, DropDownStyle = ComboBoxStyle.DropDownList };
            auswahl.Items.Add("Gesamter Kastenverlauf");
            foreach (var a in k.Archiv) auswahl.Items.Add("Archiv · " + a.Titel);
            var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Width = 775, Height = 340 };
            // Entry 0 is the full history; entry i shows Archiv[i - 1].
            auswahl.SelectedIndexChanged += (o, e) => text.Lines = (auswahl.SelectedIndex <= 0 ? k.Verlauf : k.Archiv[auswahl.SelectedIndex - 1].Eintraege).ToArray();
            auswahl.SelectedIndex = 0; d.Inhalt.Controls.Add(auswahl); d.Inhalt.Controls.Add(text);
            BerichtKnopfe(d.Leiste, d, () => auswahl.SelectedIndex == 0 ? Bericht.Historie("alle", k.Name, new[] { "Gesamter Kastenverlauf" }, k.Verlauf) : Bericht.Historie(k.Archiv[auswahl.SelectedIndex - 1].Titel, k.Name, new[] { "Archiv" }, k.Archiv[auswahl.SelectedIndex - 1].Eintraege));
            d.ShowDialog(this);
        }
    }

    /// <summary>
    /// Value must lie between min and max, otherwise NumericUpDown throws on assignment.
    /// </summary>
    static NumericUpDown Zahl(int v, int min, int max) { return new NumericUpDown { Minimum = min, Maximum = max, Value = v, Width = 100 }; }

    /// <summary>
    /// Edits a cabinet's name and surfaces. A cabinet has one surface more than it has doors, so a
    /// new one starts with one door and two surfaces. All 21 rows exist from the start and are
    /// shown or hidden by the door count.
    /// </summary>
    void KastenBearbeiten(bool neu) {
        if (db == null) { Ordner(); if (db == null) return; }
        Kasten bisher = neu ? new Kasten() : daten.Kaesten[index];
        using (var d = new Dialog(neu ? "Kasten anlegen" : "Aufteilung bearbeiten", 550)) {
            TextBox name = d.Feld("Kastenname", bisher.Name);
            d.Info("Anzahl Türen", 30); NumericUpDown tueren = Zahl(neu ? 1 : bisher.Flaechen.Count - 1, 0, 20); d.Inhalt.Controls.Add(tueren);
            d.Info("Die letzte Spalte legt den Standard pro Haken fest. Individuelle Grenzen bleiben erhalten. Für leere Flächen 0 Haken wählen.", 65);
            var kopf = Zeile(440, 32); foreach (var b in new[] { "Fläche", "Haken", "Spalten", "Max. je Haken" }) kopf.Controls.Add(Textfeld(b, 105, 26, 10)); d.Inhalt.Controls.Add(kopf);
            var haken = new List<NumericUpDown>(); var spalten = new List<NumericUpDown>(); var standard = new List<NumericUpDown>(); var zeilen = new List<Control>();
            for (int i = 0; i <= 20; i++) {
                Flaeche f = i < bisher.Flaechen.Count ? bisher.Flaechen[i] : new Flaeche();
                var zeile = Zeile(440, 36); zeile.Controls.Add(Textfeld(Kasten.Titel(i), 105, 28, 10));
                haken.Add(Zahl(f.Haken, 0, 500)); spalten.Add(Zahl(f.Spalten, 1, 30)); zeile.Controls.Add(haken[i]); zeile.Controls.Add(spalten[i]);
                standard.Add(Zahl(f.Standard, 1, 999)); zeile.Controls.Add(standard[i]);
                zeilen.Add(zeile); zeile.Visible = i <= tueren.Value; d.Inhalt.Controls.Add(zeile);
            }
            tueren.ValueChanged += (o, e) => { for (int i = 0; i < zeilen.Count; i++) zeilen[i].Visible = i <= tueren.Value; };
            // Existing surfaces are reused by position, so individual limits survive. Limits for
            // hooks beyond a reduced hook count are dropped: cutting 10 hooks to 6 removes the
            // limits for 7 to 10. A new cabinet is then selected as the last list entry, which
            // switches the view to it.
            d.Aktion("Speichern", () => { Speichern(b => {
                Kasten k = neu ? new Kasten() : b.Kaesten[index]; k.Name = name.Text.Trim();
                Flaeche[] vorher = k.Flaechen.ToArray(); k.Flaechen.Clear();
                for (int i = 0; i <= tueren.Value; i++) { var f = i < vorher.Length ? vorher[i] : new Flaeche(); f.Haken = (int)haken[i].Value; f.Spalten = (int)spalten[i].Value; f.Standard = (int)standard[i].Value; f.Limits.RemoveAll(l => l.Platz > f.Haken); k.Flaechen.Add(f); }
                if (neu) b.Kaesten.Add(k);
            }); if (neu) { suche.Clear(); liste.SelectedIndex = daten.Kaesten.Count - 1; } }, true);
            d.ShowDialog(this);
        }
    }

    /// <summary>
    /// Adds a key when s is null, otherwise edits it and offers booking. geaendert compares the
    /// form with the stored key, and booking or loan editing is refused while it reports changes,
    /// since those actions close or redraw and would drop the typed edits.
    /// </summary>
    void SchluesselDialog(Kasten k, Schluessel s, int w, int p) {
        int ki = daten.Kaesten.IndexOf(k), si = k.Schluessel.IndexOf(s); Func<bool> geaendert = () => false;
        using (var d = new Dialog(k.Name + "   ·   " + Kasten.Titel(w) + "   ·   Haken " + p, 650)) {
            if (s != null) {
                d.Info(s.Unterwegs() ? "Ausgegeben an " + s.Person + " seit " + s.Seit : "Im Kasten", 52);
                TextBox person = s.Unterwegs() ? null : d.Feld("Ausgabe an", ""), datum = s.Unterwegs() ? null : DatumFeld(d), bis = s.Unterwegs() ? null : DatumFeld(d, "", true);
                CheckBox protokoll = ProtokollOption(d, s.Unterwegs());
                if (s.Bis != "") d.Info("Geplante Rückgabe " + s.Bis, 30);
                if (s.Unterwegs()) d.Inhalt.Controls.Add(Knopf("Ausleihe bearbeiten", 220, () => { if (geaendert()) Fehler(new Exception("Bitte Änderungen an den Schlüsseldaten zuerst speichern oder zurücksetzen.")); else if (Korrektur(d, k, s)) d.Close(); }));
                d.Inhalt.Controls.Add(Knopf(s.Unterwegs() ? "Rückgabe buchen" : "Ausgabe buchen", 220, () => {
                    try {
                        if (geaendert()) throw new Exception("Bitte Änderungen an den Schlüsseldaten zuerst speichern oder zurücksetzen.");
                        // Fields that are not shown pass empty strings, which is the case for a
                        // return.
                        Speichern(b => { Kasten z = b.Kaesten[ki]; z.Schluessel[si].Buchen(z, person == null ? "" : person.Text, datum == null ? "" : datum.Text, bis == null ? "" : bis.Text); });
                        if (protokoll.Checked) Protokoll(d, daten.Kaesten[ki], daten.Kaesten[ki].Schluessel[si]);
                        d.Close();
                    } catch (Exception x) { Fehler(x); }
                }, true));
            }
            if (s != null) SchluesselLinks(d, s);
            TextBox nummer = d.Feld("Schlüsselnummer", s == null ? "" : s.Nummer), adr = d.Feld("Adresse", s == null ? "" : s.Adresse), beschreibung = d.Feld("Beschreibung (optional)", s == null ? "" : s.Beschreibung);
            beschreibung.Multiline = true; beschreibung.AcceptsReturn = true; beschreibung.ScrollBars = ScrollBars.Vertical; beschreibung.Height = 84;
            d.Info("Fester Platz im Kasten", 30);
            ComboBox ort = new ComboBox { Width = 434, DropDownStyle = ComboBoxStyle.DropDownList }; d.Inhalt.Controls.Add(ort);
            for (int i = 0; i < k.Flaechen.Count; i++) {
                for (int j = 1; j <= k.Flaechen[i].Haken; j++) {
                    // Only hooks with spare capacity are offered. The key's own hook is always
                    // offered, even when it holds more keys than its limit.
                    if ((s == null || i != w || j != p) && k.Schluessel.Count(x => x != s && x.Wand == i && x.Platz == j) >= k.Flaechen[i].Limit(j)) continue;
                    int idx = ort.Items.Add(new Ort { W = i, P = j });
                    if (i == w && j == p) ort.SelectedIndex = idx;
                }
            }
            // A key whose hook no longer exists keeps that place until it is moved.
            if (s != null && ort.SelectedIndex < 0) ort.SelectedIndex = ort.Items.Add(new Ort { W = w, P = p });
            d.Info("Gruppen auswählen (Verwaltung links im Hauptfenster)", 35);
            CheckedListBox gruppen = new CheckedListBox { Width = 434, Height = 94, CheckOnClick = true }; d.Inhalt.Controls.Add(gruppen);
            foreach (Gruppe g in daten.Gruppen.OrderBy(g => g.Name)) gruppen.Items.Add(g, s != null && s.Gruppen.Contains(g.Id));
            Func<List<string>> ids = () => gruppen.CheckedItems.Cast<Gruppe>().Select(g => g.Id).ToList();
            // Group ids are compared as sets, so their order does not matter.
            if (s != null) geaendert = () => !new HashSet<string>(s.Gruppen).SetEquals(ids()) || nummer.Text != s.Nummer || adr.Text != s.Adresse || beschreibung.Text != s.Beschreibung || ((Ort)ort.SelectedItem).W!=w || ((Ort)ort.SelectedItem).P!=p;
            d.Aktion("Daten speichern", () => Speichern(b => { Kasten z = b.Kaesten[ki]; Schluessel x = s == null ? new Schluessel() : z.Schluessel[si]; Ort sitz = (Ort)ort.SelectedItem;
                // A changed number is recorded on the key before it is overwritten.
                if (s != null && x.Nummer != nummer.Text.Trim()) x.Aenderung(z, "Neue Schlüsselnummer " + nummer.Text.Trim());
                x.Gruppen = ids(); x.Nummer = nummer.Text.Trim(); x.Adresse = adr.Text.Trim(); x.Beschreibung = beschreibung.Text.Trim(); x.Wand = sitz.W; x.Platz = sitz.P; if (s == null) z.Schluessel.Add(x); }), true);
            // Removal is offered only while the key is in the cabinet.
            if (s != null && !s.Unterwegs()) d.Leiste.Controls.Add(Knopf("Entfernen", 119, () => { if (Ja("Schlüssel " + s.Nummer + " dauerhaft entfernen? Seine Historie bleibt im Kastenverlauf archiviert.")) try { Speichern(b => b.Kaesten[ki].Entfernen(si)); d.Close(); } catch (Exception x) { Fehler(x); } }));
            d.ShowDialog(this);
        }
    }

    /// <summary>
    /// Stored beside the config file.
    /// </summary>
    static string TabletDatei { get { return Path.Combine(Path.GetDirectoryName(config), "Tablet.dat"); } }
    /// <summary>
    /// Decrypts the pairing with Windows data protection for the current user and splits it at '|'
    /// into address and key.
    /// </summary>
    static string[] Verbindung() { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TabletDatei), null, DataProtectionScope.CurrentUser)).Split('|'); }
    /// <summary>
    /// Pairs a tablet. starten disposes any previous pairing, creates one on the chosen IPv4
    /// address and resets the image and PIN. A 220 ms timer polls the pairing: it shows or clears
    /// the QR code, enables PIN entry while the pairing is ready and not scanned, and stores it
    /// once scanned and ready. The stored entry is the address, '|' and the key, encrypted for the
    /// current user.
    /// </summary>
    void TabletEinrichten() {
        try {
            using (var d = new Dialog("Tablet verbinden", 665)) using (var timer = new System.Windows.Forms.Timer { Interval = 220 }) {
                var eingerichtet = File.Exists(TabletDatei) ? Verbindung() : null;
                d.Leiste.Controls[0].Text = "Schliessen";
                d.Info(eingerichtet == null ? "PC-Adresse im Tablet-Netz wählen." : "Eingerichtet für " + eingerichtet[0] + ". Eine neue Kopplung ersetzt die bisherige.", 48);
                ComboBox ip = new ComboBox { Width = 430, DropDownStyle = ComboBoxStyle.DropDownList };
                // Only the IPv4 addresses of this host are offered.
                foreach (IPAddress lokal in Dns.GetHostAddresses(Dns.GetHostName()).Where(x => x.AddressFamily == AddressFamily.InterNetwork)) ip.Items.Add(lokal.ToString());
                if (eingerichtet != null) ip.SelectedItem = eingerichtet[0];
                if (ip.SelectedIndex < 0 && ip.Items.Count > 0) ip.SelectedIndex = 0;
                d.Inhalt.Controls.Add(ip);
                Kopplung paar = null; string adresse = null;
                PictureBox bild = new PictureBox { Width = 430, Height = 250, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
                Label status = Textfeld("", 430, 75, 10); TextBox pin = new TextBox { Width = 120, MaxLength = 4, Enabled = false };
                Action<string> speichern = key => {
                    Directory.CreateDirectory(Path.GetDirectoryName(TabletDatei)); byte[] zu = Encoding.UTF8.GetBytes(adresse + "|" + key);
                    File.WriteAllBytes(TabletDatei, ProtectedData.Protect(zu, null, DataProtectionScope.CurrentUser)); };
                Action leeren = () => { if (bild.Image != null) { Image alt = bild.Image; bild.Image = null; alt.Dispose(); } };
                Action starten = () => { try { if (ip.SelectedIndex < 0) throw new IOException("Kein lokales IPv4-Netzwerk gefunden."); if (paar != null) paar.Dispose();
                        paar = null; leeren(); pin.Clear(); adresse = ip.Text; paar = new Kopplung(IPAddress.Parse(adresse)); status.Text = "Kopplung wird vorbereitet …"; }
                    catch (Exception x) { status.Text = x.Message; } };
                d.Inhalt.Controls.Add(Knopf("QR-Code anzeigen / neu starten", 425, starten, true)); d.Inhalt.Controls.Add(bild); d.Inhalt.Controls.Add(status);
                d.Info("Ohne Kamera hier den vierstelligen Code vom Tablet eingeben.", 44);
                var zeile = Zeile(435, 50); zeile.Controls.Add(pin); Button verbinden = Knopf("Verbinden", 150, () => { try { paar.Bestaetigen(pin.Text, speichern); } catch (Exception x) { Fehler(x); } });
                zeile.Controls.Add(verbinden); d.Inhalt.Controls.Add(zeile);
                d.Info("Der QR-Code gilt zwei Minuten. Nur dem gewünschten Tablet zeigen.", 48);
                d.Leiste.Controls.Add(Knopf("Deaktivieren", 125, () => { try { File.Delete(TabletDatei); d.Close(); } catch (Exception x) { Fehler(x); } }));
                ip.SelectedIndexChanged += (o, e) => starten();
                timer.Tick += (o, e) => { pin.Enabled = verbinden.Enabled = paar != null && paar.Bereit && !paar.Gescannt;
                    if (paar == null) return; status.Text = paar.Status;
                    // The QR image is removed once the pairing is connected or ready, or when the
                    // status text reports expiry or a wrong code.
                    if (paar.Verbunden || paar.Bereit || status.Text.Contains("abgelaufen") || status.Text.Contains("falsch")) leeren();
                    else if (bild.Image == null && paar.QR != null) bild.Image = TabletQr.Bild(paar.QR);
                    if (paar.Gescannt && paar.Bereit) { try { paar.ScanSpeichern(speichern); } catch (Exception x) { paar.Dispose(); Fehler(x); } } };
                if (eingerichtet == null) starten(); else status.Text = "Zum Koppeln eines neuen Tablets oben den QR-Code anzeigen.";
                timer.Start();
                // Stops polling and releases the pairing however the dialog closes.
                try { d.ShowDialog(this); } finally { timer.Stop(); if (paar != null) paar.Dispose(); leeren(); }
            }
        } catch (Exception x) { Fehler(x); }
    }
    /// <summary>
    /// Offers the protocol to a paired tablet while the dialog is open. The service gets the
    /// address and key from the stored pairing, the report content, and a callback that files the
    /// returned PDF through the store under cabinet, key and group. The store is held in a local so
    /// the callback keeps the database of this booking. Returns true only when a filing was
    /// confirmed.
    /// </summary>
    bool TabletAnzeige(Dialog h, Form owner, Kasten k, Schluessel s, Bericht bericht, string gruppe) {
        var info = Textfeld("Für die automatische Unterschrift zuerst links «Tablet verbinden» wählen. Alternativ die PDF manuell auf das Tablet übertragen.", 440, 146, 10);
        h.Inhalt.Controls.Add(info); TabletDienst dienst = null;
        using (var timer = new System.Windows.Forms.Timer { Interval = 300 }) {
            try {
                if (File.Exists(TabletDatei)) {
                    string[] v = Verbindung(); Speicher speicher = db;
                    dienst = new TabletDienst(IPAddress.Parse(v[0]), v[1], bericht.Inhalt(), pdf => speicher.Ablegen(k.Name, s, bericht.Dateiname, pdf, gruppe));
                    Action status = () => info.Text = "Tablet · " + v[0] + "   |   TCP " + TabletPort.Port + "\n" + dienst.Meldung;
                    status(); timer.Tick += (z, x) => status(); timer.Start();
                    // Closing before a confirmed filing asks for confirmation; the booking stays
                    // either way.
                    h.FormClosing += (o, e) => { if (dienst.Ablage == null && !Ja("Noch keine bestätigte Ablage. Übertragung beenden? Die Buchung bleibt bestehen.")) e.Cancel = true; };
                }
            } catch (Exception x) { info.Text = "Tablet nicht erreichbar. Bitte unter «Tablet verbinden» die Adresse prüfen und andere Protokollfenster schliessen.\n" + x.Message; }
            // The service is disposed after the dialog, even when showing it fails.
            try { h.ShowDialog(owner); } finally { timer.Stop(); if (dienst != null) dienst.Dispose(); }
            return dienst != null && dienst.Ablage != null;
        }
    }
}
