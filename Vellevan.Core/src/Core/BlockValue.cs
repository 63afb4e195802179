namespace Vellevan.Core;

// A cell's value packed in a ulong, the same in the world, the saves and on the wire:
//   bits 0-15 kind (the block's id), 16-23 state, 24-27 turn (0-11), 28 upper (the top half of a tall shape),
//   bits 32-47 shape (0: the block's own), 48-51 sink (sixteenths the form is lowered, 0-15); the rest is 0.
// A plain block's value is its kind, so a ushort block id is a whole value.

/// <summary>Reads and writes the parts of a packed cell value.</summary>
public static class BlockValue
{
    public static ulong Of(int kind) => (ushort)kind;

    public static ulong Of(int kind, int state, int turn, int shape, bool upper = false)
        => (ushort)kind | (ulong)(byte)state << 16 | (ulong)(turn & 15) << 24 | (upper ? 1UL << 28 : 0)
        | (ulong)(ushort)shape << 32;

    public static ushort Kind(this ulong v) => (ushort)v;
    public static int State(ulong v) => (int)(v >> 16 & 255);
    public static int Turn(ulong v) => (int)(v >> 24 & 15);
    public static bool Upper(ulong v) => (v >> 28 & 1) != 0;
    public static int Shape(ulong v) => (int)(v >> 32 & 0xFFFF);
    public static int Sink(ulong v) => (int)(v >> 48 & 15);

    public static ulong WithState(ulong v, int state) => v & ~(255UL << 16) | (ulong)(byte)state << 16;
    public static ulong WithUpper(ulong v, bool upper) => upper ? v | 1UL << 28 : v & ~(1UL << 28);
    public static ulong WithSink(ulong v, int sink) => v & ~(15UL << 48) | (ulong)(sink & 15) << 48;
}
