using DalroMex.Feather.GML.Lexer;
using System.Collections.Generic;

namespace DalroMex.Feather
{
	/// <summary>
	/// A macro declaration registered to a project.
	/// </summary>
	public sealed class GmlMacro
	{
		/// <summary>
		/// The context in which this macro is being interpreted.
		/// </summary>
		public ResourceContext Context { get; }
		/// <summary>
		/// For a redeclared macro these hold the tokens of the latest declaration.
		/// </summary>
		public Token NameToken { get; }
		public IReadOnlyList<Token> BodyTokens { get; }

		/// <summary>
		/// Let <b>macroDecl</b> be the set of macros with the same declaration name, 
		/// and <see cref="DeclarationCount"/> equals the size of <b>macroDecl</b>.
		/// </summary>
		public int DeclarationCount { get; set; }

		public GmlMacro(Token nameToken, IReadOnlyList<Token> bodyTokens, ResourceContext context, int declarationCount)
		{
			Context = context;
			NameToken = nameToken ?? throw new System.ArgumentNullException(nameof(nameToken));
			BodyTokens = bodyTokens ?? throw new System.ArgumentNullException(nameof(bodyTokens));
			DeclarationCount = declarationCount;
		}
	}
}
