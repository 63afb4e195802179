using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Vellevan.Core;
using Vellevan.Net;

namespace Vellevan;

/// <summary>
/// A shopkeeper's board of prices.
///
/// The listing comes from the game's definitions.  This screen lays the menu
/// out, keeps every piece of it as live as the pockets, and turns a click
/// into a purchase request.  The handler decides.
/// </summary>
public sealed class ShopScreen
{
    readonly Hud hud;
    public readonly VisualElement Root;
    readonly VisualElement card, have, grid;
    readonly Label keeperName, title, answer;
    readonly List<VisualElement> entries = new();
    readonly List<int> entryIndex = new();
    string built;
    int menu = -1;

    // The size of one entry while the board is short.  The card itself is
    // sized from its entries and stays pinned to the middle of the screen.
    const float CardWidth = 372f, CardHeight = 158f;

    /// How many entries go in a row, and how large each entry, its picture
    /// and its words are, by how many entries are shown.  Kept here rather
    /// than in the stylesheet because the card's width has to grow to match
    /// it between one board and the next.
    static (int across, float width, float height, float picture, float words)
        Layout(int entries)
        => entries switch {
            // Three per row keeps every entry more picture than words
            // while the list is short.
            <= 9 => (3, CardWidth, CardHeight, 104, 28),
            // Four a row, and both pictures and words shrink to make it fit.
            <= 16 => (4, CardWidth, 132, 88, 26),
            // Seventeen and over is a price board a trader keeps on the
            // wall, and like one.
            _ => (5, 330, 116, 76, 23),
        };

    public ShopScreen(Hud hud)
    {
        this.hud = hud;
        // Over everything that can be open, with the world dimmed behind it.
        Root = new VisualElement { name = "shop" };
        Root.style.position = Position.Absolute;
        Root.style.left = Root.style.right = Root.style.top = Root.style.bottom = 0;
        Root.style.backgroundColor = new Color(0, 0, 0, 0.35f);
        Root.style.display = DisplayStyle.None;

        // Wide enough for three entries a row until a board is laid out.
        card = Ui.Panel("shop-card", 30);
        card.style.backgroundColor = InventoryScreen.Solid;
        card.style.position = Position.Absolute;
        card.style.left = Length.Percent(50);
        card.style.top = Length.Percent(50);
        card.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
        // The same sum as in Build for three across: 1218.
        card.style.width = 3 * (CardWidth + 14) + 60;
        Root.Add(card);

        // Who it is that has this on his board, and what the board is called,
        // so one room can have two shopkeepers selling two different things.
        var row = Ui.Row();
        row.style.alignItems = Align.FlexStart;
        var names = new VisualElement();
        keeperName = Ui.Text("", 24, Ui.Gold, true, "shop-keeper");
        title = Ui.Text("", 56, Ui.Paper, true, "shop-title");
        names.Add(keeperName);
        names.Add(title);
        row.Add(names);
        row.Add(Ui.Grow());
        var close = Ui.Button("shop-close", "Close  (Esc)",
            () => { hud.Click(); hud.player.CloseShop(); }, Ui.Kind.Quiet, 24);
        row.Add(close);
        card.Add(row);

        var bal = Ui.Row();
        bal.style.marginTop = 10;
        bal.style.marginBottom = 18;
        bal.Add(Ui.Text("You have", 28, Ui.Soft));
        have = Ui.Row();     // the pockets, painted as every other screen's are
        have.name = "shop-have";
        have.style.marginLeft = 16;
        bal.Add(have);
        card.Add(bal);

        // The entries, in rows that wrap.
        grid = new VisualElement { name = "shop-entries" };
        grid.style.flexDirection = FlexDirection.Row;
        grid.style.flexWrap = Wrap.Wrap;
        card.Add(grid);

        // Under the entries: what became of the last purchase.
        answer = Ui.Text("", 32, Ui.Paper, true, "shop-answer");
        answer.style.marginTop = 14;
        answer.style.minHeight = 44;
        answer.style.unityTextAlign = TextAnchor.MiddleCenter;
        card.Add(answer);

        var hint = Ui.Text("Click something to buy it.", 22, Ui.Soft, false, "shop-hint");
        hint.style.unityTextAlign = TextAnchor.MiddleCenter;
        card.Add(hint);
    }

