using System;
using System.Collections.Generic;
using Vellevan.Api;
using Vellevan.Core;
using Vellevan.Net;
using LiteNetLib;

namespace Vellevan.Server;

// The animals as each player is told of them, and the atlas of a match: what each party has explored and the markers put on it.
public sealed partial class Room
{
    // An animal striking a player, at most once a second for each of them.
    void Harm( Animal a, Session s )
    {
        // HarmedAt is per player, so one animal may strike several players in the same second.
        if( a.HarmedAt.TryGetValue( s.Id, out var last ) && Tick - last < (uint) TickRate ) return;
        a.HarmedAt[s.Id] = Tick;
        var chance = AnimalWeapon( a )?.Chance ?? a.Def.Chance;
        var ( hit, damage, multiplier ) = Judged( chance, Tick, Chance.Animal( (int) a.Id ), Chance.Player( (int) s.Id ), AccuracyOf( a ), StatOf( s, Stat.Dodge ), a.Def.Harms );
        if( !hit )
        {
            Miss( null, a, s, null, AnimalWeapon( a ) );
            return;
        }
        var blow = AnimalBlow( a, s, damage * multiplier, out var blocked, multiplier > 1 );
        Hurt( s, blow, null, false );
        // A player put out by this blow is not knocked back.
        if( s.State.Out ) return;
        var m = s.State.Motion;
        // A blocked blow pushes only 0.2 of the full push.
        var knock = Combat.Hit( m.X - a.Motion.X, m.Z - a.Motion.Z, blocked ? 0.2 : 1, false, 0 );
        Push( s, in knock );
    }

    void PutOut( Animal a, OutReason why )
    {
        Raise( "animal out", () => Mod.AnimalOut( this, a, why, null ) );
        RemoveAnimal( a );
    }

    AnimalSent[] SentTo( Session s ) => s.AnimalsSent ??= new AnimalSent[ Fauna.MostIds ];

    // An animal's place as it goes on the wire.
    static void OnWire( Animal a, out int x, out int y, out int z, out byte yaw, out bool grounded )
    {
        // Positions are cut down by 2048 before going on the wire; moves smaller than that do not
        // count as movement in WriteAnimals.
        x = Fix.Small( a.Motion.X >> 11 );
        y = Fix.Small( a.Motion.Y >> 11 );
        z = Fix.Small( a.Motion.Z >> 11 );
        // Yaw keeps its low 12 bits, then drops 4, giving 256 steps a turn.
        yaw = (byte) ( ( a.Yaw & 4095 ) >> 4 );
        grounded = a.Motion.Grounded;
    }

    void CountSent( Session s, Animal a, byte times )
    {
        OnWire( a, out var x, out var y, out var z, out var yaw, out var grounded );
        SentTo( s )[a.Id] = new AnimalSent { Has = true, Tick = Tick, Born = a.Born, X = x, Y = y, Z = z, Yaw = yaw, Grounded = grounded, Times = times };
    }

    void WelcomeAnimals( Session s )
    {
        Codec.WriteAnimals( writer, animals.ConvertAll( a => a.State ) );
        // Times of 2 marks the welcome as already sent twice, so still animals wait for the
        // two-second round.
        foreach( var a in animals ) CountSent( s, a, 2 );
    }

