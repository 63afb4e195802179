/*
 * Declares what a mod can read and change in one running match: the map, definitions, lobby shape,
 * chosen options, players, animals and phase, plus calls that set scores, end the match, edit
 * blocks and zones, drive platforms, play sound and video, shift the mood and put things into the
 * world. Timed calls through After and Every hand back an IMatchTimer, whose one member, Cancel,
 * is how a pending call is dropped.
 */
using System;
using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Api;

/// <summary>One running match, as a mod sees it.</summary>
public interface IMatch
{
    GameMap Map { get; }
    Definitions Defs { get; }
    LobbySpec Lobby { get; }
    /// <summary>
    /// Options.Int throws ArgumentException for an id the mod never declared, and On treats any
    /// nonzero number as on, so a choice list such as {0, 1} reads as a yes/no switch.
    /// </summary>
    Options Options { get; }
    IReadOnlyList<IMatchPlayer> Players { get; }
    /// <summary>
    /// MatchPhase has three values, Gathering, Playing and Over, numbered from 0 in that order.
    /// </summary>
    MatchPhase Phase { get; }
    int TickRate { get; }
    int Round { get; }

    int TeamScore(int team);
    void AddTeamScore(int team, int add);
    int PlayerScore(IMatchPlayer player);
    void AddPlayerScore(IMatchPlayer player, int add);

    void WinTeam(int team);
    void WinPlayer(IMatchPlayer player);
    void WinMost();
    void Draw();
    void WinEveryone();
    void Lose();
    void StartRound();
    void ResetWorld();

    /// <summary>
    /// Fill and SetBlock take the same ulong form that ValueAt returns, which is wider than the
    /// ushort block from BlockAt; Replace and Count match on the ushort form.
    /// </summary>
    int Fill(Zone zone, ulong value);
    ushort BlockAt(Cell cell);
    ulong ValueAt(Cell cell);
    bool SetBlock(Cell cell, ulong value);
    double Signal(string name);
    void SetSignal(string name, double amount);
    string? StateAt(Cell cell);
    bool SetState(Cell cell, string state);
    int Replace(Zone zone, ushort from, ushort to);
    int Count(Zone zone, ushort block);

    void SetZone(Zone zone, ZoneEffect effects, int team);
    void SetZonePhysics(Zone zone, Physics physics);
    void SetZoneHealth(Zone zone, double hurt, double heal);
    IReadOnlyList<IMatchPlayer> PlayersIn(Zone zone);
    void MoveZone(Zone zone, ZoneBox to, double seconds);
    void ShowZone(Zone zone, bool shown);

    /// <summary>
    /// As a uint, Tick can reach 4,294,967,295, and unchecked uint addition past that wraps to 0.
    /// </summary>
    uint Tick { get; }

    void StopPlatform(Platform platform);
    void StartPlatform(Platform platform);
    void SendPlatform(Platform platform, int stop);
    bool Standing(Mark mark);
    void Restore(Mark mark);
    int Alive(int team);

    IMatchTimer After(double seconds, Action call);
    IMatchTimer Every(double seconds, Action call);
    void SetClock(double seconds);

    void Scoreboard(IReadOnlyList<ScoreRow> rows);
    void SetLine(string slot, Text text);
    void SetTeamState(int team, Text text);
    void Say(Text text);
    void SetBackground(string name);
    void SetMusic(string name);
    void PlaySound(string name, IMatchPlayer? to = null);
    int PlaySoundAt(string name, SoundAt at, float volume, float pitch, float reach, bool loop);
    void StopSound(int id, float fade);
    void SetSound(int id, float volume, float pitch, float seconds);
    bool SoundPlaying(int id);
    void PlayVideo(string name, IMatchPlayer? to = null);

    double Hour { get; }
    void SetMood(MoodChange change, double seconds);
    Mood MoodNow { get; }

    void PlayEffect(int kind, long x, long y, long z, double seconds);
    ThingState PutThing(int kind, long x, long y, long z, int count);
    void SetGenerator(Generator generator, int everyMs, int holds, bool running);
    void ShowCounter(int counter, bool shown);
    void SetEntry(int menu, int entry, int team, IMatchPlayer player, Cost[] price, bool? hidden);
    void Explode(long x, long y, long z, Blast blast, IMatchPlayer by);

    void SetTeamStat(int team, Stat stat, double value);
    double TeamStat(int team, Stat stat);
    void AddTeamAttribute(int team, string name, double x);

    IReadOnlyList<IMatchAnimal> Animals { get; }
    IMatchAnimal PutAnimal(int kind, long x, long y, long z, ushort yaw);

    Memory Memory { get; }
}

/// <summary>A call waiting on a match's clock.</summary>
public interface IMatchTimer
{
    void Cancel();
}
