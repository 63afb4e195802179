using Vellevan.Api;

namespace Vellevan.Mods;

/// <summary>The games this build knows how to host and play, each reported by its ID.</summary>
public static class ModList
{
    /// <summary>
    /// Factories rather than instances, so every lookup builds a fresh mod and no state is shared
    /// between games.
    /// </summary>
    public static readonly System.Func<Mod>[] All =
    {
        () => new Sandbox.SandboxMod(),
    };

    /// <summary>The instance whose ID is <paramref name="id"/>, or null if there is none.</summary>
    public static Mod? Find(string id)
    {
        foreach (var make in All)
        {
            // Each candidate is built just to read its ID; a miss is discarded.
            var mod = make();
            var info = new ModInfo();
            mod.Describe(info);
            if (info.Id == id) { return mod; }
        }
        // Unknown or empty IDs fall through to null.
        return null;
    }
}