    /// What a folder name comes out as on screen: `_` shown as spaces,
    /// first letter capitalised.  The files are the side that has to be
    /// uniform and without spaces; the game is the side that reads.
    public static string Shown(string name)
    {
        // Null becomes "". Example: "iron_sword " becomes "Iron sword". Only the first letter is
        // changed.
        var s = (name ?? "").Replace('_', ' ').Trim();
        return s.Length == 0 ? "" : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// What an entry is called: its own text if it has one, otherwise the
    /// item's name, with the count when the item stacks and there is more
    /// than one.
    static string Words(GameClient client, MenuEntry e)
    {
        // A Text outside the defined texts falls through to the item's name rather than throwing.
        if (e.Text >= 0 && e.Text < client.Defs.Texts.Count)
            return client.Shown(new Text(e.Text));
        var item = client.Defs.Item(e.Item);
        if (item == null) return "";
        // Non-stacking items, and stacks of exactly one, show without a count.
        if (!Inventory.Stacks(item) || e.Count == 1) return Shown(item.Name);
        return $"{Shown(item.Name)}  ×{e.Count}";
    }

    /// Lay the board out over again.  Only when the menu, or what it hides,
    /// changes.
    void Build(GameClient client)
    {
        grid.Clear();
        entries.Clear();
        entryIndex.Clear();
        var menu = client.Defs.Menus[this.menu];
        var n = 0;
        for (var i = 0; i < menu.Entries.Count; i++)
            if (!client.Own.Hidden(this.menu, i)) n++;

        // The entries' size by how many are shown, and the card to fit them.
        var layout = Layout(n);
        // Example: nine entries give 3 × (372 + 14) + 60 = 1218 wide, and seventeen give 5 × (330
        // + 14) + 60 = 1780. The 14 is the right margin each box carries.
        card.style.width = layout.across * (layout.width + 14) + 60;

        for (var i = 0; i < menu.Entries.Count; i++)
        {
            if (client.Own.Hidden(this.menu, i))
            {
                continue;
            }

            var e = menu.Entries[i];
            // The menu index is captured here, and not the loop variable, so each box's callback
            // chooses its own entry.
            var index = i;
            var box = new VisualElement { name = "shop-entry-" + e.Id };
            box.AddToClassList("shop-entry");
            box.style.width = layout.width;
            box.style.height = layout.height;
            box.style.marginRight = 14;
            box.style.marginBottom = 14;
            box.style.flexDirection = FlexDirection.Row;
            box.style.alignItems = Align.Center;
            Ui.Pad(box, 10, 14);
            Ui.Round(box, 16);

            // What this is, on its own, long before they read which.
            var picture = new VisualElement
            {
                name = "shop-picture-" + e.Id,
                pickingMode = PickingMode.Ignore,
            };
            picture.style.width = picture.style.height = layout.picture;
            picture.style.flexShrink = 0;
            Ui.Round(picture, 12);
            hud.EntryPicture(picture, e, client.Defs);
            box.Add(picture);

            var words = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
            };
            words.style.marginLeft = 14;
            words.style.flexGrow = 1;
            words.style.flexShrink = 1;

            // What it is, and what it comes out as when there is more than
            // one.
            var label = Ui.Text(Words(client, e), layout.words, Ui.Paper,
                true, "shop-words-" + e.Id);
            label.pickingMode = PickingMode.Ignore;
            // Wrapped, so a long name takes more lines rather than more width.
            label.style.whiteSpace = WhiteSpace.Normal;
            words.Add(label);

            var cost = Ui.Row();
            cost.name = "shop-price-" + e.Id;   // rebuilt only when the price changes
            cost.pickingMode = PickingMode.Ignore;
            cost.style.marginTop = 10;
            words.Add(cost);

            box.Add(words);

            // The whole box answers the pointer, and not only the words.
            box.RegisterCallback<PointerEnterEvent>(_ => Ui.Border(box, 3, Ui.Gold));
            box.RegisterCallback<PointerLeaveEvent>(_ => Ui.Border(box, 3, Color.clear));
            box.RegisterCallback<PointerDownEvent>(ev =>
            {
                // A press on a choice is not a press on the ground behind it.
                ev.StopPropagation();
                Choose(index);
            });

            grid.Add(box);
            entries.Add(box);
            entryIndex.Add(i);
        }
    }

    /// Ask to buy the entry at this place on the open board.
    public void Choose(int entry)
    {
        // Ignored while no board is open.
        if (menu < 0) return;
        hud.player.Choose(menu, entry);
        hud.Click();
    }

    /// The same, but addressed by the id the entry was declared with rather
    /// than by where it happens to stand on its board today.
    public void Choose(string id, GameClient client)
    {
        if (menu < 0) return;
        // The id is turned into an index against the current menu at the moment of the call.
        Choose(client.Defs.Menus[menu].EntryIndex(id));
    }

