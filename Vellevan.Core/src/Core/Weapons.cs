/*
 * Turns weapon timings into ticks and fix16 shares, where 65536 is one. It picks the weapon a
 * player melees with or shows. Attacked writes LastAttack and Row on PlayerState, and Readiness
 * and Charged read them back; a LastAttack of zero means no attack yet.
 */
using System;

namespace Vellevan.Core {
  /// <summary>The settled rules of weapons.</summary>
  public static class Weapons {
    public const int ContentLevel = 41;

    public const int LeastShare = 13107;
    public const double LeastCooldown = 0.05;
    public const double MostCooldown = 10.0;
    public const double MostCharge = 5.0;
    public const double LeastDraw = 0.2;
    public const double MostDraw = 5.0;
    public const double LeastComboGap = 0.05;
    public const double MostComboGap = 5.0;
    public const double LeastFactor = 0.1;
    public const double MostFactor = 5.0;
    public const int MostCombo = 8;
    public const int DefaultComboGapMs = 1000;
    public const double LeastAttackSpeed = 0.2;
    public const double MostAttackSpeed = 5.0;

    /// <summary>Divisible by every combo length up to <see cref="MostCombo"/>, so the row wraps without skipping a hit.</summary>
    public const int RowCycle = 840;

    public const int RememberedSeconds = 30;

    public const int ShownCooldownMs = 300;

    /// <summary>Ticks that <paramref name="ms"/> milliseconds take at <paramref name="tickRate"/>, sped up by <paramref name="speed"/> (fix16, added to one); never less than one.</summary>
    public static int Ticks(int ms, int tickRate, int speed) {
      // For example, 500 ms at 20 ticks a second with speed 0 is 655,360,000 / 65,536,000 = 10
      // ticks, and speed 65536 halves that to 5. The floor of 13107, about 0.2, caps slowing at
      // about five times, and the division rounds up.
      long speedTimes = 65536 + speed;
      if (speedTimes < LeastShare) speedTimes = LeastShare;
      long denominator = 1000L * speedTimes;
      long numerator = (long)Math.Max(0, ms) * tickRate * 65536;
      return (int)Math.Max(1, (numerator + denominator - 1) / denominator);
    }

    /// <summary>
    /// Maps done of full into fix16, from LeastShare to 65536: done 5 of 10 gives 13107 + 52429 * 5
    /// / 10 = 39321. A full of zero or less counts as fully done.
    /// </summary>
    public static int Share(long done, int full) {
      if (full <= 0 || done >= full) return 65536;
      if (done <= 0) return LeastShare;
      return LeastShare + (int)((65536 - LeastShare) * done / full);
    }

    public static int Remembered(int tickRate) { return RememberedSeconds * tickRate; }

    public static ItemDef PlainFist(WorldRules w, ref ItemDef kept) {
      // kept is a cache, and the fist is rebuilt only when the world's punch damage or knockback
      // differs from the kept one's.
      if (kept != null && kept.Damage == w.PunchDamage && kept.Knockback == w.PunchKnockback) return kept;
      return kept = new ItemDef {
        Name = "fist", Kind = ItemKind.Sword, Damage = w.PunchDamage, Knockback = w.PunchKnockback,
        Reach = WorldRules.PunchReach, CooldownMs = WorldRules.PunchCooldownMs,
      };
    }

    public static ItemDef FistOf(in PlayerState s, Definitions defs)
      => s.Fist ?? defs.FistNow;

    public static ItemDef MeleeOf(in PlayerState s, in PlayerInput input, Definitions defs) {
      // A slot past the hotbar falls back to slot 0. A wielded sword always wins; otherwise the
      // fist is used, unless punching is off or the player is drawing.
      int slot = input.Slot >= Hotbar.Bar ? 0 : input.Slot;
      var wielded = s.Hotbar != null ? defs.Item(s.Hotbar.Item(slot)) : null;
      if (wielded != null && wielded.Kind == ItemKind.Sword) return wielded;
      if (!defs.World.Punch || Player.Drawing(s, input, defs)) return null;
      return FistOf(s, defs);
    }

