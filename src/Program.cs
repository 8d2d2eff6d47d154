/*
 * Installs the program per user by extracting an embedded archive into a folder under local
 * application data, creating shortcuts, and writing file associations and an uninstall entry under
 * HKEY_CURRENT_USER. The same executable also removes all of these again. Main parses the switches
 * into static fields that every other method reads, then runs Installa or Disinstalla. In update
 * mode, PrendiInstallazione first reuses the folder and shortcut choices stored in the existing
 * uninstall entry and waits for the old process to exit. The uninstall command written by Registra
 * is parsed again by Main and PrendiInstallazione, so the switch names in all three places must
 * match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// ============================================================
//  SETUP di Zalrevia PDF
//  Un solo EXE che installa, registra le associazioni e si disinstalla.
//  Niente .msi e niente servizi.
//  Installazione per utente, mai richiede l'amministratore.
// ============================================================
internal static class Setup
{
    /// <summary>
    /// Shown in the dialogs, written as DisplayVersion, and passed to the installed program after
    /// an update.
    /// </summary>
    const string Versione = "2.3";

    /// <summary>
    /// The default folder, replaced by /cartella or by the folder recorded in the uninstall entry
    /// during an update.
    /// </summary>
    static string cartella  = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\ZalreviaPDF");
    /// <summary>
    /// Prefixes the ProgID, the shell verb key names and the uninstall key, so it must be final
    /// before Installa or Disinstalla runs.
    /// </summary>
    static string chiave    = "ZalreviaPDF";
    static string Exe        { get { return Path.Combine(cartella, "ZalreviaPDF.exe"); } }
    /// <summary>
    /// Image types that get the convert verb; Disinstalla walks the same array to remove it.
    /// </summary>
    static string[] Estensioni = new string[] { ".jpg", ".jpeg", ".png" };

    static bool   silenzioso, nonAvviare, aggiornamento;
    static int    attendi;
    /// <summary>
    /// Null means each shortcut goes to its standard shell folder.
    /// </summary>
    static string collegamenti = null;

    /// <summary>
    /// Single-threaded apartment is needed for the WinForms dialogs and the COM shell object used
    /// in Collega.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        bool disinstalla = false;
        for (int i = 0; i < args.Length; i++)
        {
            // Switches are compared lowercased, so /Silenzioso also matches. A switch that needs a
            // value but comes last is ignored, and a value that does not parse leaves attendi at
            // 0.
            string x = args[i].ToLowerInvariant();
            if (x == "/disinstalla")                     disinstalla = true;
            else if (x == "/silenzioso")                 silenzioso = true;
            else if (x == "/nonavviare")                 nonAvviare = true;
            else if (x == "/cartella" && i + 1 < args.Length)     cartella = args[++i];
            else if (x == "/chiave" && i + 1 < args.Length)       chiave = args[++i];
            else if (x == "/collegamenti" && i + 1 < args.Length) collegamenti = args[++i];
            else if (x == "/attendi" && i + 1 < args.Length)      int.TryParse(args[++i], out attendi);
            else if (x == "/aggiorna" && i + 1 < args.Length)     { aggiornamento = true; chiave = args[++i]; }
        }

        try
        {
            // Must run before Installa, because it overwrites cartella and collegamenti with the
            // values of the existing installation.
            if (aggiornamento) PrendiInstallazione();
            // Returns 0 on success, 2 if the user cancels, and 1 (from the catch) on any
            // exception.
            int esito = disinstalla ? Disinstalla() : Installa();
            if (aggiornamento && esito == 0)
                Process.Start(Exe, "--aggiornato " + Versione);
            return esito;
        }
        catch (Exception e)
        {
            Dici((disinstalla ? "Disinstallazione" : "Installazione") + " non riuscita:\n" + e.Message, MessageBoxIcon.Error);
            return 1;
        }
    }

    static void Dici(string testo, MessageBoxIcon icona)
    {
        // In silent mode every message is suppressed, except an error during an update.
        if (silenzioso && !(aggiornamento && icona == MessageBoxIcon.Error)) return;
        // Un aggiornamento riuscito va a riaprire il programma: il congedo è inutile.
        MessageBox.Show(testo, "Zalrevia PDF", MessageBoxButtons.OK, icona);
    }

    // Le stringhe di disinstallazione scritte da un altro EXE possono avere spazi nel percorso:
    // senza virgolette una cartella come "C:\Users\Nome Cognome\..." si spezza.
    static string[] Parti(string riga)
    {
        List<string> r = new List<string>();
        StringBuilder cur = new StringBuilder();
        bool ap = false;
        foreach (char c in riga)
        {
            // Quotes only toggle the in-quotes state and are never kept. For example, "C:\a
            // b\x.exe" /cartella "C:\a b" gives four parts: C:\a b\x.exe, /cartella, C:\a b.
            if (c == '"') { ap = !ap; continue; }
            // Runs of unquoted spaces produce no empty parts.
            if (c == ' ' && !ap) { if (cur.Length > 0) { r.Add(cur.ToString()); cur.Length = 0; } continue; }
            cur.Append(c);
        }
        if (cur.Length > 0) r.Add(cur.ToString());
        return r.ToArray();
    }

    // Aggiornamento per scambio: il vecchio aspetta che il nuovo sia partito e i suoi EXE liberi,
    // poi ci si installa al suo posto, nella stessa cartella e con le stesse scelte.
    static void PrendiInstallazione()
    {
        // An update is always silent and never launches the program itself; Main launches it after
        // a successful install instead.
        silenzioso = true; nonAvviare = true;
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ChiaveDis))
        {
            // A missing key or value ends the update with an exception, so Main shows an error and
            // returns 1.
            string us = k == null ? null : k.GetValue("UninstallString") as string;
            if (us == null) throw new Exception("installazione da aggiornare non trovata (" + chiave + ")");
            string[] p = Parti(us);
            // Starts at 1 to skip the executable path. Only /cartella and /collegamenti are taken
            // over, because chiave already came from /aggiorna.
            for (int i = 1; i < p.Length; i++)
            {
                string x = p[i].ToLowerInvariant();
                if (x == "/cartella" && i + 1 < p.Length)      cartella = p[++i];
                else if (x == "/collegamenti" && i + 1 < p.Length) collegamenti = p[++i];
            }
        }
        // attendi is a process id. The wait is capped at 15 seconds, after which installation goes
        // ahead anyway.
        if (attendi > 0)
        {
            // Se il processo è già sparito non c'è nulla da attendere: allora si prosegue.
            try { Process.GetProcessById(attendi).WaitForExit(15000); } catch { }
        }
    }

    // Con /collegamenti tutti i collegamenti finiscono in quella cartella, creata se manca.
    static string Cartella(Environment.SpecialFolder f)
    {
        // Creating the folder here lets Collega save the shortcuts into a folder that did not
        // exist yet.
        if (collegamenti != null) { Directory.CreateDirectory(collegamenti); return collegamenti; }
        return Environment.GetFolderPath(f);
    }

    // ---------- collegamenti ----------
    static string[] Collegamenti()
    {
        // Position matters: Collega gives the third entry, the SendTo shortcut, the --unisci
        // argument.
        return new string[] {
            Path.Combine(Cartella(Environment.SpecialFolder.DesktopDirectory), "Zalrevia PDF.lnk"),
            Path.Combine(Cartella(Environment.SpecialFolder.Programs),         "Zalrevia PDF.lnk"),
            Path.Combine(Cartella(Environment.SpecialFolder.SendTo),           "Zalrevia PDF - Unisci in un solo PDF.lnk"),
        };
    }

    // ---------- se Zalrevia PDF è aperto, ciò che si installa non si può sovrascrivere ----------
    static void ChiudiProgramma()
    {
        foreach (Process p in Process.GetProcessesByName("ZalreviaPDF"))
        {
            try
            {
                // Only instances started from this installation's folder are closed. A process
                // whose module path cannot be read throws and is skipped by the catch.
                if (p.MainModule.FileName.StartsWith(cartella, StringComparison.OrdinalIgnoreCase))
                {
                    // Asks politely first; the process is killed only if it has not exited after 4
                    // seconds.
                    p.CloseMainWindow();
                    if (!p.WaitForExit(4000)) { p.Kill(); p.WaitForExit(5000); }
                }
            }
            catch { }
        }
    }

    // Antivirus e Explorer tengono per un momento i file appena chiusi: un solo tentativo
    // ostinato faceva fallire l'installazione proprio su questi PC.
    static void SvuotaCartella()
    {
        // On a first install there is nothing to remove.
        if (!Directory.Exists(cartella)) return;
        // Five attempts with 600 ms pauses, about 3 seconds in all. A retry starts over from the
        // first entry, and files already deleted are skipped by File.Exists.
        for (int prova = 0; prova < 5; prova++)
        {
            try
            {
                // Only the files that the archive installs go: a chosen folder can also hold
                // files of the user.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("programma.zip"))
                using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
                foreach (ZipArchiveEntry v in zip.Entries)
                {
                    // Directory entries resolve to folders, for which File.Exists is false, so
                    // folders themselves are left in place.
                    string f = Path.Combine(cartella, v.FullName);
                    if (File.Exists(f)) File.Delete(f);
                }
                return;
            }
            catch { System.Threading.Thread.Sleep(600); }
        }
        // Installa does not catch this, so Main shows the message to the user.
        throw new IOException(
            "Non riesco a sostituire la versione precedente in " + cartella +
            ".\nChiudi Zalrevia PDF e riprova.");
    }

    // ---------- installazione ----------
    static int Installa()
    {
        // Read before anything is replaced, so that both dialogs can tell an update from a first
        // install.
        bool gia = File.Exists(Exe);
        if (!silenzioso)
        {
            string msg = gia
               ? "Zalrevia PDF è già installato su questo computer.\n\nLo sostituisco con la versione " + Versione + "?\n(Documenti, impostazioni e cronologia delle revisioni restano al loro posto.)"
               : "Installo Zalrevia PDF " + Versione + " su questo computer?\n\nNon servono diritti di amministratore.";
            // Cancelling returns 2 before any file or registry key is touched.
            if (MessageBox.Show(msg, "Zalrevia PDF", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 2;
        }

        Form attesa = null;
        if (!silenzioso)
        {
            attesa = new Form();
            attesa.Text = "Zalrevia PDF"; attesa.FormBorderStyle = FormBorderStyle.FixedDialog;
            attesa.ControlBox = false; attesa.StartPosition = FormStartPosition.CenterScreen;
            attesa.ClientSize = new System.Drawing.Size(380, 90);
            Label l = new Label(); l.Text = "Installazione in corso, qualche secondo…"; l.Dock = DockStyle.Fill;
            l.TextAlign = System.Drawing.ContentAlignment.MiddleCenter; l.Font = new System.Drawing.Font("Segoe UI", 11);
            // The window is modeless, and DoEvents paints it once because the work below blocks
            // the UI thread.
            attesa.Controls.Add(l); attesa.Show(); Application.DoEvents();
        }

        try
        {
            // Running instances must exit before their files can be deleted and overwritten.
            ChiudiProgramma();
            SvuotaCartella();
            Directory.CreateDirectory(cartella);

            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("programma.zip"))
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry v in zip.Entries)
            {
                // The full path is resolved, and entries that do not fall under the folder's full
                // path are skipped.
                string dest = Path.GetFullPath(Path.Combine(cartella, v.FullName));
                if (!dest.StartsWith(Path.GetFullPath(cartella), StringComparison.OrdinalIgnoreCase)) continue;
                // Archive entries ending in a separator are folders; all other entries overwrite
                // any existing file.
                if (v.FullName.EndsWith("/") || v.FullName.EndsWith("\\"))
                    Directory.CreateDirectory(dest);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    v.ExtractToFile(dest, true);
                }
            }

            // This path goes into the uninstall command.
            string dis = Path.Combine(cartella, "Disinstalla.exe");
            // Shortcuts and registry are written only after extraction succeeds, so a failed
            // extraction leaves them unchanged.
            Collega();
            Registra(dis);
        }
        finally { if (attesa != null) attesa.Close(); }

        if (!silenzioso)
        {
            DialogResult r = MessageBox.Show(
                "Zalrevia PDF " + Versione + (gia ? " ha sostituito la versione precedente." : " è installato.") +
                "\n\nLo trovi sul Desktop, nel menu Start, in «Apri con» e nel menu del tasto destro dei PDF." +
                (nonAvviare ? "" : "\n\nLo apro adesso?"), "Zalrevia PDF",
                nonAvviare ? MessageBoxButtons.OK : MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            // A Yes answer can only come from the YesNo buttons, which are shown only when
            // launching is allowed.
            if (r == DialogResult.Yes && !nonAvviare) Process.Start(Exe);
        }
        return 0;
    }

    static void Collega()
    {
        // The shell object is late-bound, so every call below goes through reflection by member
        // name.
        object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        Type sh = shell.GetType();
        string[] lnk = Collegamenti();
        for (int i = 0; i < lnk.Length; i++)
        {
            object collegamento = sh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk[i] });
            Type l = collegamento.GetType();
            l.InvokeMember("TargetPath",       BindingFlags.SetProperty, null, collegamento, new object[] { Exe });
            // Only i == 2, the SendTo shortcut, gets --unisci; the others start the program
            // without arguments.
            l.InvokeMember("Arguments",        BindingFlags.SetProperty, null, collegamento, new object[] { i == 2 ? "--unisci" : "" });
            l.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, collegamento, new object[] { cartella });
            // Index 0 selects the first icon in the executable.
            l.InvokeMember("IconLocation",     BindingFlags.SetProperty, null, collegamento, new object[] { Exe + ",0" });
            l.InvokeMember("Description",      BindingFlags.SetProperty, null, collegamento, new object[] { "Zalrevia PDF - gestione PDF, moduli e verifiche" });
            l.InvokeMember("Save",             BindingFlags.InvokeMethod, null, collegamento, null);
        }
    }

    static void Scrivi(string percorso, string nome, string valore)
    {
        // CreateSubKey opens the key or creates it along with any missing parents, so callers need
        // no existence check.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(percorso))
            k.SetValue(nome, valore);
    }

    // ---------- registro: associazioni e disinstallazione ----------
    static string Classi { get { return @"Software\Classes\"; } }

    static void Verbo(string est, string nome, string testo, string argomenti)
    {
        // The verb key is chiave followed by nome; with the default chiave and "2Dividi" it is
        // ...\.pdf\shell\ZalreviaPDF2Dividi.
        string chiavev = Classi + "SystemFileAssociations\\" + est + "\\shell\\" + chiave + nome;
        Scrivi(chiavev, "MUIVerb", testo);
        Scrivi(chiavev, "Icon", "\"" + Exe + "\",0");
        // argomenti must end with a space or be empty: "--dividi " gives "...\ZalreviaPDF.exe"
        // --dividi "%1".
        Scrivi(chiavev + "\\command", "", "\"" + Exe + "\" " + argomenti + "\"%1\"");
    }

    static void Registra(string dis)
    {
        // The ProgID added to the .pdf Open With list and removed by Disinstalla using the same
        // name.
        string id = chiave + ".Documento";
        Scrivi(Classi + id, "", "Documento PDF (Zalrevia PDF)");
        Scrivi(Classi + id + "\\DefaultIcon", "", "\"" + Exe + "\",0");
        Scrivi(Classi + id + "\\shell\\open", "", "Apri con Zalrevia PDF");
        Scrivi(Classi + id + "\\shell\\open\\command", "", "\"" + Exe + "\" \"%1\"");
        // The ProgID is a value name with empty data under OpenWithProgids, which adds an Open
        // With entry without replacing the default handler for .pdf.
        Scrivi(Classi + ".pdf\\OpenWithProgids", id, "");

        // These three verb names must match the list Disinstalla removes.
        Verbo(".pdf", "1Apri",     "Apri con Zalrevia PDF",                    "");
        Verbo(".pdf", "2Dividi",   "Zalrevia PDF: dividi in pagine singole",   "--dividi ");
        Verbo(".pdf", "3Comprimi", "Zalrevia PDF: crea una copia compressa",   "--comprimi ");
        foreach (string ex in Estensioni)
            Verbo(ex, "Converti", "Converti in PDF con Zalrevia PDF", "");

        // Paths are quoted so that Parti keeps spaces together when an update reads the command
        // back. With the defaults it reads "...\Disinstalla.exe" /disinstalla /cartella
        // "...\ZalreviaPDF" /chiave ZalreviaPDF.
        string comando = "\"" + dis + "\" /disinstalla /cartella \"" + cartella + "\" /chiave " + chiave
                         + (collegamenti != null ? " /collegamenti \"" + collegamenti + "\"" : "");
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ChiaveDis))
        {
            k.SetValue("DisplayName",          "Zalrevia PDF");
            k.SetValue("DisplayVersion",       Versione);
            k.SetValue("Publisher",            "Studio Software Esempio");
            k.SetValue("DisplayIcon",          Exe);
            k.SetValue("InstallLocation",      cartella);
            k.SetValue("URLInfoAbout",         "https://www.produttore.example");
            k.SetValue("UninstallString",      comando);
            k.SetValue("QuietUninstallString", comando + " /silenzioso");
            // Marks the entry as offering only removal, not modify or repair.
            k.SetValue("NoModify",             1, RegistryValueKind.DWord);
            k.SetValue("NoRepair",             1, RegistryValueKind.DWord);
        }
    }

    /// <summary>
    /// Built from chiave at each use, so a /chiave or /aggiorna value changes which entry is read
    /// and written.
    /// </summary>
    static string ChiaveDis { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + chiave; } }

    static void Togli(string percorso)
    {
        // With false, a missing key does not throw, and any other error is swallowed, so
        // uninstalling continues.
        try { Registry.CurrentUser.DeleteSubKeyTree(percorso, false); } catch { }
    }

    // ---------- disinstallazione ----------
    static int Disinstalla()
    {
        // Cancelling returns 2 and changes nothing.
        if (!silenzioso && MessageBox.Show("Tolgo Zalrevia PDF da questo computer?\n\nI tuoi documenti non vengono toccati.",
            "Zalrevia PDF", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 2;

        // Undoes Installa step by step, using the same names it wrote.
        ChiudiProgramma();
        foreach (string f in Collegamenti()) { try { File.Delete(f); } catch { } }

        string id = chiave + ".Documento";
        Togli(Classi + id);
        // Opened writable so that only this ProgID's value is removed, leaving other programs'
        // entries intact.
        try { RegistryKey k = Registry.CurrentUser.OpenSubKey(Classi + ".pdf\\OpenWithProgids", true);
              if (k != null) { k.DeleteValue(id, false); k.Dispose(); } } catch { }
        foreach (string v in new string[] { "1Apri", "2Dividi", "3Comprimi" })
            Togli(Classi + "SystemFileAssociations\\.pdf\\shell\\" + chiave + v);
        foreach (string ex in Estensioni)
            Togli(Classi + "SystemFileAssociations\\" + ex + "\\shell\\" + chiave + "Converti");
        Togli(ChiaveDis);

        // Questo EXE può stare nella cartella da togliere:
        // la cancella un processo a parte, dopo qualche secondo.
        if (cartella.IndexOf('"') < 0)
        {
            // ping -n 3 waits about two seconds, so this EXE can exit and release the folder
            // before del runs; rmdir removes the folder only if no files of the user are left.
            string cmd = "/c ping 127.0.0.1 -n 3 >nul & del /q \"" + Exe + "\" \"" + Path.Combine(cartella, "Disinstalla.exe") +
                         "\" & rmdir \"" + cartella + "\"";
            // A separate cmd process does the file deletion because this executable may sit in the
            // folder and cannot delete itself while running.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmd);
            psi.CreateNoWindow = true; psi.UseShellExecute = false;
            // The temp folder is the working directory, so the command does not hold the folder it
            // is about to remove.
            psi.WorkingDirectory = Path.GetTempPath();
            Process.Start(psi);
        }

        // In silent mode this confirmation is not shown.
        Dici("Zalrevia PDF è stato tolto da questo computer.", MessageBoxIcon.Information);
        return 0;
    }
}
