namespace Vellevan.Core {
	/// <summary>One line of a match's corner bar (spec/COMMAND.md): a template
	/// the player sees, by key.</summary>
	public sealed class TextDef {
		/// <summary>
		/// TextIndex looks lines up by Key.
		/// </summary>
		public string Key = "";
		public string Template = "";
	}
}
