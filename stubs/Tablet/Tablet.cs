// Console stand-in of the tablet app. The real tablet app runs on another device and is not part of
// this repository; this program speaks the same protocol on TCP 47831, so pairing and signing can
// be tried on one PC:
//   mono Tablet.exe koppeln <qr.png | adresse>   pair: an image of the QR code is the camera; with a
//                                                bare address it shows the code to enter on the PC
//   mono Tablet.exe unterschreiben <name>        receive the protocol, sign it and send it back
// The pairing (address and key) is kept in tablet.txt in the current folder.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using ZXing;

public static class Tablet {
    const int Port = 47831;

    public static int Main(string[] args) {
        try {
            string wert = string.Join(" ", args.Skip(1));
            if (args.Length >= 2 && args[0] == "koppeln") {
                string text = File.Exists(wert) ? QrLesen(wert) : wert, adresse = text.StartsWith("KOPPLUNG ") ? text.Split(' ')[1] : text;
                string key = Koppeln(text, code => Console.WriteLine("Code am PC eingeben: " + code));
                File.WriteAllText("tablet.txt", adresse + "\n" + key + "\n"); Console.WriteLine("Gekoppelt mit " + adresse + "."); return 0;
            }
            if (args.Length >= 2 && args[0] == "unterschreiben") {
                string[] paar = File.ReadAllLines("tablet.txt");
                Console.WriteLine("Abgelegt: " + Unterschreiben(paar[0], paar[1], wert)); return 0;
            }
            Console.Error.WriteLine("Aufruf: Tablet.exe koppeln <qr.png | adresse>   oder   Tablet.exe unterschreiben <name>"); return 2;
        } catch (Exception x) { Console.Error.WriteLine(x.Message); return 1; }
    }

    /// <summary>
    /// The text of the QR code in the image: the camera of the tablet.
    /// </summary>
    public static string QrLesen(string bilddatei) {
        using (var bild = new Bitmap(bilddatei)) {
            var leser = new BarcodeReader { Options = { PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }, TryHarder = true } };
            Result r = leser.Decode(bild);
            if (r == null) throw new InvalidDataException("Kein QR-Code im Bild gefunden.");
            return r.Text;
        }
    }

    /// <summary>
    /// Pairs and returns the key. A QR text "KOPPLUNG adresse port token" sends the token; a bare
    /// address sends none, shows the received code through codeZeigen and waits for the PC.
    /// </summary>
    public static string Koppeln(string qrTextOderAdresse, Action<string> codeZeigen) {
        string[] qr = qrTextOderAdresse.Trim().Split(' ');
        bool gescannt = qr.Length == 4 && qr[0] == "KOPPLUNG";
        using (TcpClient c = Verbinden(gescannt ? qr[1] : qr[0], gescannt ? int.Parse(qr[2]) : Port)) {
            NetworkStream s = c.GetStream();
            Senden(s, gescannt ? "KOPPELN " + qr[3] : "KOPPELN");
            string zeile = Lesen(s);
            // The user types the code on the PC, which may take a while.
            if (zeile.StartsWith("CODE ")) { codeZeigen(zeile.Substring(5)); c.ReceiveTimeout = 300000; zeile = Lesen(s); }
            if (!zeile.StartsWith("SCHLUESSEL ")) throw new InvalidOperationException("Kopplung vom PC abgelehnt.");
            return zeile.Substring(11);
        }
    }

    /// <summary>
    /// Fetches the protocol from the PC after proving the key, stamps the signature on its last page
    /// and sends it back. Returns the path the PC filed it under.
    /// </summary>
    public static string Unterschreiben(string adresse, string key, string name) {
        using (TcpClient c = Verbinden(adresse, Port)) {
            NetworkStream s = c.GetStream();
            Senden(s, "PROTOKOLL");
            string nonce = Erwarten(s, "PRUEFUNG ");
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key))) Senden(s, "ANTWORT " + BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(nonce))).Replace("-", "").ToLowerInvariant());
            byte[] pdf = Block(s, int.Parse(Erwarten(s, "PDF ")));
            byte[] unterschrieben = Stempeln(pdf, "Unterschrieben von " + name + " am " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            Senden(s, "UNTERSCHRIEBEN " + unterschrieben.Length, unterschrieben);
            return Erwarten(s, "ABGELEGT ");
        }
    }

    static byte[] Stempeln(byte[] pdf, string text) {
        using (var ein = new MemoryStream(pdf)) using (PdfDocument doc = PdfReader.Open(ein, PdfDocumentOpenMode.Modify)) {
            PdfPage seite = doc.Pages[doc.PageCount - 1];
            using (XGraphics g = XGraphics.FromPdfPage(seite)) {
                var schrift = new XFont("DejaVu Sans", 13, XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
                g.DrawLine(XPens.DarkBlue, 40, seite.Height - 60, 300, seite.Height - 60);
                g.DrawString(text, schrift, XBrushes.DarkBlue, new XPoint(40, seite.Height - 42));
            }
            var aus = new MemoryStream(); doc.Save(aus); return aus.ToArray();
        }
    }

    // Retries for ten seconds, so the PC may open its port a little later.
    static TcpClient Verbinden(string adresse, int port) {
        for (DateTime ende = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(250)) {
            var c = new TcpClient();
            try { c.Connect(IPAddress.Parse(adresse), port); c.ReceiveTimeout = c.SendTimeout = 30000; return c; }
            catch (SocketException) { c.Close(); if (DateTime.UtcNow > ende) throw; }
        }
    }

    // The rest of the line that starts as expected; ABGELEHNT, FEHLER and anything else throw.
    static string Erwarten(Stream s, string anfang) {
        string zeile = Lesen(s);
        if (zeile.StartsWith(anfang)) return zeile.Substring(anfang.Length);
        throw new InvalidOperationException(zeile == "ABGELEHNT" ? "Vom PC abgelehnt. Bitte neu koppeln." : zeile.StartsWith("FEHLER ") ? "Fehler am PC: " + zeile.Substring(7) : "Unerwartete Antwort vom PC: " + zeile);
    }

    // UTF-8 lines ending in \n, read byte by byte so a following binary block stays in the stream.
    static string Lesen(Stream s) {
        var zeile = new List<byte>();
        for (int b; (b = s.ReadByte()) != '\n'; ) { if (b < 0) throw new IOException("Der PC hat die Verbindung getrennt."); zeile.Add((byte)b); }
        return Encoding.UTF8.GetString(zeile.ToArray());
    }

    static byte[] Block(Stream s, int n) {
        var b = new byte[n];
        for (int i = 0, r; i < n; i += r) if ((r = s.Read(b, i, n - i)) <= 0) throw new IOException("Der PC hat die Verbindung getrennt.");
        return b;
    }

    static void Senden(Stream s, string zeile, byte[] block = null) {
        byte[] b = Encoding.UTF8.GetBytes(zeile + "\n"); s.Write(b, 0, b.Length);
        if (block != null) s.Write(block, 0, block.Length);
        s.Flush();
    }
}
