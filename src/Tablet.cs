using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using QRCoder;

/// <summary>
/// The QR code the tablet scans to pair.
/// </summary>
static class TabletQr {
    public static Bitmap Bild(string text) {
        using (var erzeuger = new QRCodeGenerator()) using (QRCodeData daten = erzeuger.CreateQrCode(text, QRCodeGenerator.ECCLevel.M)) using (var qr = new QRCode(daten)) return qr.GetGraphic(8);
    }
}

/// <summary>
/// The tablet protocol: UTF-8 text lines ending in \n; a binary block follows a line that names its
/// byte count.
/// </summary>
static class Leitung {
    public static byte[] Zufall(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    public static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
    // Reads byte by byte, so a binary block after the line stays in the stream.
    public static string Lesen(Stream s) {
        var zeile = new List<byte>();
        for (int b; (b = s.ReadByte()) != '\n'; ) { if (b < 0) throw new IOException("Das Tablet hat die Verbindung getrennt."); zeile.Add((byte)b); }
        return Encoding.UTF8.GetString(zeile.ToArray()).TrimEnd('\r');
    }
    public static byte[] Block(Stream s, int n) {
        var b = new byte[n];
        for (int i = 0, r; i < n; i += r) if ((r = s.Read(b, i, n - i)) <= 0) throw new IOException("Das Tablet hat die Verbindung getrennt.");
        return b;
    }
    public static void Senden(Stream s, string zeile, byte[] block = null) {
        byte[] b = Encoding.UTF8.GetBytes(zeile + "\n"); s.Write(b, 0, b.Length);
        if (block != null) s.Write(block, 0, block.Length);
        s.Flush();
    }
}

/// <summary>
/// Listens on TCP 47831 of the chosen address and serves each tablet connection on its own
/// background thread with read timeouts. A busy port throws in the constructor. Dispose stops
/// listening and closes every connection, which ends their reads at once.
/// </summary>
abstract class TabletPort : IDisposable {
    public const int Port = 47831;
    readonly TcpListener lauscher; readonly List<TcpClient> offen = new List<TcpClient>();
    protected volatile bool beendet;

    protected TabletPort(IPAddress adresse) { lauscher = new TcpListener(adresse, Port); lauscher.Start(); }

    // Called at the end of the subclass constructor, so no connection is served before its fields
    // are set.
    protected void Starten() { new Thread(Annehmen) { IsBackground = true }.Start(); }

