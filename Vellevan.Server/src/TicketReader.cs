/*
 * Validates a ticket of the form payload.signature, where both halves are unpadded URL-safe base64
 * and the signature is an HMAC-SHA256 of the payload text under the configured key. Read checks
 * size and shape and verifies the signature before decoding anything. It then parses the payload
 * as a JSON object and maps its claims onto a Ticket. FromBase64Url decodes both halves and
 * returns null on any malformed input, which Read treats as rejection. Every failure leaves ticket
 * null and a reason in why.
 */
namespace Vellevan.Server;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Vellevan.Core;

/// Reads HS256-signed tickets issued by the lobby.
public sealed class TicketReader {
  private readonly byte[] key;

  public const int MaxLength = 2048;

  public TicketReader(string ticketKey) {
    key = Encoding.UTF8.GetBytes(ticketKey ?? "");
  }

  /// Validates the format, signature, and encoded claims.
  public bool Read(string text, out Ticket ticket, out string why) {
    ticket = null;
    // This general reason stays for every failure except a signature mismatch.
    why = "the ticket could not be read: ask the lobby for a new one";
    // Check size before doing structural or cryptographic work.
    if (string.IsNullOrEmpty(text) || text.Length > MaxLength) {
      return false;
    }
    int dot = text.IndexOf('.');
    // Requires exactly one dot with text on both sides: "a.b" passes, while ".b", "a." and "a.b.c"
    // fail.
    if (dot <= 0 || dot != text.LastIndexOf('.')
        || dot == text.Length - 1) {
      return false;
    }
    string part = text.Substring(0, dot);
    byte[] sig = FromBase64Url(text.Substring(dot + 1));
    byte[] expect;
    using (HMACSHA256 hmac = new HMACSHA256(key)) {
      // The MAC covers the payload text exactly as received, so a forged ticket is rejected before
      // its payload is decoded or parsed.
      expect = hmac.ComputeHash(Encoding.ASCII.GetBytes(part));
    }
    if (sig == null || !SameBytes(expect, sig)) {
      why = "the ticket is not signed by the lobby";
      return false;
    }
    byte[] payload = FromBase64Url(part);
    if (payload == null) {
      return false;
    }
    Dictionary<string, object> claims;
    try {
      // The strict decoder throws on invalid UTF-8, and that exception derives from
      // ArgumentException, so the filter catches it. JSON that is not an object becomes null
      // through the cast.
      claims = Json.Parse(new UTF8Encoding(false, true).GetString(payload))
        as Dictionary<string, object>;
    } catch (Exception e) when (e is FormatException || e is ArgumentException) {
      return false;
    }
    if (claims == null) {
      return false;
    }
    Ticket t = new Ticket {
      Account = Text(claims, "acc"),
      Name = Text(claims, "name"),
      Server = Text(claims, "srv"),
      Match = Text(claims, "match"),
      Mode = Text(claims, "mode"),
      Nonce = Text(claims, "nonce"),
      Options = claims.TryGetValue("opts", out object options)
        ? options as Dictionary<string, object> : null,
    };
    if (claims.TryGetValue("team", out object team) && team != null) {
      // Treat an explicit null as an absent string, but reject other
      // non-string values.
      t.Team = team as string ?? "";
    }
    // exp is required and must be a whole number. Read does not compare it with the clock.
    if (!claims.TryGetValue("exp", out object exp)
        || !Json.Whole(exp, out t.Expires)) {
      return false;
    }
    if (claims.TryGetValue("ver", out object version) && version != null) {
      // The version must be positive and fit in a 32-bit integer.
      if (!Json.Whole(version, out t.Version) || t.Version < 1
          || t.Version > int.MaxValue) {
        return false;
      }
    }
    // Only an explicit Boolean (or null) is accepted for `world`.
    if (claims.TryGetValue("world", out object world) && world != null
        && !(world is bool)) {
      return false;
    }
    // A missing or null world claim yields false.
    t.World = world is bool && (bool)world;
    if (t.Account == null || t.Name == null || t.Server == null
        || t.Mode == null || t.Nonce == null || t.Options == null) {
      return false;
    }
    // If a team claim is present, it must be a non-empty string. The nonce must be 1 to 128
    // characters, and the match must be a non-empty identifier of at most 64 characters.
    if (t.Team == "" || t.Nonce.Length == 0 || t.Nonce.Length > 128
        || !IsMatchId(t.Match)) {
      return false;
    }
    ticket = t;
    why = null;
    return true;
  }

  private static string Text(
    Dictionary<string, object> claims, string name) {
    return claims.TryGetValue(name, out object value)
      ? value as string : null;
  }

  private static bool IsMatchId(string s) {
    if (string.IsNullOrEmpty(s) || s.Length > 64) {
      return false;
    }
    foreach (char v in s) {
      bool ok = (v >= 'a' && v <= 'z') || (v >= 'A' && v <= 'Z')
        || (v >= '0' && v <= '9') || v == '_' || v == '-' || v == '.'
        || v == ':';
      if (!ok) {
        return false;
      }
    }
    return true;
  }

  private static bool SameBytes(byte[] a, byte[] b) {
    if (a.Length != b.Length) {
      return false;
    }
    int diff = 0;
    for (int i = 0; i < a.Length; i++) {
      diff |= a[i] ^ b[i];
    }
    // Accumulate all comparisons to avoid exposing the first differing byte.
    return diff == 0;
  }

  /// Decodes an unpadded URL-safe base64 string.
  public static byte[] FromBase64Url(string s) {
    // A length of 1 mod 4 can never encode whole bytes, so it is rejected before any decoding.
    if (string.IsNullOrEmpty(s) || (s.Length % 4) == 1) {
      return null;
    }
    foreach (char c in s) {
      bool url = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
        || (c >= '0' && c <= '9') || c == '-' || c == '_';
      if (!url) {
        return null;
      }
    }
    string b = s.Replace('-', '+').Replace('_', '/');
    // Restores padding: a length of 2 mod 4 gains "==", 3 mod 4 gains "=", and 0 mod 4 gains
    // nothing.
    b += new string('=', (4 - (b.Length % 4)) % 4);
    try {
      return Convert.FromBase64String(b);
    } catch (FormatException) {
      return null;
    }
  }
}
