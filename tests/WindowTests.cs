/*
 * Drives MainForm and VirtualPad end to end under a temporary config root. Each test points
 * XDG_CONFIG_HOME at a fresh folder and clears VIGEM_BUS. It then reaches private members by
 * reflection to click controls, press keys and read the live Settings. The tests check reading an
 * existing settings file, copying over an old folder, rebinding keys with an immediate save, and
 * how VirtualPad reports a missing bus driver.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using AzimuthMapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The window and the virtual controller, as Program.Main joins them.
// Needs a display: run under xvfb-run.
public class WindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "azm-test-" + Guid.NewGuid().ToString("N"));

    public WindowTests()
    {
        // %AppData% under Mono
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // Setting the variable to null removes it, so a value left by another test cannot leak in.
        Environment.SetEnvironmentVariable("VIGEM_BUS", null);
        Fonts.Load();
    }

    public void Dispose()
    {
        // An IOException during cleanup is swallowed, so a folder that cannot be deleted never
        // fails a test.
        try { Directory.Delete(home, true); } catch (IOException) { }
    }

    static object Call(object target, string method, params object[] args)
    {
        // Finds non-public instance methods only. If a handler is renamed, GetMethod returns null
        // and the call throws.
        return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    static Settings SettingsOf(MainForm form)
    {
        return (Settings)typeof(MainForm).GetField("settings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
    }

    string Ini(string folder) { return Path.Combine(home, folder, "settings.ini"); }

    [Fact]
    public void MainWindowOpensWithTheSettingsItFinds()
    {
        Directory.CreateDirectory(Path.Combine(home, "AzimuthMapper"));
        // A Key.RT line follows the keymap name, and the test expects that line to override the
        // keymap's own RT keys.
        File.WriteAllText(Ini("AzimuthMapper"), "Keymap=" + Keymaps.NfsModern + "\nTheme=dark\nMouseSensitivity=77\nKey.RT=Up\nMouseSteering=1\n");
        using (var form = new MainForm())
        {
            form.Show();
            Application.DoEvents();
            // The expected client size is the 1200 by 840 design size, scaled through Ui.Px.
            Assert.Equal(new Size(Ui.Px(1200f), Ui.Px(840f)), form.ClientSize);
            Assert.Same(Theme.Dark, Theme.P);
            Settings s = SettingsOf(form);
            Assert.Equal(77, s.MouseSensitivity);
            Assert.Equal(new[] { 0x26, 0 }, s.Bindings[(int)PadInput.RT]);

            // Turning the pointer on turns steering off, and that is saved at once.
            Call(typeof(MainForm).GetField("swPointer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form), "OnLeftClick");
            // The file is read straight after the click, so the save must already have happened.
            Assert.Contains("MouseSteering=0", File.ReadAllText(Ini("AzimuthMapper")));
            form.Close();
        }
    }

    [Fact]
    public void FirstStartCarriesOverTheOldKeyPadFolder()
    {
        Directory.CreateDirectory(Path.Combine(home, "AzimuthKeyPad", "keymaps"));
        // Only the old AzimuthKeyPad folder exists. The form is expected to use its settings and
        // copy its keymaps into AzimuthMapper.
        File.WriteAllText(Ini("AzimuthKeyPad"), "Theme=light\nBeep=0\n");
        File.WriteAllText(Path.Combine(home, "AzimuthKeyPad", "keymaps", "Mine.keymap"), "Name=Mine\nKey.RT=Up\n");
        using (var form = new MainForm())
        {
            Assert.False(SettingsOf(form).Beep);
            Assert.True(File.Exists(Path.Combine(home, "AzimuthMapper", "keymaps", "Mine.keymap")));
            form.Close();
        }
    }

    [Fact]
    public void ClickingAKeyBoxAndPressingAKeyRebindsAndMovesIt()
    {
        using (var form = new MainForm())               // no settings yet: the Forza template
        {
            form.Show();
            // Arms slot 0 of A, so the next key that is accepted lands there.
            Call(form, "OnCellClicked", PadInput.A, 0);
            Call(form, "OnKeyDown", new KeyEventArgs(Keys.F8));     // a shortcut key is not taken
            Call(form, "OnKeyDown", new KeyEventArgs(Keys.W));      // W was Accelerate's first key
            Settings s = SettingsOf(form);
            Assert.Equal(new[] { 0x57, 0x0D }, s.Bindings[(int)PadInput.A]);
            // W is taken off RT, which is left with 0x01 in its first slot.
            Assert.Equal(new[] { 0x01, 0 }, s.Bindings[(int)PadInput.RT]);
            // The new binding is saved at once, written out as key names.
            Assert.Contains("Key.A=W,Enter", File.ReadAllText(Ini("AzimuthMapper")));

            Call(form, "OnCellRightClicked", PadInput.A, 1);         // right-click clears
            // Slot 1 is emptied, and slot 0 keeps W.
            Assert.Equal(new[] { 0x57, 0 }, s.Bindings[(int)PadInput.A]);
            form.Close();
        }
    }

    [Fact]
    public void VirtualPadTellsAMissingBusDriverApart()
    {
        Environment.SetEnvironmentVariable("VIGEM_BUS", "absent");
        // With VIGEM_BUS set to "absent", TryCreate returns null and reports the driver as
        // missing.
        Assert.Null(VirtualPad.TryCreate(out PadProblem problem, out string why));
        Assert.Equal(PadProblem.DriverMissing, problem);

        Environment.SetEnvironmentVariable("VIGEM_BUS", null);
        // With the variable cleared, a pad is expected to be created and to accept a state with RT
        // at 255 and A pressed.
        using (VirtualPad pad = VirtualPad.TryCreate(out problem, out why))
        {
            Assert.Equal(PadProblem.None, problem);
            Assert.True(pad.Send(new PadState { RT = 255, Buttons = Inputs.BtnA }));
        }
    }
}