    void Annehmen() {
        while (true) {
            TcpClient c;
            try { c = lauscher.AcceptTcpClient(); } catch (Exception) { return; }
            lock (offen) { if (beendet) { c.Close(); return; } offen.Add(c); }
            new Thread(() => { bool bleibt = false;
                try { c.ReceiveTimeout = c.SendTimeout = 15000; bleibt = Bedienen(c.GetStream()); }
                catch (Exception x) { if (!beendet) Abgebrochen(x); }
                finally { lock (offen) offen.Remove(c); if (!bleibt) c.Close(); } }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Returns true when the connection stays open for a later answer; the subclass closes it.
    /// </summary>
    protected abstract bool Bedienen(NetworkStream s);
    protected virtual void Abgebrochen(Exception x) { }

    public virtual void Dispose() {
        beendet = true; lauscher.Stop();
        lock (offen) foreach (TcpClient c in offen) c.Close();
    }
}

/// <summary>
/// Pairs a tablet. The QR code carries address, port and a one-time token valid two minutes. A
/// tablet that sends the token has scanned; one that sends none (address typed on the tablet) gets
/// a four-digit code to show, which the user enters here. The connection stays open until the key
/// is sent or refused.
/// </summary>
class Kopplung : TabletPort {
    const string Abgelaufen = "QR-Code abgelaufen. Bitte neu starten.";
    readonly object sperre = new object(); readonly string token = Leitung.Hex(Leitung.Zufall(16)); readonly DateTime ablauf = DateTime.UtcNow.AddMinutes(2);
    NetworkStream wartend; string code, status = "Den QR-Code mit dem Tablet scannen oder am Tablet die Adresse dieses PCs eingeben.";
    public readonly string QR;
    public volatile bool Gescannt, Bereit, Verbunden;

    public Kopplung(IPAddress adresse) : base(adresse) { QR = "KOPPLUNG " + adresse + " " + Port + " " + token; Starten(); }

    /// <summary>
    /// Once the time is up this says «abgelaufen», unless a pairing is waiting or done.
    /// </summary>
    public string Status { get { lock (sperre) return !Bereit && !Verbunden && DateTime.UtcNow >= ablauf ? Abgelaufen : status; } }

    protected override bool Bedienen(NetworkStream s) {
        string[] teil = Leitung.Lesen(s).Split(' ');
        lock (sperre) {
            bool gescannt = teil.Length == 2;
            if (beendet || teil[0] != "KOPPELN" || teil.Length > 2 || Verbunden || DateTime.UtcNow >= ablauf || gescannt && teil[1] != token) { Leitung.Senden(s, "ABGELEHNT"); return false; }
            // A newer attempt replaces one still waiting.
            if (wartend != null) wartend.Close();
            wartend = s; Gescannt = gescannt;
            if (gescannt) status = "Tablet hat gescannt. Kopplung wird gespeichert …";
            else { code = (BitConverter.ToUInt32(Leitung.Zufall(4), 0) % 10000).ToString("D4"); Leitung.Senden(s, "CODE " + code); status = "Code vom Tablet eingeben."; }
            Bereit = true; return true;
        }
    }

    public void ScanSpeichern(Action<string> speichern) {
        lock (sperre) { if (!Bereit || !Gescannt) throw new InvalidOperationException("Kein Tablet hat den QR-Code gescannt."); Schluessel(speichern); }
    }

    public void Bestaetigen(string pin, Action<string> speichern) {
        lock (sperre) {
            if (!Bereit || Gescannt) throw new InvalidOperationException("Kein Tablet wartet auf einen Code. Bitte am Tablet die Adresse dieses PCs eingeben.");
            if (pin == code) { Schluessel(speichern); return; }
            // The listener keeps running, so the tablet can try again with a new code.
            Bereit = false; status = "Code falsch. Bitte neu koppeln.";
            try { Leitung.Senden(wartend, "ABGELEHNT"); } catch (IOException) { } finally { wartend.Close(); wartend = null; }
        }
    }

    // Bereit is cleared first, so a failure is not retried by the next timer tick.
    void Schluessel(Action<string> speichern) {
        Bereit = false;
        try { string key = Convert.ToBase64String(Leitung.Zufall(32)); Leitung.Senden(wartend, "SCHLUESSEL " + key); speichern(key); Verbunden = true; status = "Tablet verbunden."; }
        catch (Exception x) { status = "Kopplung fehlgeschlagen. " + x.Message; throw; }
        finally { wartend.Close(); wartend = null; }
    }

    public override void Dispose() { base.Dispose(); lock (sperre) if (wartend != null) { wartend.Close(); wartend = null; Bereit = false; } }
}

/// <summary>
/// Hands the protocol PDF to the paired tablet once it proves the key: it answers the challenge
/// with HMACSHA256 over the nonce, keyed with the pairing key. The signed PDF it returns is filed
/// through ablegen; Ablage keeps the result. Refused or failed attempts keep the service waiting.
/// </summary>
class TabletDienst : TabletPort {
    readonly string key; readonly byte[] pdf; readonly Func<byte[], string> ablegen; readonly object sperre = new object();
    public volatile string Meldung = "Warte auf das Tablet …", Ablage;

    public TabletDienst(IPAddress adresse, string key, byte[] pdf, Func<byte[], string> ablegen) : base(adresse) { this.key = key; this.pdf = pdf; this.ablegen = ablegen; Starten(); }

    protected override bool Bedienen(NetworkStream s) {
        if (Leitung.Lesen(s) != "PROTOKOLL") { Leitung.Senden(s, "ABGELEHNT"); return false; }
        string nonce = Leitung.Hex(Leitung.Zufall(16)), erwartet;
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key))) erwartet = "ANTWORT " + Leitung.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(nonce)));
        Leitung.Senden(s, "PRUEFUNG " + nonce);
        if (!string.Equals(Leitung.Lesen(s), erwartet, StringComparison.OrdinalIgnoreCase)) { Leitung.Senden(s, "ABGELEHNT"); Meldung = "Tablet mit falschem Schlüssel abgewiesen."; return false; }
        Leitung.Senden(s, "PDF " + pdf.Length, pdf); Meldung = "Protokoll an das Tablet gesendet. Warte auf die Unterschrift …";
        // Signing takes the person a while, so this read waits up to ten minutes.
        s.ReadTimeout = 600000;
        string[] kopf = Leitung.Lesen(s).Split(' ');
        if (kopf.Length != 2 || kopf[0] != "UNTERSCHRIEBEN") throw new IOException("Unerwartete Antwort vom Tablet.");
        byte[] unterschrieben = Leitung.Block(s, int.Parse(kopf[1])); string ziel;
        try { lock (sperre) ziel = ablegen(unterschrieben); }
        catch (Exception x) { Meldung = "Ablage fehlgeschlagen: " + x.Message; Leitung.Senden(s, "FEHLER " + x.Message.Replace('\r', ' ').Replace('\n', ' ')); return false; }
        Ablage = ziel; Meldung = "Unterschriebenes Protokoll abgelegt: " + ziel;
        Leitung.Senden(s, "ABGELEGT " + ziel); return false;
    }

    protected override void Abgebrochen(Exception x) { if (Ablage == null) Meldung = "Verbindung zum Tablet unterbrochen: " + x.Message + " Warte auf das Tablet …"; }
}
