namespace AzimuthMapper
{
    // The pad inputs, in the order of Inputs.All: every table is indexed by (int)input.
    public enum PadInput
    {
        RT, LT, SteerLeft, SteerRight,
        A, B, X, Y, LB, RB, Menu, View,
        DUp, DDown, DLeft, DRight,
        LookLeft, LookRight, LookUp, LookDown,
        LeftUp, LeftDown, LS, RS, Guide,
    }

    // One row of Inputs.All: the input, its keymap-file id, the badge on screen, what it does
    // in the game, and its button bit (0 for the analogue inputs).
    public sealed class InputInfo
    {
        public readonly PadInput Input;
        public readonly string Id;
        public readonly string Badge;
        public readonly string Name;
        public readonly ushort Button;

        public InputInfo(PadInput input, string id, string badge, string name, ushort button)
        {
            Input = input; Id = id; Badge = badge; Name = name; Button = button;
        }
    }

    // A titled group of rows in the bindings list.
    public sealed class InputSection
    {
        public readonly string Title;
        public readonly PadInput[] Inputs;

        public InputSection(string title, params PadInput[] inputs)
        {
            Title = title; Inputs = inputs;
        }
    }

    // The parts of the controller picture that can be hovered and clicked.
    internal enum PadPart
    {
        None, A, B, X, Y, LB, RB, LT, RT, View, Menu, Guide, DUp, DDown, DLeft, DRight, LS, RS,
    }

    // What the mouse does: nothing, steering, or the game's pointer.
    public enum MouseMode { Off, Steering, Pointer }
}