    /// Bring the card in line with what it should say and the player's
    /// pockets, and speak for the last thing said about a purchase since.
    public void Update(GameClient client, bool open)
    {
        Ui.Show(Root, open);
        var m = open ? hud.player.ShopMenu : -1;
        // Closing sets m to -1, so reopening even the same board counts as a change: it is laid
        // out again and the old reply is cleared.
        if (m != this.menu)
        {
            this.menu = m;
            built = null;        // a different board to lay out over again
            answer.text = "";    // and not the last one's news
        }
        // Build and the lines below index Menus with this.menu, so they run only for an open board
        // within range.
        if (!open || this.menu < 0 || this.menu >= client.Defs.Menus.Count) return;
        var menu = client.Defs.Menus[this.menu];
        var own = client.Own;

        // Rebuild when the page has a different set of hidden ids on it: a
        // second board, or a visibility changing what is shown.
        var signature = new StringBuilder().Append(this.menu).Append(':');
        // One character for each entry. Example: menu 3 with entries shown, hidden, shown gives
        // "3:+-+". Any change in which entries are hidden changes the string and forces Build.
        for (var i = 0; i < menu.Entries.Count; i++)
            signature.Append(own.Hidden(this.menu, i) ? '-' : '+');
        if (built != signature.ToString())
        {
            built = signature.ToString();
            Build(client);
        }

        // Whose board this is, and what it is called.
        var keeper = hud.player.ShopKeeper;
        var w = client.World;
        var who = keeper >= 0 && keeper < w.Keepers.Count ? Shown(w.Keepers[keeper].Name).ToUpperInvariant() : "";
        if (keeperName.text != who) keeperName.text = who;
        var shown = menu.Title >= 0 ? client.Shown(new Text(menu.Title)) : Shown(menu.Name);
        if (title.text != shown) title.text = shown;

        // The pockets beside what they are spent on, painted the way every
        // other screen paints them.
        hud.ShowHave(have, client, true);

        for (var slot = 0; slot < entries.Count; slot++)
        {
            // Slots count only the shown entries. entryIndex maps each slot back to its place in
            // the menu, so prices and ids are read from the right entry even when entries above it
            // are hidden.
            var i = entryIndex[slot];
            var cost = own.Price(menu, this.menu, i);
            var unaffordable = false;
            foreach (var c in cost) unaffordable |= own.Count(c.Counter) < c.Amount;

            // Already worn, or at least as well: paying to wear what the
            // player is already in, or something worse, is not a deal
            // anyone wants.
            var of = client.Defs.Item(menu.Entries[i].Item);
            // A Worn of 0 is taken to mean nothing is worn, and nothing is then greyed for being
            // outclassed.
            var worn = client.State.Worn != 0 ? client.Defs.Item(client.State.Worn) : null;
            // Equal protection counts as outclassed, so the very armour already worn is greyed
            // too, with its own wording below.
            var unbettered = of != null && of.Kind == ItemKind.Armour
                && worn != null && of.Protection <= worn.Protection;

            // Greyed and faded: a sale the player cannot make is drawn as one.
            var box = entries[slot];
            box.style.backgroundColor = unaffordable || unbettered
                ? new Color(0.11f, 0.16f, 0.24f) : InventoryScreen.SlotColour;
            box.style.opacity = unaffordable || unbettered ? 0.55f : 1f;

            // The price is rebuilt only when the price changes, because
            // building it is what was being done a hundred times a second.
            var cells = box.Q("shop-price-" + menu.Entries[i].Id);
            // The cache key holds each counter and amount, plus the two flags. Example: counters 2
            // and 0 at 5 and 1, unaffordable, gives "2:5,0:1!". A change in affordability alone
            // alters the key, so the red and gold amounts are redrawn.
            var priced = string.Join(",", System.Array.ConvertAll(cost,
                    c => $"{c.Counter}:{c.Amount}"))
                + (unaffordable ? "!" : "") + (unbettered ? "worn" : "");
            if ((string)cells.userData != priced)
            {
                cells.userData = priced;
                cells.Clear();
                if (unbettered)
                {
                    cells.Add(Ui.Text(worn.Id == of.Id ? "Wearing it" : "Wearing better", 28, Ui.Green, true));
                }
                else
                {
                    if (cost.Length == 0)
                        cells.Add(Ui.Text("Free", 30, Ui.Green, true));
                    foreach (var cost1 in cost)
                    {
                        var c = cost1;
                        // The counter it is paid in, drawn as its picture.
                        var picture = new VisualElement { pickingMode = PickingMode.Ignore };
                        picture.style.width = picture.style.height = 40;
                        hud.CounterPicture(picture, c.Counter, client.Defs);
                        cells.Add(picture);
                        // Red when the player has too few.  Ignores the
                        // pointer, so a click on the price is a click on
                        // the entry.
                        var text = Ui.Text(c.Amount.ToString(), 32,
                            own.Count(c.Counter) < c.Amount ? new Color(1f, 0.45f, 0.40f) : Ui.Gold,
                            true);
                        text.pickingMode = PickingMode.Ignore;
                        text.style.marginLeft = 4;
                        // A gap before the next cost.
                        text.style.marginRight = 14;
                        cells.Add(text);
                    }
                }
            }
        }

        // A reply to a purchase is small, and this is the only place it is
        // ever shown.
        foreach (var a in client.TakeAnswers())
        {
            // Replies for another board, or for an entry the menu no longer has, are taken and
            // dropped.
            if (a.Menu != this.menu || a.Entry >= menu.Entries.Count) continue;
            var e = menu.Entries[a.Entry];
            if (a.Result == Answer.Bought)
            {
                // An entry with Item 0 hands over no item, so it is reported as done rather than
                // bought.
                answer.text = e.Item != 0 ? $"You bought {Words(client, e)}!"
                    : $"Done: {Words(client, e)}!";
                answer.style.color = Ui.Green;
                hud.Sound("buy");
            }
            else if (a.Result == Answer.TooDear)
            {
                var needed = new List<string>();
                foreach (var c in a.Missing)
                    needed.Add($"{c.Amount} more {client.Defs.Counters[c.Counter].Name.Replace('_', ' ')}{(c.Amount == 1 ? "" : "s")}");
                answer.text = "Not enough: you need " + string.Join(" and ", needed);
                answer.style.color = new Color(1f, 0.5f, 0.42f);
                hud.Sound("nope");
            }
            else if (a.Result == Answer.HaveBetter)
            {
                answer.text = "You already wear armour as good as that, or better";
                answer.style.color = new Color(1f, 0.5f, 0.42f);
                hud.Sound("nope");
            }
            else if (a.Result == Answer.Full)
            {
                answer.text = "No room: your inventory is full";
                answer.style.color = new Color(1f, 0.5f, 0.42f);
                hud.Sound("nope");
            }
            else
            {
                answer.text = "You cannot buy that now";
                answer.style.color = new Color(1f, 0.5f, 0.42f);
                hud.Sound("nope");
            }
            // Each reply restarts the four seconds, and a later reply in the same batch replaces
            // the text of an earlier one. Unscaled time keeps the countdown running while game
            // time is slowed or paused.
            answerUntil = Time.unscaledTime + 4;
        }
        if (answer.text.Length > 0 && Time.unscaledTime > answerUntil)
            answer.text = "";   // gone on its own, like every other notice
    }
    float answerUntil;
}