    // Up to ten animals a tick, the most urgent first: one that moved since it was last sent, one sent fewer than twice where it stands,
    // and any other every two seconds - the longer unsent and the nearer, the sooner. With a crowd moving around a player, far ones fade.
    void WriteAnimals( Session s )
    {
        var count = 0;
        if( animals.Count > 0 )
        {
            var sent = SentTo( s );
            var soonest = (uint) Math.Max( 1, TickRate / 20 );
            var latest = (uint) ( 2 * TickRate );
            var me = s.State.Motion;
            // Fade is only set when more animals moved last tick than Crowd; the busier the
            // player's surroundings the smaller it gets, down to LeastFade, so far animals drop
            // out first.
            var fade = s.AnimalsMoving > Crowd ? Math.Max( LeastFade, CrowdFade / s.AnimalsMoving ) : 0L;
            fade *= fade;
            var moving = 0;
            for( var i = 0; i < animals.Count; i++ )
            {
                var a = animals[i];
                if( a.Carrier is not null ) continue;
                var last = sent[a.Id];
                var known = last.Has && last.Born == a.Born;
                // An animal never sent, or reborn in the same slot since, reads as unsent for
                // ever, so it always counts as moved.
                var age = known ? Tick - last.Tick : uint.MaxValue;
                OnWire( a, out var x, out var y, out var z, out var yaw, out var grounded );
                var moved = !known || x != last.X || y != last.Y || z != last.Z || yaw != last.Yaw || grounded != last.Grounded;

                int damp;
                // Damp divides urgency: a moved animal keeps it whole, a settling one a quarter of
                // it in a crowd, and a merely due one an eighth.
                if( age >= soonest && moved ) { damp = 1; moving++; }
                else if( age >= soonest && last.Times < 2 ) damp = fade == 0 ? 1 : 4;
                else if( age >= latest ) damp = 8;
                else continue;

                var dx = (double) a.Motion.X - me.X;
                var dy = (double) a.Motion.Y - me.Y;
                var dz = (double) a.Motion.Z - me.Z;
                var distance = (long) ( Math.Sqrt( dx * dx + dy * dy + dz * dz ) / 65536 );
                // Age is capped at 255 ticks before scaling, so waited stays at most 16320 and a
                // long-unsent animal cannot outrank every moving one by age alone.
                var waited = (long) ( Math.Min( age, 255u ) * 64u );
                // Without a crowd, urgency falls off with distance as 1/(16+d): at 20 ticks waited
                // (1280) an animal 16 blocks off scores 40 and one 112 blocks off scores 10. In a
                // crowd the fade term adds a steep fourth-power fall beyond about the square root
                // of fade blocks.
                var urgency = fade == 0
                    ? (int) ( waited / ( 16 + distance ) ) / damp
                    : (int) ( waited * fade / ( ( 16 + distance ) * ( fade + distance * distance * distance * distance ) ) ) / damp;

                // Insertion into a top-ten list kept in falling urgency; equal urgencies keep the
                // earlier animal ahead, and one that would land past the tenth place is dropped.
                var at = count;
                while( at > 0 && urgencies[at - 1] < urgency ) at--;
                if( at >= 10 ) continue;
                // Shifting starts at most at slot 9, so the tenth entry falls off when a new one
                // goes in ahead of it.
                for( var j = Math.Min( count, 9 ); j > at; j-- )
                {
                    chosen[j] = chosen[j - 1];
                    urgencies[j] = urgencies[j - 1];
                }
                chosen[at] = i;
                urgencies[at] = urgency;
                if( count < 10 ) count++;
            }
            // This count steers the fade on the next tick for this player.
            s.AnimalsMoving = moving;
        }

        // Five bits are enough, as count never passes ten.
        writer.Write( (uint) count, 5 );
        for( var n = 0; n < count; n++ )
        {
            var a = animals[chosen[n]];
            OnWire( a, out var x, out var y, out var z, out var yaw, out var grounded );
            Codec.WriteAnimalPlace( writer, a.Id, x, y, z, yaw, grounded );
            ref var last = ref s.AnimalsSent![a.Id];
            // Times counts how often the same place was sent in a row; it resets on any change, so
            // each new place is sent at least twice before the animal drops to the
            // every-two-seconds round.
            var same = last.Has && last.Born == a.Born && x == last.X && y == last.Y && z == last.Z && yaw == last.Yaw && grounded == last.Grounded;
            last = new AnimalSent { Has = true, Tick = Tick, Born = a.Born, X = x, Y = y, Z = z, Yaw = yaw, Grounded = grounded,
                                    Times = same ? (byte) Math.Min( 255, last.Times + 1 ) : (byte) 0 };
        }
    }

    int AtlasEvery => Math.Max(1, TickRate / 4);

    // What the party of a player has explored. The level decides whose fog it is: one for everyone, one for his team, or his own.
    // Null on a level with no atlas at all.
    public AtlasSeen? PartyFog( Session s ) => Defs.Atlas is null ? null : FogOf( PartyOf( s ) );
    public List<AtlasMarker> PartyMarkers( Session s ) => Defs.Atlas is null ? [] : MarkersFor( s );

    /// <summary>
    /// Every player on an all-fog level shares the empty party, and a player on no known team falls
    /// into a shared "team:" party.
    /// </summary>
    string PartyOf( Session s ) => Defs.Atlas is { } atlas ? atlas.Fog switch
    {
        AtlasFog.Team   => s.Team >= 0 && s.Team < Lobby.TeamIds.Length ? "team:" + Lobby.TeamIds[s.Team] : "team:",
        AtlasFog.Player => s.Key,
        _               => "",
    } : "";

