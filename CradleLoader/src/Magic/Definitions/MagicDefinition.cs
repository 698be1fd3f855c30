/*
 * Describes one custom magic: its id, by which scripts and AI trees name it, and its display name.
 */
namespace CradleLoader.Magic.Definitions
{
	public sealed class MagicDefinition
	{
		internal MagicDefinition(string id, string name)
		{
			Id = id;
			Name = name;
		}

		public string Id { get; }

		/// <summary>May be null; the debug tab shows it blank.</summary>
		public string Name { get; }
	}
}
