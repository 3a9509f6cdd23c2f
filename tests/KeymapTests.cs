using AzimuthMapper;
using Xunit;

// Keymaps, shortcuts and keys.
public class KeymapTests
{
    const int F6 = 0x75, F7 = 0x76, F8 = 0x77, Space = 0x20, Enter = 0x0D, W = 0x57, S = 0x53;

    [Fact]
    public void ShortcutKeysCannotBeBoundAway()
    {
        // The same keys Engine uses as hot keys.
        Assert.True(KeyNames.IsReserved(F6) && KeyNames.IsReserved(F7) && KeyNames.IsReserved(F8));
        Assert.False(KeyNames.IsCapturable(F8));
        Assert.True(KeyNames.IsCapturable(Space));

        int[][] t = Keymap.NewTable();
        // F8 and F7 are dropped, Space takes the first slot, and the second slot stays 0.
        Keymap.ReadBindingLine("Key.A", "F8,Space,F7", t);
        Assert.Equal(new[] { Space, 0 }, t[(int)PadInput.A]);
    }

    [Fact]
    public void MouseSteeringAndPointerSwitchEachOtherOff()
    {
        var e = new Engine(Settings.Defaults());
        e.SetMouseSteering(true);
        e.SetMousePointer(true);
        Assert.True(e.MousePointer);
        Assert.False(e.MouseSteering);
        e.SetMouseSteering(true);
        Assert.False(e.MousePointer);
        e.SetMouseSteering(false);
        Assert.False(e.MouseSteering || e.MousePointer);
    }

    [Fact]
    public void KeymapSurvivesSerializeAndParse()
    {
        var km = new Keymap { Name = "Drift setup", Bindings = Keymap.CopyTable(Keymaps.Default.Bindings) };
        km.Bindings[(int)PadInput.Guide][0] = 0xE2;     // an id-named key
        // An unnamed key must round-trip through its VK_ form.
        km.Bindings[(int)PadInput.LeftUp][0] = 0x92;    // an unnamed one, written as VK_92
        Keymap back = Keymap.Parse(km.Serialize(), "file name");
        Assert.Equal("Drift setup", back.Name);
        Assert.True(Keymap.SameBindings(km.Bindings, back.Bindings));
        // With no Name line, the name passed in is used.
        Assert.Equal("file name", Keymap.Parse("Key.RT=W\n", "file name").Name);
    }

    [Fact]
    public void MalformedKeymapLinesAreSkipped()
    {
        string text = "# comment\r\nnot a line\r\n=W\r\nName=\u0007  \r\nKey.Nope=W\r\nKey.RT=W,W,Bogus,VK_FF,S,D\r\nKey.LT=\r\n";
        Keymap km = Keymap.Parse(text, "fallback");
        Assert.Equal("fallback", km.Name);
        Assert.Equal(new[] { W, S }, km.Bindings[(int)PadInput.RT]);
        Assert.Equal(new[] { 0, 0 }, km.Bindings[(int)PadInput.LT]);

        // Names are cut to 40 characters and all whitespace is removed, inner tabs included.
        Assert.Equal(40, Keymap.CleanName(new string('x', 60)).Length);
        Assert.Equal("ab", Keymap.CleanName("  a\tb  "));
    }

    [Fact]
    public void FileNamesFromKeymapNamesAreSafe()
    {
        // Characters not allowed in file names become underscores, trailing dots are cut, and a
        // name left empty becomes "keymap".
        Assert.Equal("a_b_c_.keymap", Keymap.FileNameFor("a/b:c?"));
        Assert.Equal("Trail.keymap", Keymap.FileNameFor("Trail..."));
        Assert.Equal("keymap.keymap", Keymap.FileNameFor("..."));
    }

    [Fact]
    public void KeySameBindingsIgnoresSlotOrder()
    {
        int[][] a = Keymap.NewTable(), b = Keymap.NewTable();
        a[0][0] = Space; a[0][1] = Enter;
        b[0][0] = Enter; b[0][1] = Space;
        // The order of the slots within one input doesn't matter; their contents do.
        Assert.True(Keymap.SameBindings(a, b));
        b[0][1] = 0;
        Assert.False(Keymap.SameBindings(a, b));
    }
}