    AtlasSeen FogOf( string party )
    {
        if( fogs.TryGetValue( party, out var seen ) ) return seen;
        seen = new AtlasSeen();
        // A new party starts from a copy of the shared fog, so reveals made for everyone before it
        // existed still reach it.
        foreach( var (region, cells) in fogForAll.Regions ) seen.Take( region, cells );  // everyone begins knowing what everyone does
        fogs[party] = seen;
        return seen;
    }

    HashSet<long> ChangedOf( string party )
    {
        if( !fogChanged.TryGetValue( party, out var set ) ) fogChanged[party] = set = [];
        return set;
    }

    // The level's own sites on the atlas, each at its centre with its title's text. One that has no title, or no text for it, is left off.
    void StartAtlas()
    {
        if( Defs.Atlas is not { } atlas ) return;
        atlas.Sites.Clear();
        foreach( var site in Map.Sites )
        {
            var title = Mod.SiteTitle( site.Site );
            var key = title is null ? -1 : Defs.TextIndex( title );
            if( key < 0 ) continue;
            atlas.Sites.Add( new AtlasSite { X = ( site.Min.X + site.Max.X ) / 2, Z = ( site.Min.Z + site.Max.Z ) / 2, Text = key } );
        }
    }

    void AtlasStep()
    {
        // The atlas runs only every quarter second, or every tick at tick rates below 4.
        if( Defs.Atlas is not { } atlas || Tick % (uint) AtlasEvery != 0 ) return;

        // Every player still in lifts his party's fog around where he stands.
        if( atlas.Fog != AtlasFog.None )
            foreach( var s in sessions )
            {
                if( s.State.Out ) continue;
                var m = s.State.Motion;
                var x = Fix.Cell( m.X );
                var y = Fix.Cell( m.Y );
                var z = Fix.Cell( m.Z );
                var party = PartyOf( s );
                Atlas.Lift( FogOf( party ), x, z, Atlas.ReachAt( atlas.Reveal, HowHigh( x, y, z, atlas.Reveal ) ), World.SizeX, World.SizeZ, ChangedOf( party ) );
            }

        // Then every welcomed player is told what changed for him - the whole atlas when he has not had it yet or his party changed.
        foreach( var s in sessions )
        {
            if( !s.Welcomed || s.Peer is null ) continue;
            var party = PartyOf( s );
            // A player whose party changed gets the whole atlas again rather than the changes, as
            // his client holds another party's fog.
            if( !s.AtlasTold || s.AtlasGroup != party ) { TellAtlasWhole( s, party ); continue; }

            fogChanged.TryGetValue( party, out var changed );
            // "*" stands for the game's markers for everyone, which reach every party.
            var markersGone = markersChanged.Contains( "*" ) || markersChanged.Contains( party ) || playerMarkersChanged.Contains( s.Key );
            if( ( changed is null || changed.Count == 0 ) && !markersGone ) continue;

            var ship = new List<(long, ulong[])>();
            if( changed is not null && atlas.Fog != AtlasFog.None )
            {
                var seen = FogOf( party );
                foreach( var region in changed )
                    ship.Add( ( region, seen.Regions.TryGetValue( region, out var cells ) ? cells : new ulong[ 4 ] ) );
            }
            SendAtlas( s, false, ship, markersGone ? MarkersFor( s ) : null );
        }
        // Changes are cleared only after every player has been told, so all sessions of a party
        // see the same set.
        fogChanged.Clear();
        markersChanged.Clear();
        playerMarkersChanged.Clear();
    }

    // How far above the lowest ground at the four points a reveal's reach away the player stands; 0 when none of that ground is known.
    int HowHigh( int x, int y, int z, int reach )
    {
        var top = int.MaxValue;
        var points = new ( int X, int Z )[] { ( reach, 0 ), ( -reach, 0 ), ( 0, reach ), ( 0, -reach ) };
        foreach( var ( X, Z ) in points )
        {
            var tx = x + X;
            var tz = z + Z;
            if( tx < 0 || tz < 0 || tx >= World.SizeX || tz >= World.SizeZ ) continue;
            if( World.Lazy && !World.ColumnMade( tx >> 4, tz >> 4 ) ) continue;
            var solid = World.HighestSolid( tx, tz );
            if( solid >= 0 ) top = Math.Min( top, solid + 1 );
        }
        // A player below the lowest ground found counts as 0 high, never negative.
        return top == int.MaxValue ? 0 : Math.Max( 0, y - top );
    }

