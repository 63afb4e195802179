namespace Vellevan.Net;

// How an arrow's flight ended.
public enum ArrowEnd : byte
{
    Block = 0,
    Gone = 1,
    Player = 2,
    Animal = 3,
    // The client's names: an arrow kept where it stuck, one freed without a mark.
    Kept = Block,
    Freed = Gone,
}

// Whether arrow news tells of a shot or of where it stopped.
public enum ArrowNewsKind : byte
{
    Shot = 0,
    Stopped = 1,
}

// The kinds of event a server sends.
public enum EventKind : byte
{
    Say = 0,
    Tell = 1,
    Over = 2,
    Answer = 3,
    Blast = 4,
    Sound = 5,
    Mood = 6,
    Effect = 7,
    Craft = 8,
    Pick = 9,
    Blow = 10,
    Atlas = 11,
    Video = 12,
    Dig = 13,
    SoundAt = 14,
    Result = 15,
}

// The message types on the wire.
public enum Msg : byte
{
    Input = 1,
    AtlasVisibility = 2,
    Welcome = 10,
    Ops = 11,
    Snapshot = 12,
    Roster = 13,
    Event = 14,
}

// What an op changes.
public enum OpKind : byte
{
    Block = 0,
    Zone = 1,
    Rules = 2,
    Thing = 3,
    Fuse = 4,
    Animal = 5,
    Piece = 6,
    Label = 7,
    Platform = 8,
    Screen = 9,
}

// What a sound message does.
public enum SoundOp : byte
{
    Once = 0,
    Start = 1,
    Stop = 2,
    Set = 3,
}

// Which part of a zone a change names.
public enum ZoneChange : byte
{
    Rules = 0,
    Move = 1,
    Shown = 2,
    Physics = 3,
}
