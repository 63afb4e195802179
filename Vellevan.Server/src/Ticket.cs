using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Vellevan.Server
{
/// <summary>
/// A join ticket handed down from the host (spec/15.protocol.md §45): a playable
/// account's player item, signed with the delegated key the server was started
/// with. The account's name and password never reach the server.
/// </summary>
[DataContract]
public sealed class Ticket
{
	[DataMember(Name = "account")] public string Account;
	[DataMember(Name = "name")] public string Name;
	[DataMember(Name = "server")] public string Server;
	/// <summary>Which match the ticket was issued for (spec/17.services.md §52), or empty where it answers the service's own default match; the body it is used in has one and says when one is refused.</summary>
	[DataMember(Name = "match")] public string Match;
	[DataMember(Name = "mode")] public string Mode;
	[DataMember(Name = "team")] public string Team;
	[DataMember(Name = "nonce")] public string Nonce;
	/// <summary>
	/// Under the name "exp".
	/// </summary>
	[DataMember(Name = "exp")] public long Expires;
	[DataMember(Name = "version")] public long Version;
	/// <summary>
	/// The options are read back as plain objects, so what type each value ends up as depends on
	/// the serializer used.
	/// </summary>
	[DataMember(Name = "options")] public Dictionary<string, object> Options;
	/// <summary>Whether the holder joins the service's world rather than a live match (spec/20.webgame.md §104).</summary>
	[DataMember(Name = "world")] public bool World;
}
}
