namespace Vellevan.Net;

using System;
using Vellevan.Core;

/// <summary>
/// The table of the world's own videos, by name, at most thirty-two. Its own codec: only this
/// concern writes and reads it.
/// </summary>
public static class VideosCodec
{
    public static void WriteTables(BitWriter w, Definitions d)
    {
        int sent = Math.Min(32, d.OwnVideos.Count);
        // Six bits hold up to 63, but at most 32 names are sent and read.
        w.Write((uint)sent, 6);
        for (int i = 0; i < sent; i++) w.String(d.OwnVideos[i]);
    }

    /// <summary>Into a definitions, skipping names that are not video names or are there already.</summary>
    public static void ReadTables(BitReader r, Definitions d)
    {
        int count = (int)r.Read(6);
        for (int i = 0; i < count && i < 32 && !r.Overrun; i++)
        {
            string video = r.String();
            // Names that are invalid or repeated are read and dropped, so the table can hold fewer
            // than were sent.
            if (Videos.IsName(video) && !d.OwnVideos.Contains(video)) d.OwnVideos.Add(video);
        }
    }
}
