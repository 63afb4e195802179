/*
 * Body states follow the game's own moves. Each animal kind, in d.Animals order and with no count
 * of kinds, sends its states: name, owner, timing, move uses and an optional play part. The reader
 * reads the moves first so move numbers can be checked against d.Moves. It spends one shared
 * budget of 20000 frames over all kinds and lets BodyStates.Problem judge each kind before going
 * on.
 */
namespace Vellevan.Net;

using System;
using Vellevan.Core;

/// <summary>
/// A game's body states: the game's own moves first, through MovesCodec, then each animal kind's
/// states. Only this codec writes a definition's states.
/// </summary>
public static class StatesCodec
{
    public static void Write(BitWriter w, Definitions d)
    {
        MovesCodec.Write(w, d);
        foreach (AnimalDef a in d.Animals)
        {
            w.VarUInt((uint)a.States.Count);
            foreach (BodyStateDef s in a.States)
            {
                w.String(s.Name);
                // Of goes up by one in four bits, so -1 through 14 fit.
                w.Write((uint)(s.Of + 1), 4);
                w.VarUInt((uint)s.When);
                w.VarUInt((uint)s.Moves.Length);
                foreach (MoveUse u in s.Moves)
                {
                    // a built-in's own number bare below MoveNames.Length, a move of this game's
                    // behind its number
                    w.VarUInt((uint)(u.Written > 0 ? BodyStates.MoveNames.Length + u.Written - 1 : (int)u.Move));
                    w.Byte(u.Amount);
                    w.Byte(u.Speed);
                }
                w.Bool(s.SaysPlay);
                if (s.SaysPlay)
                {
                    w.Bool(s.Holds);
                    w.Bool(s.Stays);
                    w.VarUInt((uint)Math.Max(0, s.Seconds));
                    w.String(s.Sound ?? "");
                }
            }
        }
    }

    public static void Read(BitReader r, Definitions d)
    {
        MovesCodec.Read(r, d);
        if (r.Overrun) return;
        int frames = 0; // one budget across the kinds, counted before each costs anything
        foreach (AnimalDef a in d.Animals)
        {
            uint count = r.VarUInt();
            // Checked before any of this kind's states are read, so a count beyond what is left of
            // the budget is refused at once.
            if (count > 20000 - frames) { r.Refuse(); return; }
            for (uint i = 0; i < count && !r.Overrun; i++)
            {
                var s = new BodyStateDef { Name = r.String() ?? "" };
                s.Of = (int)r.Read(4) - 1;
                s.When = (int)Math.Min(r.VarUInt(), int.MaxValue);
                uint uses = r.VarUInt();
                // Each state costs its move count but at least one, so empty states still draw on
                // the budget; clamping to 20001 keeps the cast from overflowing and still trips
                // the check below.
                frames += Math.Max(1, (int)Math.Min(uses, 20001u));
                if (frames > 20000) { r.Refuse(); return; }
                var moves = new MoveUse[(int)uses];
                for (int j = 0; j < uses && !r.Overrun; j++)
                {
                    uint number = r.VarUInt();
                    if (number >= BodyStates.MoveNames.Length + d.Moves.Count) { r.Refuse(); return; }
                    // Arguments are evaluated left to right, so Amount is read before Speed, as
                    // they were written.
                    moves[j] = number < BodyStates.MoveNames.Length
                        ? new((BodyMove)number, r.Byte(), r.Byte())
                        : new((BodyMove)0, r.Byte(), r.Byte()) { Written = (int)number - BodyStates.MoveNames.Length + 1 };
                }
                s.Moves = moves;
                if (r.Bool())
                {
                    s.Holds = r.Bool();
                    s.Stays = r.Bool();
                    s.Seconds = (int)Math.Min(r.VarUInt(), int.MaxValue);
                    s.Sound = r.String() ?? "";
                }
                a.States.Add(s);
            }
            if (r.Overrun) return;
            // Problem gets d.Moves.Count so it can judge Written numbers; its message, prefixed
            // with the kind's name, becomes the refusal.
            string saying = BodyStates.Problem(a.States, d.Moves.Count);
            if (saying != null) { r.Refuse("the kind " + a.Name + ": " + saying); return; }
        }
    }
}
