/*
 * Walks a parsed script as a visitor that returns a type for every expression, infers and stores
 * types on the variable records kept in context metadata, and raises numbered lint messages on the
 * compiled context. A compile starts at Visit(ScriptExpression) or at the root
 * Visit(FunctionExpression); both clear the stacks and push the self context before any child is
 * visited. While the walk runs, counters record where it is (reading a value, writing a target,
 * inside a loop, call, with, new or member access), and each visitor reads them to decide which
 * lints apply. Every visitor that resolves a variable pushes its record on variableStack, and
 * AcceptVar pops that record back to the caller, so callers can retype it in place. Conditions
 * collect narrowing facts into a NarrowingScope, which is committed before a branch body and reset
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.Utility;
using SolbeTec.Plugins.Feather.Utility;
using SolbeTec.Resources;
using GmlExpression = DalroMex.Feather.GML.Parser.Expressions.Expression;
using LanguageSpec = DalroMex.Feather.GML.LanguageSpec;
using ProjectAssetCache = global::Feather.Logic.ProjectAssetCache;
using RewriteEngine = global::Feather.Logic.RewriteEngine;

namespace DalroMex.Feather.Rule.Compiler
{
	/// <summary>
	/// Statement visitors return null; expression visitors return the inferred type, and that type
	/// can differ from the type of the record they push.
	/// </summary>
	public sealed class GmlCompiler : IExpressionVisitor<GmlType>
	{
		/// <summary>
		/// These constants are compared with GMEvent.eventType and eventNum. event_user(n) resolves
		/// to event number n + EventNumberUserFirst, so event_user(3) looks up event 13, and the
		/// user range check accepts 10 through 25 inclusive.
		/// </summary>
		private const int EventTypeCreate = 0;
		private const int EventTypeCollision = 4;
		private const int EventTypeOther = 7;
		private const int EventNumberUserFirst = 10;
		private const int EventNumberUserLast = 25;

		/// <summary>
		/// Holds the record created for the most recent identifier that resolved to nothing.
		/// Visit(CallExpression) compares it by reference with the callee's record to choose GM1065
		/// instead of retyping an unknown callee as a function.
		/// </summary>
		private GmlVariable lastUnknownIdentifier;
		private bool lastUnknownIsMissingFunction;

		/// <summary>
		/// Holds the identifier being resolved as a call target. It is saved and restored around
		/// the callee visit, so identifiers inside the arguments of a nested call are never
		/// mistaken for the callee.
		/// </summary>
		private IdentifierExpression calleeIdentifier;

		#region Compilation Context Data

		/// <summary>
		/// All lint messages and editor actions are raised on this context, even while another
		/// context sits on top of the context stack.
		/// </summary>
		public ResourceContext Context
		{
			get;
		}

		public ResourceContext LocalContext
		{
			// Locals always belong to the compiled context, so this is the same object as Context.
			get
			{
				return this.Context;
			}
		}

		public ResourceContext SelfContext
		{
			// Stack.Peek throws on an empty stack, so a root visitor must push a context before
			// any code reads self, instance or static variables.
			get
			{
				return this.contextStack.Peek();
			}
		}

		public ResourceContext OtherContext
		{
			// Returns the entry below self, or null when only one context is pushed. Pushers put
			// other first and self second so that this pairing holds.
			get
			{
				return this.contextStack.Skip(1).FirstOrDefault();
			}
		}

		public ResourceContext CallingContext
		{
			// Set only by the root path of Visit(FunctionExpression) from Context.CallingContext.
			// It stays null for scripts and events, and identifier lookup then skips the caller's
			// statics and instance variables.
			get;
			private set;
		}

		public Dictionary<string, GmlVariable> LocalVariables
		{
			get
			{
				return this.LocalContext.Meta.LocalVariables;
			}
		}

		[DebuggerDisplay("{Values}")]
		public Dictionary<string, GmlVariable> InstanceVariables
		{
			// Instance and static tables follow SelfContext, so inside a with body or a member
			// access they read and write the pushed context's metadata, not the compiled
			// context's.
			get
			{
				return this.SelfContext.Meta.InstanceVariables;
			}
		}

		public Dictionary<string, GmlVariable> StaticVariables
		{
			get
			{
				return this.SelfContext.Meta.StaticVariables;
			}
		}

		#endregion

		#region Traversal Context Data

		private bool InLoopStatement
		{
			get
			{
				return this.loopStack > 0;
			}
		}

		private bool IsConditional
		{
			get
			{
				return this.conditionalStack > 0;
			}
		}

		private bool IsAssignment
		{
			get
			{
				return this.assignmentStack > 0;
			}
		}

		/// <summary>
		/// Either the metadata flag or the constructor flag on the root FunctionExpression is
		/// enough for a context to count as a constructor.
		/// </summary>
		private static bool IsConstructorFunction(ResourceContext context)
		{
			return context.Meta.IsConstructor || context.RootExpression is FunctionExpression functionExpression && functionExpression.IsConstructor;
		}

		private bool IsDereferencing
		{
			get
			{
				return this.derefStack > 0;
			}
		}

		/// <summary>
		/// Each counter is raised before a child is visited and lowered after it, so nesting stacks
		/// up, and the matching properties just test for a value above zero. conditionalStack marks
		/// that a value is consumed: literals visited outside it raise GM1016, GM1025 or GM1027.
		/// assignmentStack marks a write target, where an unknown name becomes a new instance
		/// variable.
		/// </summary>
		private int loopStack;
		private int conditionalStack;
		private int assignmentStack;
		/// <summary>
		/// derefStack is raised while the member after a dot is resolved. Identifier lookup then
		/// skips locals, builtin constants, functions, enums, globals and assets, so the member
		/// resolves only against the pushed member context.
		/// </summary>
		private int derefStack;
		/// <summary>
		/// The dot visitor records its own expression and receiver type here. A call whose callee
		/// is that same dot expression then passes the receiver to ReceiverTypeForSelfReturn.
		/// </summary>
		private GmlExpression lastDotExpression;
		private GmlType lastDotReceiverType;
		private int functionCallStack;
		private bool InFunctionCall
		{
			get
			{
				return this.functionCallStack > 0;
			}
		}

		private int withStack;
		private bool InWithContext
		{
			get
			{
				return this.withStack > 0;
			}
		}

		private int newStack;
		private bool InNewExpression
		{
			get
			{
				return this.newStack > 0;
			}
		}

		/// <summary>
		/// Raised while an argument of an is_* narrowing function is visited.
		/// Visit(ArrayExpression) then keeps the collection type instead of stepping down to the
		/// element type, so the narrowing applies to the whole collection.
		/// </summary>
		private int retainArrayReferenceStack;
		private bool IsRetainingArrayReference
		{
			get
			{
				return this.retainArrayReferenceStack > 0;
			}
		}

		/// <summary>
		/// Holds the name on the left of an assignment or var declaration, so a function expression
		/// on the right finds its context under that name. It is cleared around call arguments and
		/// struct literals, so nested functions do not take the outer name.
		/// </summary>
		private string currentVarDeclIdent;


		// Narrowing when you conditionally test a value
		// 	if (instanceof(target) == "x")
		//		target is "x" inside
		//	else
		//		target is not "x" inside
		//	off:
		//		target is back to orignal state
		//

		// Conditional (self.x == 5) and (y == "z")
		//	self is x within left operand
		//	self is "z" within right operand
		//	neither are defined in the end

		// 	if (self.x == 5 && y == "z")
		//		self is x&"z" inside
		//		y is x&"z" inside
		//	else
		//		self is x inside
		//		y is x inside
		//	off:
		//		self is back to orignal state
		//		x is back to orignal state
		//

		// Conditional or (or you implicitly test against it)
		//	if (target)
		//		target in undefined inside
		//	else
		//		target is defined inside
		//	off:
		//		target is back to orignal state
		//
		// or (self.target or self.x)
		// 	self is target" inside,
		//	on the right self is x"
		//	off:
		//	neither are defined

		private sealed class NarrowingType
		{
			/// <summary>
			/// gmlVar is the live record being narrowed. gmlType holds the replacement type before
			/// commit and the saved original type after commit, because the commit swaps the two.
			/// </summary>
			public GmlVariable gmlVar;
			public GmlType gmlType;
			/// <summary>
			/// committed records whether the swap has happened, so a reset restores only swapped
			/// entries and a second commit does not swap twice.
			/// </summary>
			public bool committed;
			/// <summary>
			/// An inverted entry applies only to the else side: CommitNarrowingScopeExt applies an
			/// entry only when this flag equals its inverse argument. The != comparison and the !
			/// prefix both set or flip it.
			/// </summary>
			public bool inverted;

			private NarrowingType()
			{

			}

			public NarrowingType(GmlVariable variable, GmlType replacement)
			{
				this.gmlVar = variable;
				this.gmlType = replacement;
				this.committed = false;
				this.inverted = false;
			}
		}

		private sealed class NarrowingScope
		{
			//	narrows on a per-variable basis
			//	e.g. if you test foo > 5 && bar == "nah" the scope will narrow on both foo and bar
			//	when you step out of scope the original types are swapped back in
			public readonly List<NarrowingType> narrows;

			//	narrowing of the self and other contexts
			//	e.g. testing self == some_struct replaces the self context with the struct's context until you exit scope
			public GmlType narrowSelf;
			/// <summary>
			/// narrowOther is set by tests against other. The type's Context, when present, is
			/// pushed as other for the then branch.
			/// </summary>
			public GmlType narrowOther;
			/// <summary>
			/// True while the commit has pushed a self/other pair. ResetNarrowingScope pops exactly
			/// two contexts only while this is set, which keeps the context stack balanced.
			/// </summary>
			public bool selfCommitted;

			public NarrowingScope(GmlCompiler gmlCompiler)
			{
				this.narrows = new List<NarrowingType>(4);
				this.narrowSelf = null;
				this.narrowOther = null;
				this.selfCommitted = false;
			}
		}

		/// <summary>
		/// variableStack carries records up from child visits and is popped by AcceptVar and
		/// AcceptVarType. contextStack holds self on top and other beneath it. inheritanceStack
		/// holds parent constructors being dived into, and its top's locals win identifier lookup.
		/// </summary>
		private readonly Stack<GmlVariable> variableStack;
		private readonly Stack<ResourceContext> contextStack;
		private readonly Stack<ResourceContext> inheritanceStack;
		/// <summary>
		/// Set just before a parent constructor is visited, so the next Visit(FunctionExpression)
		/// takes the root path for that constructor. The root path clears it at once, so only one
		/// visit is affected.
		/// </summary>
		private bool diveInheritanceOneShot;
		/// <summary>
		/// The scope of the condition being visited, or null. AcceptVar hides it from children
		/// unless they are allowed to narrow.
		/// </summary>
		private NarrowingScope narrowingScope;
		/// <summary>
		/// narrowingFunction is the builtin spec function of the last resolved call, and
		/// narrowingVar is the last plain variable passed to it. The comparison visitor resets both
		/// before its operands, then reads them to narrow on typeof or instanceof tests.
		/// </summary>
		private GMLSpecFunction narrowingFunction;
		private GmlVariable narrowingVar;

		#endregion

		/// <summary>
		/// Only the stacks are created here. One of the root visitors must run first, because it
		/// pushes the self context that most members read.
		/// </summary>
		public GmlCompiler(ResourceContext context)
		{
			this.Context = context ?? throw new ArgumentNullException("context");
			this.variableStack = new Stack<GmlVariable>(16);
			this.contextStack = new Stack<ResourceContext>(8);
			this.inheritanceStack = new Stack<ResourceContext>(4);
			this.diveInheritanceOneShot = false;
			this.narrowingScope = null;
			this.narrowingFunction = null;
		}

		/// <summary>
		/// Dispatches on the operator. Plain and compound assignments return Undefined, comparisons
		/// and logical operators return Bool, arithmetic returns the type that
		/// GmlType.GetTypeForBinaryOperation computes, and a dot returns the member's type. After
		/// the switch, division and modulo get a check for a constant zero divisor.
		/// </summary>
		public GmlType Visit(BinaryOperatorExpression expression)
		{
			GmlType result = GmlType.Undefined;

			switch (expression.Operator)
			{
				case TokenType.Assign:
				case TokenType.NullishCoalesceAssign:
					{
						if (expression.Left is IdentifierExpression ident)
						{
							// With this name set, `f = function () {}` makes the function visitor
							// look up a context named after f rather than after the anonymous
							// function.
							this.currentVarDeclIdent = ident.Value;
						}

						// The left side is visited as a write target but not as a read. An unknown
						// name there becomes a new instance variable of self, while an unknown
						// name on the right raises GM1013.
						++this.assignmentStack;
						var (leftType, left) = this.AcceptVar(expression.Left);
						++this.conditionalStack;
						var (rightType, right) = this.AcceptVar(expression.Right);
						--this.conditionalStack;
						--this.assignmentStack;
						this.currentVarDeclIdent = null;
						if (left != null)
						{
							// An unresolved right side is treated as Any, except when a collection
							// element is written into a collection, where the identity is kept so
							// the element type can still be inferred below.
							if (rightType == GmlType.ArgumentIdentity)
							{
								if (!GmlType.IsCollectionType(leftType) || !GmlCompiler.IsCollectionOperation(expression.Left))
								{
									rightType = GmlType.Any;
								}
							}
							else
							{
								// When the right side is an index or literal that can promote to
								// the left type, the promoted type stands in for it in all checks
								// that follow.
								if (GmlType.GetPromotedIndexType(rightType, leftType, expression.Right) is GmlType promotedIndexType)
								{
									rightType = promotedIndexType;
								}
							}

							// A value written to a collection whose element type is known, and
							// that can promote to that element type, retypes the right-hand
							// variable to the element type.
							if (right != null && GmlType.IsCollectionType(leftType) && leftType.ElementType != null && GmlType.IsPromotable(rightType, leftType.ElementType))
							{
								right.Type = leftType.ElementType ?? GmlType.Undefined;
							}
							else if (right != null && !GmlCompiler.IsCollectionOperation(expression.Left) && GmlType.IsPromotable(rightType, leftType))
							{
								// Otherwise, for a plain target, a right-hand variable whose type
								// can promote to the left's type takes the left's type.
								right.Type = leftType;
							}
							else if (GmlType.IsCollectionType(leftType) && GmlCompiler.IsCollectionOperation(expression.Left))
							{
								// An unresolved collection is typed from the accessor used, for
								// example a list accessor gives DsList and an index gives Array.
								// An accessor that matches no collection, such as the struct
								// accessor, gives null and leaves the variable typed Any.
								if (leftType == GmlType.ArgumentIdentity)
								{
									leftType = GmlCompiler.GetTypeForCollectionExpression(expression.Left);
								}

								if (leftType != null)
								{
									// The first write into a collection whose element type is
									// unknown sets that type. For an unknown `a` with `a[i][j] =
									// 5`, ExpandArrayExpressionType wraps Real twice and gives an
									// array of arrays of Real.
									if (leftType.ElementType == null || leftType.ElementType == GmlType.Undefined || leftType.ElementType == GmlType.ArgumentIdentity)
									{
										left.Type = this.ExpandArrayExpressionType(expression.Left, rightType) ?? new GmlType(leftType, rightType);
									}
									else if (leftType.ElementType != GmlType.Any && leftType.ElementType != rightType)
									{
										// Writing a different element type raises GM1043 and
										// widens the element type to Any. DsMap is exempt, because
										// maps mix value types.
										if (leftType != GmlType.DsMap)
										{
											this.Context.RaiseLintMessage(
												expression.Left.StartToken,
												expression.Right.EndToken,
												"GM1043",
												left.Type.ElementType,
												rightType
											);
										}

										left.Type = new GmlType(leftType, GmlType.Any);
									}
								}
								else
								{
									left.Type = GmlType.Any;
								}
							}
							else if (expression.Left is ArrayExpression && leftType.Type != eGmlType.Array)
							{
								// Indexing a variable that is not an array yet rebuilds its type
								// from the index depth, as in the collection case above.
								left.Type = this.ExpandArrayExpressionType(expression.Left, rightType);
							}
							else if
							(
								!GmlType.IsCollectionType(leftType) ||
								leftType.Type != rightType.Type ||
								leftType.ElementType == null ||
								rightType.ElementType != null
							)
							{
								// Here the left variable takes the right type when it can promote,
								// such as an undefined local first assigned a string. Otherwise,
								// when neither side is Any and they differ, GM1043 is raised and
								// the variable is widened to Any so the mismatch is reported once.
								if (GmlType.IsPromotable(leftType, rightType))
								{
									left.Type = rightType;
								}
								else if (left.Type != GmlType.Any && rightType != GmlType.Any && left.Type != rightType)
								{
									this.Context.RaiseLintMessage(
										expression.Left.StartToken,
										expression.Right.EndToken,
										"GM1043",
										left.Type,
										rightType
									);
									left.Type = GmlType.Any;
								}
							}

							// A JsDoc ignore marker in the whitespace before the target adds the
							// variable to the documentation's ignored list.
							if (JsDocParser.IsVariableIgnored(expression.Left.StartToken.Whitespace))
							{
								this.Context.Meta.Documentation.AddIgnoredVariable(left.Identifier);
							}

							// In any event other than create, writing to a variable owned by a
							// different event context raises GM2016. Builtin names on an object
							// self and variables already local to this context are exempt.
							if (this.Context.Type == ContextType.Event && !(this.Context.Container is GMEvent ge1 && ge1.eventType == EventTypeCreate))
							{
								if (left.Context != this.SelfContext && !(left.Context.Container is GMEvent ge2 && ge2.eventType == EventTypeCreate))
								{
									if (left.Context.Type == ContextType.Event)
									{
										if (!((this.SelfContext.Type == ContextType.Object && LanguageSpec.Spec.IsBuiltInIdentifier(left.Identifier)) || this.Context.Meta.LocalVariables.ContainsValue(left)))
										{
											this.Context.RaiseLintMessage(
												expression.Left.StartToken,
												expression.Left.EndToken,
												"GM2016",
												left.Identifier
											);
										}
									}
								}
							}

							// A read-only builtin that is visible in the target's context raises
							// GM1008. Otherwise, for a plain target, writing to an existing asset
							// name or a builtin constant raises GM1031.
							if (LanguageSpec.Spec.IsReadOnlyVariable(left.Identifier) && LanguageSpec.Spec.IsVariableVisibleIn(left.Identifier, left.Context, null))
							{
								this.Context.RaiseLintMessage
								(
									expression.Left.StartToken,
									expression.Right.EndToken,
									"GM1008",
									left.Identifier
								);
							}
							else if (!GmlCompiler.IsCollectionOperation(expression.Left))
							{
								if (left.Type.Type == eGmlType.Asset && ProjectAssetCache.Exists(left.Identifier) || LanguageSpec.Spec.IsConstant(left.Identifier))
								{
									this.Context.RaiseLintMessage
									(
										expression.Left.StartToken,
										expression.Right.EndToken,
										"GM1031",
										left.Identifier
									);
								}
							}

							// `??=` on a local marks the parameter of the same name as possibly
							// optional, since the code expects it to be undefined.
							if (left.Context == this.LocalContext && expression.Token.Type == TokenType.NullishCoalesceAssign)
							{
								this.MarkParameterIgnored(left.Identifier);
							}
						}

						// GM1007 fires when the left side produced no variable record, or when it
						// names an enum member, which cannot be assigned.
						if (left == null || left.Context.Type == ContextType.Enum)
						{
							this.Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM1007");
						}
						break;
					}
				case TokenType.AddAssign:
				case TokenType.SubAssign:
				case TokenType.MulAssign:
				case TokenType.DivAssign:
				case TokenType.ModAssign:
				case TokenType.BitLeftShiftAssign:
				case TokenType.BitRightShiftAssign:
				case TokenType.BitOrAssign:
				case TokenType.BitAndAssign:
				case TokenType.BitXorAssign:
					{
						// Same visiting order as plain assignment. The left is a write target, so
						// an unknown name is created as an instance variable before the operator
						// is type-checked.
						++this.assignmentStack;
						var (leftType, left) = this.AcceptVar(expression.Left);
						++this.conditionalStack;
						var (rightType, right) = this.AcceptVar(expression.Right);
						--this.conditionalStack;
						--this.assignmentStack;
						if (left != null)
						{
							// A compound write to a global records the name in this context's
							// metadata through AddGlobal.
							if (left.Context == this.Context.Project.Global)
							{
								this.Context.Meta.AddGlobal(left.Identifier);
							}

							// Element updates infer or check the element type as plain assignment
							// does. The `argument` array is skipped because its elements are
							// parameters.
							if (GmlType.IsCollectionType(leftType) && GmlCompiler.IsCollectionOperation(expression.Left) && left.Identifier != "argument")
							{
								if (leftType == GmlType.ArgumentIdentity)
								{
									leftType = GmlCompiler.GetTypeForCollectionExpression(expression.Left);
								}

								if (leftType != null)
								{
									if (leftType.ElementType == null || leftType.ElementType == GmlType.Undefined || leftType.ElementType == GmlType.ArgumentIdentity)
									{
										left.Type = new GmlType(leftType, rightType);
									}
									else if (leftType.ElementType != GmlType.Any && leftType.ElementType != rightType)
									{
										if (leftType != GmlType.DsMap)
										{
											this.Context.RaiseLintMessage(
												expression.Left.StartToken,
												expression.Right.EndToken,
												"GM1043",
												left.Type.ElementType,
												rightType
											);
										}

										left.Type = new GmlType(leftType, GmlType.Any);
									}

									//	this is correct due to assignment operators having an implicit cast in the expression to the right
									leftType = left.Type.ElementType ?? GmlType.Undefined;
								}
								else
								{
									left.Type = GmlType.Any;
									leftType = left.Type;
								}
							}

							if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, leftType, rightType, out string lintMessage, out object[] lintArguments))
							{
								this.Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintArguments);
							}

							// When one side is still Undefined or unresolved, it takes the other
							// side's type, so `x += 1` on an undefined x types x as Real.
							if ((leftType == GmlType.Undefined || leftType == GmlType.ArgumentIdentity) && rightType != GmlType.Undefined && left != null)
							{
								left.Type = rightType;
							}
							else if ((rightType == GmlType.Undefined || rightType == GmlType.ArgumentIdentity) && leftType != GmlType.Undefined && right != null)
							{
								right.Type = leftType;
							}

							if (LanguageSpec.Spec.IsReadOnlyVariable(left.Identifier) && LanguageSpec.Spec.IsVariableVisibleIn(left.Identifier, this.Context, null))
							{
								this.Context.RaiseLintMessage
								(
									expression.Left.StartToken,
									expression.Right.EndToken,
									"GM1008",
									left.Identifier
								);
							}
							else if (left.Type.Type == eGmlType.Asset && ProjectAssetCache.Exists(left.Identifier) || LanguageSpec.Spec.IsConstant(left.Identifier))
							{
								this.Context.RaiseLintMessage
								(
									expression.Left.StartToken,
									expression.Right.EndToken,
									"GM1031",
									left.Identifier
								);
							}

							// `??=` on a local marks the parameter of the same name as possibly
							// optional, since the code expects it to be undefined.
							if (left.Context == this.LocalContext && expression.Token.Type == TokenType.NullishCoalesceAssign)
							{
								this.MarkParameterIgnored(left.Identifier);
							}
						}

						if (left == null || left.Context.Type == ContextType.Enum)
						{
							this.Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM1007");
						}
						break;
					}
				case TokenType.EqualTo:
				case TokenType.NotEqualTo:
				case TokenType.GreaterThan:
				case TokenType.GreaterThanOrEqual:
				case TokenType.LesserThan:
				case TokenType.LesserThanOrEqual:
				case TokenType.ConditionalAnd:
				case TokenType.ConditionalOr:
				case TokenType.ConditionalXor:
					{
						// Only && lets its operands add to the active narrowing scope, so facts
						// from both sides accumulate. Operands of other comparisons see no scope,
						// but narrowingFunction and narrowingVar are still set by a call inside
						// them, and the typeof and instanceof test below reads them.
						bool allowNarrowing = expression.Operator == TokenType.ConditionalAnd;
						this.narrowingFunction = null;
						this.narrowingVar = null;

						// Both counters are raised, so the operands count as consumed values and
						// an unknown name raises GM1013 instead of becoming a new instance
						// variable.
						++this.assignmentStack;
						++this.conditionalStack;
						var (leftType, left) = this.AcceptVar(expression.Left, allowNarrowing);
						var (rightType, right) = this.AcceptVar(expression.Right, allowNarrowing);
						--this.conditionalStack;
						--this.assignmentStack;
						// Narrowing comes only from == and !=. With !=, the narrowing entry is
						// stored inverted, so it applies on the else side.
						if (this.narrowingScope != null)
						{
							if (expression.Operator == TokenType.EqualTo || expression.Operator == TokenType.NotEqualTo)
							{
								bool inverted = expression.Operator == TokenType.NotEqualTo;

								// The test must compare a string literal with a call to typeof or
								// instanceof. For `typeof(v) == "string"`, v narrows to String
								// inside the branch. For `instanceof(v) == "Foo"`, v narrows to
								// the type that GmlType.FromString builds from "Struct.Foo".
								// Unmatched typeof strings give no narrowing.
								if (this.narrowingFunction != null && this.narrowingVar != null && (expression.Left is CallExpression || expression.Right is CallExpression))
								{
									//	check if test is against a string
									string strTest = null;

									if (expression.Right is StringExpression strExpr)
									{
										strTest = strExpr.Value;
									}
									else if (expression.Left is StringExpression strExpr_)
									{
										strTest = strExpr_.Value;
									}

									if (strTest != null)
									{
										//	if the test is against a string and the asserted function was either typeof or instanceof
										GmlType replacement = this.narrowingFunction.Name == "typeof" ?
											(
												strTest switch
												{
													"number" => GmlType.Real,
													"string" => GmlType.String,
													"method" => GmlType.Function,
													"struct" => GmlType.Struct,
													"int32" => GmlType.Real,
													"int64" => GmlType.Real,
													"array" => GmlType.Array,
													"vec3" => GmlType.Array,
													"vec4" => GmlType.Array,
													"bool" => GmlType.Bool,
													"null" => GmlType.Unset,
													"ptr" => GmlType.Pointer,
													"undefined" => GmlType.Undefined,
													"unknown" => GmlType.Any,
													_ => null
												}
											) :
										this.narrowingFunction.Name == "instanceof" ?
											(
												strTest switch
												{
													"struct" => GmlType.Struct,
													"function" => GmlType.Function,
													null => GmlType.Struct,
													_ => GmlType.FromString("Struct." + strTest, null)
												}
											) : null;

										if (replacement != null)
										{
											//	hoist out old version of variable
											//	set new version
											this.narrowingScope.narrows.Add(new NarrowingType(this.narrowingVar, replacement) { inverted = inverted });
										}
									}
								}
								//	narrow self or other (conditional), only when testing for equality
								else if (!inverted)
								{
									// Without a function test, an equality with self or
									// object_index on exactly one side narrows self to the other
									// side's type. Otherwise an equality with other on exactly one
									// side narrows other. When both sides or neither side match,
									// nothing is narrowed.
									string ls = (expression.Left as IdentifierExpression)?.Value;
									string rs = (expression.Right as IdentifierExpression)?.Value;
									bool hasl = ls == "object_index" || ls == "self";
									bool hasr = rs == "object_index" || rs == "self";
									bool othl = ls == "other";
									bool othr = rs == "other";

									if (hasl != hasr)
									{
										this.narrowingScope.narrowSelf = hasl ? rightType : leftType;
									}
									else if (othl != othr)
									{
										this.narrowingScope.narrowOther = othl ? rightType : leftType;
									}
								}
							}
						}

						//	attempt to promote the index type of one side to the type of the other side
						GmlType promotedType;
						// The right side is tried first, and only one side is promoted, so the
						// right side wins when both could promote.
						if ((promotedType = GmlType.GetPromotedIndexType(rightType, leftType, expression.Right)) != null)
						{
							rightType = promotedType;
						}
						else if ((promotedType = GmlType.GetPromotedIndexType(leftType, rightType, expression.Left)) != null)
						{
							leftType = promotedType;
						}

						switch (expression.Operator)
						{
							case TokenType.ConditionalAnd:
							case TokenType.ConditionalOr:
							case TokenType.ConditionalXor:
								{
									// Each operand of a logical operator is checked alone for
									// implicit bool conversion, and each lint covers only that
									// operand.
									if (GmlType.TryGetLintMessageForImplicitBoolCast(leftType, out string lintMessage, out object[] lintArguments))
									{
										this.Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, lintMessage, lintArguments);
									}
									if (GmlType.TryGetLintMessageForImplicitBoolCast(rightType, out lintMessage, out lintArguments))
									{
										this.Context.RaiseLintMessage(expression.Right.StartToken, expression.Right.EndToken, lintMessage, lintArguments);
									}
									break;
								}
							default:
								{
									if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, leftType, rightType, out string lintMessage, out object[] lintArguments))
									{
										this.Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintArguments);
									}
									break;
								}
						}

						// Comparing an undefined variable types it from the other side, so `if (x
						// == 5)` with an unknown x makes x Real. Element accesses are skipped so
						// that reading an element does not retype the collection.
						if (!GmlCompiler.IsCollectionOperation(expression.Left))
						{
							//	implicit assignment from other side if other is undefined
							if ((leftType == GmlType.Undefined || leftType == GmlType.ArgumentIdentity) && rightType != GmlType.Undefined && left != null)
							{
								left.Type = rightType;
							}
							else if ((rightType == GmlType.Undefined || rightType == GmlType.ArgumentIdentity) && leftType != GmlType.Undefined && right != null)
							{
								right.Type = leftType;
							}

							// detect argument == undefined
							if (left != null && left.Context == this.LocalContext)
							{
								// Comparing a local with the literal `undefined` on the right
								// marks the parameter of that name as possibly optional.
								if ((expression.Right as IdentifierExpression)?.Value == "undefined")
								{
									this.MarkParameterIgnored(left.Identifier);
								}
							}
						}

						// Comparisons return Bool here and skip the zero-divisor check at the end
						// of the method.
						return GmlType.Bool;
					}
				case TokenType.Add:
				case TokenType.Subtract:
				case TokenType.Multiply:
				case TokenType.Divide:
				case TokenType.Modulo:
				case TokenType.BitLeftShift:
				case TokenType.BitRightShift:
				case TokenType.NullishCoalesce:
				case TokenType.BitAnd:
				case TokenType.BitOr:
				case TokenType.BitXor:
					{
						// Only the right operand is visited as a consumed value.
						var (leftType, left) = this.AcceptVar(expression.Left);
						++this.conditionalStack;
						var (rightType, right) = this.AcceptVar(expression.Right);
						--this.conditionalStack;

						// An arithmetic operation on an element infers or checks the element type
						// in the same way as an assignment, then works with the element type.
						if (GmlType.IsCollectionType(leftType) && GmlCompiler.IsCollectionOperation(expression.Left))
						{
							if (left?.Identifier != "argument")
							{
								if (leftType == GmlType.ArgumentIdentity)
								{
									leftType = GmlCompiler.GetTypeForCollectionExpression(expression.Left);
								}

								if (leftType != null)
								{
									if (leftType.ElementType == null || leftType.ElementType == GmlType.Undefined || leftType.ElementType == GmlType.ArgumentIdentity)
									{
										left.Type = new GmlType(leftType, rightType);
									}
									else if (leftType.ElementType != GmlType.Any && leftType.ElementType != rightType)
									{
										if (leftType != GmlType.DsMap)
										{
											this.Context.RaiseLintMessage(
												expression.Left.StartToken,
												expression.Right.EndToken,
												"GM1043",
												left.Type.ElementType,
												rightType
											);
										}

										left.Type = new GmlType(leftType, GmlType.Any);
									}

									//	this conversion is correct as long as we don't reference this object again once we've done the modification
									leftType = left.Type.ElementType ?? GmlType.Undefined;
								}
								else
								{
									left.Type = GmlType.Any;
									leftType = left.Type;
								}
							}
						}

						// The result type is computed from the promoted operand types, before the
						// operands are retyped below.
						result = GmlType.GetTypeForBinaryOperation(expression.Operator, leftType, rightType);

						if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, leftType, rightType, out string lintMessage, out object[] lintArguments))
						{
							this.Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintArguments);
						}

						if ((leftType == GmlType.Undefined || leftType == GmlType.ArgumentIdentity) && rightType != GmlType.Undefined && left != null)
						{
							left.Type = rightType;
						}
						else if ((rightType == GmlType.Undefined || rightType == GmlType.ArgumentIdentity) && leftType != GmlType.Undefined && right != null)
						{
							right.Type = leftType;
						}

						// `x ?? y` on a local marks the parameter of the same name as possibly
						// optional.
						if (left != null && left.Context == this.LocalContext && expression.Token.Type == TokenType.NullishCoalesce)
						{
							this.MarkParameterIgnored(left.Identifier);
						}

						break;
					}
				case TokenType.Dot:
					{
						// The receiver and its type are recorded, so a call whose callee is this
						// dot expression can refine a self-returning method's type.
						var (receiverType, receiver) = this.AcceptVar(expression.Left);
						this.lastDotExpression = expression;
						this.lastDotReceiverType = receiverType;
						var rightIdent = expression.Right as IdentifierExpression;
						// The member context comes from the receiver's type, or else from its
						// variable's type.
						ResourceContext rightContext = receiverType?.Context ?? receiver?.Type.Context;
						GmlVariable member;

						// With a known context, or a right side that is not a plain identifier,
						// the right side is resolved with that context pushed as self and
						// dereferencing on. With an unknown context, the member is a fresh Any
						// record that is never stored.
						if (rightContext != null || rightIdent == null)
						{
							++this.derefStack;
							this.contextStack.Push(rightContext ?? this.SelfContext);
							member = this.AcceptVar(expression.Right).Item2;
							this.contextStack.Pop();
							--this.derefStack;
						}
						else
						{
							member = new GmlVariable(rightIdent.Token, GmlType.Any, this.SelfContext);
							result = member.Type;
						}

						// GM1012 fires when the receiver or member is missing, except for a
						// grouped number literal such as `(5).x` and for a struct literal
						// receiver. The method then ends without pushing a member.
						if
						(
							(receiver == null || member == null)
							&&
							!(expression.Left.IsGrouped && expression.Left is NumberExpression)
							&&
							!(expression.Left is StructLiteralExpression)
						)
						{
							this.Context.RaiseLintMessage(expression.Left.Token, expression.Right.Token, "GM1012");
							break;
						}

						// `other.x` in an event, when no other context is known, raises GM1048.
						if (receiver?.Identifier == "other" && receiverType.Context == null && this.SelfContext.Type == ContextType.Event && this.LocalContext.Type == ContextType.Event)
						{
							this.Context.RaiseLintMessage(expression.Left.Token, "GM1048");
						}

						// A member reached through an Any or unresolved receiver is retyped Any on
						// its record.
						if (receiverType == GmlType.ArgumentIdentity || receiverType == GmlType.Any)
						{
							member.Type = GmlType.Any;
						}

						// The member record is pushed for the caller's AcceptVar, so an assignment
						// such as `a.b = 1` retypes the stored member itself.
						this.variableStack.Push(member);
						result = member.Type;
						break;
					}
				default:
					// Reaching this point means the parser produced an operator with no case
					// above, and the visit throws.
					throw new InvalidOperationException($"INTERNAL FEATHER ERROR -- BINOP {expression.Token} NOT IMPLEMENTED");
			}

			// A negated literal is unwrapped, so `x / -0` is caught as well.
			if (expression.Operator == TokenType.Divide || expression.Operator == TokenType.Modulo)
			{
				NumberExpression constantDivisor = expression.Right as NumberExpression;

				if (expression.Right is PrefixOperatorExpression pre && pre.Token.Type == TokenType.Subtract)
				{
					constantDivisor = pre.Right as NumberExpression;
				}

				// Math.Abs below double.Epsilon is true only for an exact zero, so `x / 0.0001`
				// raises no GM1015.
				if (constantDivisor != null && Math.Abs(constantDivisor.Value) < double.Epsilon)
				{
					this.Context.RaiseLintMessage
					(
						expression.Left.Token,
						expression.Right.Token,
						"GM1015"
					);
				}
			}

			return result;
		}

		/// <summary>
		/// The type constructor for a collection expression is relative to the variable typing the array not the assigner,
		/// 	x = [1, 2, 3]	// x is an array of real
		/// 	x[0] = 1.5		// x becomes an array of var between primitive types
		/// </summary>
		/// <param name="expr"></param>
		/// <returns></returns>
		private GmlType ExpandArrayExpressionType(
			GmlExpression expr,
			GmlType rhsType		// this is the type of value returned from accepting the right operand
		)
		{
			if (!(expr is ArrayExpression arrayExpr))
			{
				return null;
			}

			// Each index level wraps the type once, working outward from the right-hand value. For
			// `a[i, j] = "s"`, both indices wrap and give an array of arrays of String. A chained
			// `a[i][j]` nests one ArrayExpression inside another, and the loop walks down through
			// Left and wraps once per level. A non-array expression returns null, and callers then
			// fall back to another type.
			GmlType type = rhsType;
			while (true)
			{
				if (arrayExpr.IndexX != null)
				{
					type = new GmlType(eGmlType.Array, type, this.Context);
				}

				if (arrayExpr.IndexY != null)
				{
					type = new GmlType(eGmlType.Array, type, this.Context);
				}

				if (!(arrayExpr.Left is ArrayExpression basisArrayExpr))
				{
					break;
				}

				arrayExpr = basisArrayExpr;
			}

			return type;
		}

		private static bool IsCollectionOperation(GmlExpression expr)
		{
			// A collection operation is an element read or write through an index or an accessor.
			// Assignments check element types for these and leave the variable's own type alone.
			return expr is AccessorExpression || expr is ArrayExpression;
		}

		private static GmlType GetTypeForCollectionExpression(GmlExpression expr)
		{
			if (expr is ArrayExpression)
			{
				return GmlType.Array;
			}

			if (expr is AccessorExpression accessorExpr)
			{
				// The struct accessor matches no case and gives null, and callers then type the
				// variable Any.
				switch (accessorExpr.Type)
				{
					case TokenType.AccessorArray: return GmlType.Array;
					case TokenType.AccessorList: return GmlType.DsList;
					case TokenType.AccessorMap: return GmlType.DsMap;
					case TokenType.AccessorGrid: return GmlType.DsGrid;
				}
			}

			return null;
		}

		/// <summary>
		/// Resolves the callee, then reads the expected parameters, argument bounds, return type
		/// and purity from one of four sources: a project function context, a builtin spec
		/// function, an extension function, or an untyped callable. A bound of -1 means no check.
		/// Then come the new-expression result, instance-variable propagation into the creator,
		/// argument-count and unused-pure-result lints, argument visits with narrowing and
		/// polymorphic return types, and array coercion. Every exit after the first increment must
		/// lower functionCallStack.
		/// </summary>
		public GmlType Visit(CallExpression expression)
		{
			// functionCallStack stays raised for the whole call, so bare identifiers in the callee
			// and the arguments raise no GM1022.
			this.functionCallStack++;
			++this.conditionalStack;
			var savedCallee = this.calleeIdentifier;
			this.calleeIdentifier = expression.FunctionExpression as IdentifierExpression;
			var (type, func) = this.AcceptVar(expression.FunctionExpression);
			this.calleeIdentifier = savedCallee;
			--this.conditionalStack;
			var args = expression.Arguments;
			IList<GmlCompositeType> expectedParams = null;
			IList<bool> optionalParams = null;
			int minArgCount, maxArgCount;
			GmlType resultType;
			bool isPure;
			SolbeTec.Resources.GMEvent createEvent = null;
			ResourceContext creatingObject = null;
			int coercedArgument = -1;
			// Used in messages when the callee produced no variable record.
			string callingFunction = func?.Identifier ?? "<unknown>";
			this.narrowingFunction = null;

			if ((type.Type == eGmlType.Function || type == GmlType.ScriptAsset) && type.Context is ResourceContext calleeContext)
			{
				ContextMetadata documentation = calleeContext.Meta;
				// A dirty callee is reparsed first, so its parameter list and return type are
				// current.
				if (calleeContext.IsDirty)
				{
					calleeContext.Parse(false);
				}

				if (documentation.Documentation.Deprecated)
				{
					this.Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Function);
				}

				// `new` on a function that is not a constructor raises GM1058 and returns
				// Undefined, after lowering the call counter itself.
				if (this.InNewExpression && !documentation.IsConstructor)
				{
					this.functionCallStack--;

					this.Context.RaiseLintMessage
					(
						expression.FunctionExpression.StartToken,
						expression.FunctionExpression.EndToken,
						"GM1058",
						callingFunction
					);
					return GmlType.Undefined;
				}

				expectedParams = new GmlCompositeType[documentation.Parameters.Count];

				minArgCount = 0;
				maxArgCount = documentation.Parameters.Count;
				// The minimum counts required parameters until the first vararg, which sets both
				// bounds to -1. For `(a, b = 1, c)`, a and c are required, so the minimum is 2 and
				// the maximum is 3. Only parameters with an initializer are flagged optional.
				for (int i = 0; i < documentation.Parameters.Count; ++i)
				{
					ContextMetadata.NamedParameter param = documentation.Parameters[i];
					expectedParams[i] = param.Type;

					if (minArgCount != -1)
					{
						if (param.IsVarArg)
						{
							minArgCount = -1;
							maxArgCount = -1;
						}
						else if (param.Initializer == null && !param.IsOptional)
						{
							minArgCount++;
						}
					}

					if (param.Initializer != null)
					{
						if (optionalParams == null)
						{
							optionalParams = new bool[documentation.Parameters.Count];
						}

						optionalParams[i] = true;
					}
				}

				isPure = documentation.Documentation.Pure;
				callingFunction = type.Context.Name;
				resultType = documentation.ReturnType;
				// A method called through a dot may get the receiver's derived struct type as its
				// return type. See ReceiverTypeForSelfReturn.
				if (expression.FunctionExpression == this.lastDotExpression)
				{
					resultType = this.ReceiverTypeForSelfReturn(resultType, documentation.Context, this.lastDotReceiverType);
				}
				creatingObject = documentation.Context;

				// Records the name of each context that calls this function, using the owning
				// object's name for events. The set for a function is created on its first call.
				if (!this.Context.Project.FunctionParentContexts.TryGetValue(documentation.Context.Name, out HashSet<string> fnCalledIn))
				{
					fnCalledIn = new HashSet<string>();
					this.Context.Project.FunctionParentContexts.Add(documentation.Context.Name, fnCalledIn);
				}

				if (this.Context.Type == ContextType.Event)
				{
					if (this.Context.Project.Contexts.TryGetObjectFromEvent(this.Context, out ResourceContext parent))
					{
						fnCalledIn.Add(parent.Name);
					}
				}
				else
				{
					fnCalledIn.Add(this.Context.Name);
				}
			}
			else if (type.Type == eGmlType.Function && type.Specifier != null && LanguageSpec.Spec.TryGetFunction(type.Specifier, out GMLSpecFunction fn))
			{
				// Remembering the spec function lets the comparison and is_* narrowing paths know
				// which check was called.
				this.narrowingFunction = fn;
				if (fn.Deprecated)
				{
					this.Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Function);
				}

				expectedParams = new GmlCompositeType[fn.Parameters.Count];
				for (int i = 0; i < fn.Parameters.Count; ++i)
				{
					GMLSpecFunctionParameter param = fn.Parameters[i];
					expectedParams[i] = param.ToRuntimeType();
					if (param.Coerce)
					{
						// When several parameters carry Coerce, the last one wins.
						coercedArgument = i;
					}
				}
				minArgCount = fn.MinArguments;
				maxArgCount = fn.MaxArguments;
				resultType = fn.GetReturnRuntimeType();
				isPure = fn.Pure;

				// In a create event, event_inherited, event_perform and event_user find the event
				// that runs, so its object's instance variables can be copied into this creator
				// below. event_user(2) looks up Other event 12 and falls back to the inherited
				// event. A non-literal number finds nothing.
				if (this.Context.Type == ContextType.Event && this.Context.Container is SolbeTec.Resources.GMEvent thisEvent && thisEvent.eventType == EventTypeCreate)
				{
					SolbeTec.Resources.GMObject ths = thisEvent.parent as SolbeTec.Resources.GMObject;

					if (fn.Name == "event_inherited")
					{
						createEvent = ths.FindInheritedEvent(thisEvent, out _);
					}
					else if (fn.Name == "event_perform" && args.Count >= 2)
					{
						createEvent = ObjectUtility.EventFromExpressions(args[0], args[1]);
					}
					else if (fn.Name == "event_user" && args.Count >= 1)
					{
						double? sub = (args[0] as NumberExpression)?.Value;
						if (sub != null)
						{
							createEvent = ths.FindEvent(EventTypeOther, (int)sub.Value + EventNumberUserFirst, null);
							if (createEvent == null)
							{
								createEvent = ths.FindInheritedEvent(thisEvent, out SolbeTec.Resources.GMObject _);
							}
						}
					}

					if (createEvent != null)
					{
						// The object owning the found event becomes creatingObject. When it has
						// none, creatingObject stays null.
						if (this.Context.Project.Contexts[createEvent] is ResourceContext ctx)
						{
							this.Context.Project.Contexts.TryGetObjectFromEvent(ctx, out creatingObject);
						}
					}
				}
			}
			else if (type.Type == eGmlType.Function && type.Specifier != null && this.Context.Project.ExtensionFunctions.TryGetValue(type.Specifier, out GMExtensionFunctionContext extFunc))
			{
				// No lower bound is checked for extension calls. The upper bound is the parameter
				// count for undocumented functions, and is unbounded for documented or vararg
				// ones.
				minArgCount = -1;
				if (extFunc.Documentation == null)
				{
					maxArgCount = extFunc.IsVarArg ? -1 : extFunc.Parameters.Count;
				}
				else
				{
					maxArgCount = -1;
				}

				expectedParams = new GmlCompositeType[extFunc.Parameters.Count];
				for (int i = 0; i < extFunc.Parameters.Count; ++i)
				{
					JsDocType paramDoc = extFunc.Documentation?.Parameters.ElementAtOrDefault(i);
					GmlCompositeType paramType = extFunc.Parameters[i];
					expectedParams[i] = paramType;

					if (minArgCount != -1 && paramDoc != null)
					{
						if (paramDoc.Name == "...")
						{
							minArgCount = -1;
							maxArgCount = -1;
						}
						else if (string.IsNullOrEmpty(paramDoc.Default) && !paramDoc.IsOptional)
						{
							minArgCount++;
						}
					}

					// A parameter whose documentation gives a default is flagged optional, so an
					// undefined argument is accepted for it.
					if (!string.IsNullOrEmpty(paramDoc?.Default))
					{
						if (optionalParams == null)
						{
							optionalParams = new bool[extFunc.Parameters.Count];
						}

						optionalParams[i] = true;
					}
				}

				resultType = extFunc.ReturnType;
				isPure = extFunc.IsPure;
			}
			else if (type.Type == eGmlType.Function || type.Type == eGmlType.Any)
			{
				// A function-typed value or an Any callee is not checked, and its call returns
				// Any.
				expectedParams = null;
				minArgCount = -1;
				maxArgCount = -1;
				resultType = GmlType.Any;
				isPure = false;
			}
			else if (func != null && (type.Type == eGmlType.ArgumentIdentity || type.Type == default(eGmlType) || type.Type == eGmlType.Real))
			{
				// A callee whose variable has an unresolved, default or Real type lands here. Real
				// raises GM1060. A name not declared anywhere in the project raises GM1065 and
				// returns. Otherwise the variable is retyped as a function.
				if (type.Type == eGmlType.Real)
				{
					// @Hack: Hijacked from the singular cases where we really accept Real as a function
					this.Context.RaiseLintMessage
					(
						expression.StartToken,
						expression.EndToken,
						"GM1060",
						type.Type
					);
				}
				else if (ReferenceEquals(func, this.lastUnknownIdentifier) && this.lastUnknownIsMissingFunction)
				{
					this.functionCallStack--;

					this.Context.RaiseLintMessage
					(
						expression.StartToken,
						expression.EndToken,
						"GM1065",
						callingFunction
					);

					return GmlType.Undefined;
				}

				func.Type = new GmlType(eGmlType.Function);
				expectedParams = null;
				minArgCount = -1;
				maxArgCount = -1;
				resultType = GmlType.Any;
				isPure = false;
			}
			else
			{
				// Any other callee type is not callable, so GM1021 is raised and the call returns
				// Undefined.
				this.functionCallStack--;

				this.Context.RaiseLintMessage
				(
					expression.StartToken,
					expression.EndToken,
					"GM1021",
					callingFunction
				);

				return GmlType.Undefined;
			}

			bool isNewExpr = this.InNewExpression;
			if (isNewExpr)
			{
				if (creatingObject != null)
				{
					resultType = new GmlType(eGmlType.Struct, callingFunction, creatingObject);
				}
				else
				{
					var anonStruct = new ResourceContext(ContextType.Struct, this.Context, this.Context.Container, this.Context.Project, $"anon_struct_{expression.Token.Line}_{expression.Token.Column}");
					resultType = new GmlType(eGmlType.Struct, callingFunction, anonStruct);
				}
				creatingObject = null;
			}

			// Instance variables set up by the callee are copied into the creator when the creator
			// lacks them. The creator is the function itself, self for scripts, or the owning
			// object for events. Each copy made outside a create event raises GM2016.
			if (creatingObject != null && this.Context != creatingObject)
			{
				ResourceContext creatorContext;
				if (this.Context.Type == ContextType.Function)
				{
					creatorContext = this.Context;
				}
				else if (this.Context.Type == ContextType.Script)
				{
					creatorContext = this.SelfContext;
				}
				else
				{
					this.Context.Project.Contexts.TryGetObjectFromEvent(this.Context, out creatorContext);
				}

				if (creatorContext != null && creatingObject != creatorContext)
				{
					foreach (GmlVariable variable in creatingObject.Meta.InstanceVariables.Values)
					{
						if (!creatorContext.Meta.InstanceVariables.ContainsKey(variable.Identifier))
						{
							creatorContext.Meta.InstanceVariables[variable.Identifier] = new GmlVariable(variable);
							if (this.Context.Container is SolbeTec.Resources.GMEvent e && e.eventType != EventTypeCreate)
							{
								this.Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM2016", variable.Identifier);
							}
						}
					}
				}

				//	hardcoded to check inherit from parent event where parent event number is a user event [10, 25]
				if (creatorContext != null && createEvent != null && createEvent.eventType == EventTypeOther)
				{
					// Functions declared in an overridden user event become instance variables of
					// the creator. Anonymous functions and constructors are skipped.
					int eventNumber = createEvent.eventNum;
					if (eventNumber >= EventNumberUserFirst && eventNumber <= EventNumberUserLast)
					{
						ResourceContext overriddenEventObject = this.Context.Project.Contexts[createEvent];
						if (overriddenEventObject != null)
						{
							if (overriddenEventObject != creatorContext)
							{
								foreach (ResourceContext overriddenFunction in overriddenEventObject.Meta.Functions)
								{
									if (!overriddenFunction.Meta.IsAnonymous && !overriddenFunction.Meta.IsConstructor)
									{
										string functionName = overriddenFunction.Name;
										// Names are cut after the last "$$", so "Owner$$fire" is
										// stored as "fire". A separator at position 0 is left
										// untouched.
										int functionSeperator = functionName.LastIndexOf("$$", StringComparison.Ordinal);
										if (functionSeperator > 0)
										{
											functionName = functionName.Substring(functionSeperator + 2, functionName.Length - functionSeperator - 2);
										}

										if (!creatorContext.Meta.InstanceVariables.ContainsKey(functionName))
										{
											creatorContext.Meta.InstanceVariables[functionName] = new GmlVariable(overriddenFunction.DeclarationToken, new GmlType(eGmlType.Function, overriddenFunction), creatorContext);
										}
									}
								}
							}
						}
					}
				}
			}

			int argCount = args.Count;
			// Too many arguments is checked first, so at most one of GM1019 and GM1020 is raised.
			if (maxArgCount != -1 && argCount > maxArgCount)
			{
				this.Context.RaiseLintMessage
				(
					expression.StartToken,
					expression.EndToken,
					"GM1019",
					callingFunction,
					maxArgCount,
					argCount
				);
			}
			else if (minArgCount != -1 && argCount < minArgCount)
			{
				this.Context.RaiseLintMessage
				(
					expression.StartToken,
					expression.EndToken,
					"GM1020",
					callingFunction,
					minArgCount,
					argCount
				);
			}

			// A pure function whose defined result is neither assigned nor read raises GM2022.
			// Arguments are visited under a raised counter below, so nested pure calls are not
			// flagged.
			if (!this.IsAssignment && !this.IsConditional && isPure && resultType != GmlType.Undefined)
			{
				this.Context.RaiseLintMessage
				(
					expression.FunctionToken,
					expression.EndToken,
					"GM2022"
				);
			}

			++this.conditionalStack;

			// The new-expression counter is lowered while arguments are visited, so in `new
			// A(B())` the call to B is not treated as a constructor call. It is restored
			// afterwards.
			if (isNewExpr)
			{
				--this.newStack;
			}

			// arguments must not pick up the name of the variable being declared
			var savedVarIdent = this.currentVarDeclIdent;
			this.currentVarDeclIdent = null;

			GmlVariable arrRef = null;
			GmlType arrPromote = null;
			GmlType declaredResultType = resultType;

			// Arguments past the parameter list get no expected type. For unbounded functions they
			// get the unresolved identity, which ValidateLegalParameterArgumentTypesMatch accepts.
			for (int i = 0; i < argCount; ++i)
			{
				GmlExpression arg = args[i];
				GmlCompositeType expectedArg = (expectedParams != null && i < expectedParams.Count) ? expectedParams[i] : null;

				if (expectedArg == null && maxArgCount == -1)
				{
					// functions with optional undefinable arguments = no lint
					expectedArg = GmlCompositeType.ArgumentIdentity;
				}

				// An is_* call narrows its argument only while a scope is active, that is when the
				// call is the condition itself, or sits under && or !. `if (is_string(x))` narrows
				// x to String inside the branch.
				GmlType narrowedType;

				// type checking functions narrow the type of their argument
				if (this.narrowingFunction is GMLSpecFunction source && this.narrowingScope != null)
				{
					GmlType targetType;
					switch (source.Name)
					{
						case "is_string": targetType = GmlType.String; break;
						case "is_real":
						case "is_numeric":
						case "is_int32":
						case "is_int64":
						case "is_nan":
						case "is_infinity": targetType = GmlType.Real; break;
						case "is_bool": targetType = GmlType.Bool; break;
						case "is_matrix":
						case "is_vec3":
						case "is_vec4":
						case "is_array": targetType = GmlType.Array; break;
						case "is_struct": targetType = GmlType.Struct; break;
						case "is_method": targetType = GmlType.Function; break;
						case "is_ptr": targetType = GmlType.Pointer; break;
						case "is_undefined": targetType = GmlType.Undefined; break;
						default: targetType = null; break;
					}

					narrowedType = targetType;
				}
				else
				{
					narrowedType = null;
				}

				if (narrowedType != null)
				{
					// While it is raised, an indexed argument keeps its collection type instead of
					// stepping down to the element.
					++this.retainArrayReferenceStack;
				}

				var (argUsedType, varExpr) = this.AcceptVar(arg);

				if (narrowedType != null)
				{
					--this.retainArrayReferenceStack;
				}

				if (argUsedType != null)
				{
					// Any plain argument of a spec function becomes narrowingVar, and the last one
					// wins. Element and accessor arguments keep the previous narrowingVar and
					// narrow to their collection kind with Any elements.
					if (this.narrowingFunction != null && varExpr != null)
					{
						bool array = arg is ArrayExpression || arg is AccessorExpression;

						if (!array)
						{
							this.narrowingVar = varExpr;
						}

						if (narrowedType != null && this.narrowingVar != null)
						{
							if (array)
							{
								narrowedType = new GmlType((GmlType)(GmlType.IsCollectionType(argUsedType.Type) ? argUsedType.Type : eGmlType.Array), GmlType.Any);
							}
							this.narrowingScope.narrows.Add(new NarrowingType(this.narrowingVar, narrowedType));
						}
					}

					// A function declared to return Instance that receives an object asset returns
					// an Id typed to that object's context.
					if (declaredResultType == GmlType.Instance && expectedArg != null && expectedArg.IsAny(GmlType.ObjectAsset) && argUsedType == GmlType.ObjectAsset)
					{
						resultType = new GmlType(eGmlType.Id, "Instance", argUsedType.Context);
					}
					//	rearrange the types if a polymorphic function was called with a concrete dynamic argument
					else if (declaredResultType == GmlType.ArgumentIdentity || declaredResultType == GmlType.ArrayArgIdentity)
					{
						// A polymorphic result follows its arguments. An identity return takes the
						// first argument's type, and an array identity wraps it in an array. A
						// later argument that cannot be compared with it at runtime widens the
						// result to Any. With one Real argument, the call returns Real.
						if (expectedArg == null || expectedArg.IsOnly(GmlType.ArgumentIdentity))
						{
							if (resultType == GmlType.ArrayArgIdentity)
							{
								resultType = new GmlType(eGmlType.Array, argUsedType, this.Context);
							}
							else if (resultType == GmlType.ArgumentIdentity)
							{
								resultType = argUsedType;
							}
							else if (!GmlType.IsLegallyComparableAtRuntime(TokenType.Identifier, resultType, argUsedType))
							{
								resultType = GmlType.Any;
							}
						}
						else if (expectedArg.IsOnly(GmlType.Constant))
						{
							// A constant parameter makes the result the named constant's backing
							// type. An argument that is not a plain identifier finds no constant.
							string constName = (arg as IdentifierExpression)?.Value;
							if (LanguageSpec.Spec.TryGetConstant(constName, out GMLSpecConstant constant))
							{
								resultType = constant.BackingType;
							}
						}
						//	return type is the same as the input collection type
						else if (expectedArg.Types.Count == 1 && GmlType.IsCollectionType(expectedArg.Types[0]) && GmlType.IsCollectionType(argUsedType))
						{
							// A collection argument passed to a collection parameter returns its
							// element type, or Any when that is unknown.
							resultType = argUsedType.ElementType == null ? GmlType.Any : argUsedType.ElementType;
						}
					}

					// arrRef is the variable passed at the coerced position. Its element type is
					// adjusted after the loop.
					if (coercedArgument == i)
					{
						arrRef = varExpr;
					}

					//	coerce main array actor to the type of the array of inputs if it's all the same
					if (coercedArgument != -1 && expectedArg != null)
					{
						//	this branch asserts lhs matches all rhs are the same
						if (expectedArg.IsOnly(eGmlType.ArgumentIdentity))
						{
							// Arguments to identity parameters agree on one type. One that differs
							// turns the common type into Any, and Any then stays.
							if (arrPromote == null)
							{
								arrPromote = argUsedType;
							}
							else if (arrPromote.Type != eGmlType.Any && arrPromote != argUsedType)
							{
								arrPromote = GmlType.Any;
							}
						}
						// assert (lhs = arg:var)
						else if (i == 0 && expectedArg.IsOnly(eGmlType.Any))
						{
							// A first parameter that accepts only Any supplies the type it
							// declares.
							arrPromote = expectedArg.Types[0];
						}
					}

					this.ValidateArgumentResourceReference(expectedArg, varExpr, arg);

					// promote any to the only possible type
					if (varExpr != null && expectedArg != null && expectedArg.Types.Count == 1 && argUsedType != GmlType.Undefined && GmlType.IsPromotable(argUsedType, expectedArg.Types[0]))
					{
						// structs that carry a context keep their type
						if (argUsedType.Type != eGmlType.Struct || argUsedType.Context == null)
						{
							// An argument with a single possible parameter type, and a type that
							// can promote to it, is retyped permanently. Structs that carry a
							// context keep their own type so their members stay known.
							varExpr.Type = expectedArg.Types[0];
							argUsedType = varExpr.Type;
						}
					}

					// An optional parameter accepts an argument that has no variable record or is
					// Undefined.
					bool isUndefinable = optionalParams != null && i < optionalParams.Count && optionalParams[i] && (varExpr == null || argUsedType == GmlType.Undefined);
					this.ValidateLegalParameterArgumentTypesMatch(expectedArg, argUsedType, arg, isUndefinable);

					// is_undefined(param) marks that parameter as possibly optional.
					if (callingFunction == "is_undefined" && i == 0 && varExpr != null)
					{
						if (varExpr.Context == this.LocalContext)
						{
							this.MarkParameterIgnored(varExpr.Identifier);
						}
					}
				}
			}

			// After coercion, the coerced collection takes the common element type when its own is
			// unknown or can promote. Otherwise it raises GM1043 and widens to Any, unless it is
			// also the narrowed variable. A non-collection coerced variable is retyped only when
			// promotable.
			if (arrRef != null && arrPromote != null)
			{
				if (GmlType.IsCollectionType(arrRef.Type))
				{
					if (arrRef.Type.ElementType == null || GmlType.IsPromotable(arrRef.Type.ElementType, arrPromote))
					{
						arrRef.Type = new GmlType(arrRef.Type, arrPromote);
					}
					else if (arrRef.Type.ElementType != GmlType.Any && arrRef.Type.ElementType != arrPromote)
					{
						GmlType errType = new GmlType(arrRef.Type, GmlType.Any);

						// if narrowingVar is arrRef variable, don't raise error
						if (!ReferenceEquals(this.narrowingVar, arrRef))
						{
							this.Context.RaiseLintMessage
							(
								expression.StartToken,
								expression.EndToken,
								"GM1043",
								arrRef.Type,
								errType
							);
						}


						arrRef.Type = errType;
					}
				}
				else
				{
					if (GmlType.IsPromotable(arrRef.Type, arrPromote))
					{
						arrRef.Type = arrPromote;
					}
				}
			}

			// The array identity never leaves this method. With no argument to refine it, the
			// result is a plain Array.
			if (resultType == GmlType.ArrayArgIdentity)
			{
				resultType = GmlType.Array;
			}

			this.currentVarDeclIdent = savedVarIdent;

			if (isNewExpr)
			{
				++this.newStack;
			}

			--this.conditionalStack;
			this.functionCallStack--;
			// A synthetic record is pushed, so callers still receive a variable.
			// Visit(DeleteExpression) checks for this name to reject deleting a call result.
			this.variableStack.Push(new GmlVariable("$$return_value$$", resultType, this.Context));
			return resultType;
		}

		private GmlType ReceiverTypeForSelfReturn(GmlType returnType, ResourceContext method, GmlType receiverType)
		{
			ResourceContext creatorType = method?.ParentContext;
			// Applies only when the method belongs to a constructor C, returns C's own struct
			// type, and is called on a struct of a different constructor. In every other case the
			// declared type is returned unchanged.
			if (returnType == null
				|| returnType.Type != eGmlType.Struct
				|| returnType.Context == null
				|| creatorType == null
				|| !GmlCompiler.IsConstructorFunction(creatorType)
				|| returnType.Context.Name != creatorType.Name
				|| receiverType == null
				|| receiverType.Type != eGmlType.Struct
				|| receiverType.Context == null
				|| receiverType.Context.Name == creatorType.Name)
			{
				return returnType;
			}

			// Walks the receiver constructor's chain of base calls for up to 16 levels. If C is
			// found, a method on a D that inherits from C returns D instead of C. A missing base,
			// or a base that cannot be resolved, stops the walk.
			ResourceContext current = receiverType.Context;
			for (int depth = 0; depth < 16 && current != null; ++depth)
			{
				if (!(current.RootExpression is FunctionExpression fn))
				{
					break;
				}

				CallExpression parentCall = fn.Base;
				if (parentCall == null || !this.Context.Project.Contexts.TryGetFunction(parentCall.Function, out current))
				{
					break;
				}

				if (current.Name == creatorType.Name)
				{
					return receiverType;
				}
			}

			return returnType;
		}

		/// <summary>
		/// Checks that the accessor fits the receiver: the struct accessor needs Struct or
		/// Instance, the array accessor needs Array, and the list, map and grid accessors need an
		/// Id with the matching specifier. A mismatch raises GM1028. Any and unresolved receivers
		/// are not checked.
		/// </summary>
		public GmlType Visit(AccessorExpression expression)
		{
			++this.conditionalStack;
			var (left, result) = this.AcceptVar(expression.Left);
			--this.conditionalStack;

			bool isStruct = left.Type == eGmlType.Struct || left == GmlType.Instance;
			bool steppedDown = false;
			if (left != eGmlType.Any && left != GmlType.ArgumentIdentity)
			{
				if (expression.Type == TokenType.AccessorStruct && !isStruct)
				{
					this.Context.RaiseLintMessage(
						expression.Left.StartToken,
						expression.EndToken,
						"GM1028",
						eGmlType.Struct,
						left
					);
				}
				else if (expression.Type == TokenType.AccessorArray && left.Type != eGmlType.Array)
				{
					this.Context.RaiseLintMessage(
						expression.Left.StartToken,
						expression.EndToken,
						"GM1028",
						eGmlType.Array,
						left
					);
				}
				else if
				(
					(expression.Type == TokenType.AccessorList && (left.Type != eGmlType.Id || left.Specifier != "DsList")) ||
					(expression.Type == TokenType.AccessorMap && (left.Type != eGmlType.Id || left.Specifier != "DsMap")) ||
					(expression.Type == TokenType.AccessorGrid && (left.Type != eGmlType.Id || left.Specifier != "DsGrid"))
				)
				{
					switch (expression.Type)
					{
						case TokenType.AccessorList:
							this.Context.RaiseLintMessage
							(
								expression.Left.StartToken,
								expression.EndToken,
								"GM1028",
								GmlType.DsList,
								left
							);
							break;
						case TokenType.AccessorMap:
							this.Context.RaiseLintMessage
							(
								expression.Left.StartToken,
								expression.EndToken,
								"GM1028",
								GmlType.DsMap,
								left
							);
							break;
						case TokenType.AccessorGrid:
							this.Context.RaiseLintMessage
							(
								expression.Left.StartToken,
								expression.EndToken,
								"GM1028",
								GmlType.DsGrid,
								left
							);
							break;
					}
				}

				// promote inner half when not a struct or instance, and where in conditional
				// otherwise we accept a side where the right is struct/instance and left is any type
				//	in assignment context we are just expecting the value to go to the collection
				//	when not in assignment (reading out of a variable), we're expecting it to promote to the element type
				if (!isStruct && this.IsConditional)
				{
					// When an element of a non-struct collection is read, the expression's type
					// steps down to the element type, or to the unresolved identity when that is
					// unknown.
					left = left.ElementType ?? GmlType.ArgumentIdentity;
					steppedDown = true;
				}
			}
			if (result != null)
			{
				if (result.Type != left || (this.IsConditional && expression.Type != TokenType.AccessorArray))
				{
					// An unresolved receiver variable is retyped from the accessor, with the read
					// type as its elements. A list read that gives Real turns it into a DsList of
					// Real. Maps always become plain DsMap.
					if (result.Type == GmlType.ArgumentIdentity)
					{
						result.Type = expression.Type switch
						{
							TokenType.AccessorStruct => GmlType.Struct,
							TokenType.AccessorArray => new GmlType(GmlType.Array, left),
							TokenType.AccessorList => new GmlType(GmlType.DsList, left),
							TokenType.AccessorMap => GmlType.DsMap,
							TokenType.AccessorGrid => new GmlType(GmlType.DsGrid, left),
							_ => GmlType.ArgumentIdentity
						};
					}
				}
			}
			// A non-struct read of a collection steps down one level here when it was not stepped
			// down above, or for the second index of `a[@ i, j]`, and anything still unknown
			// becomes the unresolved identity.
			if (!isStruct)
			{
				if ((!steppedDown || (expression.Type == TokenType.AccessorArray && expression.IndexY != null)) && this.IsConditional && GmlType.IsCollectionType(left))
				{
					left = left.ElementType;
				}
				if (left == null)
				{
					left = GmlType.ArgumentIdentity;
				}
			}

			// Indices are visited as consumed values.
			++this.conditionalStack;
			this.AcceptVarType(expression.IndexX);
			if (isStruct)
			{
				// A constant struct key looks up, or creates as Undefined, an instance variable on
				// the struct's context, so `s[$ "hp"]` types as s.hp. A number key is formatted
				// with "G", so 3 becomes "3". Any other key types the read as Any.
				string name = (expression.IndexX as NumberExpression)?.Value.ToString("G");
				name = name ?? (expression.IndexX as StringExpression)?.Value;
				if (!string.IsNullOrEmpty(name) && left.Context != null)
				{
					if (!left.Context.Meta.InstanceVariables.TryGetValue(name, out result))
					{
						result = new GmlVariable(name, GmlType.Undefined, left.Context);
						left.Context.Meta.InstanceVariables.Add(name, result);
					}
					left = result.Type;
				}
				else
				{
					left = GmlType.Any;
				}
			}
			this.AcceptVarType(expression.IndexY);
			--this.conditionalStack;

			if (result != null)
			{
				// When the element type differs from the record's type, a copy is pushed, so
				// reading an element never retypes the stored variable.
				if (result.Type != left)
				{
					result = new GmlVariable(result.Identifier, left, result.Context);
				}
				this.variableStack.Push(result);
			}
			return left;
		}

		public GmlType Visit(ArrayExpression expression)
		{
			// An index expression with no index at all, such as `a[]`, raises GM1036.
			if (expression.IndexX == null && expression.IndexY == null)
			{
				this.Context.RaiseLintMessage
				(
					expression.Left.Token,
					"GM1036"
				);
			}

			GmlType type = null;
			GmlVariable variable = null;

			bool isArgumentIdentity;
			bool hasArgumentIndex;
			if (expression.Left is IdentifierExpression ident && ident.Value == "argument")
			{
				// `argument[n]` registers parameter n and uses its local and its single documented
				// type. A non-literal index registers with a null index. A second index raises
				// GM1036.
				int? argIndex = (int?)(expression.IndexX as NumberExpression)?.Value;
				ContextMetadata.NamedParameter param = this.Context.Meta.AddParameter(ident.Token, argIndex);
				variable = param?.Local;
				type = param?.Type.AsSingleOrDefault(GmlType.Any);
				isArgumentIdentity = true;
				hasArgumentIndex = argIndex.HasValue;

				if (expression.IndexY != null)
				{
					this.Context.RaiseLintMessage
					(
						expression.StartToken,
						expression.EndToken,
						"GM1036"
					);
				}
			}
			else
			{
				isArgumentIdentity = false;
				hasArgumentIndex = false;
			}

			if (type == null || variable == null)
			{
				(type, variable) = this.AcceptVar(expression.Left);
			}

			int accepted = 0;
			++this.conditionalStack;
			if (expression.IndexX != null)
			{
				this.AcceptVar(expression.IndexX);
				++accepted;
			}
			if (expression.IndexY != null)
			{
				this.AcceptVar(expression.IndexY);
				++accepted;
			}
			--this.conditionalStack;

			// An unresolved variable that gets indexed becomes an Array.
			if (!isArgumentIdentity && variable != null && type == GmlType.ArgumentIdentity)
			{
				variable.Type = GmlType.Array;
			}

			// Each index read steps down one level. For `a[i, j]` on an array of arrays of Real,
			// the read gives Real. A non-array type raises GM1028 once, then becomes Any. None of
			// this happens while writing, or while an is_* argument is kept whole.
			while (!isArgumentIdentity && accepted-- > 0)
			{
				if (!this.IsRetainingArrayReference && this.IsConditional && type.Type != eGmlType.Array && type.Type != eGmlType.ArgumentIdentity && type.Type != eGmlType.Any)
				{
					this.Context.RaiseLintMessage
					(
						expression.StartToken,
						expression.EndToken,
						"GM1028",
						eGmlType.Array,
						type
					);
					type = GmlType.Any;
				}

				if (!this.IsRetainingArrayReference && this.IsConditional && type.Type == eGmlType.Array)
				{
					if (type.ElementType != null)
					{
						type = type.ElementType;
					}
					else if (type.Specifier != null)
					{
						// An array described only by a specifier takes its element type from
						// parsing that specifier. With neither an element type nor a specifier,
						// the read is unresolved.
						type = GmlType.FromString(type.Specifier, this.Context.Project);
					}
					else
					{
						type = null;
					}
				}

				if (type == null)
				{
					type = GmlType.ArgumentIdentity;
				}
			}

			if (variable != null)
			{
				//	@NOTE: Added condiiton here for collection operation, otherwise we changed functions like [new DsMap(), new DsMap()] to DsMap<DsMap>
				if ((variable.Type != type && !GmlCompiler.IsCollectionOperation(expression.Left)) || (isArgumentIdentity && !hasArgumentIndex)) // argument without a constant index was not registered before
				{
					// A copy is pushed when the read type differs, so reading does not retype the
					// array. An `argument` access without a constant index always gets a fresh
					// record, because nothing was registered for it.
					variable = new GmlVariable(variable.Identifier, type, variable.Context);
				}
				this.variableStack.Push(variable);
			}
			return type;
		}

		public GmlType Visit(PostfixOperatorExpression expression)
		{
			// `x++` needs an identifier, a member, an index or an accessor as its target. Anything
			// else raises GM1026, and the target is still visited as a write.
			BinaryOperatorExpression dotExpr = expression.Left as BinaryOperatorExpression;
			if (dotExpr != null && dotExpr.Operator != TokenType.Dot)
			{
				dotExpr = null;
			}

			ArrayExpression leftExpr = expression.Left as ArrayExpression;
			IdentifierExpression varExpr = expression.Left as IdentifierExpression;
			AccessorExpression accessExpr = expression.Left as AccessorExpression;

			if (varExpr == null && dotExpr == null && leftExpr == null && accessExpr == null)
			{
				this.Context.RaiseLintMessage
				(
					expression.Left.Token,
					expression.Token,
					"GM1026"
				);
			}

			++this.assignmentStack;
			GmlType result = expression.Left.Accept(this);
			--this.assignmentStack;
			return result;
		}

		public GmlType Visit(PrefixOperatorExpression expression)
		{
			// `!` before a call or another prefix keeps the scope active. If the inner expression
			// added a narrowing entry, the last entry flips its inverted flag, so `if
			// (!is_string(x))` narrows x to String only in the else branch. A double negation
			// flips the entry twice.
			bool narrow = this.narrowingScope != null && expression.Operation == TokenType.Not && (expression.Right is CallExpression || expression.Right is PrefixOperatorExpression);
			int startCount = narrow ? this.narrowingScope.narrows.Count : -1;

			++this.assignmentStack;
			GmlType result = this.AcceptVarType(expression.Right, narrow);
			--this.assignmentStack;

			//	Invert any narrowing that happens on the inner expression
			if (startCount != -1 && startCount != this.narrowingScope.narrows.Count)
			{
				var last = this.narrowingScope.narrows[this.narrowingScope.narrows.Count - 1];
				last.inverted = !last.inverted;
			}

			// A negated number literal is typed as the unresolved identity rather than Real.
			// Argument and operator checks then accept it wherever that identity is accepted.
			if (expression.Operation == TokenType.Subtract && expression.Right is NumberExpression)
			{
				result = GmlType.ArgumentIdentity;
			}

			return result;
		}

		/// <summary>
		/// Resolves a name by trying, in order: builtin variables, builtin constants, builtin
		/// functions, project functions, spec enums, project enums, the locals of a parent
		/// constructor being dived into, locals, instance variables, statics, the caller's statics
		/// and instance variables, globals, assets, extension constants and extension functions.
		/// The first match pushes its record and returns. A name that matches nothing gets a new
		/// record, which is kept only when it is a write target.
		/// </summary>
		public GmlType Visit(IdentifierExpression expression)
		{
			// An identifier that is not read, written or called is a statement with no effect, so
			// GM1022 is raised.
			if (!(this.IsConditional || this.IsAssignment || this.InFunctionCall))
			{
				this.Context.RaiseLintMessage
				(
					expression.Token,
					"GM1022"
				);
			}

			//	Found builtin variable visible in this context
			if (LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, this.SelfContext, this.LocalContext) && LanguageSpec.Spec.TryGetVariable(expression.Value, out GMLSpecVariable specVar))
			{
				if (specVar.Deprecated)
				{
					this.Context.RaiseLintMessage
					(
						expression.Token,
						"GM1024",
						expression.Value
					);
				}

				// turn `argumentn` and `arguments` to literall `argument`
				if (LanguageSpec.Spec.IsArgumentLiteral(expression.Value))
				{
					// `argument0` style literals and `arguments` register an argument parameter
					// with no index and return its documented type.
					ContextMetadata.NamedParameter parameter = this.Context.Meta.AddParameter
					(
						expression.Token,
						null
					);

					if (parameter != null)
					{
						this.variableStack.Push(parameter.Local);
						return parameter.Type.AsSingleOrDefault(GmlType.Any);
					}
				}

				//	@hack
				GmlType type;
				// `id` in an object is an Instance of that object. In a function called from an
				// object it is an Instance of the caller. Elsewhere it keeps its spec type.
				if (expression.Value == "id" && this.SelfContext.Type == ContextType.Object)
				{
					type = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
				}
				else
				{
					if (expression.Value == "id" && this.CallingContext?.Type == ContextType.Object)
					{
						type = new GmlType(eGmlType.Id, "Instance", this.CallingContext);
					}
					else
					{
						type = specVar.ToRuntimeType();
					}
				}

				this.variableStack.Push(new GmlVariable(specVar.Name, type, this.SelfContext));
				return type;
			}

			//	Found builtin constant or object
			if (!this.IsDereferencing && LanguageSpec.Spec.TryGetConstant(expression.Value, out GMLSpecConstant specConst))
			{
				if (specConst.Deprecated)
				{
					this.Context.RaiseLintMessage
					(
						expression.Token,
						"GM1023",
						expression.Value
					);
				}

				//	@hack
				GmlType type;
				if (expression.Value == "self")
				{
					// `self` in a constructor, or in a function nested in one, is that
					// constructor's struct. In a function under an event it is an Instance of
					// self. In other functions it is a plain Struct, in a struct context it is
					// that struct, and otherwise it is an Instance of self.
					if (this.SelfContext.Type == ContextType.Function)
					{
						ResourceContext root = GmlCompiler.IsConstructorFunction(this.SelfContext) ? this.SelfContext : this.SelfContext.ParentContext;

						if (GmlCompiler.IsConstructorFunction(root))
						{
							type = new GmlType(eGmlType.Struct, root.Name, root);
						}
						else if (root.Type == ContextType.Event)
						{
							type = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
						}
						else
						{
							type = GmlType.Struct;
						}
					}
					else if (this.SelfContext.Type == ContextType.Struct)
					{
						type = new GmlType(eGmlType.Struct, this.SelfContext.Name, this.SelfContext);
					}
					else
					{
						type = new GmlType(eGmlType.Id, "Instance", this.SelfContext);
					}
				}
				else if (expression.Value == "other")
				{
					// The other context may be null outside collision events and with bodies,
					// which gives an Instance with no known members.
					type = new GmlType(eGmlType.Id, "Instance", this.OtherContext);
				}
				else if (expression.Value == "global")
				{
					type = new GmlType(eGmlType.Struct, this.Context.Project.Global);
				}
				else
				{
					type = specConst.ToRuntimeType();
				}

				this.variableStack.Push(new GmlVariable(specConst.Name, type, this.SelfContext));
				return type;
			}

			//	Found builtin function symbol
			if (!this.IsDereferencing && LanguageSpec.Spec.TryGetFunction(expression.Value, out _))
			{
				// A builtin function name is typed by its name as specifier, and the call visitor
				// uses that name to find the spec entry.
				GmlType symbol = new GmlType(eGmlType.Function, expression.Value);
				variableStack.Push(new GmlVariable(expression.Token, symbol, this.SelfContext));
				return symbol;
			}

			//	Found project function symbol
			if (!this.IsDereferencing && this.Context.Project.Contexts.TryGetNamedFunction(expression.Value, out ResourceContext functionContext))
			{
				GmlType symbol = new GmlType(eGmlType.Function, functionContext);
				variableStack.Push(new GmlVariable(expression.Token, symbol, this.SelfContext));
				return symbol;
			}

			if (!this.IsDereferencing && LanguageSpec.Spec.TryGetEnumeration(expression.Value, out GMLSpecEnumeration specEnum))
			{
				// An enum name is a Real value, but the pushed record carries the enum's struct
				// type, so `Enum.Member` resolves the member in the enum context.
				GmlType enumType = specEnum.ToGmlType(this.Context);
				variableStack.Push(new GmlVariable(expression.Token, enumType, enumType.Context));
				return GmlType.Real;
			}

			if (!this.IsDereferencing && this.Context.Project.Enums.TryGetValue(expression.Value, out ResourceContext enumCtx))
			{
				GmlType enumType = new GmlType(eGmlType.Struct, enumCtx);
				variableStack.Push(new GmlVariable(expression.Token, enumType, enumCtx));
				return GmlType.Real;
			}

			//	Found local function variable, wins battle against overloading constructor attributes across object/function type parent
			if (!this.IsDereferencing && this.inheritanceStack.Count > 0 && this.inheritanceStack.Peek().Meta.LocalVariables.TryGetValue(expression.Value, out GmlVariable local0))
			{
				// While a parent constructor is being dived into, its locals shadow the compiled
				// context's locals.
				this.variableStack.Push(local0);
				return local0.Type;
			}

			if (!this.IsDereferencing && this.LocalVariables.TryGetValue(expression.Value, out GmlVariable local1))
			{
				this.variableStack.Push(local1);
				return local1.Type;
			}

			// Instance variables are searched even during member access, since that is how members
			// of the pushed context are found.
			if (this.InstanceVariables.TryGetValue(expression.Value, out GmlVariable instanceVariable))
			{
				this.variableStack.Push(instanceVariable);
				return instanceVariable.Type;
			}

			// During member access, statics are read only when the member context is an object,
			// function or struct. TryGetOwnStatic is consulted only outside member access.
			bool canReadStatics = !this.IsDereferencing || this.SelfContext?.Type is ContextType.Object or ContextType.Function or ContextType.Struct;
			if (canReadStatics && (this.StaticVariables.TryGetValue(expression.Value, out GmlVariable staticVar) || (!this.IsDereferencing && ContextUtility.TryGetOwnStatic(this.LocalContext, this.SelfContext, expression.Value, out staticVar))))
			{
				this.variableStack.Push(staticVar);
				return staticVar.Type;
			}

			// The caller's statics, then the caller's instance variables, are visible inside a
			// called function.
			bool canReadCallerStatics = !this.IsDereferencing || this.CallingContext?.Type is ContextType.Object or ContextType.Function or ContextType.Struct;
			if (canReadCallerStatics && this.CallingContext != null && this.CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out GmlVariable callerStaticVariable))
			{
				this.variableStack.Push(callerStaticVariable);
				return callerStaticVariable.Type;
			}

			if (this.CallingContext != null && this.CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out GmlVariable callerInstanceVariable))
			{
				this.variableStack.Push(callerInstanceVariable);
				return callerInstanceVariable.Type;
			}

			if (!this.IsDereferencing && this.Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out GmlVariable globalVariable))
			{
				this.variableStack.Push(globalVariable);
				return globalVariable.Type;
			}

			if (!this.IsDereferencing && ProjectAssetCache.TryGetValue(expression.Value, out ResourceBase resource))
			{
				GmlType type;
				ResourceContext assetContext;
				switch (resource)
				{
					// A room instance is an Instance of its object, and a particle system is a
					// plain Id. Extension resources get no type, so lookup continues with
					// extension constants and functions.
					case GMRInstance roomInstance:
						this.Context.Project.Contexts.TryGetObject(roomInstance.objectId, out assetContext);
						type = new GmlType(eGmlType.Id, "Instance", assetContext);
						break;
					case GMRParticleSystem:
						type = new GmlType(eGmlType.Id, "ParticleSystem");
						break;
					default:
						if (resource.GetType() != typeof(GMExtension))
						{
							// Objects resolve their context through TryGetObject. Other resources
							// use the context table indexer.
							if (resource.GetType() == typeof(GMObject))
							{
								this.Context.Project.Contexts.TryGetObject(resource, out assetContext);
							}
							else
							{
								assetContext = this.Context.Project.Contexts[resource];
							}

							type = new GmlType(eGmlType.Asset, resource.resourceType, assetContext);
						}
						else
						{
							type = null;
						}
						break;
				}

				if (type != null)
				{
					this.variableStack.Push(new GmlVariable(resource.name, type, this.Context));
					return type;
				}
			}

			//	Found builtin extension constant
			if (!this.IsDereferencing && this.Context.Project.ExtensionConstants.TryGetValue(expression.Value, out GMExtensionConstant extensionConstant))
			{
				GmlType type = eGmlType.Any;

				variableStack.Push(new GmlVariable(extensionConstant.name, type, this.SelfContext));
				return type;
			}

			//	Found builtin extension function symbol
			if (!this.IsDereferencing && this.Context.Project.ExtensionFunctions.ContainsKey(expression.Value))
			{
				GmlType symbol = new GmlType(eGmlType.Function, expression.Value);
				variableStack.Push(new GmlVariable(expression.Token, symbol, this.SelfContext));
				return symbol;
			}

			// Inside with bodies, in functions with no caller, and when self is global, unknown
			// names are typed as the unresolved identity and raise no GM1013, since they may exist
			// at runtime.
			bool isArgument = this.InWithContext || (this.Context.Type == ContextType.Function && this.CallingContext == null) || this.SelfContext == this.Context.Project.Global; // @hack
			// An undeclared callee is not reported here, so the call visitor can raise GM1065 for
			// it instead of GM1013.
			bool isMissingFunction = expression == this.calleeIdentifier && !this.IsVariableDeclaredInProject(expression.Value);

			//	Unknown symbol
			if
			(
				this.IsConditional &&
				!this.IsDereferencing &&
				!isArgument &&
				!isMissingFunction
			)
			{
				// An unknown name that is read raises GM1013 and offers declaration actions.
				// Outside functions, GM1030 is also raised first when the name is not legal.
				if (this.Context.Type != ContextType.Function && !LanguageSpec.Spec.IsLegalVariableName(expression.Value))
				{
					this.Context.RaiseLintMessage(expression.Token, "GM1030", expression.Value);
				}

				this.Context.RaiseLintMessage
				(
					expression.Token,
					"GM1013",
					expression.Value,
					this.Context.Name
				);

				this.RaiseGM1013QuickFixes(expression);
			}
			else if (this.IsDereferencing && this.SelfContext.Type == ContextType.Enum)
			{
				// An unknown member of an enum raises GM1014, naming the enum.
				this.Context.RaiseLintMessage
				(
					expression.Token,
					"GM1014",
					this.SelfContext.Name,
					expression.Value
				);
			}
			else if (this.IsDereferencing)
			{
				// Reading a member that exists only as a local of the member context raises
				// GM1050.
				if (!this.IsAssignment || this.IsConditional)
				{
					if (this.SelfContext.Meta.LocalVariables.ContainsKey(expression.Value))
					{
						this.Context.RaiseLintMessage
						(
							expression.Token,
							"GM1050",
							expression.Value
						);
					}
				}
			}

			// The new record belongs to self. A later call through the same record can detect a
			// missing function through lastUnknownIdentifier.
			GmlVariable variable = new GmlVariable(expression.Token, isArgument ? GmlType.ArgumentIdentity : GmlType.Undefined, this.SelfContext);
			this.variableStack.Push(variable);
			this.lastUnknownIdentifier = variable;
			this.lastUnknownIsMissingFunction = isMissingFunction;

			// Only a pure write target is stored. Add cannot collide, because the instance lookup
			// above already missed this name in the same table.
			if (this.IsAssignment && !this.IsConditional)
			{
				this.InstanceVariables.Add(expression.Value, variable);
			}

			return variable.Type;
		}

		private bool IsVariableDeclaredInProject(string identifier)
		{
			// A name counts as declared if any instance, local or static table holds it.
			bool HasVariable(ResourceContext context, string x)
			{
				ContextMetadata y = context?.Meta;
				return y != null && (y.InstanceVariables.ContainsKey(x) || y.LocalVariables.ContainsKey(x) || y.StaticVariables.ContainsKey(x));
			}

			// Only struct contexts in the compiled context's parent chain are searched, then the
			// project global, then every project context.
			for (ResourceContext context = Context; context != null; context = context.ParentContext)
			{
				if (context.Type == ContextType.Struct && HasVariable(context, identifier))
				{
					return true;
				}
			}

			FeatherProject project = Context.Project;
			if (HasVariable(project.Global, identifier))
			{
				return true;
			}

			foreach (ResourceContext objectContext in project.Contexts)
			{
				if (HasVariable(objectContext, identifier))
				{
					return true;
				}
			}

			return false;
		}

		public GmlType Visit(ScopedIdentifierExpression expression)
		{
			// A scoped name must refer to a prefab project matched by its serialised package id
			// and version, and then to an asset inside it. Each miss raises GM1046 and types the
			// name Undefined.
			GMProject prefabSource = this.SelfContext.Project.GMProject.PrefabProjects().FirstOrDefault((x) => x.name == expression.PackageIdAndVersion.Serialisation);

			if (prefabSource == null)
			{
				this.Context.RaiseLintMessage
				(
					expression.Token,
					expression.IdentifierScopeToken,
					"GM1046",
					"Prefab",
					expression.PackageId
				);
				return GmlType.Undefined;
			}

			ResourceBase resource = prefabSource.FindResourceByName(expression.Identifier, null);

			if (resource == null)
			{
				this.Context.RaiseLintMessage
				(
					expression.IdentifierToken,
					"GM1046",
					"Asset",
					expression.Identifier
				);
				return GmlType.Undefined;
			}
			else
			{
				// A prefab asset is typed by resource type only, with no context, so its members
				// stay unknown.
				GmlType type = new GmlType(eGmlType.Asset, resource.resourceType);
				if (type != null)
				{
					variableStack.Push(new GmlVariable(resource.name, type, this.Context));
					return type;
				}
			}

			return GmlType.Undefined;
		}

		public GmlType Visit(StructLiteralExpression expression)
		{
			string anonymous = $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";
			ResourceContext structContext = new ResourceContext(ContextType.Struct, this.Context, this.Context.Container, this.Context.Project, anonymous);
			this.Context.Meta.Intellisense.MarkScope(expression, this.Context, structContext, null);
			var savedVarIdent = this.currentVarDeclIdent;
			// The declaration name is cleared so functions inside the literal are not named after
			// the variable that receives the struct.
			this.currentVarDeclIdent = null;
			foreach (StructLiteralExpression.Definition definition in expression.Definitions)
			{
				if (definition.Key != null && definition.Value != null)
				{
					++this.conditionalStack;
					var (type, variable) = this.AcceptVar(definition.Value);
					--this.conditionalStack;
					GmlVariable instanceVar = new GmlVariable(definition.KeyToken, type, structContext);
					// Values are visited as consumed values. A repeated key overwrites the earlier
					// one through the indexer.
					structContext.Meta.InstanceVariables[definition.Key] = instanceVar;
					// An anonymous function stored in the literal is reparented to the struct
					// context, so the struct's fields are its instance variables.
					if (type.Type == eGmlType.Function && type.Context != null && type.Context.Meta.IsAnonymous)
					{
						type.Context.HACK_SetParentContext(structContext);
					}
				}
			}
			this.currentVarDeclIdent = savedVarIdent;
			return new GmlType(eGmlType.Struct, structContext);
		}

		public GmlType Visit(ArrayLiteralExpression expression)
		{
			// The element type is the first item's type, and any item of a different type fixes it
			// at Any. `[1, 2, "a"]` gives an array of Any. An empty literal gives an array with a
			// null element type.
			GmlType elType = null;
			foreach (GmlExpression item in expression.Expressions)
			{
				GmlType iType = this.AcceptVarType(item);
				if (elType == null)
				{
					elType = iType;
				}
				else if (elType.Type != eGmlType.Any && elType != iType)
				{
					elType = GmlType.Any;
				}
			}
			return new GmlType(eGmlType.Array, elType, this.Context);
		}

		public GmlType Visit(BooleanExpression expression)
		{
			// A literal that is not consumed is a statement with no effect.
			if (!this.IsConditional)
			{
				this.Context.RaiseLintMessage(expression.Token, "GM1016");
			}
			return GmlType.Bool;
		}

		public GmlType Visit(NumberExpression expression)
		{
			if (!this.IsConditional)
			{
				this.Context.RaiseLintMessage(expression.Token, "GM1025");
			}
			return GmlType.Real;
		}

		public GmlType Visit(StringExpression expression)
		{
			if (!this.IsConditional)
			{
				this.Context.RaiseLintMessage(expression.Token, "GM1027");
			}
			if (expression.TemplateExpressions != null)
			{
				// Template pieces are visited as consumed values. A string piece directly after a
				// visited piece is skipped, and every other piece is visited.
				bool strLast = false;
				++this.conditionalStack;
				for (int i = 0; i < expression.TemplateExpressions.Count; ++i)
				{
					GmlExpression te = expression.TemplateExpressions[i];
					if (strLast && te is StringExpression)
					{
						strLast = false;
					}
					else
					{
						this.AcceptVarType(te);
						strLast = true;
					}
				}
				--this.conditionalStack;
			}
			return eGmlType.String;
		}

		public GmlType Visit(DalroMex.Feather.GML.Parser.Expressions.Statements.NewExpression expression)
		{
			// The counter is raised only while the callee call is visited. Visit(CallExpression)
			// lowers it for its own arguments.
			++this.newStack;
			var type = expression.FunctionExpression.Accept(this);
			--this.newStack;
			return type;
		}

		public GmlType Visit(EndOfScriptExpression expression)
		{
			return GmlType.Unset;
		}

		private void RaiseGM1013QuickFixes(GmlExpression expression)
		{
			if (expression == null)
			{
				throw new ArgumentNullException(nameof(expression));
			}
			Token idToken = expression.Token;
			string identifier = idToken.Value;

			// Events get two extra actions: assign `name = undefined;` at the start of the
			// object's create event, creating that event when it is missing, or add an object
			// property and reparse. Every context gets a third action, inserting `var name =
			// undefined;` before the expression. The lambdas run only when an action is picked,
			// and they capture the name and the context.
			if (this.Context.Type == ContextType.Event)
			{
				//	Create event and object wide variable
				this.Context.RaiseQuickFix
				(
					idToken,
					$"Declare as instance variable in '{this.Context.Name}'",
					() =>
					{
						if (!this.Context.Project.Contexts.TryGetEvent(this.Context.Container.parent, EventTypeCreate, null, out ResourceContext objectCreationContext))
						{
							GMEvent objectCreationEvent = ObjectUtility.CreateEvent(this.SelfContext, EventTypeCreate, 0);
							objectCreationContext = this.Context.Project.Contexts[objectCreationEvent];
						}

						RewriteEngine.Stage(
							AppendExpressionRewriter.AtStart(
								AstBuilder.Build($"{identifier} = undefined;", idToken.Resource)
							),
							objectCreationContext
						).Commit(true);
					},
					"10_Ungrouped",
					null
				);

				//	Create as property
				this.Context.RaiseQuickFix
				(
					idToken,
					$"Declare as Variable Definition in '{this.Context.Container.parent.name}'",
					() =>
					{
						if (!(this.Context.Container.parent is GMObject parent))
						{
							return;
						}

						ObjectUtility.AddNewProperty(parent, identifier, null);
						FeatherRuntime.ParseContext(this.Context);
					},
					"10_Ungrouped",
					null
				);
			}

			//	Create event local variable
			this.Context.RaiseQuickFix
			(
				idToken,
				"Declare as local variable",
				() => RewriteEngine.Stage(
					AppendExpressionRewriter.BeforeExpression(
						AstBuilder.Build($"var {identifier} = undefined;", idToken.Resource),
						expression
					),
					this.Context
				).Commit(true),
				"10_Ungrouped",
				null
			);
		}

		private NarrowingScope PushNarrowingScope()
		{
			// Scopes do not nest. The field is replaced, and condition visitors keep their own
			// scope in a local between pop and commit, so the field is null while a branch body is
			// visited.
			var scope = new NarrowingScope(this);
			this.narrowingScope = scope;
			return scope;
		}

		private void PopNarrowingScope()
		{
			this.narrowingScope = null;
		}

		private void CommitNarrowingScopeExt(NarrowingScope scope, bool inverse, params GmlExpression[] blocks)
		{
			//	hoist out context replacements
			if (!scope.selfCommitted && !inverse)
			{
				ResourceContext self = scope.narrowSelf?.Context;
				ResourceContext other = scope.narrowOther?.Context;

				//	if we have a new context then apply it above the stack
				if (self != null || other != null)
				{
					ResourceContext currentSelf = this.SelfContext;
					this.contextStack.Push(other ?? this.OtherContext);
					this.contextStack.Push(self ?? currentSelf);

					for (int i = 0; i < blocks.Length; ++i)
					{
						var block = blocks[i];
						this.Context.Meta.Intellisense.MarkScope(block, this.Context, this.SelfContext, this.OtherContext);
					}

					scope.selfCommitted = true;
				}
			}

			//	switch out replacement
			for (int i = 0; i < scope.narrows.Count; ++i)
			{
				NarrowingType narrow = scope.narrows[i];

				// An entry applies when it is uncommitted and its inverted flag equals inverse.
				if (narrow.committed || narrow.inverted != inverse)
				{
					continue;
				}

				GmlType variableType = narrow.gmlVar.Type;
				GmlType replacement = narrow.gmlType;

				// An entry whose replacement has the same kind and carries no specifier or element
				// type adds nothing, so it is skipped. Narrowing a Real to Real does not swap. A
				// swap stores the original type in the entry for reset.
				if (variableType.Type != replacement.Type || replacement.Specifier != null || replacement.ElementType != null)
				{
					narrow.gmlVar.Type = replacement;
					narrow.gmlType = variableType;
					narrow.committed = true;
				}
			}
		}

		private void CommitNarrowingScope(NarrowingScope scope, params GmlExpression[] blocks)
		{
			this.CommitNarrowingScopeExt(scope, false, blocks);
		}

		private void CommitNarrowingScopeInverse(NarrowingScope scope, params GmlExpression[] blocks)
		{
			this.CommitNarrowingScopeExt(scope, true, blocks);
		}

		private void ResetNarrowingScope(NarrowingScope scope)
		{
			//	hoist in context replacements
			if (scope.selfCommitted)
			{
				this.contextStack.Pop();
				this.contextStack.Pop();
				scope.selfCommitted = false;
			}

			//	switch in replacements
			for (int i = 0; i < scope.narrows.Count; ++i)
			{
				NarrowingType narrow = scope.narrows[i];

				if (!narrow.committed)
				{
					continue;
				}

				narrow.gmlVar.Type = narrow.gmlType;
				narrow.committed = false;
			}
		}

		public GmlType Visit(ScriptExpression expression)
		{
			// Root of a script, an event or instance creation code. The stacks start empty for
			// each compile.
			this.variableStack.Clear();
			this.contextStack.Clear();

			//	Check if we're in a collision event in order to set the 'other' context
			SolbeTec.Resources.GMEvent ge = this.Context.Container as SolbeTec.Resources.GMEvent;
			// In a collision event the collided object is pushed first, so it becomes other.
			if (ge != null && ge.eventType == EventTypeCollision && ge.collisionObjectId != null)
			{
				if (this.Context.Project.Contexts.TryGetObject(ge.collisionObjectId, out ResourceContext collisionObjectContext))
				{
					this.contextStack.Push(collisionObjectContext);
				}
			}

			//	Check if we're rooted from within an instance (.resource_order reference).
			SolbeTec.Resources.GMRInstance instance = this.Context.Container as SolbeTec.Resources.GMRInstance;
			// Self is the instance's object (or this context when the object is not found), or the
			// event's object, or the global context for scripts, or else this context.
			if (instance?.ObjectResource != null)
			{
				if (this.Context.Project.Contexts.TryGetObject(instance.ObjectResource, out ResourceContext instanceContext))
				{
					this.contextStack.Push(instanceContext);
				}
				else
				{
					this.contextStack.Push(this.Context);
				}
			}
			//	Find the object containing our event definition in case we are rooted from within an event.
			else if (ge != null && this.Context.Project.Contexts.TryGetObjectFromEvent(this.Context, out ResourceContext eventContext))
			{
				this.contextStack.Push(eventContext);
			}
			//	If our script wasn't rooted from with an instance or event, it's global.
			else if (this.Context.Type == ContextType.Script)
			{
				this.contextStack.Push(this.Context.Project.Global);
			}
			else
			{
				this.contextStack.Push(this.Context);
			}

			if (this.SelfContext == null)
			{
				Debugger.Break();
			}

			//	Push an instance context up if we're an event and see if we can populate default instance variables for this instance.
			ResourceContext createEventContext = null;
			// Variable definition properties are loaded from the object of a create event, from
			// the object of an event whose object has no create event, or from an instance's
			// object.
			if (ge != null && ge.eventType == EventTypeCreate)
			{
				this.Context.Project.Contexts.TryGetObject(ge.parent, out createEventContext);
			}
			else
			{
				if (ge != null && !this.Context.Project.Contexts.TryGetEvent(ge.parent, EventTypeCreate, null, out ResourceContext _))
				{
					this.Context.Project.Contexts.TryGetObject(ge.parent, out createEventContext);
				}
				else if (instance != null)
				{
					this.Context.Project.Contexts.TryGetObject(instance.ObjectResource, out createEventContext);
				}
			}

			GMObject rootParent = (GMObject)createEventContext?.Container;
			while (rootParent != null)
			{
				// Parent objects are walked after the child. Entries are written through the
				// indexer, so a name defined at several levels ends with the type from the most
				// distant ancestor.
				for (int i = 0; i < rootParent.properties.Count; ++i)
				{
					SolbeTec.Resources.GMObjectProperty prop = rootParent.properties[i];
					if (!string.IsNullOrWhiteSpace(prop.varName))
					{
						GmlType type;
						// The property kind decides the type. Real and either-kind give Real, an
						// asset with exactly one filter gives that asset type, and a multi-select
						// asset gives Array. Kinds not listed here start as Undefined.
						if (prop.varType == SolbeTec.Resources.eObjectPropertyType.VariableDefinition_Real ||
							prop.varType == SolbeTec.Resources.eObjectPropertyType.VariableDefinition_BothEither)
						{
							type = GmlType.Real;
						}
						else if (prop.varType == SolbeTec.Resources.eObjectPropertyType.VariableDefinition_String)
						{
							type = GmlType.String;
						}
						else if (prop.varType == SolbeTec.Resources.eObjectPropertyType.VariableDefinition_Boolean)
						{
							type = GmlType.Bool;
						}
						else if (prop.varType == SolbeTec.Resources.eObjectPropertyType.VariableDefinition_Asset && prop.filters.Count == 1)
						{
							type = new GmlType(eGmlType.Asset, prop.filters[0]);
						}
						else if (prop.varType == SolbeTec.Resources.eObjectPropertyType.VariableDefinition_MultiAsset && prop.multiselect)
						{
							type = GmlType.Array;
						}
						else if (prop.varType == SolbeTec.Resources.eObjectPropertyType.VariableDefinition_Color)
						{
							type = GmlType.ColorConstant;
						}
						else
						{
							type = GmlType.Undefined;
						}

						// An untyped property with a value is typed from the parsed value: a
						// literal gives its own type, an identifier is resolved like code, and
						// anything else, including a value that does not parse, gives Any.
						if (type == GmlType.Undefined && !string.IsNullOrWhiteSpace(prop.value))
						{
							GmlExpression exp = this.ParseVariableDefinitionValue(prop.value);
							if (exp is NumberExpression)
							{
								type = GmlType.Real;
							}
							else if (exp is StringExpression)
							{
								type = GmlType.String;
							}
							else if (exp is BooleanExpression)
							{
								type = GmlType.Bool;
							}
							else if (exp is ArrayLiteralExpression)
							{
								type = GmlType.Array;
							}
							else if (exp is StructLiteralExpression)
							{
								type = GmlType.Struct;
							}
							else if (exp is IdentifierExpression)
							{
								++this.functionCallStack; // Prevents visitor from throwing lint about there being no purpose to the expression;
								// The synthetic token has no source position, so any lint raised
								// while it is resolved points nowhere in the script.
								var copyexp = new IdentifierExpression(new Token(TokenType.Identifier, prop.value.Trim(), "", this.Context.Container, -1, 0, -1000));
								type = this.AcceptVarType(copyexp);
								--this.functionCallStack;
							}
							else
							{
								type = GmlType.Any;
							}
						}

						var variable = new GmlVariable(prop.varName, type, createEventContext);
						createEventContext.Meta.InstanceVariables[prop.varName] = variable;
					}
				}
				rootParent = rootParent.parentObjectId;
			}

			// For a non-create event of an object without a create event, the instance variables
			// of the nearest ancestor that has one are copied into self.
			if (ge != null && ge.eventType != EventTypeCreate)
			{
				if (!this.Context.Project.Contexts.TryGetEvent(ge.parent, EventTypeCreate, null, out ResourceContext _) && this.Context.Project.Contexts.TryGetObject(ge.parent, out createEventContext))
				{
					rootParent = ((GMObject)createEventContext.Container).parentObjectId;
					while (rootParent != null)
					{
						if (this.Context.Project.Contexts.TryGetObject(rootParent, out ResourceContext parent) && this.Context.Project.Contexts.TryGetEvent(parent.Container, EventTypeCreate, null, out ResourceContext _))
						{
							foreach (GmlVariable variable in parent.Meta.InstanceVariables.Values)
							{
								this.InstanceVariables[variable.Identifier] = new GmlVariable(variable);
							}

							break;
						}
						rootParent = rootParent.parentObjectId;
					}
				}
			}

			// The statements are visited after the self and instance tables are set up. The
			// parameter and macro checks run last, over the whole script.
			this.Context.Meta.Intellisense.MarkScope(expression, this.Context, this.SelfContext, this.OtherContext);
			for (int i = 0; i < expression.Expressions.Count; ++i)
			{
				_ = this.AcceptVarType(expression.Expressions[i]);
			}

			this.Context.Meta.ValidateParameterList();
			this.Context.Meta.ValidateMacros();
			return null;
		}

		/// <summary>
		/// Has two roles. When the expression is the compiled function itself, or a parent
		/// constructor being dived into, it sets up self, types the parameters, checks the base
		/// constructor call and visits the body. Any other function expression is a nested
		/// declaration, and only resolves to its own context.
		/// </summary>
		public GmlType Visit(FunctionExpression expression)
		{
			//	Gotta be pretty careful with scopes here
			if (this.Context.RootExpression == expression || this.diveInheritanceOneShot)
			{
				// The one-shot flag is cleared first, so nested function expressions in the body
				// take the declaration path.
				this.diveInheritanceOneShot = false;

				this.variableStack.Clear();
				this.contextStack.Clear();

				this.CallingContext = this.Context.CallingContext;

				//	find context we're defined in
				ResourceContext finder = this.Context;
				// Self is the first enclosing object, constructor, or function declared directly
				// in a script. Events map to their object, and a function with no enclosing match
				// ends on the outermost context.
				while (finder != null)
				{
					ResourceContext parent = finder.ParentContext;

					// find the first non closure parent, which is either an object or a constructor function
					if (finder.Type == ContextType.Object || (finder.Type == ContextType.Function && GmlCompiler.IsConstructorFunction(finder)) || (finder.Type == ContextType.Function && parent?.Type == ContextType.Script))
					{
						break;
					}

					//	get from parent event if isn't closure
					if (finder.Type == ContextType.Event && this.Context.Project.Contexts.TryGetObjectFromEvent(finder, out ResourceContext iterContext))
					{
						finder = iterContext;
					}
					else
					{
						if (parent == null)
						{
							break;
						}
						finder = parent;
					}
				}

				//	if script treat as global
				if (finder != null && finder.Type == ContextType.Script)
				{
					// A script-level function runs on the global context.
					finder = this.Context.Project.Global;
				}

				// Fixes "referenced in function called within global context"
				if (finder != null && finder.Type == ContextType.Function && !GmlCompiler.IsConstructorFunction(finder) && this.CallingContext == this.Context.Project.Global)
				{
					// A plain function called from the global context uses the caller as self,
					// which is the global context.
					finder = this.CallingContext;
				}

				this.contextStack.Push(finder);

				this.Context.ParentContext.Meta.Intellisense.MarkScope(expression, this.Context, this.SelfContext, null);

				//	push all instance variables we've declared in the functions line above
				for (int i = 0; i < expression.Parameters.Count; ++i)
				{
					FunctionExpression.Parameter param = expression.Parameters[i];
					ContextMetadata.NamedParameter attr = this.Context.Meta.Parameters.ElementAtOrDefault(i);

					++this.conditionalStack;
					var defaul = this.AcceptVarType(param.Initializer);
					--this.conditionalStack;

					if (attr != null)
					{
						// A parameter documented only as the unresolved identity takes its
						// default's type. `function f(a = 5)` types a as Real. Otherwise the
						// single documented type is used, falling back to Any. Enum structs become
						// Real, and any default makes the parameter optional.
						GmlType argumentType = defaul != null && defaul != GmlType.Undefined && attr.Type.IsOnly(GmlType.ArgumentIdentity) ? defaul : attr.Type.AsSingleOrDefault(GmlType.Any);

						//	convert 'enum' struct to 'real'
						if (argumentType != null)
						{
							if (argumentType.Type == eGmlType.Struct)
							{
								if (argumentType.Context?.Type == ContextType.Enum)
								{
									argumentType = GmlType.Real;
								}
							}
						}

						attr.Local.Type = argumentType;

						if (param.Initializer != null)
						{
							attr.IsOptional = true; // arguments with default statements should not raise lint
						}
					}
				}

				//	Resolve downwards into parent.
				if (expression.Base != null)
				{
					GmlType baseType;

					// The base callee is resolved with the enclosing scope pushed as self. A
					// create event is mapped to its object. Without a parent scope, the base is
					// unresolved.
					if (this.SelfContext.ParentContext != null)
					{
						++this.functionCallStack;
						ResourceContext cell = this.SelfContext.ParentContext;
						SolbeTec.Resources.GMEvent logCell = cell.Container as SolbeTec.Resources.GMEvent;
						if (logCell != null && logCell.eventType == EventTypeCreate &&
							this.Context.Project.Contexts.TryGetObjectFromEvent(cell, out ResourceContext cc))
						{
							this.contextStack.Push(cc);
						}
						else
						{
							this.contextStack.Push(cell);
						}
						(baseType, _) = this.AcceptVar(expression.Base.FunctionExpression);
						this.contextStack.Pop();
						--this.functionCallStack;
					}
					else
					{
						baseType = null;
					}

					ResourceContext baseContext = baseType?.Context;

					// A constructor inheriting from itself raises GM1057. A base that does not
					// resolve to a function with a context raises GM1054, and argument checks are
					// skipped.
					if (expression.FunctionName == expression.Base.Function)
					{
						this.Context.RaiseLintMessage
						(
							expression.Base.FunctionToken,
							"GM1057",
							expression.Base.Function
						);
					}
					else if (baseType?.Type != eGmlType.Function || baseContext == null)
					{
						this.Context.RaiseLintMessage
						(
							expression.Base.FunctionToken,
							"GM1054",
							expression.Base.Function
						);
					}
					else
					{
						if (baseContext.Meta.Documentation.Deprecated)
						{
							this.Context.RaiseLintMessage
							(
								expression.StartToken,
								expression.EndToken,
								"GM1017",
								expression.Base.Function
							);
						}

						GmlCompositeType[] expectedParams = new GmlCompositeType[baseContext.Meta.Parameters.Count];

						// Argument bounds follow the same rule as in the call visitor: required
						// parameters count until a vararg removes both bounds.
						int maxArgCount = baseContext.Meta.Parameters.Count, minArgCount = 0;

						for (int i = 0; i < baseContext.Meta.Parameters.Count; ++i)
						{
							ContextMetadata.NamedParameter param = baseContext.Meta.Parameters[i];
							expectedParams[i] = param.Type;

							if (minArgCount != -1)
							{
								if (param.IsVarArg)
								{
									minArgCount = -1;
									maxArgCount = -1;
								}
								else if (param.Initializer == null && !param.IsOptional)
								{
									minArgCount++;
								}
							}
						}

						if (maxArgCount != -1 && expression.Base.Arguments.Count > maxArgCount)
						{
							this.Context.RaiseLintMessage(
								expression.Base.StartToken,
								expression.Base.EndToken,
								"GM1019",
								expression.Base.Function,
								maxArgCount,
								expression.Base.Arguments.Count
							);
						}
						else if (minArgCount != -1 && expression.Base.Arguments.Count < minArgCount)
						{
							this.Context.RaiseLintMessage(
								expression.Base.StartToken,
								expression.Base.EndToken,
								"GM1020",
								expression.Base.Function,
								minArgCount,
								expression.Base.Arguments.Count
							);
						}

						// If we're in a recursive inheritance situation...
						if
						(
							baseContext.RootExpression is FunctionExpression fn &&
							this.Context.Project.Contexts.TryGetFunction(fn.FunctionName, out ResourceContext otherContext) &&
							!this.inheritanceStack.Contains(otherContext)
						)
						{
							// visit the parent constructor once so its declarations are known
							this.diveInheritanceOneShot = true;
							// Each parent context is dived into at most once along the chain,
							// because the Contains check stops cyclic inheritance. Its
							// declarations then become known before this body is visited.
							this.inheritanceStack.Push(otherContext);
							this.AcceptVarType(fn);
							this.inheritanceStack.Pop();
						}

						this.functionCallStack++;
						++this.conditionalStack;

						for (int i = 0; i < expression.Base.Arguments.Count; ++i)
						{
							GmlExpression arg = expression.Base.Arguments[i];
							GmlCompositeType expectedArg = i < expectedParams.Length ? expectedParams[i] : null;
							// Base arguments are checked as undefinable, so Undefined is accepted
							// for any parameter.
							if (expectedArg == null && maxArgCount == -1)
							{
								// functions with optional undefinable arguments = no lint
								expectedArg = eGmlType.ArgumentIdentity;
							}
							var type = this.AcceptVarType(arg);
							// The record pushed by the argument visit is removed here, so it does
							// not reach the body's visits.
							if (this.variableStack.Count > 0)
							{
								this.variableStack.Pop();
							}
							this.ValidateLegalParameterArgumentTypesMatch(expectedArg, type, arg, true);
						}

						--this.conditionalStack;
						this.functionCallStack--;
					}
				}
				this.AcceptVarType(expression.Body);
				this.Context.Meta.ValidateParameterList();
				this.Context.Meta.ValidateMacros();
				return null;
			}

			string fnName;
			if (this.Context.Type == ContextType.Function)
			{
				// The context name is derived from where the declaration sits. Inside a function
				// it is parent name + "$$" + name, so `jump = function () {}` in constructor
				// Player looks up "Player$$jump". Inside an event it is object + "_" + event short
				// name + "$$" + name. Elsewhere it is the bare name. A var or assignment name
				// takes precedence over the function's own name.
				fnName = ((this.inheritanceStack.Count > 0 ? this.inheritanceStack.Peek().Name : this.Context.Name) + "$$") + (this.currentVarDeclIdent ?? expression.FunctionName);
			}
			else if (this.Context.Type == ContextType.Event && this.Context.Project.Contexts.TryGetObjectFromEvent(this.Context, out ResourceContext parentContext))
			{
				fnName = parentContext.Name + "_" + EventNames.GetShortName((SolbeTec.Resources.GMEvent)this.Context.Container, out _, out _) + "$$" + (this.currentVarDeclIdent ?? expression.FunctionName);
			}
			else
			{
				fnName = this.currentVarDeclIdent ?? expression.FunctionName;
			}

			// A name with no registered context is an untyped function value.
			if (!this.Context.Project.Contexts.TryGetFunction(fnName, out ResourceContext fnContext))
			{
				//	Non declarative case
				return new GmlType(eGmlType.Function);
			}

			// A named function found in a script whose parent context is a different context
			// raises GM1064, naming that parent.
			if (fnContext.ParentContext != this.Context && !fnContext.Meta.IsAnonymous && this.Context.Type == ContextType.Script)
			{
				var warningExpression = expression.Identifier ?? expression.FunctionToken;

				this.Context.RaiseLintMessage(
					warningExpression,
					"GM1064",
					fnName,
					fnContext.ParentContext.Name);
			}

			if (!expression.IsAnonymous)
			{
				if (this.Context.Type == ContextType.Function || this.Context.Type == ContextType.Event)
				{
					// A named function declared in a function or event body is added as an
					// instance variable, unless that name already exists.
					if (!this.InstanceVariables.ContainsKey(expression.FunctionName))
					{
						this.InstanceVariables.Add(expression.FunctionName, new GmlVariable(expression.FunctionToken, new GmlType(eGmlType.Function, fnContext), this.Context));
					}
				}
			}

			this.Context.Meta.Intellisense.MarkScope(expression, fnContext, this.SelfContext, null);

			return new GmlType(eGmlType.Function, fnContext);
		}

		public GmlType Visit(DeleteExpression expression)
		{
			++this.conditionalStack;
			// Only variables with a struct, Any, unresolved or default type can be deleted. Call
			// results and non-variables raise GM1052.
			var (type, variable) = this.AcceptVar(expression.Expression);
			--this.conditionalStack;
			if (variable == null || variable.Identifier == "$$return_value$$")
			{
				this.Context.RaiseLintMessage(expression.Token, "GM1052");
			}
			else if (type == null || (type.Type != eGmlType.Struct && type.Type != eGmlType.Any && type.Type != eGmlType.ArgumentIdentity && type.Type != default(eGmlType)))
			{
				this.Context.RaiseLintMessage(expression.Token, "GM1052");
			}
			return null;
		}

		public GmlType Visit(TryCatchFinallyExpression expression)
		{
			this.AcceptVarType(expression.Try);
			if (expression.Catch != null)
			{
				if (expression.CatchCapture != null)
				{
					// The catch variable is a local typed as the exception struct, declared before
					// the catch body is visited.
					this.LocalVariables[expression.CatchCapture] = new GmlVariable(expression.CatchCaptureToken, GmlType.ExceptionStruct, this.LocalContext);
				}
				this.AcceptVarType(expression.Catch);
			}
			this.AcceptVarType(expression.Finally);
			return null;
		}

		public GmlType Visit(ThrowExpression expression)
		{
			++this.conditionalStack;
			this.AcceptVarType(expression.Expression);
			--this.conditionalStack;
			return null;
		}

		public GmlType Visit(BreakExpression expression)
		{
			// The loop counter is also raised in switch branches and with bodies, so break and
			// continue are accepted there too.
			if (!this.InLoopStatement)
			{
				this.Context.RaiseLintMessage(expression.Token, "GM1000");
			}
			return null;
		}

		public GmlType Visit(ContinueExpression expression)
		{
			if (!this.InLoopStatement)
			{
				this.Context.RaiseLintMessage(expression.Token, "GM1001");
			}
			return null;
		}

		public GmlType Visit(DoUntilExpression expression)
		{
			++this.loopStack;
			// The body is visited before the condition, and no narrowing applies.
			this.AcceptVarType(expression.Body);
			--this.loopStack;
			++this.conditionalStack;
			var (type, result) = this.AcceptVar(expression.Conditional);
			--this.conditionalStack;
			// An unresolved condition variable is typed Bool. A condition whose type cannot
			// convert to bool is reported, and its variable is widened to Any so the lint fires
			// once.
			if (type != GmlType.Bool)
			{
				if (type == GmlType.ArgumentIdentity)
				{
					if (result != null)
					{
						result.Type = GmlType.Bool;
					}
				}
				else if (GmlType.TryGetLintMessageForImplicitBoolCast(type, out string lintMessage, out object[] lintArguments))
				{
					this.Context.RaiseLintMessage(
						expression.Conditional.StartToken,
						expression.Conditional.EndToken,
						lintMessage,
						lintArguments
					);
					if (result != null)
					{
						result.Type = GmlType.Any;
					}
				}
			}
			return null;
		}

		public GmlType Visit(ExitExpression expression)
		{
			return null;
		}

		public GmlType Visit(ForExpression expression)
		{
			// The initializer runs before the scope exists, so only the condition can narrow. The
			// narrowing covers the body and the step statement. `for (;;)` skips the condition
			// checks.
			this.AcceptVarType(expression.Initializer);
			++this.conditionalStack;
			var pushed = this.PushNarrowingScope();
			var (type, result) = this.AcceptVar(expression.Conditional, true);
			this.PopNarrowingScope();
			--this.conditionalStack;
			if (expression.Conditional != null)
			{
				if (type != GmlType.Bool)
				{
					if (type == GmlType.ArgumentIdentity)
					{
						if (result != null)
						{
							result.Type = GmlType.Bool;
						}
					}
					else if (GmlType.TryGetLintMessageForImplicitBoolCast(type, out string lintMessage, out object[] lintArguments))
					{
						this.Context.RaiseLintMessage(
							expression.Conditional.StartToken,
							expression.Conditional.EndToken,
							lintMessage,
							lintArguments
						);
						if (result != null)
						{
							result.Type = GmlType.Any;
						}
					}
				}
			}
			++this.loopStack;
			this.CommitNarrowingScope(pushed, expression.Body, expression.Statement);
			this.AcceptVarType(expression.Body);
			this.AcceptVarType(expression.Statement);
			this.ResetNarrowingScope(pushed);
			--this.loopStack;
			return null;
		}

		public GmlType Visit(IfExpression expression)
		{
			++this.conditionalStack;
			var pushed = this.PushNarrowingScope();
			var (type, result) = this.AcceptVar(expression.Conditional, true);
			this.PopNarrowingScope();
			--this.conditionalStack;
			// A condition whose type cannot convert to bool is reported. An Unset condition
			// variable is widened to Any. Then and else are visited between commit and reset, with
			// the else side taking only the inverted entries.
			if (GmlType.TryGetLintMessageForImplicitBoolCast(type, out string lintMessage, out object[] lintArguments))
			{
				this.Context.RaiseLintMessage(
					expression.Conditional.StartToken,
					expression.Conditional.EndToken,
					lintMessage,
					lintArguments
				);
			}
			if (result != null && type == GmlType.Unset)
			{
				result.Type = GmlType.Any;
			}
			this.CommitNarrowingScope(pushed, expression.Then);
			this.AcceptVarType(expression.Then);
			this.ResetNarrowingScope(pushed);
			this.CommitNarrowingScopeInverse(pushed, expression.Else);
			this.AcceptVarType(expression.Else);
			this.ResetNarrowingScope(pushed);
			return null;
		}

		public GmlType Visit(RepeatExpression expression)
		{
			++this.conditionalStack;
			var pushed = this.PushNarrowingScope();
			var (type, result) = this.AcceptVar(expression.Conditional, true);
			this.PopNarrowingScope();
			--this.conditionalStack;
			// The repeat count must be Real. An unresolved count is typed Real, and any other type
			// except Any raises GM1041 and is widened to Any.
			if (type != GmlType.Real)
			{
				if (type == GmlType.ArgumentIdentity)
				{
					if (result != null)
					{
						result.Type = GmlType.Real;
					}
				}
				else if (type != GmlType.Any)
				{
					this.Context.RaiseLintMessage(
						expression.Conditional.StartToken,
						expression.Conditional.EndToken,
						"GM1041",
						GmlType.Real,
						type
					);
					if (result != null)
					{
						result.Type = GmlType.Any;
					}
				}
			}
			++this.loopStack;
			this.CommitNarrowingScope(pushed, expression.Body);
			this.AcceptVarType(expression.Body);
			this.ResetNarrowingScope(pushed);
			--this.loopStack;
			return null;
		}

		public GmlType Visit(ReturnExpression expression)
		{
			++this.conditionalStack;
			// A bare return counts as returning Undefined.
			GmlType type = this.AcceptVarType(expression.Body) ?? GmlType.Undefined;
			--this.conditionalStack;
			GmlCompositeType documentedType = this.Context.Meta.Documentation.ReturnType.Type;

			bool isUnion = documentedType.Count > 1;
			// The first return fixes the inferred return type, unless the documentation lists a
			// union.
			if (!isUnion && (this.Context.Meta.ReturnType == GmlType.Undefined || this.Context.Meta.ReturnType == GmlType.ArgumentIdentity))
			{
				this.Context.Meta.ReturnType = type;
			}
			else if (this.Context.Meta.ReturnType != type)
			{
				bool promotable = false;
				for (int i = 0; !promotable && i < documentedType.Count; ++i)
				{
					// A return value that can promote to any documented type is accepted.
					if (GmlType.GetPromotedIndexType(type, documentedType[i], expression.Body) != null)
					{
						promotable = true;
					}
				}

				//	unset means no returns at all (without initial value) and we can't verify that in the current setup so throw an error
				if (documentedType.AsSingleOrDefault(GmlType.Any) == GmlType.Unset)
				{
					this.Context.RaiseLintMessage
					(
						expression.StartToken,
						expression.EndToken,
						"GM1035"
					);
					this.Context.Meta.ReturnType = GmlType.Any; // prevent looping error
				}
				else if (!promotable && ((isUnion && !documentedType.IsAny(type)) || (!isUnion && type != GmlType.Any && type != GmlType.ArgumentIdentity && this.Context.Meta.ReturnType != GmlType.Any)))
				{
					this.Context.RaiseLintMessage(
						expression.StartToken,
						expression.EndToken,
						"GM1045",
						type,
						this.Context.Meta.ReturnType
					);
				}
			}
			return null;
		}

		public GmlType Visit(SwitchExpression expression)
		{
			++this.conditionalStack;
			this.AcceptVarType(expression.Conditional);
			--this.conditionalStack;
			for (int branchIndex = 0; branchIndex < expression.Branches.Count; ++branchIndex)
			{
				SwitchExpression.Branch branch = expression.Branches[branchIndex];
				for (int conditionalIndex = 0; conditionalIndex < branch.Conditionals.Count; ++conditionalIndex)
				{
					SwitchExpression.BranchConditional conditional = branch.Conditionals[conditionalIndex];
					// Case values are visited as consumed values, and the default label has none.
					// Branch bodies count as loops so break is accepted.
					if (conditional.CaseToken.Type != TokenType.Default)
					{
						++this.conditionalStack;
						this.AcceptVarType(conditional.Expression);
						--this.conditionalStack;
					}
				}
				++this.loopStack;
				this.AcceptVarType(branch.Body);
				--this.loopStack;
			}
			return null;
		}

		public GmlType Visit(VarExpression expression)
		{
			JsDoc jsDoc;
			Dictionary<string, GmlVariable> stackFrame;

			// The declaration kind picks the table. Globals go to the global context's locals and
			// raise GM1002 when initialized. Statics go to the function's statics when self is
			// global, and to self's statics otherwise. Plain var goes to locals.
			if (expression.Type == VarExpression.VarDeclType.Global)
			{
				jsDoc = this.Context.Project.Global.Meta.Documentation;
				stackFrame = this.Context.Project.Global.Meta.LocalVariables;
			}
			else if (expression.Type == VarExpression.VarDeclType.Static)
			{
				jsDoc = this.Context.Meta.Documentation;
				stackFrame =
					this.SelfContext == this.Context.Project.Global &&
					this.LocalContext != null
						? this.LocalContext.Meta.StaticVariables
						: this.StaticVariables;
			}
			else
			{
				jsDoc = this.Context.Meta.Documentation;
				stackFrame = this.LocalVariables;
			}

			// Only declarations marked ignored in JsDoc are added to the ignored list.
			if (!JsDocParser.IsVariableIgnored(expression.Token.Whitespace))
			{
				jsDoc = null;
			}

			++this.assignmentStack;
			for (int i = 0; i < expression.Declarations.Count; ++i)
			{
				DalroMex.Feather.GML.Parser.Expressions.Statements.VarExpression.Declaration declaration = expression.Declarations[i];
				if (declaration.Name != null)
				{
					if (!LanguageSpec.Spec.IsLegalVariableName(declaration.Name))
					{
						this.Context.RaiseLintMessage(
							declaration.Token,
							declaration.EndToken,
							"GM1030",
							declaration.Name
						);
					}
					GmlType type;
					if (declaration.Initializer != null)
					{
						if (declaration.Initializer is FunctionExpression)
						{
							// A function initializer takes the declared name, so `var f = function
							// () {}` finds its context as f.
							this.currentVarDeclIdent = declaration.Name;
						}
						if (expression.Type == VarExpression.VarDeclType.Global)
						{
							this.Context.RaiseLintMessage(expression.Token, "GM1002");
						}
						++this.conditionalStack;
						type = this.AcceptVarType(declaration.Initializer);
						--this.conditionalStack;
					}
					else
					{
						type = GmlType.Unset;
					}
					if (expression.Type == VarExpression.VarDeclType.Global)
					{
						this.Context.Meta.AddGlobal(declaration.Name);
					}
					// A declaration without an initializer is Unset. Every record's context is the
					// local context, whatever table holds it.
					stackFrame[declaration.Name] = new GmlVariable(declaration.Token, type, this.LocalContext);
					jsDoc?.AddIgnoredVariable(declaration.Name);
					this.currentVarDeclIdent = null;
				}
			}
			--this.assignmentStack;
			return null;
		}

		public GmlType Visit(WhileExpression expression)
		{
			++this.conditionalStack;
			var pushed = this.PushNarrowingScope();
			// Same condition handling as the for visitor, with the narrowing applied to the body
			// only.
			var (type, result) = this.AcceptVar(expression.Conditional, true);
			this.PopNarrowingScope();
			--this.conditionalStack;
			if (expression.Conditional != null)
			{
				if (type != GmlType.Bool)
				{
					if (type == GmlType.ArgumentIdentity)
					{
						if (result != null)
						{
							result.Type = GmlType.Bool;
						}
					}
					else if (GmlType.TryGetLintMessageForImplicitBoolCast(type, out string lintMessage, out object[] lintArguments))
					{
						this.Context.RaiseLintMessage(
							expression.Conditional.StartToken,
							expression.Conditional.EndToken,
							lintMessage,
							lintArguments
						);
						if (result != null)
						{
							result.Type = GmlType.Any;
						}
					}
				}
			}
			++this.loopStack;
			this.CommitNarrowingScope(pushed, expression.Body);
			this.AcceptVarType(expression.Body);
			this.ResetNarrowingScope(pushed);
			--this.loopStack;
			return null;
		}

		public GmlType Visit(WithExpression expression)
		{
			++this.conditionalStack;
			var (type, result) = this.AcceptVar(expression.Capture);
			--this.conditionalStack;
			GmlType vType = type ?? result?.Type;

			// A with target must be a struct, an instance id, an asset, Any, unresolved, or the
			// all constant. Anything else raises GM1049.
			if (!(vType.Type == eGmlType.Struct || vType.Type == eGmlType.Id || vType.Type == eGmlType.Any || vType.Type == eGmlType.Asset || vType.Type == eGmlType.ArgumentIdentity || vType == GmlType.AllConstant))
			{
				this.Context.RaiseLintMessage(expression.Capture.StartToken, expression.Capture.EndToken, "GM1049");
			}

			// The target's context becomes self for the body, and the previous self becomes other.
			// Targets without a context get a fresh anonymous object or struct, so names set
			// inside do not leak into the enclosing tables.
			if (vType?.Context != null)
			{
				this.contextStack.Push(vType.Context);
			}
			else if (vType == GmlType.Instance)
			{
				this.contextStack.Push(new ResourceContext(ContextType.Object, null, this.Context.Project, "$$anon_object$$"));
			}
			else if (vType?.Type == eGmlType.Struct)
			{
				this.contextStack.Push(new ResourceContext(ContextType.Struct, this.Context, this.Context.Container, this.Context.Project, $"anon_struct_{expression.Token.Line}_{expression.Token.Column}"));
			}
			else
			{
				this.contextStack.Push(new ResourceContext(ContextType.Object, null, this.Context.Project, "$$anon_object$$"));
			}

			this.Context.Meta.Intellisense.MarkScope(expression.Body, this.Context, this.SelfContext, this.OtherContext);

			++this.loopStack;
			// The with counter makes unknown names inside the body unresolved rather than
			// reported. The loop counter lets break and continue be used.
			++this.withStack;
			this.AcceptVarType(expression.Body);
			--this.withStack;
			--this.loopStack;

			this.contextStack.Pop();
			return null;
		}

		public GmlType Visit(TernaryExpression expression)
		{
			++this.conditionalStack;
			var pushed = this.PushNarrowingScope();
			var (type, result) = this.AcceptVar(expression.Conditional, true);
			this.PopNarrowingScope();
			--this.conditionalStack;
			if (type != GmlType.Bool)
			{
				if (type == GmlType.ArgumentIdentity)
				{
					if (result != null)
					{
						result.Type = GmlType.Bool;
					}
				}
				else if (GmlType.TryGetLintMessageForImplicitBoolCast(type, out string lintMessage, out object[] lintArguments))
				{
					this.Context.RaiseLintMessage(
						expression.Conditional.StartToken,
						expression.Conditional.EndToken,
						lintMessage,
						lintArguments
					);
					if (result != null)
					{
						result.Type = GmlType.Any;
					}
				}
			}
			this.CommitNarrowingScope(pushed, expression.Then);
			GmlType thenType = this.AcceptVarType(expression.Then);
			this.ResetNarrowingScope(pushed);
			this.CommitNarrowingScopeInverse(pushed, expression.Else);
			GmlType elseType = this.AcceptVarType(expression.Else);
			this.ResetNarrowingScope(pushed);
			// The ternary returns the then type. GM1063 is raised when the two branch types could
			// not be compared at runtime.
			if (!GmlType.IsLegallyComparableAtRuntime(TokenType.Identifier, thenType, elseType))
			{
				this.Context.RaiseLintMessage(
					expression.StartToken,
					expression.EndToken,
					"GM1063",
					thenType,
					elseType
				);
			}

			return thenType;
		}

		public GmlType Visit(EnumExpression expression)
		{
			if (expression.Name != null && this.Context.Project.Enums.TryGetValue(expression.Name, out ResourceContext context))
			{
				this.Context.Meta.Intellisense.MarkScope(expression, context, context, null);
			}
			return null;
		}

		public GmlType Visit(EmptyExpression expression)
		{
			this.Context.RaiseLintMessage(expression.Token, "GM1033");
			return GmlType.Undefined;
		}

		public GmlType Visit(BlockExpression expression)
		{
			var expressions = expression.Expressions;
			var length = expressions.Count;
			for (var i = 0; i < length; ++i)
			{
				this.AcceptVarType(expressions[i]);
			}
			return null;
		}

		public GmlType Visit(MacroExpression expression)
		{
			return null;
		}

		/// <summary>
		/// Rows are indexed by the expected type's eGmlType value and columns by the argument's.
		/// The entry is a rank read by ValidateLegalParameterArgumentTypesMatch: 0 accepts the
		/// argument, and other values choose a diagnostic. Types whose value falls outside the
		/// table are compared for equality instead.
		/// </summary>
		private static readonly int[,] ParameterArgumentMatchTable =
		{
			{ 0, 2, 2, 2, 2, 2, 2, 2 },
			{ 2, 0, 1, 0, 2, 2, 1, 1 },
			{ 2, 1, 0, 0, 2, 2, 2, 2 },
			{ 1, 2, 0, 0, 2, 1, 1, 1 },
			{ 2, 2, 2, 2, 0, 2, 2, 2 },
			{ 2, 2, 2, 2, 2, 0, 2, 2 },
			{ 0, 2, 2, 2, 2, 2, 0, 2 },
			{ 2, 2, 2, 2, 2, 2, 2, 0 }
		};

		/// <summary>
		/// Parses the raw string found in a Variable Definition property.
		/// Returns the single expression it contains, or null when there is not exactly one expression or parsing fails.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private GmlExpression ParseVariableDefinitionValue(string value)
		{
			try
			{
				// A private message collection keeps parse errors of the property value out of the
				// compiled context's lints. Any exception gives null, which the caller types as
				// Any.
				LintMessageCollection lintMessages = new LintMessageCollection(null);
				var tokens = new Tokenizer(value, this.Context.Container, lintMessages, null);
				var parser = new Parser(tokens, lintMessages);
				var expression = parser.ParseScript();
				return expression.Expressions.Count == 1 ? expression.Expressions[0] : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void MarkParameterIgnored(string ident)
		{
			// The last parameter with the name wins. A name with no parameter changes nothing.
			for (int i = this.Context.Meta.Parameters.Count - 1; i >= 0; --i)
			{
				ContextMetadata.NamedParameter param = this.Context.Meta.Parameters[i];
				if (param.Name == ident)
				{
					param.MaybeOptional = true;
					return;
				}
			}
		}

		//	@Hack Avoid public access on interface
		[DebuggerStepThrough]
		private ValueTuple<GmlType, GmlVariable> AcceptVar(GmlExpression expr, bool allowNarrowing = false)
		{
			// Visits an expression and returns its type with the record it pushed, or null when it
			// pushed nothing. For `x` that is x's stored record, so callers retype the live
			// variable. For `5` it is null. A null expression gives (null, null).
			if (expr == null)
			{
				return (null, null);
			}

			GmlCompiler.NarrowingScope scope = this.narrowingScope;

			// Children see the narrowing scope only when they are allowed to narrow. The scope is
			// restored afterwards, whatever the child did.
			if (!allowNarrowing)
			{
				this.narrowingScope = null;
			}

			int stackExpected = this.variableStack.Count;
			GmlType type = expr.Accept(this);
			// The count comparison tells whether this visit pushed anything, so a record left by
			// an earlier sibling is never taken.
			GmlVariable variable = (this.variableStack.Count > 0 && this.variableStack.Count != stackExpected) ? this.variableStack.Pop() : null;
			this.narrowingScope = scope;
			return (type, variable);
		}

		//	@Hack Avoid public access on interface
		[DebuggerStepThrough]
		private GmlType AcceptVarType(GmlExpression expr, bool allowNarrowing = false)
		{
			// Same as AcceptVar, except that the pushed record is discarded and only the type is
			// returned.
			if (expr == null)
			{
				return null;
			}

			GmlCompiler.NarrowingScope scope = this.narrowingScope;

			if (!allowNarrowing)
			{
				this.narrowingScope = null;
			}

			int stackExpected = this.variableStack.Count;
			GmlType type = expr.Accept(this);
			if (this.variableStack.Count > 0 && this.variableStack.Count != stackExpected)
			{
				this.variableStack.Pop();
			}
			this.narrowingScope = scope;
			return type;
		}

		private void ValidateArgumentResourceReference(GmlCompositeType paramType, GmlVariable arg, GmlExpression argExpr)
		{
		}

		/// <summary>
		/// Validates that an argument type is convertible to the expected parameter type. Use this method to ensure arguments conform to a specified function's expected parameter types.
		/// </summary>
		/// <param name="paramType">Expected parameter type.</param>
		/// <param name="argType">Actual argument type.</param>
		/// <param name="argExpr">The parse tree for this argument.</param>
		private void ValidateLegalParameterArgumentTypesMatch(GmlCompositeType paramType, GmlType argType, GmlExpression argExpr, bool isUndefinable)
		{
			// A missing parameter or argument type, an exact single match, a parameter that
			// accepts anything, and an argument that is Any or unresolved all pass without a lint.
			if (paramType == null || argType == null || paramType.IsOnly(argType))
			{
				return;
			}

			if (paramType.IsOnly(GmlType.ArgumentIdentity) || paramType.IsOnly(GmlType.Any))
			{
				return;
			}

			// the case where last was undefined param but we force an argument to be the expected type
			if (argType.Type == eGmlType.ArgumentIdentity || argType.Type == eGmlType.Any)
			{
				return;
			}

			string cType = null;
			int match = 0;

			// Each alternative of the parameter type gets a rank. A rank of 0 for any alternative
			// accepts the argument at once, so a union with one fitting member raises nothing.
			// Otherwise the highest rank wins: 1 raises GM1029, 2 raises GM1041, 3 raises GM1044
			// with the constant's members, and 4 raises GM1005.
			for (int i = 0; i < paramType.Types.Count; ++i)
			{
				int rank;
				GmlType type = paramType.Types[i];
				if (type == null)
				{
					continue;
				}

				else if (isUndefinable && argType == GmlType.Undefined)
				{
					// An optional parameter accepts Undefined.
					rank = 0;
				}

				else if (!isUndefinable && argExpr is IdentifierExpression ident && ident.Value == "$$implicit_argument$$")
				{
					// The implicit argument identifier ranks 4 when the parameter is not optional.
					rank = 4;
				}

				else if
				(
					((type.Type == eGmlType.Id || type.Type == eGmlType.Asset) && argType == eGmlType.Real) ||
					(type.Type == eGmlType.Constant && type.Specifier != "Color" && argType == eGmlType.Real)
				)
				{
					// A Real passed where an Id, an asset, or a constant other than Color is
					// expected ranks 1. An expected Id with a Real variable raises GM1029.
					rank = 1;
				}
				else if (type.Type == eGmlType.Constant && type != argType)
				{
					// A Real passed for a Color constant is accepted. Any other mismatch with a
					// constant ranks 3 and records the constant's specifier for the message.
					if (type.Specifier == "Color" && argType == eGmlType.Real)
					{
						rank = 0;
					}
					else
					{
						cType = type.Specifier;
						rank = 3;
					}
				}
				else if (type.Type == eGmlType.Struct && argType == eGmlType.Real && type.Context == argType.Context)
				{
					// A struct parameter accepts a Real that carries the same context, or a Real
					// whose context name equals the parameter's specifier.
					rank = 0;
				}
				else if (type.Type == eGmlType.Struct && type.Specifier == argType.Context?.Name && argType == eGmlType.Real)
				{
					rank = 0;
				}
				else if
				(
					(type.Type == eGmlType.Id || type.Type == eGmlType.Asset) &&
					argType == eGmlType.Real &&
					argExpr is NumberExpression ne &&
					ne.Value < 0
				)
				{
					rank = 0;
				}
				else if (type.Type == eGmlType.Asset && type.Specifier == null && argType.Type == eGmlType.Asset)
				{
					// An asset parameter with no specifier accepts any asset.
					rank = 0;
				}
				else if ((int)type.Type >= ParameterArgumentMatchTable.GetLength(0) || (int)argType.Type >= ParameterArgumentMatchTable.GetLength(1))
				{
					// Outside the table, the types must match in both kind and specifier, and
					// Undefined arguments are accepted.
					rank = type.Type == argType.Type && type.Specifier == argType.Specifier ? 0 : 2;

					//	@Hack: undefined is a bit of a bugger at times
					if (argType == GmlType.Undefined)
					{
						rank = 0;
					}
				}
				else
				{
					rank = GmlCompiler.ParameterArgumentMatchTable[(int)type.Type, (int)argType.Type];
				}

				// fail case
				if (rank == 0)
				{
					match = 0;
					break;
				}

				match = Math.Max(match, rank);
			}

			if (match == 1)
			{
				this.Context.RaiseLintMessage(
					argExpr.StartToken,
					argExpr.EndToken,
					"GM1029",
					argType,
					paramType
				);
			}
			else if (match == 2)
			{
				this.Context.RaiseLintMessage
				(
					argExpr.StartToken,
					argExpr.EndToken,
					"GM1041",
					paramType,
					argType
				);
			}
			else if (match == 3)
			{
				this.Context.RaiseLintMessage
				(
					argExpr.StartToken,
					argExpr.EndToken,
					"GM1044",
					LanguageSpec.Spec.GetConstantClassMembersDisplayString(cType)
				);
			}
			else if (match == 4)
			{
				this.Context.RaiseLintMessage
				(
					argExpr.StartToken,
					argExpr.EndToken,
					"GM1005"
				);
			}
		}
	}
}
