using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AzimuthMapper
{
    internal static class Program
    {
        /// <summary>
        /// Has to equal both the manifest resource name and the requested assembly name plus
        /// ".dll".
        /// </summary>
        private const string EmbeddedLib = "Nefarius.ViGEm.Client.dll";

        /// <summary>
        /// WinForms needs a single-threaded apartment. The resolver is hooked first so it is in
        /// place before any code needing the library runs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The ViGEmClient library ships as an embedded resource so the app is one self-contained
            // exe. This hands it to the loader.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;

            // Single instance — if Azimuth Mapper is already running, point the user to the copy
            // that's open instead.
            using (var mutex = new Mutex(true, "AzimuthMapper.SingleInstance", out bool isFirst))
            {
                // The mutex is created owned and held for the whole using block, so any later
                // launch gets isFirst false until this one exits.
                if (!isFirst)
                {
                    MessageBox.Show("Azimuth Mapper is already running — look for it on your taskbar.",
                         "Azimuth Mapper", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Both calls must come before any window is created.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // A crash here would otherwise die silently. Route anything unhandled to a dialog,
                // so a user who hits it can say something more useful than "it didn't open".
                Application.ThreadException += (s, e) => ShowCrash(e.Exception);
                // ExceptionObject need not be an Exception. The cast then yields null, which
                // ShowCrash reports as "unknown error".
                AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowCrash(e.ExceptionObject as Exception);

                // Fonts are loaded before MainForm is built, because widgets fetch them during
                // painting.
                Fonts.Load();
                Application.Run(new MainForm());
            }
        }

        private static void ShowCrash(Exception ex)
        {
            // The crash handler must never throw itself.
            try
            {
                MessageBox.Show("Something went wrong:\n\n" + (ex?.Message ?? "unknown error"),
                    "Azimuth Mapper", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) { /* nothing more we can do */ }
        }

        /// Extracts our embedded ViGEm library to a per-user folder and loads it.
        private static Assembly ResolveEmbedded(object sender, ResolveEventArgs args)
        {
            // Returning null for any other assembly leaves it to normal resolution.
            if (new AssemblyName(args.Name).Name + ".dll" != EmbeddedLib) return null;
            byte[] bytes;
            using (Stream s = typeof(Program).Assembly.GetManifestResourceStream(EmbeddedLib))
            {
                // No such resource means no resolution.
                if (s == null) return null;
                using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
            }
            // Extract to a PER-USER folder (not TEMP): a DLL must not be loaded out of a
            // world-writable folder. LocalApplicationData is already restricted to this user.
            try
            {
                // The folder is keyed by byte length, so a build of a different size extracts
                // beside the old one. An existing file of matching length is reused without
                // comparing contents.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "AzimuthMapper", "lib-" + bytes.Length);
                string path = Path.Combine(dir, EmbeddedLib);
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, bytes);   // overwrite if changed, or self-heal a bad copy
                }
                // If any file step fails, the catch falls back to loading straight from the bytes
                // in memory.
                return Assembly.LoadFrom(path);
            }
            catch (Exception) { return Assembly.Load(bytes); }
        }
    }
}