/// <summary>
/// Draws the world's map labels into a picture while it is taken, and
/// nothing else of the interface.
///
/// The panel is sent to a texture of the picture's size, every sibling along
/// the label layer's chain of parents is hidden, and `Over` lays what the
/// panel drew on the camera's pixels.  Restores what it changed, and throws
/// away what it borrowed, so the live game is unchanged afterwards.
/// </summary>
public sealed class ShotLabels : System.IDisposable
{
    readonly Camera cam;
    readonly PanelSettings panel;
    readonly RenderTexture target, targetWas;
    readonly VisualElement layer;
    readonly bool clearWas;
    readonly Color colourWas;
    readonly int w, h;
    readonly Dictionary<VisualElement, StyleEnum<Visibility>> hidden = new();

    ShotLabels(Camera cam, PanelSettings panel, VisualElement layer, int w, int h)
    {
        this.cam = cam;
        this.panel = panel;
        this.layer = layer;
        this.w = w;
        this.h = h;

        target = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
        {
            name = "Labels of a picture",
        };
        // The panel's target, clear flag and clear colour are saved before any of them is
        // overwritten, and Dispose puts back exactly these three.
        targetWas = panel.targetTexture;
        clearWas = panel.clearColor;
        colourWas = panel.colorClearValue;
        panel.targetTexture = target;
        panel.clearColor = true;
        panel.colorClearValue = Color.clear;
        cam.aspect = (float)w / h;
        Keep();
    }

