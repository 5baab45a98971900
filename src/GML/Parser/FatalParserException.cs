using SolbeTec.Resources;
using DalroMex.Feather.GML.Lexer;

namespace DalroMex.Feather.GML.Parser;

[Serializable]
public sealed class FatalParserException : Exception
{
	/// <summary>
	/// The location of the exception, as a ResourceBase.
	/// </summary>
	public ResourceBase? ResourceId => this.Token?.Resource;
	/// <summary>
	/// The line at which the exception occured.
	/// </summary>
	public int Line => this.Token?.Line ?? 0;
	/// <summary>
	/// The token at which the exception happened.
	/// </summary>
	public Token Token { get; }

	public FatalParserException(string message, Token token) : base(message)
	{
		// A non-null token is required, which makes Line and ResourceId always available once the
		// exception has been constructed.
		if (token is null)
		{
			throw new ArgumentNullException(nameof(token));
		}

		Token = token;
	}

	/// <summary>
	/// The message is formatted before the token is null-checked, so a bad format string throws
	/// FormatException before a null token can be reported.
	/// </summary>
	public FatalParserException(string format, Token token, params object[] args) : this(string.Format(format, args), token)
	{ }
}
