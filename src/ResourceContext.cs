/*
 * Represents one unit of analysis in a project and drives its analysis. The unit is either a
 * resource that owns script text, or a function, object, struct or enum context nested in another
 * context. The root syntax tree is either tokenised and parsed from the resource's document with
 * the project's macros, or supplied directly. Parse clears the messages, quick fixes and metadata,
 * runs a fixed sequence of visitors over the tree, then notifies the project. Visit runs one extra
 * visitor without clearing anything, so what it raises adds to the current results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec;
using SolbeTec.Resources;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Feather;
using DalroMex.Feather.Utility;
using Feather.Logic.Rule.Feather;
using Feather.Logic.Utility;

namespace DalroMex.Feather;

[DebuggerDisplay("{ToString()}")]
public sealed class ResourceContext
{
	/// <summary>
	/// Holds the script string instance that was last parsed. It is compared by reference, not by
	/// content, so any new string from the document handler triggers a reparse even when its text
	/// is unchanged.
	/// </summary>
	private string scriptHash;
	/// <summary>
	/// Hash code of the project's macro set at the last parse; a change forces tokenising again
	/// because the tokenizer is given the macros.
	/// </summary>
	private int macrosHash;
	private Expression rootExpression;
	/// <summary>
	/// Messages raised by the tokenizer and parser alone, kept apart from Messages so Parse can
	/// clear Messages and copy these back in without parsing again.
	/// </summary>
	private readonly LintMessageCollection astMessages;

	public FeatherProject Project
	{
		get;
	}

	public ContextType Type
	{
		get;
	}

	public string Name
	{
		get;
	}

	public int ProjectVersion
	{
		get;
	}

	public Token DeclarationToken
	{
		get;
		set;
	}

	public ResourceBase Container
	{
		get;
	}

	public ResourceContext ParentContext
	{
		get;
		private set;
	}

	// HACK #6: Enables the construction of synthetic data-flow graphs.
	internal void HACK_SetParentContext (ResourceContext context)
	{
		// Walks up from the proposed parent. If this context is the proposed parent or one of its
		// ancestors, setting it would form a cycle, so the call does nothing. Example: with B's
		// parent being A, A.HACK_SetParentContext(B) reaches A at B.ParentContext and returns.
		for ( var next = context; next != null; next = next.ParentContext )
		{
			if ( next == this )
			{
				return;
			}
		}

		ParentContext = context;
	}

	/// <summary>
	/// The context of the user function that called the user function declared in this context.
	/// </summary>
	/// <remarks>
	/// Used only for analysis; Function contexts have no meaning at runtime.
	/// Example that will cause CallingContext to return Room1 in the function:
	/// <code><![CDATA[
	/// > function InstanceDoSomething() { return var_a + var_b; }
	/// > function RoomDoingStuff() { return InstanceDoingStuff(); }
	/// > function Room1_Create() { var_a = 1; var_b = 2; return InstanceDoingStuff(); }
	/// > function Room2_Create() { var_a = 1; var_b = 2; return RoomDoingStuff(); }
	/// ]]></code>
	/// </remarks>
	public ResourceContext CallingContext
	{
		get
		{
			// A context with no enclosing context has no caller, so the search is skipped.
			if ( ParentContext == null )
			{
				return null;
			}

			// Walks outward through enclosing Function contexts and stops at the first
			// non-function. The first caller name that resolves decides the result, and an
			// unresolved name moves the walk to the next enclosing context.
			for ( var context = this; context != null; context = context.ParentContext )
			{
				if ( context.Type != ContextType.Function )
				{
					break;
				}

				var parentContextName = context.Meta.Documentation.Context;
				// Alright, in a rare (but not that rare!) case, a user-function might not have a ///@context -- try finding any declaration context.
				if ( parentContextName == null && Project.FunctionParentContexts.TryGetValue( context.Name, out var parentNames ) && parentNames.Count == 1 )
				{
					// The fallback is taken only when exactly one declaring context is recorded
					// for this function name; with none or several, the name stays null and the
					// walk moves on.
					parentContextName = parentNames.First();
				}

				if ( parentContextName != null )
				{
					// Function names are tried before object names, and the found context is
					// returned as is.
					if ( Project.Contexts.TryGetFunction( parentContextName, out var tempFunctionCtx ) || Project.Contexts.TryGetObject( parentContextName, out tempFunctionCtx ) )
					{
						return tempFunctionCtx;
					}

					// A script name maps to the project's global context rather than to any
					// context of the script itself.
					if ( Project.Contexts.TryGetScript( parentContextName, out _ ) )
					{
						return Project.Global;
					}
				}
			}

			return null;
		}
	}

	public LintMessageCollection Messages
	{
		get;
	}

	public List<QuickFixAction> QuickFixes
	{
		get;
	}

	public ContextMetadata Meta
	{
		get;
	}

	/// <summary>
	/// Only these contexts read text from a document; function, object, struct and enum contexts
	/// work on a tree set through the constructor or RootExpression.
	/// </summary>
	public bool OwnsScript => Type != ContextType.Function && Type != ContextType.Object && Type != ContextType.Struct && Type != ContextType.Enum;

	private string ScriptContents
	{
		get {
			if ( !OwnsScript )
				return null;

			// Returning null for non-owners tells RootExpression and Parse to use the stored tree;
			// an empty string is returned when no document handler resolves for the container.
			var handler = DocumentHandler.ResolveFor( Container );
			if ( handler == null )
				return "";

			return handler.GetContents();
		}
	}

	public Expression RootExpression
	{
		get {
			var scriptContents = ScriptContents;
			if ( scriptContents == null )
				return rootExpression;

			// The contents string itself serves as the cache key and is matched by reference
			// below.
			var scriptHash = scriptContents;
			var macrosHash = Project.Macros.GetHashCode();
			// Reparses when there is no tree yet, when the handler returned a different string
			// instance, or when the macros hash changed; otherwise the cached tree is returned.
			if ( rootExpression == null || !ReferenceEquals( this.scriptHash, scriptHash ) || this.macrosHash != macrosHash )
			{
				// Cleared first so tokenizer and parser messages from the old text do not carry
				// over to the new tree.
				astMessages.Clear();

				var tokenizer = new Tokenizer( scriptContents, Container, astMessages, Project.Macros );
				var parser = new Parser( tokenizer, astMessages );
				rootExpression = parser.ParseScript();

				this.scriptHash = scriptHash;
				this.macrosHash = macrosHash;
			}

			return rootExpression;
		}

		set {
			// Storing 1 marks the context dirty, so a following non-mandatory Parse does not skip
			// the new tree.
			rootExpression = value;
			parsedHash = 1;
		}
	}

	/// <summary>
	/// Records what the last Parse saw: the text's hash code for script-owning contexts, or 0 for
	/// other contexts. It is 0 after SetDirty and 1 after a tree is assigned or a nested stack
	/// overflow.
	/// </summary>
	private int parsedHash;

	/// <summary>
	/// True for the two marker values 0 and 1; any stored text hash code reads as clean.
	/// </summary>
	public bool IsDirty => parsedHash == 0 || parsedHash == 1;

	/// <summary>
	/// Name defaults to a label built from the container, which throws when both name and container
	/// are null; ProjectVersion is 0 without a project.
	/// </summary>
	public ResourceContext ( ContextType type, ResourceBase container, FeatherProject project, string name = null )
	{
		Type = type;
		Container = container;
		Project = project;
		Name = name ?? GetResourceBaseName( Container );
		ProjectVersion = Project?.Version ?? 0;

		Messages = new LintMessageCollection( this );
		QuickFixes = new List<QuickFixAction>();
		Meta = new ContextMetadata( this );

		astMessages = new LintMessageCollection( this );
	}

	/// <summary>
	/// Like the first constructor but sets the enclosing context directly, without the cycle check
	/// done by HACK_SetParentContext.
	/// </summary>
	public ResourceContext ( ContextType type, ResourceContext parent, ResourceBase container, FeatherProject project, string name = null )
	{
		Type = type;
		ParentContext = parent;
		Container = container;
		Project = project;
		Name = name ?? GetResourceBaseName( Container );
		ProjectVersion = Project?.Version ?? 0;

		Messages = new LintMessageCollection( this );
		QuickFixes = new List<QuickFixAction>();
		Meta = new ContextMetadata( this );

		astMessages = new LintMessageCollection( this );
	}

	/// <summary>
	/// Builds a Function context around an already parsed function expression. With no script of
	/// its own, RootExpression returns this tree, and parsedHash 1 makes the first Parse run
	/// instead of skipping.
	/// </summary>
	public ResourceContext ( FunctionExpression expression, ResourceContext parent, ResourceBase container, FeatherProject project, string name )
	{
		Type = ContextType.Function;
		ParentContext = parent;
		Container = container;
		Project = project;
		Name = name;
		DeclarationToken = expression.Identifier;
		ProjectVersion = Project?.Version ?? 0;

		Messages = new LintMessageCollection( this );
		QuickFixes = new List<QuickFixAction>();
		Meta = new ContextMetadata( this );

		astMessages = new LintMessageCollection( this );

		rootExpression = expression;
		parsedHash = 1;
	}

	/// <summary>
	/// Counts the Parse and Visit calls active on the current thread, so a stack overflow in a
	/// nested analysis is rethrown to the outermost call instead of being reported at every level.
	/// </summary>
	[ThreadStatic]
	private static int analysisNesting;

	/// <summary>
	/// With mandatory false, the work is skipped when nothing changed. For script-owning contexts
	/// that means the text hash equals parsedHash; for other contexts it means parsedHash is
	/// already 0.
	/// </summary>
	internal void Parse ( bool mandatory )
	{
		var astParsed = false;
		analysisNesting++;
		try
		{
			var scriptContents = ScriptContents;

			// Check if we need to re-parse this context.
			if ( scriptContents == null )
			{
				if ( !mandatory && parsedHash == 0 )
				{
					return;
				}

				parsedHash = 0;
			}
			else
			{
				var newParsedHash = scriptContents.GetHashCode();
				if ( !mandatory && parsedHash == newParsedHash )
				{
					return;
				}

				parsedHash = newParsedHash;
			}

			var rootExpression = RootExpression;
			if ( rootExpression == null )
			{
				// With no tree there is nothing to analyse; astParsed stays false, so the parsed
				// event is not dispatched.
				return;
			}

			astParsed = true;

			FeatherRuntime.HACK_MessageHighlighter_ResetCursorTracking( this );

			// Everything derived from the previous analysis is dropped before the visitors run.
			// The tokenizer and parser messages are then copied back so they survive the reset.
			QuickFixes.Clear();

			Messages.Clear();
			Messages.AddRange( astMessages );
			Meta.Reset();
			Meta.Intellisense.Reset();

			// This visitor is mandatory because it's the one responsible for raising the "too deep" wrench.
			var stackGuardVisitor = new global::Feather.Logic.Rule.Feather.StackGuardVisitor( this );
			rootExpression.Accept( stackGuardVisitor );

			var dndActionDirectiveVisitor = new global::Feather.Logic.Rule.Feather.DnDActionDirectiveVisitor( this );
			rootExpression.Accept( dndActionDirectiveVisitor );

			var lintMessageDirectiveVisitor = new LintMessageDirectiveVisitor( this );
			rootExpression.Accept( lintMessageDirectiveVisitor );

			// This visitor is mandatory because it the typing info it produces must be consistent with that of what the type checking visitor needs.
			var topLevelVisitor = new GmlCompilerTopLevel( this );
			rootExpression.Accept( topLevelVisitor );

			// Runs after GmlCompilerTopLevel, which has already produced the typing info for this
			// tree.
			var compiler = new GmlCompiler( this );
			rootExpression.Accept( compiler );

			// The remaining visitors come from VisitorsCache for this context and run in list
			// order after both compilers.
			var visitors = VisitorsCache.YieldVisitorsFor( this );
			for ( var i = 0; i < visitors.Count; i++ )
			{
				rootExpression.Accept( visitors[i] );
			}
		}
		catch ( FatalParserException e )
		{
			// A fatal parser error becomes one GM1100 error at the token where parsing stopped,
			// after the tokenizer's messages, and the remaining visitors are not run. The messages
			// of the previous analysis, and those that visits of the failed text added, are dropped.
			Messages.Clear();
			Messages.AddRange( astMessages );
			Messages.Add( LintType.Error, e.Token, "GM1100", e.Message );
		}
		catch ( InsufficientExecutionStackException ) when ( analysisNesting > 1 )
		{
			// Attempt to cause an exception by sending in more and more huge texts until GM stack overflows.
			// Reproducable with:
			//   if ( 1 > 2 ) { if ( 1 > 2 ) { if ( 1 > 2 ) { ... ad infinitum } } }
			//   function OssOnAreiti_fua(_0workti_iwke = fua, _d_ecsipu = "", _elvessasko_yt_paa, _isympam = 0 - oiq_frafi_7, reikikso_rar = enua_akli_voka_koed_n || _ k_bsku_le = _if__ + __wm_e__6ttoma, rees_tiparsy, _inisena_sko = nuolo_ = 7, yt_pau) { ... ad infinitum text }
			parsedHash = 1;
			// Marks the context dirty again and rethrows, so the outermost Parse or Visit, where
			// analysisNesting is 1, reports the overflow once.
			throw;
		}
		catch ( InsufficientExecutionStackException )
		{
			// Only the outermost call gets here, and it turns the overflow into a GM1100 message
			// instead of letting it escape.
			AddTooDeepMessage();
		}
		finally
		{
			analysisNesting--;

			if ( astParsed )
			{
				// Listeners are notified whenever a tree reached the visitors, even after a parser
				// error or overflow, because astParsed was set before they ran.
				Project.DispatchOnContextParsed( this );
			}
		}
	}

	/// <summary>
	/// Runs one visitor on the current tree and returns its result. It returns default when there
	/// is no tree or the visitor throws, and swallows every exception except a nested stack
	/// overflow.
	/// </summary>
	[DebuggerStepThrough]
	public T Visit<T> ( IExpressionVisitor<T> visitor )
	{
		analysisNesting++;
		try
		{
			var rootExpression = RootExpression;
			if ( rootExpression == null )
				return default;

			// Implicitly check the stack-depth of expression trees when any visitor is run.
			var stackGuardVisitor = new global::Feather.Logic.Rule.Feather.StackGuardVisitor( this );
			rootExpression.Accept( stackGuardVisitor );

			return rootExpression.Accept( visitor );
		}
		catch ( FatalParserException e )
		{
			Messages.Add( LintType.Error, e.Token, "GM1100", e.Message );
		}
		catch ( InsufficientExecutionStackException ) when ( analysisNesting > 1 )
		{
			// Attempt to cause an exception by sending in more and more huge texts until GM stack overflows.
			// Reproducable with:
			//   if ( 1 > 2 ) { if ( 1 > 2 ) { if ( 1 > 2 ) { ... ad infinitum } } }
			//   function OssOnAreiti_fua(_0workti_iwke = fua, _d_ecsipu = "", _elvessasko_yt_paa, _isympam = 0 - oiq_frafi_7, reikikso_rar = enua_akli_voka_koed_n || _ k_bsku_le = _if__ + __wm_e__6ttoma, rees_tiparsy, _inisena_sko = nuolo_ = 7, yt_pau) { ... ad infinitum text }
			throw;
		}
		catch ( InsufficientExecutionStackException )
		{
			AddTooDeepMessage();
		}
		catch ( Exception )
		{
			// Intentionally disregard exceptions in user-generated visitors.
		}
		finally
		{
			analysisNesting--;
		}

		return default( T );
	}

	private void AddTooDeepMessage ( )
	{
		// Uses the stored tree's root token; the token is null when no tree has been stored.
		Messages.Add( LintType.Error, rootExpression?.Token, "GM1100", "Code is nested too deeply to analyse" );
	}

	/// <summary>
	/// Clearing the cached script reference and macros hash forces the next RootExpression read to
	/// parse again, not just rerun the visitors.
	/// </summary>
	public void SetDirty ( )
	{
		parsedHash = 0;
		scriptHash = null;
		macrosHash = 0;
	}

	/// <summary>
	/// Looks the code up in the lint rule settings for its severity and message template, then
	/// formats the template with args. Only when Messages.Add reports the message as added are the
	/// quick fixes for disabling the rule with a comment offered. The overloads below repeat this
	/// for fixed argument counts or a null end token.
	/// </summary>
	public void RaiseLintMessage ( Token startToken, Token endToken, string code, params object[] args )
	{
		if ( code == null )
		{
			throw new ArgumentNullException( nameof( code ) );
		}

		var metadata = FeatherRuntime.Settings.LintRule.Get( code );
		if ( Messages.Add( metadata.Type, startToken, endToken, code, string.Format( metadata.Message, args ) ) )
		{
			DisableRuleWithCommentRewriter.RaiseQuickFixes( this, startToken, endToken, metadata );
		}
	}

	public void RaiseLintMessage ( Token startToken, Token endToken, string code )
	{
		if ( code == null )
		{
			throw new ArgumentNullException( nameof( code ) );
		}

		var metadata = FeatherRuntime.Settings.LintRule.Get( code );
		if ( Messages.Add( metadata.Type, startToken, endToken, code, metadata.Message ) )
		{
			DisableRuleWithCommentRewriter.RaiseQuickFixes( this, startToken, endToken, metadata );
		}
	}

	public void RaiseLintMessage ( Token startToken, Token endToken, string code, object arg0 )
	{
		if ( code == null )
		{
			throw new ArgumentNullException( nameof( code ) );
		}

		var metadata = FeatherRuntime.Settings.LintRule.Get( code );
		if ( Messages.Add( metadata.Type, startToken, endToken, code, string.Format( metadata.Message, arg0 ) ) )
		{
			DisableRuleWithCommentRewriter.RaiseQuickFixes( this, startToken, endToken, metadata );
		}
	}

	public void RaiseLintMessage ( Token startToken, Token endToken, string code, object arg0, object arg1 )
	{
		if ( code == null )
		{
			throw new ArgumentNullException( nameof( code ) );
		}

		var metadata = FeatherRuntime.Settings.LintRule.Get( code );
		if ( Messages.Add( metadata.Type, startToken, endToken, code, string.Format( metadata.Message, arg0, arg1 ) ) )
		{
			DisableRuleWithCommentRewriter.RaiseQuickFixes( this, startToken, endToken, metadata );
		}
	}

	/// <summary>
	/// A null end token makes the message cover only startToken.
	/// </summary>
	public void RaiseLintMessage ( Token startToken, string code, params object[] args )
	{
		RaiseLintMessage( startToken, null, code, args );
	}

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public void RaiseLintMessage ( Token startToken, string code )
	{
		RaiseLintMessage( startToken, null, code );
	}

	public void RaiseLintMessage ( Token startToken, string code, object arg0 )
	{
		if ( code == null )
		{
			throw new ArgumentNullException( nameof( code ) );
		}

		var metadata = FeatherRuntime.Settings.LintRule.Get( code );
		if ( Messages.Add( metadata.Type, startToken, null, code, string.Format( metadata.Message, arg0 ) ) )
		{
			DisableRuleWithCommentRewriter.RaiseQuickFixes( this, startToken, null, metadata );
		}
	}

	public void RaiseLintMessage ( Token startToken, string code, object arg0, object arg1 )
	{
		if ( code == null )
		{
			throw new ArgumentNullException( nameof( code ) );
		}

		var metadata = FeatherRuntime.Settings.LintRule.Get( code );
		if ( Messages.Add( metadata.Type, startToken, null, code, string.Format( metadata.Message, arg0, arg1 ) ) )
		{
			DisableRuleWithCommentRewriter.RaiseQuickFixes( this, startToken, null, metadata );
		}
	}

	[MethodImpl( MethodImplOptions.AggressiveInlining )]
	public void RaiseQuickFix ( Token token, int columnStart, int columnEnd, string message, Action action, string group = "10_Ungrouped", object tag = null )
	{
		if ( token == null )
		{
			throw new ArgumentNullException( nameof( token ) );
		}

		// Token lines are converted to zero-based; the column bounds are passed on as the caller
		// gives them.
		QuickFixes.Add( new QuickFixAction( token.Resource, token.Line - 1, columnStart, columnEnd, message, action, group, tag ) );
	}

	public void RaiseQuickFix ( Token token, string message, Action action, string group = "10_Ungrouped", object tag = null )
	{
		if ( token == null )
		{
			throw new ArgumentNullException( nameof( token ) );
		}

		// Tokens with no text or empty text still get a one-character range. Example: a token at
		// column 5 with text "foo" gives columns 4 to 7.
		var length = token.Value?.Length ?? 1;
		length = Math.Max( length, 1 );

		RaiseQuickFix( token, token.Column - 1, token.Column + length - 1, message, action, group, tag );
	}

	public void RaiseQuickFix ( Token startToken, Token endToken, string message, Action action, string group = "10_Ungrouped", object tag = null )
	{
		if ( startToken == null )
		{
			throw new ArgumentNullException( nameof( startToken ) );
		}

		if ( endToken == null )
		{
			// With no end token the range spans just the start token.
			endToken = startToken;
		}

		var length = endToken.Value?.Length ?? 1;
		length = Math.Max( length, 1 );

		// The range uses the start token's line and runs from its column to the end of the end
		// token's text, measured by column only.
		RaiseQuickFix( startToken, startToken.Column - 1, endToken.Column + length - 1, message, action, group, tag );
	}

	/// <seealso cref="DocumentUtility.GetExpressionAtPosition(string, int, int, out string, out char, out int)"/>
	public void GetExpressionAtPosition ( int lineIndex, int column, out string word, out char triggerCharacter, out int offset )
		=> DocumentUtility.GetExpressionAtPosition( ScriptContents, lineIndex, column, out word, out triggerCharacter, out offset );

	/// <seealso cref="DocumentUtility.GetExpressionAtPosition(string, int, int, out string, out char, out int, out int)"/>
	public void GetExpressionAtPosition ( int lineIndex, int column, out string word, out char triggerCharacter, out int offset, out int offsetLine )
		=> DocumentUtility.GetExpressionAtPosition( ScriptContents, lineIndex, column, out word, out triggerCharacter, out offset, out offsetLine );

	/// <summary>
	/// Builds a display label for a container. Instance creation code gets the moment's parent name
	/// and the moment. Events get the owning resource's name and the localised short event name.
	/// Room instances get the owner resource's name and the instance name. Anything else uses its
	/// own name.
	/// </summary>
	private static string GetResourceBaseName ( ResourceBase resource )
	{
		if ( resource == null )
		{
			throw new ArgumentNullException( nameof( resource ) );
		}

		string containerName;

		// Is this an instance creation code event?
		if ( resource.parent is GMMoment moment )
		{
			containerName = moment.parent.name;
			containerName += " : ";
			containerName += moment.moment.ToString();
		}
		// Is this some other, built-in event?
		else if ( resource is GMEvent ev )
		{
			containerName = resource.parent.name;
			containerName += " : ";

			var name = EventNames.GetShortName( ev, out var modeName, out var numberString );
			// The mode name and short name are localised and then used as a format string, with
			// numberString filling any placeholder.
			var unitLine = string.Format( ( string.IsNullOrEmpty( modeName ) ? string.Empty : FeatherRuntime.HACK_Language_GetString( modeName ) + " " ) + FeatherRuntime.HACK_Language_GetString( name ), numberString ?? string.Empty );
			containerName += unitLine;
		}
		else if ( resource is GMRInstance inst )
		{
			containerName = inst.OwnerResource.name;
			containerName += " : ";
			containerName += inst.name;
		}
		else
		{
			containerName = resource.name;
		}

		return containerName;
	}

	public override string ToString ( )
	{
		var ev = Container as GMEvent;

		// Example: a Script context named scr_move in container scr_move prints "[Script] scr_move
		// - scr_move"; for event containers, " : " and the event short name follow the name.
		return string.Format( "[{0}] {1}{3} - {2}", Type, Name, Container?.name ?? "(null)", ev == null ? "" : " : " + EventNames.GetShortName( ev, out _, out _ ) );
	}

	private bool Equals ( ResourceContext other )
	{
		// Comparing 'Project == other.Project' here would be significantly slower.
		return Type == other.Type && Equals( Container, other.Container ) && Name == other.Name;
	}
	/// <summary>
	/// Two contexts are equal when type, container and name match, and GetHashCode combines the
	/// same three fields so hashed collections stay consistent.
	/// </summary>
	public override bool Equals ( object obj )
	{
		return ReferenceEquals( this, obj ) || ( obj is ResourceContext context && Equals( context ) );
	}
	/// <summary>
	/// Goes through the static object.Equals, which handles null on either side before calling the
	/// override.
	/// </summary>
	public static bool operator == ( ResourceContext left, ResourceContext right ) => Equals( left, right );
	public static bool operator != ( ResourceContext left, ResourceContext right ) => !Equals( left, right );

	public override int GetHashCode ( )
	{
		return HashCode.Combine( ( int ) Type, Name, Container );
	}
}