    // All of it, at most 512 regions a message, with the markers in the last one so a client that has the fog has the marks too.
    void TellAtlasWhole( Session s, string party )
    {
        var all = new List<(long Region, ulong[] Cells)>();
        if( Defs.Atlas!.Fog != AtlasFog.None )
            foreach( var (region, cells) in FogOf( party ).Regions ) all.Add( ( region, cells ) );

        var done = 0;
        // Do-while so a player with no fog regions still gets one whole message carrying his
        // markers.
        do
        {
            var count = Math.Min( 512, all.Count - done );
            var last = done + count >= all.Count;
            SendAtlas( s, done == 0, all.GetRange( done, count ), last ? MarkersFor( s ) : null );
            done += count;
        } while( done < all.Count );

        s.AtlasTold = true;
        s.AtlasGroup = party;
    }

    void SendAtlas( Session s, bool whole, List<(long Region, ulong[] Cells)> regions, List<AtlasMarker>? markers )
    {
        writer.Reset();
        writer.Byte( (byte) Msg.Event );
        writer.Byte( (byte) EventKind.Atlas );
        AtlasCodec.WriteEvent( writer, whole, regions, markers );
        s.Peer!.Send( writer.Buffer, 0, writer.Length, 0, DeliveryMethod.ReliableOrdered );
    }

    // Every marker a player is told of: his party's, each with the id of the player who put it or 255 when he is no longer here,
    // then the game's own for everyone, then those the game put up for him alone.
    List<AtlasMarker> MarkersFor( Session s )
    {
        var list = new List<AtlasMarker>();
        if( partyMarkers.TryGetValue( PartyOf( s ), out var own ) )
            foreach( var (marker, key) in own )
            {
                // 255 stands until a player still in the room is found with the author's key.
                var owned = marker with { Owner = ( byte ) 255 };
                foreach( var one in sessions )
                    if( one.Key == key ) { owned = owned with { Owner = one.Id }; break; }
                list.Add( owned );
            }
        foreach( var ( _, marker ) in gameMarkers ) list.Add( marker );  // everyone's
        if( playerMarkers.TryGetValue( s.Key, out var mine ) )
            foreach( var ( _, marker ) in mine ) list.Add( marker );  // just his
        return list;
    }

    // A player putting a mark of his own or taking one away: only in a level that has an atlas, while playing and while he is not out,
    // and a new one only where the mode agrees.
    void AtlasInput( Session s, AtlasMarkInput m )
    {
        if( Defs.Atlas is not { } atlas || Phase != MatchPhase.Playing || s.State.Out ) return;

        // At most four a second.
        var second = Tick / (uint) Math.Max( 1, TickRate );
        if( second != s.AtlasSecond ) { s.AtlasSecond = second; s.AtlasPuts = 0; }
        // The count rises even for input turned down below, so refused tries still use up the
        // four.
        if( ++s.AtlasPuts > 4 ) return;

        var party = PartyOf( s );
        if( !partyMarkers.TryGetValue( party, out var list ) ) partyMarkers[party] = list = [];

        if( m.Remove )
        {
            // Only the player who put a marker may take it away.
            var gone = list.FindIndex( x => x.Marker.Id == m.Id && x.Owner == s.Key );
            if( gone < 0 ) return;
            list.RemoveAt( gone );
            markersChanged.Add( party );
            return;
        }
        if( !m.Put || Array.IndexOf( atlas.Icons, m.Icon ) < 0 || m.Colour >= Atlas.Colours.Length ) return;
        if( m.X < 0 || m.Z < 0 || m.X >= World.SizeX || m.Z >= World.SizeZ || list.Count >= 32 ) return;
        bool accepted;
        try
        {
            accepted = Mod.MarkerAsked( this, s, Atlas.Icons[ m.Icon ], m.X, m.Z );
        }
        catch( Exception error )
        {
            log.Warn( "[" + Id + "] " + Info.Id + ": marker failed: " + error.Message );
            accepted = false;
        }
        if( !accepted ) return;
        list.Add( ( new AtlasMarker { Id = nextMarker++, Icon = m.Icon, Colour = m.Colour, X = m.X, Z = m.Z, Text = -1 }, s.Key ) );
        markersChanged.Add( party );
    }