    public static ItemDef Shown(in PlayerState s, Definitions defs) {
      var wielded = s.Hotbar != null ? defs.Item(s.Hotbar.Item(s.Held)) : null;
      if (wielded != null && (wielded.Kind == ItemKind.Sword || wielded.Kind == ItemKind.Bow)) return wielded;
      if (!defs.World.Punch || (wielded != null && wielded.Grip != null)) return wielded;
      return FistOf(s, defs);
    }

    public static int Attacked(ref PlayerState s, ItemDef w, uint seq, int tickRate, int share) {
      // A charging weapon scales the share by how far its charge has come since the last attack,
      // and the first attack ever is taken at full share.
      if (w.ChargeMs > 0 && s.LastAttack != 0)
        share = Fix.Mul(share, Share(seq - s.LastAttack, Ticks(w.ChargeMs, tickRate, s.AttackSpeed)));
      int gap = ItemDef.Ticks(w.ComboGapMs, tickRate);
      // Row goes up only when this attack falls within the combo gap of the last one. With a 3-hit
      // combo, rows 0, 1 and 2 pick hits 0, 1 and 2, and row 3 picks hit 0 again.
      s.Row = (ushort)(s.LastAttack != 0 && seq - s.LastAttack <= (uint)gap ? (s.Row + 1) % RowCycle : 0);
      s.LastAttack = seq;
      int hit = w.Combo.Length > 0 ? w.Combo[s.Row % w.Combo.Length] : 65536;
      return Fix.Mul(share, hit);
    }

    /// <summary>
    /// Gives a value from 0 to 1, the lower of cooldown progress and charge. For a drawing weapon
    /// mid-windup it reports draw progress instead and sets drawing.
    /// </summary>
    public static float Readiness(in PlayerState s, ItemDef w, uint seq, int tickRate, out bool drawing) {
      drawing = false;
      if (w == null) return 1;
      if (w.Kind == ItemKind.Bow) {
        uint ready = w.ShotCooldownMs > 0 ? Cooldowns.Of(s.Cooldowns, w.Id) : 0;
        float wait = ready > seq ? 1 - Math.Min(1, (float)(ready - seq) / Ticks(w.ShotCooldownMs, tickRate, s.AttackSpeed)) : 1;
        return Math.Min(wait, Charged(s, w, seq, tickRate));
      }
      if (w.Draws && s.Windup > 0) { drawing = true; return Math.Min(1, (float)s.Windup / Ticks(w.DrawMs, tickRate, s.AttackSpeed)); }
      float readyFor = s.ReadyAt != 0 && s.ReadyAt > seq
        ? 1 - Math.Min(1, (float)(s.ReadyAt - seq) / Ticks(w.CooldownMs, tickRate, s.AttackSpeed)) : 1;
      return Math.Min(readyFor, Charged(s, w, seq, tickRate));
    }

    static float Charged(in PlayerState s, ItemDef w, uint seq, int tickRate)
      => w.ChargeMs <= 0 || s.LastAttack == 0 ? 1
         : Math.Min(1, (float)(seq - s.LastAttack) / Ticks(w.ChargeMs, tickRate, s.AttackSpeed));

    public static bool ShowsReadiness(ItemDef w) {
      if (w == null) return false;
      if (w.ChargeMs > 0) return true;
      if (w.Kind == ItemKind.Bow) return w.ShotCooldownMs >= ShownCooldownMs;
      return w.Draws || w.CooldownMs >= ShownCooldownMs;
    }

    /// <summary>
    /// Rounds a fix16 strength to the nearest eighth, clamped to 0..15: 32768 gives (262144 +
    /// 32768) &gt;&gt; 16 = 4.
    /// </summary>
    public static int Eighths(int strength) => Math.Max(0, Math.Min(15, (int)((strength * 8L + 32768) >> 16)));
  }
}
