/*
 * Runs the compiled Setup.exe under Mono as a separate process, the way a user would, with the
 * stubs folder put first in PATH. xUnit builds a new instance for each test, so each test gets its
 * own temporary folder and its own registry key name. Mono drives any "Zalrevia PDF" dialog by
 * sending key presses through xdotool and counts the presses that landed in dialoghi. Leggi reads
 * values under HKEY_CURRENT_USER, and Avviato finds a started program by its /proc command line.
 * Dispose always runs a silent uninstall and then deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Le prove eseguono il Setup.exe compilato come fa un utente: un processo a parte sotto Mono, con
// stubs/ nel PATH, cartelle temporanee e una chiave unica. Ogni processo avviato finisce qui.
public class ProveSetup : IDisposable
{
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Radice = Path.GetFullPath(Path.Combine(Base, "../../../.."));
    /// <summary>
    /// This expects the test binaries to sit under /tests/bin/ and Setup.exe under the matching
    /// /src/bin/ path; any other layout leaves Base unchanged.
    /// </summary>
    static readonly string SetupExe = Path.Combine(Base.Replace("/tests/bin/", "/src/bin/"), "Setup.exe");
    const string Classi = @"Software\Classes\";

    readonly string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string chiave = "Prova" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// The space in the folder name makes the quoting that the registry asserts check actually
    /// matter.
    /// </summary>
    string Cartella { get { return Path.Combine(tmp, "Cartella con spazi"); } }
    string Lnk { get { return Path.Combine(tmp, "lnk"); } }
    string Exe { get { return Path.Combine(Cartella, "ZalreviaPDF.exe"); } }
    string Dis { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + chiave; } }
    string Scelte { get { return "/nonavviare /cartella \"" + Cartella + "\" /chiave " + chiave + " /collegamenti \"" + Lnk + "\""; } }
    /// <summary>
    /// This is never reset, so a later count also includes the presses from earlier calls in the
    /// same test.
    /// </summary>
    int dialoghi;

    static Process Avvia(string file, string argomenti)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, argomenti);
        psi.UseShellExecute = false;
        // The colon is the Unix PATH separator.
        psi.EnvironmentVariables["PATH"] = Path.Combine(Radice, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        // This makes Mono tolerate Windows-style path case and backslashes.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(psi);
    }

    int Esegui(string argomenti, string tasto = null) { return Mono("\"" + SetupExe + "\" " + argomenti, tasto); }

    // Esegue con Mono la riga data; a ogni dialogo "Zalrevia PDF" preme tasto. Dopo 60 s il processo è terminato.
    int Mono(string riga, string tasto)
    {
        using (Process p = Avvia("mono", riga))
        {
            DateTime limite = DateTime.Now.AddSeconds(60);
            // The loop polls every 500 ms until exit or until the limit passes. When tasto is null
            // the loop body never runs and only the final wait applies.
            while (!p.WaitForExit(500) && DateTime.Now < limite && tasto != null)
                using (Process x = Avvia("xdotool", "search --onlyvisible --name \"^Zalrevia PDF$\" windowfocus --sync key " + tasto))
                {
                    // A hung xdotool is killed after 10 s. An exit code of 0 means a matching
                    // window was found and the key was sent.
                    if (!x.WaitForExit(10000)) x.Kill();
                    else if (x.ExitCode == 0) dialoghi++;
                }
            // This waits only for the time left before the 60 s limit, clamped at zero. For
            // example, after 58.7 s it waits 1300 ms. The wait after Kill lets ExitCode be read.
            if (!p.WaitForExit(Math.Max(0, (int)(limite - DateTime.Now).TotalMilliseconds))) { p.Kill(); p.WaitForExit(); }
            return p.ExitCode;
        }
    }

    /// <summary>
    /// An empty name reads the key's default value. A missing key gives null.
    /// </summary>
    static object Leggi(string percorso, string nome = "")
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(percorso))
            return k == null ? null : k.GetValue(nome);
    }

    // Mono elenca i programmi che esegue come mono-sgen: il processo si cerca dalla sua riga di comando.
    static int Avviato(string riga, int secondi)
    {
        // The search polls every 250 ms. cmdline separates arguments with NUL, so a riga
        // containing "\0" matches whole arguments. Entries that are not numbers or cannot be read
        // throw, and the catch skips them. The result is 0 if nothing was found in time.
        for (DateTime limite = DateTime.Now.AddSeconds(secondi); DateTime.Now < limite; System.Threading.Thread.Sleep(250))
            foreach (string d in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(d + "/cmdline").Contains(riga)) return int.Parse(Path.GetFileName(d)); } catch { }
        return 0;
    }

    public void Dispose()
    {
        // The exit code is ignored, so cleanup also runs after a failed test or when nothing was
        // installed.
        Esegui("/disinstalla /silenzioso " + Scelte);
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
    }

    [Fact]
    public void InstallaInSilenzio()
    {
        Directory.CreateDirectory(Cartella);
        File.WriteAllText(Path.Combine(Cartella, "mio.txt"), "dati");
        Assert.Equal(0, Esegui("/silenzioso " + Scelte));
        Assert.True(File.Exists(Path.Combine(Cartella, "mio.txt")));
        Assert.True(File.Exists(Exe));
        Assert.True(File.Exists(Path.Combine(Cartella, "Disinstalla.exe")));
        // The shortcut stub writes plain text, so its Arguments line can be asserted directly.
        Assert.Contains("Arguments=--unisci", File.ReadAllLines(Path.Combine(Lnk, "Zalrevia PDF - Unisci in un solo PDF.lnk")));
        Assert.Contains("Arguments=", File.ReadAllLines(Path.Combine(Lnk, "Zalrevia PDF.lnk")));
        Assert.Equal("\"" + Exe + "\" \"%1\"", Leggi(Classi + chiave + @".Documento\shell\open\command"));
        Assert.Equal("\"" + Exe + "\" --dividi \"%1\"", Leggi(Classi + @"SystemFileAssociations\.pdf\shell\" + chiave + @"2Dividi\command"));
        Assert.Equal("\"" + Exe + "\" \"%1\"", Leggi(Classi + @"SystemFileAssociations\.png\shell\" + chiave + @"Converti\command"));
        Assert.Equal("\"" + Path.Combine(Cartella, "Disinstalla.exe") + "\" /disinstalla /cartella \"" + Cartella + "\" /chiave " + chiave
                     + " /collegamenti \"" + Lnk + "\"", Leggi(Dis, "UninstallString"));
    }

    [Fact]
    public void InstallaConDialoghiOAnnulla()
    {
        // Escape is expected to give exit code 2 and leave no folder behind. Return is then
        // expected to install.
        Assert.Equal(2, Esegui(Scelte, "Escape"));
        Assert.NotEqual(0, dialoghi);
        Assert.False(Directory.Exists(Cartella));
        Assert.Equal(0, Esegui(Scelte, "Return"));
        Assert.True(dialoghi >= 3);
        Assert.True(File.Exists(Exe));
        // No process with Exe in its command line may appear within 2 s.
        Assert.Equal(0, Avviato(Exe, 2));
    }

    [Fact]
    public void AggiornaNellaStessaCartellaEAvvia()
    {
        Assert.Equal(0, Esegui("/silenzioso " + Scelte));
        File.WriteAllText(Exe, "vecchio");
        File.Delete(Path.Combine(Lnk, "Zalrevia PDF.lnk"));
        int finito;
        // Running `true` gives the PID of a process that has already exited, so /attendi has
        // nothing to wait for.
        using (Process p = Avvia("true", "")) { p.WaitForExit(); finito = p.Id; }

        Assert.Equal(0, Esegui("/aggiorna " + chiave + " /attendi " + finito));
        Assert.NotEqual("vecchio", File.ReadAllText(Exe));
        Assert.True(File.Exists(Path.Combine(Lnk, "Zalrevia PDF.lnk")));
        // This requires Exe, --aggiornato and 2.3 as consecutive whole arguments. The process is
        // killed afterwards because it is a live stub window.
        int avviato = Avviato(Exe + "\0--aggiornato\02.3\0", 10);
        Assert.NotEqual(0, avviato);
        Process.GetProcessById(avviato).Kill();
    }

    [Fact]
    public void DisinstallaTogliTutto()
    {
        Assert.Equal(0, Esegui("/silenzioso " + Scelte));
        var valori = new System.Collections.Generic.List<string[]> {
            new[] { Classi + chiave + ".Documento", "" }, new[] { Classi + @".pdf\OpenWithProgids", chiave + ".Documento" },
            new[] { Dis, "UninstallString" } };
        // For example, {0}2Dividi becomes Prova<guid>2Dividi.
        foreach (string verbo in new[] { @".pdf\shell\{0}1Apri", @".pdf\shell\{0}2Dividi", @".pdf\shell\{0}3Comprimi",
                                         @".jpg\shell\{0}Converti", @".jpeg\shell\{0}Converti", @".png\shell\{0}Converti" })
            valori.Add(new[] { Classi + @"SystemFileAssociations\" + string.Format(verbo, chiave), "MUIVerb" });
        Assert.All(valori, v => Assert.NotNull(Leggi(v[0], v[1])));

        // The stored UninstallString is used as the Mono command line, with /silenzioso appended.
        Assert.Equal(0, Mono(Leggi(Dis, "UninstallString") + " /silenzioso", null));
        Assert.Empty(Directory.GetFiles(Lnk));
        Assert.All(valori, v => Assert.Null(Leggi(v[0], v[1])));
        // This polls for up to 40 × 250 ms = 10 s, because the folder may disappear only after the
        // uninstaller exits.
        for (int i = 0; i < 40 && Directory.Exists(Cartella); i++) System.Threading.Thread.Sleep(250);
        Assert.False(Directory.Exists(Cartella));

        // In the second round the folder already holds a user file. Only the program files may go,
        // and mio.txt must stay.
        string mio = Path.Combine(Cartella, "mio.txt"), dis = Path.Combine(Cartella, "Disinstalla.exe");
        Directory.CreateDirectory(Cartella);
        File.WriteAllText(mio, "dati");
        Assert.Equal(0, Esegui("/silenzioso " + Scelte));
        Assert.Equal(0, Mono(Leggi(Dis, "UninstallString") + " /silenzioso", null));
        for (int i = 0; i < 40 && File.Exists(dis); i++) System.Threading.Thread.Sleep(250);
        Assert.False(File.Exists(dis) || File.Exists(Exe));
        Assert.True(File.Exists(mio));
    }

    [Fact]
    public void AggiornaSenzaInstallazioneMostraErrore()
    {
        // The key was never installed, so exit code 1 and at least one dialog are expected even
        // with /silenzioso.
        Assert.Equal(1, Esegui("/silenzioso /aggiorna " + chiave, "Return"));
        Assert.NotEqual(0, dialoghi);
    }
}
