/*
 * Builds and refreshes a dimmed full-screen overlay where the player picks a character from a grid
 * of cards. The constructor lays out the fixed frame: a centred panel with a title, a vertically
 * scrolling wrapping grid and a hint. Update, when called with open set, rebuilds the cards
 * whenever the character definitions' names or looks change. It then restyles each card from the
 * client's PickGrey bitmask and the hovered index. Build makes one card per definition, with a
 * figure cut from the CharacterStage sheet and stat bars scaled against the largest value of each
 * stat. Clicks go through Choose, which checks the grey bit again before telling the player.
 */
using System;
using System.Text;
using Vellevan.Core;
using Vellevan.Net;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Vellevan
{
	/// <summary>The opening screen where everyone picks a character; greyed ones
	/// are taken or belong to another team and cannot be picked.</summary>
	public sealed class PickScreen
	{
		const float CardWidth = 232;
		/// <summary>
		/// Used only as an aspect ratio, so a 212-wide figure is 212 * 316.36365 / 232, about
		/// 289.1, tall.
		/// </summary>
		const float FigureHeight = 316.36365f;
		const float BarWidth = 120;

		public readonly VisualElement Root;

		readonly Hud hud;
		readonly VisualElement panel, grid;
		readonly Label title, hint;

		CharacterStage stage;
		/// <summary>
		/// Signature of the definitions the cards were last built from; it is null until the first
		/// open Update, so that call always builds.
		/// </summary>
		string built;

		/// <summary>
		/// These four lists run in parallel by character index and are cleared and filled together
		/// in Build.
		/// </summary>
		readonly System.Collections.Generic.List<VisualElement> cards = new System.Collections.Generic.List<VisualElement>();
		readonly System.Collections.Generic.List<VisualElement> figures = new System.Collections.Generic.List<VisualElement>();
		readonly System.Collections.Generic.List<VisualElement> contents = new System.Collections.Generic.List<VisualElement>();
		readonly System.Collections.Generic.List<Label> whys = new System.Collections.Generic.List<Label>();

		public PickScreen(Hud hud)
		{
			this.hud = hud;
			Root = new VisualElement { name = "pick" };
			Root.style.position = Position.Absolute;
			Root.style.left = Root.style.right = Root.style.top = Root.style.bottom = 0;
			Root.style.backgroundColor = new Color(0, 0, 0, 0.45f);   // the world shows through, dimmed
			Root.style.display = DisplayStyle.None;

			panel = Ui.Panel("pick-card");
			panel.style.backgroundColor = new Color(InventoryScreen.Solid.r, InventoryScreen.Solid.g, InventoryScreen.Solid.b, 1);
			panel.style.position = Position.Absolute;
			panel.style.left = Length.Percent(50);
			panel.style.top = Length.Percent(50);
			panel.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
			panel.style.maxWidth = Length.Percent(96);
			panel.style.maxHeight = Length.Percent(94);
			panel.style.alignItems = Align.Center;
			Root.Add(panel);

			title = Ui.Text("Pick your character", 52, Ui.Paper, true, "pick-title");
			panel.Add(title);

			var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "pick-scroll" };
			scroll.style.marginTop = 18;
			scroll.style.flexShrink = 1;
			grid = new VisualElement { name = "pick-characters" };
			grid.style.flexDirection = FlexDirection.Row;
			grid.style.flexWrap = Wrap.Wrap;
			grid.style.justifyContent = Justify.Center;
			scroll.Add(grid);
			panel.Add(scroll);

			hint = Ui.Text("Click one to play as it", 24, Ui.Soft, false, "pick-hint");
			hint.style.marginTop = 14;
			panel.Add(hint);
		}

		public static string NameOf(GameClient client, CharacterDef c)
		{
			// Words is an index into the text table; an in-range index is formatted by the client
			// with no values, and any other value falls back to the plain Name.
			if (c.Words >= 0 && c.Words < client.Defs.Texts.Count)
				return client.Shown(new Text(c.Words, System.Array.Empty<TextValue>()));
			return ShopScreen.Shown(c.Name);
		}

		public CharacterStage Stage => stage;

		/// <summary>
		/// -1 means no card is under the pointer; only the pointer callbacks and resets change it.
		/// </summary>
		public int Hovered { get; private set; } = -1;
		public int Cards => cards.Count;
		/// <summary>
		/// Reads the class that Update last set, so it lags PickGrey until the next open Update;
		/// out-of-range indices give false.
		/// </summary>
		public bool Greyed(int i) => i >= 0 && i < cards.Count && cards[i].ClassListContains("greyed");

		public void Update(GameClient client, bool open)
		{
			Ui.Show(Root, open);
			if (stage != null) stage.Showing = open;
			// Clearing the hover on close stops a card from staying highlighted when the screen
			// reopens.
			if (!open) { Hovered = -1; return; }

			var defs = client.Defs;

			// rebuild when the definitions change
			var sig = new StringBuilder();
			// Only Name and Look feed the signature, e.g. "Ann/2;Bo/0;", so changes to other
			// fields leave the existing cards and bars in place.
			foreach (var d in defs.CharacterDefs) sig.Append(d.Name).Append('/').Append(d.Look).Append(';');
			if (built != sig.ToString())
			{
				built = sig.ToString();
				Build(client);
			}

			// A team index outside the list, such as -1, gives a null team, which only characters
			// with no team list allow.
			string team = client.State.Team >= 0 && client.State.Team < client.Teams.Count
				? client.Teams[client.State.Team].Id : null;

			for (var i = 0; i < cards.Count; i++)
			{
				var d = defs.CharacterDefs[i];
				// Bit i of PickGrey greys card i; PickGrey 5 (binary 101) greys cards 0 and 2.
				bool grey = (client.PickGrey & (1 << i)) != 0;
				cards[i].EnableInClassList("greyed", grey);
				contents[i].style.opacity = grey ? 0.4f : 1;

				bool allowed = d.Teams.Length == 0 || (team != null && Array.IndexOf(d.Teams, team) >= 0);
				// A grey card the player's team may use reads "Taken", a grey one it may not use
				// reads "Another team's", and a card that is not grey shows nothing.
				string why = !grey ? "" : (!allowed ? "Another team's" : "Taken");
				// Text is only assigned when it differs, so repeated calls leave unchanged labels
				// alone.
				if (whys[i].text != why) whys[i].text = why;

				// Greyed cards never get the gold hover border or the lighter background, even
				// under the pointer.
				Ui.Border(cards[i], 3, i == Hovered && !grey ? Ui.Gold : new Color(1, 1, 1, 0.12f));
				cards[i].style.backgroundColor = i == Hovered && !grey ? InventoryScreen.SlotOver : InventoryScreen.SlotColour;
			}
		}

		void Build(GameClient client)
		{
			var defs = client.Defs;

			// Takes the largest of level and every character's value, falling back to 1 when that
			// is not positive, so the bar divisions below never divide by zero; runs 4 and 6 with
			// base 5 give 6, and a 4 runner's bar is 4/6 full.
			double Cap(Func<CharacterDef, double> of, double level)
			{
				double b = level;
				foreach (var c in defs.CharacterDefs) b = Math.Max(b, of(c));
				return b > 0 ? b : 1;
			}
			double Run(CharacterDef c) => c.Run ?? defs.BaseRun;
			double Jump(CharacterDef c) => c.Jump ?? defs.BaseJump;
			double Health(CharacterDef c) => c.Health > 0 ? c.Health : defs.World.Health;
			double Strength(CharacterDef c) => c.Damage ?? 1;
			double Guard(CharacterDef c) => c.Protection ?? 0;

			double speed = Cap(Run, defs.BaseRun), jump = Cap(Jump, defs.BaseJump),
				life = Cap(Health, defs.World.Health), strength = Cap(Strength, 1), guard = Cap(Guard, 0);

			bool showHealth = defs.World.Health > 0;
			// With no positive protection anywhere the guard cap would be 1 and every bar empty,
			// so the armour row is left out.
			bool showGuard = defs.CharacterDefs.Exists(c => c.Protection > 0);

			grid.Clear();
			cards.Clear(); figures.Clear(); whys.Clear(); contents.Clear();
			Hovered = -1;

			// The old stage is destroyed before a new one is made from all definitions and the
			// player's look; ShowPart reads this new stage.
			if (stage != null) Object.Destroy(stage.gameObject);
			var skins = Object.FindFirstObjectByType<Skins>();
			stage = CharacterStage.Make(skins, defs.CharacterDefs, PlayerLooks.Look(client, client.Id, skins));

			for (var i = 0; i < defs.CharacterDefs.Count; i++)
			{
				// A per-iteration copy, so each callback keeps its own card index rather than the
				// loop's final value.
				int index = i;
				var d = defs.CharacterDefs[i];

				var card = new VisualElement { name = $"pick-character-{i}" };
				card.style.width = CardWidth;
				card.style.marginLeft = card.style.marginRight = 8;
				card.style.marginBottom = 14;
				card.style.alignItems = Align.Center;
				card.style.backgroundColor = InventoryScreen.SlotColour;
				Ui.Round(card, 16);
				Ui.Pad(card, 10, 10);

				// everything but the reason sits on a child that never takes the
				// pointer, so a grey one can be dimmed as a whole
				var inside = new VisualElement { name = $"pick-character-{i}-content", pickingMode = PickingMode.Ignore };
				inside.style.alignItems = Align.Center;
				card.Add(inside);

				var figure = new VisualElement { name = $"pick-character-{i}-figure", pickingMode = PickingMode.Ignore };
				figure.style.width = CardWidth - 20;
				figure.style.height = (CardWidth - 20) * FigureHeight / CardWidth;
				ShowPart(figure, i);
				inside.Add(figure);

				var named = Ui.Text(NameOf(client, d), 32, Ui.Paper, true, $"pick-character-{i}-name");
				named.pickingMode = PickingMode.Ignore;
				inside.Add(named);

				inside.Add(Bar("Speed", Run(d) / speed));
				inside.Add(Bar("Jump", Jump(d) / jump));
				if (showHealth) inside.Add(Bar("Health", Health(d) / life));
				inside.Add(Bar("Strength", Strength(d) / strength));
				if (showGuard) inside.Add(Bar("Armour", Guard(d) / guard));

				var why = Ui.Text("", 22, Ui.Gold, true, $"pick-character-{i}-why");
				why.pickingMode = PickingMode.Ignore;
				why.style.minHeight = 30;
				why.style.marginTop = 4;
				card.Add(why);

				card.RegisterCallback<PointerEnterEvent>(_ => Hovered = index);
				// Only clears the hover if it still points at this card, so entering a neighbour
				// first is not undone.
				card.RegisterCallback<PointerLeaveEvent>(_ => { if (Hovered == index) Hovered = -1; });
				card.RegisterCallback<ClickEvent>(_ => Choose(index));
				grid.Add(card);

				cards.Add(card); figures.Add(figure); contents.Add(inside); whys.Add(why);
			}
		}

		public void Choose(int index)
		{
			var client = hud.game != null ? hud.game.Client : null;
			if (client == null || index < 0 || index >= cards.Count) return;
			// Checks the live PickGrey rather than the card's class, so clicking a greyed card
			// does nothing.
			if ((client.PickGrey & (1 << index)) != 0) return;
			hud.Click();
			hud.player.PickCharacter(index);
		}

		/// <summary>Shows cell i of the stage's sheet of characters.</summary>
		void ShowPart(VisualElement figure, int i)
		{
			figure.style.backgroundImage = new Background { renderTexture = stage.Picture };
			int columns = stage.Columns, rows = stage.Rows;
			int x = i % columns, y = i / columns;
			// The sheet is scaled to columns by rows times the figure's box, so exactly one cell
			// fills it.
			figure.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(columns * 100f), Length.Percent(rows * 100f)));
			// Percentage positions map 0 to 100 onto the free space, so cell x sits at x /
			// (columns - 1); with 4 columns and 2 rows, i = 5 gives 33.3% across and 100% down,
			// and a single column uses 0 to avoid dividing by zero.
			figure.style.backgroundPositionX = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Left, Length.Percent(columns > 1 ? x * 100f / (columns - 1) : 0)));
			figure.style.backgroundPositionY = new StyleBackgroundPosition(new BackgroundPosition(BackgroundPositionKeyword.Top, Length.Percent(rows > 1 ? y * 100f / (rows - 1) : 0)));
			figure.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat, Repeat.NoRepeat));
		}

		static VisualElement Bar(string word, double share)
		{
			var line = Ui.Row();
			line.pickingMode = PickingMode.Ignore;
			line.style.marginTop = 6;
			line.style.alignItems = Align.Center;
			var label = Ui.Text(word, 18, Ui.Soft); label.pickingMode = PickingMode.Ignore; label.style.width = 86;
			line.Add(label);
			var track = new VisualElement { pickingMode = PickingMode.Ignore };
			track.style.width = BarWidth; track.style.height = 12;
			track.style.backgroundColor = new Color(1, 1, 1, 0.12f);
			Ui.Round(track, 6);
			var fill = new VisualElement { pickingMode = PickingMode.Ignore };
			fill.style.height = 12;
			// A non-positive share gives an empty bar; otherwise the share is clamped to 0.06 to
			// 1, so a tiny value still shows 7.2 of the 120 width and 0.5 fills 60.
			fill.style.width = share <= 0 ? 0 : (float)(BarWidth * Math.Max(0.06, Math.Min(1, share)));
			fill.style.backgroundColor = Ui.Gold;
			Ui.Round(fill, 6);
			track.Add(fill);
			line.Add(track);
			return line;
		}
	}
}