    // A player opening or closing the atlas, told to the mode - only when the level has an atlas.
    void SetAtlasOpen( Session s, bool open )
    {
        if( s.AtlasOpen == open || Defs.Atlas is null ) return;
        s.AtlasOpen = open;
        Raise( "atlas", () => Mod.AtlasChanged( this, s, open ) );
        Dispatch();
    }

    AtlasDef AtlasHere() => Defs.Atlas ?? throw new InvalidOperationException( "this level has no atlas" );

    List<string> PartiesOf( IMatchPlayer? who )
    {
        if( who is Session only ) return [ PartyOf( only ) ];
        var parties = new List<string>( fogs.Keys );
        // The shared empty party is always included when no player is given, even before it has a
        // fog.
        if( !fogs.ContainsKey( "" ) ) parties.Add( "" );
        return parties;
    }

    // Lifts or covers a circle of fog: the party of the player given, or every party with no player given. How much it changed.
    public int RevealAtlas( IMatchPlayer? who, int x, int z, int radius, bool hide )
    {
        if( AtlasHere().Fog == AtlasFog.None ) return 0;
        // The radius is held between 1 and 4096.
        radius = Math.Max( 1, Math.Min( 4096, radius ) );
        var changed = 0;
        var parties = PartiesOf( who );
        // Fogs are made before fogForAll changes, or a party new here would copy the changed
        // shared fog and be counted twice.
        foreach( var p in parties ) FogOf( p );

        // With no player given, the fog every party begins from changes as well.
        if( who is null )
        {
            if( hide ) Atlas.Cover( fogForAll, x, z, radius, World.SizeX, World.SizeZ, null );
            else Atlas.Lift( fogForAll, x, z, radius, World.SizeX, World.SizeZ, null );
        }
        foreach( var p in parties ) changed += hide
            ? Atlas.Cover( FogOf( p ), x, z, radius, World.SizeX, World.SizeZ, ChangedOf( p ) )
            : Atlas.Lift( FogOf( p ), x, z, radius, World.SizeX, World.SizeZ, ChangedOf( p ) );
        return changed;
    }

    // Lifts or covers every area of the fog whose centre lies in a region of the terrain. How many areas changed.
    public int RevealRegion( IMatchPlayer? who, int region, bool hide )
    {
        var map = AtlasHere();
        var terrain = World.Recipe?.Terrain;
        if( terrain?.Regions is null || region <= 0 || region >= terrain.Regions.Count )
            throw new ArgumentException( $"there is no region {region}" );
        if( map.Fog == AtlasFog.None ) return 0;

        // A guard before the work begins, for a world too wide to go through area by area.
        var areasX = Atlas.AreasAcross( World.SizeX );
        var areasZ = Atlas.AreasAcross( World.SizeZ );
        if( (long) areasX * areasZ > MostAreasLooked )
            throw new InvalidOperationException( $"a region of a world of {World.SizeX} by {World.SizeZ} blocks is too wide to reveal whole (at most {MostAreasLooked} areas of 16 by 16): reveal it by circles, like atlas.reveal({{ x, z }}, 200)" );

        var parties = PartiesOf( who );
        foreach( var p in parties ) FogOf( p );
        var changed = 0;
        for( var az = 0; az < areasZ; az++ )
            for( var ax = 0; ax < areasX; ax++ )
            {
                // The centre is held inside the world, so a part area at the far edge is judged by
                // its last block.
                var px = Math.Min( ( ax << 4 ) + 8, World.SizeX - 1 );  // the centre of that area
                var pz = Math.Min( ( az << 4 ) + 8, World.SizeZ - 1 );
                if( terrain.StrongestRegion( px, pz, 0 ) != region ) continue;

                // Keys name the region of 16 by 16 areas holding this one, matching what the
                // change lists carry.
                var key = Atlas.RegionKey( ax >> 4, az >> 4 );
                if( who is null ) { if( hide ) fogForAll.Unsee( ax, az ); else fogForAll.See( ax, az ); }
                foreach( var p in parties )
                {
                    var shown = hide ? FogOf( p ).Unsee( ax, az ) : FogOf( p ).See( ax, az );
                    if( !shown ) continue;
                    changed++;
                    ChangedOf( p ).Add( key );
                }
            }
        return changed;
    }

