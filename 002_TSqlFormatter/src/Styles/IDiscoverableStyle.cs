/*
 * A style has a Name and Order and maps SQL text through Format.
 */
namespace DaldaTia.Utilities.TSqlFormatter.Styles;

public interface IDiscoverableStyle
{
	string Name { get; }
	int Order { get; }

	string Format( string sql );
}

public enum CtePrefix
{
	SemicolonWith,
	With
}
