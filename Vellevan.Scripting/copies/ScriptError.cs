using System;

namespace Vellevan.Scripting;

/// <summary>
/// Something a game's file did wrong: where, what, and when.
/// </summary>
public sealed class ScriptError
{
    /// <summary>The file the error is in.</summary>
    public string File = "";
    /// <summary>
    /// Zero or less means no line is known, and Where then shows the file alone.
    /// </summary>
    public int Line;
    public string Message = "";
    /// <summary>What was running: loading, or the function that was called.</summary>
    public string During = "";
    /// <summary>
    /// How many times this error was seen, starting at one.
    /// </summary>
    public int Count = 1;

    /// <summary>The file with its line, for messages that know both.</summary>
    public string Where => Line > 0 ? $"{File}:{Line}" : File;

    /// <summary>
    /// The "(in ...)" part is left off while loading, since loading is not a function the game
    /// wrote.
    /// </summary>
    public override string ToString() =>
        Where + ": " + Message + (During.Length > 0 && During != "loading" ? " (in " + During + ")" : "");
}

/// <summary>
/// An error in a game's file, raised as an exception.
/// </summary>
public sealed class GameScriptException : Exception
{
    public readonly ScriptError Error;
    /// <summary>
    /// The exception's message is the error's text, so a log that prints only the message still
    /// shows file and line.
    /// </summary>
    public GameScriptException(ScriptError error) : base(error.ToString()) => Error = error;
}
