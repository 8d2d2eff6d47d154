// Stand-in for the Windows Script Host object WScript.Shell, which is COM and which Mono lacks:
// CreateObject("WScript.Shell") makes this class instead. Save() writes the shortcut at its path
// as plain text, one line per property.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Collegamento CreateShortcut(string path) { Collegamento c = new Collegamento(); c.percorso = path; return c; }
    }

    public class Collegamento
    {
        internal string percorso;
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(percorso, new string[] {
                "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation, "Description=" + Description });
        }
    }
}