    /// Starts keeping the labels in a picture of this size taken by the
    /// player's camera, or returns null when there are no labels or no
    /// interface to take them from.
    public static ShotLabels Begin(Game game, Camera cam, int w, int h)
    {
        // No labels, no world or a destroyed camera means there is nothing to draw, and the caller
        // gets null rather than an object to dispose.
        if (game == null || game.Client?.World?.Labels is not { Count: > 0 } || !cam)
            return null;
        var hud = Object.FindFirstObjectByType<Hud>();
        var document = hud ? hud.GetComponent<UIDocument>() : null;
        var layer = hud ? hud.Words?.LabelLayer : null;
        // The camera must be the one on the player. The labels are laid out for that view, so they
        // would land in the wrong places over any other camera.
        if (!document || !document.panelSettings
            || layer == null || layer.panel == null
            || !game.player
            || game.player.GetComponent<Camera>() != cam)
            return null;

        return new ShotLabels(cam, document.panelSettings, layer, w, h);
    }

    /// Puts the aspect back to the picture's, and hides every sibling along
    /// the label layer's chain of parents, remembering how each was the
    /// first time it is met.  Nothing that shares no ancestor is touched.
    public void Keep()
    {
        // Set again here as well as in the constructor, so a change to the aspect between calls is
        // undone before the next frame is drawn.
        cam.aspect = (float)w / h;
        // Walks from the label layer up to the root, stopping at the element with no parent. At
        // each level everything beside the path is hidden, so only the layer and its ancestors can
        // draw.
        for (var node = layer; node != null && node.parent != null; node = node.parent)
        {
            foreach (var sibling in node.parent.Children())
            {
                if (sibling == node) continue;
                // Only the first sighting is recorded. Keep can run again while hidden elements
                // are still hidden, and recording them then would save Hidden as the state to
                // restore.
                if (!hidden.ContainsKey(sibling))
                    hidden[sibling] = sibling.style.visibility;
                sibling.style.visibility = Visibility.Hidden;
            }
        }
    }

    /// What the panel drew, laid over what the camera drew: the more opaque
    /// the panel is at a pixel, the less of the room shows through.
    public void Over(Color32[] pixels)
    {
        // Read back once per shot.  The square root of the panel's alpha
        // lets less of the room through than the alpha itself would.
        var front = new Texture2D(w, h, TextureFormat.RGBA32, false);
        // ReadPixels reads from whichever render texture is active, so the target is made active
        // just for the read and the previous one is put back straight after.
        var was = RenderTexture.active;
        RenderTexture.active = target;
        front.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        front.Apply();
        RenderTexture.active = was;
        var panelPixels = front.GetPixels32();
        // The readback texture is made and destroyed on every call, so nothing is held between
        // shots.
        Object.Destroy(front);

        // Bounded by both arrays, so a pixel buffer of a different length than w × h is only
        // blended over the pixels the two share.
        for (var i = 0; i < pixels.Length && i < panelPixels.Length; i++)
        {
            // A fully transparent panel pixel leaves the camera's pixel exactly as it was.
            if (panelPixels[i].a == 0) continue;
            // Example: a panel alpha of 64 gives sqrt(64/255) ≈ 0.501, so 255 × 0.501 ≈ 128 and
            // overRoom = 127, letting about half of the room through where the alpha alone would
            // let about three quarters through. At alpha 255 overRoom is 0 and only the panel
            // shows.
            var overRoom = 255 - Mathf.RoundToInt(
                255 * Mathf.Sqrt(panelPixels[i].a / 255f));
            ref var p = ref pixels[i];
            // The panel's colour is added on top of the scaled room and each channel is clamped to
            // 255, so a bright label over a bright room saturates rather than wrapping round. The
            // result is always fully opaque.
            pixels[i] = new Color32(
                (byte)Mathf.Min(255, panelPixels[i].r + p.r * overRoom / 255),
                (byte)Mathf.Min(255, panelPixels[i].g + p.g * overRoom / 255),
                (byte)Mathf.Min(255, panelPixels[i].b + p.b * overRoom / 255),
                255);
        }
    }

    public void Dispose()
    {
        // Visibilities are put back before the panel is pointed back at its own target, so the
        // live interface's next frame is drawn whole.
        foreach (var kv in hidden)
            kv.Key.style.visibility = kv.Value;
        hidden.Clear();
        if (panel)
        {
            panel.targetTexture = targetWas;
            panel.clearColor = clearWas;
            panel.colorClearValue = colourWas;
        }
        // The aspect goes back to following the screen rather than to a
        // saved value.
        if (cam) cam.ResetAspect();
        // The texture is released and destroyed here because it was made by this object and
        // nothing else holds it.
        target.Release();
        Object.Destroy(target);
    }
}
