using System;
using Vellevan.Core;

namespace Vellevan.Net;

/// <summary>
/// How a level's players' states travel: the host sends the definitions and the conditions of each player, so
/// every machine measures the same states the same way.
/// </summary>
public static class PlayerStatesCodec
{
    // Seconds travel in hundredths.
    private const float Hundredths = 100f;

    public static void WriteTables(BitWriter w, Definitions d)
    {
        // With no states at all, the whole section costs one bit.
        bool any = d.PlayerStates.Count > 0;
        w.Bool(any);
        if (!any) return;
        w.Write((uint)d.PlayerConditions.Count, 5);
        foreach (string name in d.PlayerConditions) w.String(name);
        w.Write((uint)d.PlayerStates.Count, 6);
        foreach (PlayerStateDef s in d.PlayerStates)
        {
            w.String(s.Name);
            // Of travels in 9 bits, so values from 0 to 511.
            w.Write((uint)s.Of, 9);
            w.Write((uint)s.Moves.Length, 4);
            foreach (int m in s.Moves) w.VarUInt((uint)m);
            w.Write((uint)s.When.Length, 4);
            foreach (PlayerTest test in s.When) WriteTest(w, in test);
            WriteTest(w, in s.Strength);
            w.Signed(s.Priority, 8);
            // Along is stored one higher, so -1 through 2 fit in two bits.
            w.Write((uint)(s.Along + 1), 2);
        }
    }

    private static void WriteTest(BitWriter w, in PlayerTest t)
    {
        w.Write((uint)t.Kind, 4);
        if (t.Kind == PlayerMeasure.Chance) return;                        // a chance has nothing more to say
        if (t.Kind == PlayerMeasure.Condition || t.Kind == PlayerMeasure.Holding) { w.VarUInt((uint)Math.Max(0, t.Word)); return; }

        // Example: 1.25 seconds travels as 125; the reader divides by 100 to get it back.
        w.Int((int)Math.Round(t.Lo * Hundredths));
        // An infinite upper bound is left out; the reader then uses positive infinity.
        w.Bool(!float.IsInfinity(t.Hi));
        if (!float.IsInfinity(t.Hi)) w.Int((int)Math.Round(t.Hi * Hundredths));
    }

    public static void ReadTables(BitReader r, Definitions d)
    {
        // Replacing rather than appending, so reading the same level again does not double every state.
        d.PlayerConditions.Clear();
        d.PlayerStates.Clear();
        if (!r.Bool()) return;
        // sixteen conditions, thirty-two players' states, eight movements and eight tests in each
        int conditions = (int)r.Read(5);
        if (conditions > PlayerStates.MostConditions) { r.Refuse($"{conditions} conditions of the players' states; a level names at most {PlayerStates.MostConditions}"); return; }
        // An overrun stops the loop early, leaving fewer conditions than the count said.
        for (int i = 0; i < conditions && !r.Overrun; i++) d.PlayerConditions.Add(r.String()!);
        int count = (int)r.Read(6);
        if (count > PlayerStates.MostStates) { r.Refuse($"{count} players' states; a level says at most {PlayerStates.MostStates}"); return; }
        for (int i = 0; i < count && !r.Overrun; i++)
        {
            var state = new PlayerStateDef { Name = r.String()!, Of = (int)r.Read(9) };
            int wanted = (int)r.Read(4);
            if (wanted > PlayerStates.MostMoves) { r.Refuse($"a player's state of {wanted} movements; one lists at most {PlayerStates.MostMoves}"); return; }
            state.Moves = new int[wanted];
            for (int j = 0; j < wanted; j++)
            {
                uint move = r.VarUInt();
                if (move >= d.Moves.Count) { r.Refuse($"a player's state names movement {move}, past the tables' {d.Moves.Count}"); return; }
                state.Moves[j] = (int)move;
            }
            int tests = (int)r.Read(4);
            if (tests > PlayerStates.MostTests) { r.Refuse($"a player's state of {tests} tests; one says at most {PlayerStates.MostTests}"); return; }
            state.When = new PlayerTest[tests];
            // A refused test is still stored; the reader's refusal stands for the whole section.
            for (int j = 0; j < tests && !r.Overrun; j++) state.When[j] = ReadTest(r, d);
            state.Strength = ReadTest(r, d);
            state.Priority = r.Signed(8);
            state.Along = (sbyte)(r.Read(2) - 1);
            d.PlayerStates.Add(state);
        }
    }

    /// <summary>One test — measure and range — refused if it is a measure this game does not know or names a
    /// condition the tables do not have.</summary>
    private static PlayerTest ReadTest(BitReader r, Definitions d)
    {
        var test = new PlayerTest { Kind = (PlayerMeasure)r.Read(4), Hi = float.PositiveInfinity };
        if (test.Kind == PlayerMeasure.Chance) return test;
        if ((int)test.Kind > 9)
        { r.Refuse($"a player's state tests measure {(int)test.Kind}, which no game knows"); return test; }
        if (test.Kind == PlayerMeasure.Condition || test.Kind == PlayerMeasure.Holding)
        {
            test.Word = (int)Math.Min(int.MaxValue, r.VarUInt());
            if (test.Kind == PlayerMeasure.Condition && test.Word >= d.PlayerConditions.Count)
                r.Refuse($"a player's state names condition {test.Word}, past the tables' {d.PlayerConditions.Count}");
            return test;
        }
        test.Lo = r.Int() / Hundredths;
        if (r.Bool()) test.Hi = r.Int() / Hundredths;
        return test;
    }

    /// <summary>A player's own row: sixteen conditions of four bits each, only the set ones sent.</summary>
    public static void WriteRoster(BitWriter w, RosterEntry e)
    {
        ulong set = e.Conditions;
        w.Bool(set != 0);
        if (set == 0) return;
        uint named = 0;
        // Bit n of the mask is set when the n-th nibble is non-zero, so only those nibbles follow.
        for (int n = 0; n < 16; n++) if (((set >> n * 4) & 0xF) != 0) named |= 1u << n;
        w.Write(named, 16);
        for (int n = 0; n < 16; n++) if ((named & (1 << n)) != 0) w.Write((uint)((set >> n * 4) & 0xF), 4);
    }

    public static void ReadRoster(BitReader r, RosterEntry e)
    {
        // The row is cleared first, so a player sent with no conditions loses any they had before.
        e.Conditions = 0;
        if (!r.Bool()) return;
        uint named = r.Read(16);
        for (int n = 0; n < 16; n++)
            if ((named & (1 << n)) != 0) e.Conditions |= (ulong)r.Read(4) << n * 4;
    }
}
