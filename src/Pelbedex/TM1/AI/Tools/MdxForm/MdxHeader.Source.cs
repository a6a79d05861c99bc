namespace Pelbedex.TM1.AI.Tools.MdxForm
{
	/// <summary>What a header holds: a single element, or an opaque MDX clause.</summary>
	public enum MdxHeaderSource
	{
		Element,
		Clause
	}

	public sealed partial class MdxHeader
	{
		public string Dim => Dimension;

		/// <summary>The element name, or the clause when the header has one (as MdxWriter.HeaderMember writes it).</summary>
		public string Value => string.IsNullOrEmpty(Clause) ? Element : Clause;

		public MdxHeaderSource Source => string.IsNullOrEmpty(Clause) ? MdxHeaderSource.Element : MdxHeaderSource.Clause;
	}
}
