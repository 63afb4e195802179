namespace Vellevan.Core;

/// <summary>A route over the map for a creature: A* over the cells a body can stand in, ten
/// for a straight step, fourteen for a diagonal and four more for a change of height.</summary>
// ------------------------------------------------------------------------------------------
public sealed class PathFinder
{
    public const int MostPlaces = 1500;

    /// <summary>How many cells the last search looked at.</summary>
    public int Looked => places.Count;

    private readonly List<Place> places = new();
    private readonly Dictionary<Cell, int> known = new();
    private readonly List<long> open = new();

    private static readonly int[] DX = new[] { 1, -1, 0, 0, 1, 1, -1, -1 };
    private static readonly int[] DZ = new[] { 0, 0, 1, -1, 1, -1, 1, -1 };

    /// <summary>
    /// A straight step costs ten and a diagonal fourteen, ten plus four; each level of height adds
    /// two.
    /// </summary>
    private static int Guess(Cell at, Cell to)
        => 10 * Math.Max(Math.Abs(at.X - to.X), Math.Abs(at.Z - to.Z))
         + 4 * Math.Min(Math.Abs(at.X - to.X), Math.Abs(at.Z - to.Z))
         + 2 * Math.Abs(at.Y - to.Y);

    private static bool Near(Cell at, Cell to, int near)
        => Math.Abs(at.X - to.X) <= near && Math.Abs(at.Z - to.Z) <= near
           && Math.Abs(at.Y - to.Y) <= near + 1;

    private struct Place { public Cell At; public int Cost; public int From; public bool Done; }

    /// <summary>The way, in order from the first cell after the start; true when it ends within
    /// near of the destination. When it does not, the way goes to the closest cell the search
    /// found, and false is returned.</summary>
    public bool Find(in Walker walker, Cell from, Cell to, int near, List<Cell> way,
                     int most = MostPlaces)
    {
        way.Clear();
        places.Clear();
        known.Clear();
        open.Clear();
        Add(from, 0, -1, to);
        int closest = 0, goal = -1;
        while (open.Count > 0 && places.Count < most)
        {
            int at = Pop();
            var here = places[at];
            // A cell pushed again at a lower cost leaves its old entry in the heap; the stale one
            // is skipped once the cell is done.
            if (here.Done) continue;
            here.Done = true;
            places[at] = here;
            if (Near(here.At, to, near)) { goal = at; break; }

            if (Guess(here.At, to) < Guess(places[closest].At, to)) closest = at;
            for (int i = 0; i < 8; i++)
                if (walker.Step(here.At, DX[i], DZ[i], out var next))
                {
                    int cost = here.Cost + (i < 4 ? 10 : 14)
                        + (next.Y != here.At.Y ? 4 : 0);

                    if (known.TryGetValue(next, out int seen))
                    {
                        var alt = places[seen];
                        if (!alt.Done && alt.Cost > cost)
                        {
                            alt.Cost = cost; alt.From = at;
                            places[seen] = alt;
                            Push(cost + Guess(next, to), seen);
                        }
                    }
                    else Add(next, cost, at, to);
                }
        }

        bool reached = goal >= 0;
        int end = reached ? goal : closest;
        // Place 0 is the start, so it is left out; a search that never left the start gives an
        // empty way.
        while (end > 0) { way.Add(places[end].At); end = places[end].From; }
        way.Reverse();
        return reached;
    }

    private void Add(Cell at, int cost, int from, Cell to)
    {
        known[at] = places.Count;
        places.Add(new() { At = at, Cost = cost, From = from });
        Push(cost + Guess(at, to), places.Count - 1);
    }

    private void Push(int guess, int place)
    {
        // Guess in the high 32 bits orders the heap; the place index in the low bits breaks ties,
        // lower first. A negative guess would break this ordering.
        open.Add((long)guess << 32 | (uint)place);
        for (int i = open.Count - 1, up; i > 0; i = up)
        {
            up = (i - 1) / 2;
            if (open[up] <= open[i]) break;
            (open[i], open[up]) = (open[up], open[i]);
        }
    }

    private int Pop()
    {
        long top = open[0];
        int last = open.Count - 1;
        // The last entry fills the root and sinks down.
        open[0] = open[last];
        open.RemoveAt(last);
        for (int i = 0; ; )
        {
            int left = 2 * i + 1, right = left + 1, least = i;
            if (left < open.Count && open[left] < open[least]) least = left;
            if (right < open.Count && open[right] < open[least]) least = right;
            if (least == i) break;
            (open[i], open[least]) = (open[least], open[i]);
            i = least;
        }
        return (int)(top & 0xFFFFFFFF);
    }
}
