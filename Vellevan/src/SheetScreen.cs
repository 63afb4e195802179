/*
 * Draws the character sheet as a dimmed full-screen overlay and refreshes it from the client's own
 * view each time Update runs while open. Update builds a shape key from the attribute names and
 * the made-stat bitmask, and calls Build to recreate the rows only when that key changes;
 * otherwise it only rewrites texts that differ and toggles the plus buttons. Build and Update walk
 * the same bits of the mask in the same order, so each made line keeps its index. Pressing a plus
 * goes through Spend, which asks the player to spend a point.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
    // The character sheet: own attributes and what points buy. The tree is rebuilt
    // when the attribute names change.
    public sealed class SheetScreen
    {
        public readonly VisualElement Root;
        private readonly Hud hud;
        private readonly VisualElement panel;
        private readonly VisualElement rows;
        private readonly VisualElement made;
        private readonly Label title;
        private readonly Label points;
        private readonly Label madeTitle;
        private readonly List<Label> values = new();
        private readonly List<Button> pluses = new();
        private readonly List<Label> madeLines = new();
        /// <summary>
        /// Shape key of the last Build. It starts null, so the first open always builds.
        /// </summary>
        private string built;

        public int Rows => values.Count;

        public bool CanSpend(int i)
        {
            // Reads the enabled state that Update set from the spare points, so it stays false
            // until Update has run with points to spend.
            return i >= 0 && i < pluses.Count && pluses[i].enabledSelf;
        }

        public string ValueShown(int i)
        {
            if (i < 0 || i >= values.Count) return null;
            return values[i].text;
        }

        public SheetScreen(Hud hud)
        {
            this.hud = hud;
            Root = new VisualElement { name = "sheet" };
            Root.style.position = Position.Absolute;
            Root.style.left = 0;
            Root.style.right = 0;
            Root.style.top = 0;
            Root.style.bottom = 0;
            Root.style.backgroundColor = new Color(0, 0, 0, 0.35f);
            // Hidden at first; Update shows or hides it on each call.
            Root.style.display = DisplayStyle.None;

            panel = Ui.Panel("sheet-card");
            panel.style.backgroundColor = new Color(InventoryScreen.Solid.r, InventoryScreen.Solid.g,
                InventoryScreen.Solid.b, 1f);
            panel.style.position = Position.Absolute;
            panel.style.left = Length.Percent(50);
            panel.style.top = Length.Percent(50);
            // Left and top at 50% put the panel's corner at the screen centre, and the -50%
            // translate then moves the panel back by half its own size, so it is centred whatever
            // its height.
            panel.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            panel.style.width = 640;
            panel.style.maxHeight = Length.Percent(94);
            Root.Add(panel);

            VisualElement head = Ui.Row();
            head.style.alignItems = Align.FlexStart;
            title = Ui.Text("Character", 52, Ui.Paper, true, "sheet-title");
            head.Add(title);
            head.Add(Ui.Grow());
            head.Add(Ui.Button("sheet-close", "Close  (K or Esc)", () => { this.hud.Click(); this.hud.player.CloseSheet(); },
                Ui.Kind.Quiet, 24));
            panel.Add(head);

            points = Ui.Text("", 28, Ui.Gold, true, "sheet-points");
            points.style.marginTop = 6;
            panel.Add(points);

            rows = new VisualElement { name = "sheet-attributes" };
            rows.style.marginTop = 14;
            panel.Add(rows);

            madeTitle = Ui.Text("What they make", 24, Ui.Soft, true, "sheet-made-title");
            madeTitle.style.marginTop = 18;
            panel.Add(madeTitle);
            made = new VisualElement { name = "sheet-made" };
            made.style.marginTop = 6;
            panel.Add(made);
        }

        private static string NameOf(GameClient client, AttributeRules a, int i)
        {
            // Uses the localised word only when Words has an entry for this row that indexes a
            // real text. Otherwise, including when Words is shorter than Names, it falls back to
            // the raw name.
            return i >= a.Words.Length || a.Words[i] < 0 || a.Words[i] >= client.Defs.Texts.Count
                ? ShopScreen.Shown(a.Names[i])
                : client.Shown(new Text(a.Words[i]));
        }

        public void Update(GameClient client, bool open)
        {
            Ui.Show(Root, open);
            if (!open) return;
            AttributeRules rules = client.Defs.Attributes;
            OwnView own = client.Own;
            // For example, names {"a","b"} with Made 5 give "a,b/5". Renaming, adding or removing
            // an attribute, or changing the mask, forces a rebuild.
            string shape = string.Join(",", rules.Names) + "/" + rules.Made;
            if (built != shape) { built = shape; Build(client, rules); }

            int spare = own.Points;
            // A spare of 1 gives "1 point to spend", 3 gives "3 points to spend", and 0 or less
            // gives "No points to spend".
            string counted = spare > 0 ? $"{spare} point{(spare == 1 ? "" : "s")} to spend" : "No points to spend";
            if (points.text != counted) points.text = counted;
            for (int i = 0; i < values.Count; i++)
            {
                // An attribute the view has no value for shows as 0.
                string shown = Number(own.Attributes != null && i < own.Attributes.Length ? own.Attributes[i] : 0f);
                if (values[i].text != shown) values[i].text = shown;
                pluses[i].SetEnabled(spare > 0);
                Ui.Show(pluses[i], spare > 0);
            }

            int line = 0;
            for (int i = 0; i < 16; i++)
            {
                // Only bits 0 to 15 are read, matching the lines Build made, so line counts up one
                // per set bit.
                if ((rules.Made & (1 << i)) == 0) continue;
                // The shape key includes the mask, so the counts should match. This stops the loop
                // before it can index past the list.
                if (line >= madeLines.Count) break;
                // NaN marks a stat the view has no value for, and that line is shown blank.
                float value = own.Made != null && i < own.Made.Length ? own.Made[i] : float.NaN;
                string text = float.IsNaN(value) ? "" : MadeWords(i, value);
                if (madeLines[line].text != text) madeLines[line].text = text;
                line++;
            }
        }

        private void Build(GameClient client, AttributeRules rules)
        {
            rows.Clear();
            values.Clear();
            pluses.Clear();
            made.Clear();
            madeLines.Clear();
            for (int i = 0; i < rules.Names.Length; i++)
            {
                // The lambda needs a copy, because the for variable is shared across iterations.
                // Capturing i itself would make every button spend the last index.
                int index = i;
                VisualElement row = Ui.Row();
                row.name = $"sheet-attribute-{i}";
                row.style.alignItems = Align.Center;
                row.style.marginBottom = 8;
                row.style.backgroundColor = InventoryScreen.SlotColour;
                Ui.Round(row, 12);
                Ui.Pad(row, 8, 16);
                row.Add(Ui.Text(NameOf(client, rules, i), 30, Ui.Paper, true));
                row.Add(Ui.Grow());
                Label value = Ui.Text("", 30, Ui.Gold, true, $"sheet-attribute-{i}-value");
                value.style.marginRight = 14;
                row.Add(value);
                Button plus = Ui.Button($"sheet-attribute-{i}-plus", "+", () => Spend(index), Ui.Kind.Plain, 28);
                plus.style.width = 52;
                row.Add(plus);
                rows.Add(row);
                values.Add(value);
                pluses.Add(plus);
            }
            for (int i = 0; i < 16; i++)
            {
                if ((rules.Made & (1 << i)) == 0) continue;
                Label line = Ui.Text("", 24, Ui.Paper, false, $"sheet-made-{i}");
                line.style.marginBottom = 2;
                made.Add(line);
                madeLines.Add(line);
            }
            // The heading is hidden when the mask has no bits set in 0 to 15.
            Ui.Show(madeTitle, madeLines.Count > 0);
        }

        public void Spend(int index)
        {
            GameClient client = hud.game != null ? hud.game.Client : null;
            // Checks the points again here, because a click can arrive after the points are spent
            // but before Update hides the buttons.
            if (client == null || client.Own.Points <= 0) return;
            hud.Click();
            hud.player.SpendPoint(index);
        }

        private static string Number(float v)
        {
            // Values within 0.005 of a whole number print as that whole number, and others print
            // with up to two decimals. For example, 2.999 gives "3", 2.5 gives "2.5" and 2.126
            // gives "2.13".
            return Mathf.Abs(v - Mathf.Round(v)) < 0.005f ? Mathf.Round(v).ToString("0") : v.ToString("0.##");
        }

        private static string MadeWords(int stat, float x)
        {
            string word = stat < AttributeRules.NumberNames.Length ? AttributeRules.NumberNames[stat] : "";
            string shown = word.Length > 0 ? char.ToUpperInvariant(word[0]) + word.Substring(1) : word;
            // Slot 15 is tested before the word, so it always reads as most health, whatever name
            // it has.
            if (stat == 15) return $"Most health  {Mathf.RoundToInt(x)}";
            // A fraction becomes a percentage; for example, 0.25 gives "Protection  25% of each
            // hit".
            if (word == "protection") return $"{shown}  {Mathf.RoundToInt(x * 100f)}% of each hit";
            if (word == "dodge") return $"{shown}  {Mathf.RoundToInt(x * 100f)}% of blows miss";
            if (word == "regen") return $"Health back  {x:0.##} a second";
            // For example, a word "speed" with 1.5 gives "Speed  ×1.5". A slot past NumberNames
            // has an empty word.
            return $"{shown}  ×{x:0.##}";
        }
    }
}