    // A marker the game mode puts up by name: everyone's with no player given, his own with one. Putting up a name again moves that marker.
    public void MarkAtlas( IMatchPlayer? who, string name, int x, int z, int text, byte icon )
    {
        AtlasHere();
        if( text < 0 || text >= Defs.Texts.Count ) throw new ArgumentException( $"there is no text {text}" );
        if( icon >= Atlas.Icons.Length ) throw new ArgumentException( $"there is no icon {icon}" );
        x = Math.Max( 0, Math.Min( World.SizeX - 1, x ) );
        z = Math.Max( 0, Math.Min( World.SizeZ - 1, z ) );

        List<(string Name, AtlasMarker Marker)> list;
        if( who is Session from )
        {
            if( !playerMarkers.TryGetValue( from.Key, out list! ) ) playerMarkers[from.Key] = list = [];
            playerMarkersChanged.Add( from.Key );
        }
        else
        {
            list = gameMarkers;
            markersChanged.Add( "*" );
        }

        var at = list.FindIndex( x => x.Name == name );
        // Putting up a name again keeps its marker id, so clients move the existing mark instead
        // of adding one.
        var marker = new AtlasMarker { Id = at < 0 ? nextMarker++ : list[at].Marker.Id, Icon = icon, Colour = 6, X = x, Z = z,
                                       Text = text, Owner = 255 };
        if( at >= 0 ) { list[at] = ( name, marker ); return; }
        // The limit is checked only for a new name; moving one never fails.
        if( list.Count >= 64 ) throw new InvalidOperationException( $"at most {64} markers of the game's own {( who is null ? "for everyone" : "for one player" )}: take one away first (atlas.unmark)" );
        list.Add( ( name, marker ) );
    }

    // A name that is not there (or not his) is not an error: a mode may tear down what it is unsure it ever put up. False when it was not.
    public bool UnmarkAtlas( IMatchPlayer? who, string name )
    {
        AtlasHere();
        List<(string Name, AtlasMarker Marker)> many = gameMarkers;
        if( who is Session only )
        {
            if( !playerMarkers.TryGetValue( only.Key, out var mine ) ) return false;
            many = mine;
        }
        var at = many.FindIndex( x => x.Name == name );
        if( at < 0 ) return false;
        many.RemoveAt( at );
        // Changes are recorded only when a marker was actually taken away.
        if( who is Session only2 ) playerMarkersChanged.Add( only2.Key ); else markersChanged.Add( "*" );
        return true;
    }

    public double Explored( IMatchPlayer player )
    {
        if( AtlasHere().Fog == AtlasFog.None ) return 1;
        // Anything other than a session has explored nothing on a level with fog.
        return player is not Session only ? 0 : Atlas.Share( FogOf( PartyOf( only ) ), World.SizeX, World.SizeZ );
    }

    // A copy of the regions, sorted by key.
    static List<(long Region, ulong[] Cells)> Sorted( Dictionary<long, ulong[]> regions )
    {
        var list = new List<(long Region, ulong[] Cells)>( regions.Count );
        // Cells are copied so the save does not change as play goes on.
        foreach( var (region, cells) in regions ) list.Add( ( region, [ .. cells ] ) );
        list.Sort( ( a, b ) => a.Region.CompareTo( b.Region ) );
        return list;
    }

    SaveAtlas? AtlasForSave()
    {
        if( Defs.Atlas is null ) return null;
        var save = new SaveAtlas { NextMarker = nextMarker };
        var parties = new List<string>( fogs.Keys );
        // Ordinal sorting gives the same save for the same atlas every time.
        parties.Sort( StringComparer.Ordinal );
        foreach( var party in parties ) save.Fogs.Add( ( party, Sorted( fogs[party].Regions ) ) );
        save.ForAll.AddRange( Sorted( fogForAll.Regions ) );
        var owners = new List<string>( partyMarkers.Keys );
        owners.Sort( StringComparer.Ordinal );
        foreach( var party in owners )
            foreach( var ( marker, author ) in partyMarkers[party] ) save.Markers.Add( ( party, author, marker ) );
        foreach( var ( name, marker ) in gameMarkers ) save.GameMarkers.Add( ( "", name, Defs.Texts[marker.Text].Key, marker ) );
        var them = new List<string>( playerMarkers.Keys );
        them.Sort( StringComparer.Ordinal );
        foreach( var key in them )
            foreach( var ( name, marker ) in playerMarkers[key] ) save.GameMarkers.Add( ( key, name, Defs.Texts[marker.Text].Key, marker ) );
        return save;
    }
}
