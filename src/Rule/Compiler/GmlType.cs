using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.Rule.Compiler
{
    /// <summary>
    /// The type checker's type: a kind, an optional specifier ("Instance", "DsList", "Color", a
    /// struct or function name, an asset's resource type), an optional element type for
    /// collections, and the context that gives its members. A type never changes once built, so
    /// the static values can be shared. Equality looks at kind, specifier (ignoring case) and
    /// element type, never at the context.
    /// </summary>
    public sealed class GmlType
    {
        public eGmlType Type { get; }
        public ResourceContext Context { get; }
        public GmlType ElementType { get; }
        public string Specifier { get; }

        public static readonly GmlType Undefined = new GmlType(eGmlType.Undefined);
        public static readonly GmlType String = new GmlType(eGmlType.String);
        public static readonly GmlType Real = new GmlType(eGmlType.Real);
        public static readonly GmlType Bool = new GmlType(eGmlType.Bool);
        public static readonly GmlType Array = new GmlType(eGmlType.Array);
        public static readonly GmlType Pointer = new GmlType(eGmlType.Pointer);
        public static readonly GmlType Function = new GmlType(eGmlType.Function);
        public static readonly GmlType Struct = new GmlType(eGmlType.Struct);
        public static readonly GmlType Constant = new GmlType(eGmlType.Constant);
        public static readonly GmlType ArgumentIdentity = new GmlType(eGmlType.ArgumentIdentity);
        public static readonly GmlType Any = new GmlType(eGmlType.Any);
        public static readonly GmlType Unset = new GmlType(eGmlType.Unset);

        public static readonly GmlType Instance = new GmlType(eGmlType.Id, "Instance");
        public static readonly GmlType DsList = new GmlType(eGmlType.Id, "DsList");
        public static readonly GmlType DsMap = new GmlType(eGmlType.Id, "DsMap");
        public static readonly GmlType DsGrid = new GmlType(eGmlType.Id, "DsGrid");

        public static readonly GmlType ScriptAsset = new GmlType(eGmlType.Asset, "GMScript");
        public static readonly GmlType ObjectAsset = new GmlType(eGmlType.Asset, "GMObject");
        public static readonly GmlType ProjectAsset = new GmlType(eGmlType.Asset, "GMProject");

        public static readonly GmlType ColorConstant = new GmlType(eGmlType.Constant, "Color");
        public static readonly GmlType AllConstant = new GmlType(eGmlType.Constant, "All");

        // A polymorphic return: an array whose elements take the type of the argument. It is the
        // same value FromString builds from "Array<ArgumentIdentity>".
        public static readonly GmlType ArrayArgIdentity = new GmlType(eGmlType.Array, ArgumentIdentity, null);

        // The value a catch clause captures.
        public static readonly GmlType ExceptionStruct = new GmlType(eGmlType.Struct, "Exception");

        public GmlType(eGmlType type)
        {
            Type = type;
        }

        public GmlType(eGmlType type, string specifier)
        {
            Type = type;
            Specifier = specifier;
        }

        public GmlType(eGmlType type, ResourceContext context)
        {
            // The context is not turned into a specifier, so two anonymous structs stay equal.
            Type = type;
            Context = context;
        }

        public GmlType(eGmlType type, string specifier, ResourceContext context)
        {
            Type = type;
            Specifier = specifier;
            Context = context;
        }

        public GmlType(eGmlType type, GmlType elementType, ResourceContext context)
        {
            Type = type;
            ElementType = elementType;
            Context = context;
        }

        public GmlType(GmlType collectionType, GmlType elementType)
        {
            if (collectionType == null)
                throw new ArgumentNullException(nameof(collectionType));

            // The collection's kind, specifier and context are kept and only the element changes,
            // so a DsList stays a DsList.
            Type = collectionType.Type;
            Specifier = collectionType.Specifier;
            Context = collectionType.Context;
            ElementType = elementType;
        }

        public GmlType(GmlType other)
        {
            if (other == null)
                throw new ArgumentNullException(nameof(other));

            Type = other.Type;
            Specifier = other.Specifier;
            Context = other.Context;
            ElementType = other.ElementType;
        }

        public static implicit operator GmlType(eGmlType type) => new GmlType(type);

        public static bool operator ==(GmlType left, GmlType right)
        {
            if (ReferenceEquals(left, right))
                return true;
            if (left is null || right is null)
                return false;
            return left.Equals(right);
        }

        public static bool operator !=(GmlType left, GmlType right)
        {
            return !(left == right);
        }

        // Against a bare kind only the kind is compared, so `type == eGmlType.Function` holds for a
        // function with a context or a name as well.
        public static bool operator ==(GmlType left, eGmlType right)
        {
            return left is not null && left.Type == right;
        }

        public static bool operator !=(GmlType left, eGmlType right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj is not GmlType other)
                return false;

            return Type == other.Type
                && string.Equals(Specifier, other.Specifier, StringComparison.OrdinalIgnoreCase)
                && ElementType == other.ElementType;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(
                Type,
                Specifier == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Specifier),
                ElementType?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            // The text is what FromString reads back: "Real", "Id.Instance", "Array<Real>",
            // "Id.DsList<String>", "Asset.GMSprite". The unresolved identity shows as Any.
            string name = Type == eGmlType.ArgumentIdentity ? "Any" : Type.ToString();

            if (Specifier != null)
                name += "." + Specifier;

            if (ElementType != null)
                name += "<" + ElementType + ">";

            return name;
        }

        #region Type rules

        public static bool IsCollectionType(GmlType type)
        {
            // The unresolved identity counts as a collection, because an unknown variable can be
            // indexed and is then typed from the accessor used.
            if (type == null)
                return false;

            switch (type.Type)
            {
                case eGmlType.Array:
                case eGmlType.ArgumentIdentity:
                    return true;
                case eGmlType.Id:
                    return IsDsCollectionSpecifier(type.Specifier);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tells whether a value typed <paramref name="from"/> may be retyped to
        /// <paramref name="to"/> without a mismatch: a type with no value yet (Undefined, Unset or
        /// unresolved) takes any type, a plain kind takes a more specific type of the same kind
        /// (Struct to Struct.Foo, Array to Array&lt;Real&gt;), and a type takes itself. A concrete
        /// type never promotes to Any, and no other type promotes to Unset or the unresolved identity.
        /// </summary>
        public static bool IsPromotable(GmlType from, GmlType to)
        {
            if (from == null || to == null)
                return false;

            if (to.Type == eGmlType.Unset || to.Type == eGmlType.ArgumentIdentity)
                return from == to;

            if (from == to)
                return true;

            if (from.Type == eGmlType.Undefined || from.Type == eGmlType.Unset || from.Type == eGmlType.ArgumentIdentity)
                return true;

            if (from.Type != to.Type)
                return false;

            if (from.Specifier != null && !string.Equals(from.Specifier, to.Specifier, StringComparison.OrdinalIgnoreCase))
                return false;

            if (from.ElementType == null || from.ElementType.Type == eGmlType.Undefined || from.ElementType.Type == eGmlType.ArgumentIdentity)
                return true;

            return to.ElementType != null && IsPromotable(from.ElementType, to.ElementType);
        }

        /// <summary>
        /// A number literal stands for an index: an instance or data structure id, an asset index
        /// or a constant's value. When <paramref name="expression"/> is such a literal of type
        /// Real and <paramref name="target"/> is an Id, an Asset or a Constant, the target type is
        /// returned; otherwise null.
        /// </summary>
        public static GmlType GetPromotedIndexType(GmlType type, GmlType target, Expression expression)
        {
            if (type == null || target == null || type.Type != eGmlType.Real)
                return null;

            if (target.Type != eGmlType.Id && target.Type != eGmlType.Asset && target.Type != eGmlType.Constant)
                return null;

            return IsNumberLiteral(expression) ? target : null;
        }

        /// <summary>
        /// The result of a binary operator. Comparisons and logical operators give Bool. `+` gives
        /// String when a side is a String and Real when a side is a number; the other arithmetic
        /// and bitwise operators give Real, except that a bitwise operator on two constants of one
        /// class keeps that class. `??` gives the left type, or the right one when the left has no
        /// value. Unresolved sides take the other side's result, and two unresolved sides stay
        /// unresolved.
        /// </summary>
        public static GmlType GetTypeForBinaryOperation(TokenType op, GmlType left, GmlType right)
        {
            switch (GetBaseOperator(op))
            {
                case TokenType.EqualTo:
                case TokenType.NotEqualTo:
                case TokenType.GreaterThan:
                case TokenType.GreaterThanOrEqual:
                case TokenType.LesserThan:
                case TokenType.LesserThanOrEqual:
                case TokenType.ConditionalAnd:
                case TokenType.ConditionalOr:
                case TokenType.ConditionalXor:
                    return Bool;

                case TokenType.NullishCoalesce:
                    if (left == null || HasNoValue(left) || left.Type == eGmlType.ArgumentIdentity)
                        return right ?? ArgumentIdentity;
                    if (left.Type == eGmlType.Any)
                        return Any;
                    if (right == null || HasNoValue(right) || right.Type == eGmlType.ArgumentIdentity || right == left)
                        return left;
                    return Any;

                case TokenType.Add:
                    {
                        bool leftUnknown = IsUnknown(left);
                        bool rightUnknown = IsUnknown(right);

                        if (left?.Type == eGmlType.String || right?.Type == eGmlType.String)
                        {
                            // A string only adds to a string.
                            bool fits = (left?.Type == eGmlType.String || leftUnknown) && (right?.Type == eGmlType.String || rightUnknown);
                            return fits ? String : Any;
                        }

                        if (IsArithmeticOperand(left) || IsArithmeticOperand(right))
                        {
                            bool fits = (IsArithmeticOperand(left) || leftUnknown) && (IsArithmeticOperand(right) || rightUnknown);
                            return fits ? Real : Any;
                        }

                        if (left?.Type == eGmlType.Any || right?.Type == eGmlType.Any)
                            return Any;

                        // Both sides unresolved or without a value.
                        return leftUnknown && rightUnknown ? ArgumentIdentity : Any;
                    }

                case TokenType.BitAnd:
                case TokenType.BitOr:
                case TokenType.BitXor:
                    // Flags of one constant class combine into that class, e.g. two alignment
                    // constants or-ed together.
                    if (left != null && left.Type == eGmlType.Constant && left == right)
                        return left;
                    return Real;

                case TokenType.Subtract:
                case TokenType.Multiply:
                case TokenType.Divide:
                case TokenType.Modulo:
                case TokenType.BitLeftShift:
                case TokenType.BitRightShift:
                    // Only numbers work here, so a successful operation always gives a number.
                    return Real;

                default:
                    return Any;
            }
        }

        /// <summary>
        /// Tells whether two values may be compared by the operator without a runtime error.
        /// Equality (and any non-relational operator, such as Identifier for "held in one
        /// place") accepts one kind on both sides, numbers with numbers (Real, Bool, constants,
        /// ids and assets), instances with structs, and functions with script assets; a side with
        /// no known type is always accepted. The relational operators accept two strings or two
        /// numbers.
        /// </summary>
        public static bool IsLegallyComparableAtRuntime(TokenType op, GmlType left, GmlType right)
        {
            bool leftUnknown = IsUnknown(left);
            bool rightUnknown = IsUnknown(right);

            if (IsRelationalOperator(op))
            {
                if (!leftUnknown && !IsOrderable(left))
                    return false;
                if (!rightUnknown && !IsOrderable(right))
                    return false;
                if (leftUnknown || rightUnknown)
                    return true;
                return (left.Type == eGmlType.String) == (right.Type == eGmlType.String);
            }

            if (leftUnknown || rightUnknown)
                return true;

            if (left.Type == right.Type)
                return true;

            if (IsNumberLike(left) && IsNumberLike(right))
                return true;

            if (IsInstanceLike(left) && IsInstanceLike(right))
                return true;

            if (IsCallable(left) && IsCallable(right))
                return true;

            return false;
        }

        /// <summary>
        /// Finds the lint an operator raises for its operand types, covering both the plain and the
        /// compound assignment forms. An operand that fails at runtime (a string or a reference in
        /// arithmetic, a string added to a non-string, an illegal comparison) gives GM1041 with the
        /// expected type and the operand's type; an id or asset used as a number, which works only
        /// through an implicit conversion, gives GM1029 with the operand's type and Real. Operands
        /// with no known type are never reported, and `??` and the logical operators raise
        /// nothing here.
        /// </summary>
        public static bool TryGetLintMessageForBinaryOperation(TokenType op, GmlType left, GmlType right, out string lintMessage, out object[] lintArguments)
        {
            TokenType baseOp = GetBaseOperator(op);
            switch (baseOp)
            {
                case TokenType.Add:
                    if (left?.Type == eGmlType.String || right?.Type == eGmlType.String)
                    {
                        if (left?.Type == eGmlType.String && right?.Type != eGmlType.String && !IsUnknown(right))
                            return Lint("GM1041", out lintMessage, out lintArguments, String, right);
                        if (right?.Type == eGmlType.String && left?.Type != eGmlType.String && !IsUnknown(left))
                            return Lint("GM1041", out lintMessage, out lintArguments, String, left);
                        break;
                    }
                    return TryGetArithmeticLint(left, right, out lintMessage, out lintArguments);

                case TokenType.Subtract:
                case TokenType.Multiply:
                case TokenType.Divide:
                case TokenType.Modulo:
                case TokenType.BitLeftShift:
                case TokenType.BitRightShift:
                case TokenType.BitAnd:
                case TokenType.BitOr:
                case TokenType.BitXor:
                    return TryGetArithmeticLint(left, right, out lintMessage, out lintArguments);

                case TokenType.EqualTo:
                case TokenType.NotEqualTo:
                    if (!IsLegallyComparableAtRuntime(baseOp, left, right))
                        return Lint("GM1041", out lintMessage, out lintArguments, left, right);
                    break;

                case TokenType.GreaterThan:
                case TokenType.GreaterThanOrEqual:
                case TokenType.LesserThan:
                case TokenType.LesserThanOrEqual:
                    if (!IsUnknown(left) && !IsOrderable(left))
                        return Lint("GM1041", out lintMessage, out lintArguments, Real, left);
                    if (!IsUnknown(right) && !IsOrderable(right))
                        return Lint("GM1041", out lintMessage, out lintArguments, Real, right);
                    if (!IsLegallyComparableAtRuntime(baseOp, left, right))
                        return Lint("GM1041", out lintMessage, out lintArguments, left, right);
                    if (left != null && IsHandle(left))
                        return Lint("GM1029", out lintMessage, out lintArguments, left, Real);
                    if (right != null && IsHandle(right))
                        return Lint("GM1029", out lintMessage, out lintArguments, right, Real);
                    break;
            }

            lintMessage = null;
            lintArguments = null;
            return false;
        }

        /// <summary>
        /// Finds the lint for a value used where a Bool is needed (a condition or an operand of
        /// &amp;&amp;, || and ^^). Bool and Real convert silently, as do Any and the unresolved
        /// identity. Ids, assets, constants, pointers, functions and structs convert implicitly
        /// (GM1009); strings and arrays cannot convert (GM1010); Undefined and Unset hold no value
        /// (GM1011). Each message takes the type as its one argument.
        /// </summary>
        public static bool TryGetLintMessageForImplicitBoolCast(GmlType type, out string lintMessage, out object[] lintArguments)
        {
            if (type != null)
            {
                switch (type.Type)
                {
                    case eGmlType.Id:
                    case eGmlType.Asset:
                    case eGmlType.Constant:
                    case eGmlType.Pointer:
                    case eGmlType.Function:
                    case eGmlType.Struct:
                        return Lint("GM1009", out lintMessage, out lintArguments, type);
                    case eGmlType.String:
                    case eGmlType.Array:
                        return Lint("GM1010", out lintMessage, out lintArguments, type);
                    case eGmlType.Undefined:
                    case eGmlType.Unset:
                        return Lint("GM1011", out lintMessage, out lintArguments, type);
                }
            }

            lintMessage = null;
            lintArguments = null;
            return false;
        }

        private static bool TryGetArithmeticLint(GmlType left, GmlType right, out string lintMessage, out object[] lintArguments)
        {
            // Errors are reported before implicit conversions, and the left side before the right.
            if (!IsUnknown(left) && !IsArithmeticOperand(left))
                return Lint("GM1041", out lintMessage, out lintArguments, Real, left);
            if (!IsUnknown(right) && !IsArithmeticOperand(right))
                return Lint("GM1041", out lintMessage, out lintArguments, Real, right);
            if (left != null && IsHandle(left))
                return Lint("GM1029", out lintMessage, out lintArguments, left, Real);
            if (right != null && IsHandle(right))
                return Lint("GM1029", out lintMessage, out lintArguments, right, Real);

            lintMessage = null;
            lintArguments = null;
            return false;
        }

        private static bool Lint(string code, out string lintMessage, out object[] lintArguments, params object[] arguments)
        {
            lintMessage = code;
            lintArguments = arguments;
            return true;
        }

        private static TokenType GetBaseOperator(TokenType op)
        {
            return op switch
            {
                TokenType.AddAssign => TokenType.Add,
                TokenType.SubAssign => TokenType.Subtract,
                TokenType.MulAssign => TokenType.Multiply,
                TokenType.DivAssign => TokenType.Divide,
                TokenType.ModAssign => TokenType.Modulo,
                TokenType.BitLeftShiftAssign => TokenType.BitLeftShift,
                TokenType.BitRightShiftAssign => TokenType.BitRightShift,
                TokenType.BitOrAssign => TokenType.BitOr,
                TokenType.BitAndAssign => TokenType.BitAnd,
                TokenType.BitXorAssign => TokenType.BitXor,
                TokenType.NullishCoalesceAssign => TokenType.NullishCoalesce,
                _ => op
            };
        }

        private static bool IsRelationalOperator(TokenType op)
        {
            return op is TokenType.GreaterThan or TokenType.GreaterThanOrEqual or TokenType.LesserThan or TokenType.LesserThanOrEqual;
        }

        // No type is known: missing, unresolved, Any, or no value yet.
        private static bool IsUnknown(GmlType type)
        {
            return type == null || type.Type == eGmlType.ArgumentIdentity || type.Type == eGmlType.Any || HasNoValue(type);
        }

        private static bool HasNoValue(GmlType type)
        {
            return type.Type == eGmlType.Undefined || type.Type == eGmlType.Unset;
        }

        // Ids and assets are references held as numbers: they do arithmetic only by conversion.
        private static bool IsHandle(GmlType type)
        {
            return type.Type == eGmlType.Id || type.Type == eGmlType.Asset;
        }

        private static bool IsNumberLike(GmlType type)
        {
            return type.Type == eGmlType.Real || type.Type == eGmlType.Bool || type.Type == eGmlType.Constant || IsHandle(type);
        }

        private static bool IsArithmeticOperand(GmlType type)
        {
            return type != null && IsNumberLike(type);
        }

        private static bool IsOrderable(GmlType type)
        {
            return type.Type == eGmlType.String || IsNumberLike(type);
        }

        private static bool IsInstanceLike(GmlType type)
        {
            return type.Type == eGmlType.Struct || (type.Type == eGmlType.Id && !IsDsCollectionSpecifier(type.Specifier));
        }

        private static bool IsCallable(GmlType type)
        {
            return type.Type == eGmlType.Function || type == ScriptAsset;
        }

        private static bool IsDsCollectionSpecifier(string specifier)
        {
            return specifier == "DsList" || specifier == "DsMap" || specifier == "DsGrid";
        }

        private static bool IsNumberLiteral(Expression expression)
        {
            // A negated literal counts too, so `-1` is an index like `0`.
            if (expression is PrefixOperatorExpression prefix && prefix.Operation == TokenType.Subtract)
                expression = prefix.Right;
            return expression is NumberExpression;
        }

        #endregion

        #region Parsing

        // Kind names of doc comments and the spec file, read without regard to case. "Any*" is
        // what the doc parser reports for a tag written without a {type}: no type was given, so
        // the type is left to inference.
        private static readonly Dictionary<string, eGmlType> KindNames = new Dictionary<string, eGmlType>(StringComparer.OrdinalIgnoreCase)
        {
            ["Undefined"] = eGmlType.Undefined,
            ["String"] = eGmlType.String,
            ["Real"] = eGmlType.Real,
            ["Number"] = eGmlType.Real,
            ["Bool"] = eGmlType.Bool,
            ["Boolean"] = eGmlType.Bool,
            ["Array"] = eGmlType.Array,
            ["Pointer"] = eGmlType.Pointer,
            ["Ptr"] = eGmlType.Pointer,
            ["Function"] = eGmlType.Function,
            ["Method"] = eGmlType.Function,
            ["Struct"] = eGmlType.Struct,
            ["Id"] = eGmlType.Id,
            ["Asset"] = eGmlType.Asset,
            ["Constant"] = eGmlType.Constant,
            ["ArgumentIdentity"] = eGmlType.ArgumentIdentity,
            ["Any*"] = eGmlType.ArgumentIdentity,
            ["Any"] = eGmlType.Any,
            ["Mixed"] = eGmlType.Any,
            ["*"] = eGmlType.Any,
        };

        // Specifiers that the checker compares by their exact spelling, restored from any case
        // (doc headers are written in lower case).
        private static readonly string[] CanonicalSpecifiers =
        {
            "Instance", "DsList", "DsMap", "DsGrid", "ParticleSystem", "Color", "All", "Exception",
            "GMObject", "GMScript", "GMProject", "GMSprite", "GMSound", "GMTileSet", "GMPath", "GMShader",
            "GMFont", "GMAnimCurve", "GMSequence", "GMParticleSystem", "GMRoom", "GMTimeline",
            "GMExtension", "GMAudioGroup", "GMNotes",
        };

        /// <summary>
        /// Reads one type name of a doc comment or the spec file (unions are split by
        /// GmlCompositeType). The grammar, without regard to case:
        ///   type    := kind [ "." specifier ] [ "&lt;" type "&gt;" | "[" type "]" ]
        ///   kind    := Undefined | String | Real | Number | Bool | Boolean | Array | Pointer | Ptr
        ///            | Function | Method | Struct | Id | Asset | Constant | Any | Mixed | "*"
        ///            | ArgumentIdentity | "Any*"
        /// A specifier is allowed on Id, Asset, Constant ("Colour" reads as Color), Struct,
        /// Function, and Array (where it names the element type, read when an element is taken).
        /// An element type is allowed on Array and on Id.DsList, Id.DsMap and Id.DsGrid. With a
        /// project, "Struct.Name" gets the context of the constructor or enum so named and
        /// "Function.Name" the context of the function so named. A null name gives Any; anything
        /// else that does not fit gives Unset, which doc parsing reports as a malformed type.
        /// </summary>
        public static GmlType FromString(string typeName, FeatherProject project = null)
        {
            if (typeName == null)
                return Any;

            string text = typeName.Trim();
            if (text.Length == 0)
                return Unset;

            GmlType elementType = null;
            char last = text[text.Length - 1];
            if (last == '>' || last == ']')
            {
                int open = text.IndexOf(last == '>' ? '<' : '[');
                if (open <= 0)
                    return Unset;

                elementType = FromString(text.Substring(open + 1, text.Length - open - 2), project);
                if (elementType.Type == eGmlType.Unset)
                    return Unset;

                text = text.Substring(0, open).TrimEnd();
            }

            string kindName = text;
            string specifier = null;
            int dot = text.IndexOf('.');
            if (dot >= 0)
            {
                kindName = text.Substring(0, dot).TrimEnd();
                specifier = text.Substring(dot + 1).Trim();
                if (specifier.Length == 0)
                    return Unset;
            }

            if (!KindNames.TryGetValue(kindName, out eGmlType kind))
                return Unset;

            if (specifier != null)
            {
                switch (kind)
                {
                    case eGmlType.Id:
                    case eGmlType.Asset:
                    case eGmlType.Constant:
                    case eGmlType.Struct:
                    case eGmlType.Function:
                        break;
                    case eGmlType.Array:
                        // The element is named either way, not both.
                        if (elementType != null)
                            return Unset;
                        return new GmlType(eGmlType.Array, specifier);
                    default:
                        return Unset;
                }

                specifier = GetCanonicalSpecifier(kind, specifier);
            }

            if (elementType != null)
            {
                if (kind == eGmlType.Array)
                    return new GmlType(eGmlType.Array, elementType, null);
                if (kind == eGmlType.Id && IsDsCollectionSpecifier(specifier))
                    return new GmlType(new GmlType(kind, specifier), elementType);
                return Unset;
            }

            if (specifier == null)
                return new GmlType(kind);

            if (project != null)
            {
                if (kind == eGmlType.Struct && TryFindStructContext(project, specifier, out ResourceContext structContext))
                    return new GmlType(eGmlType.Struct, structContext.Name, structContext);

                // A project function is typed by its context alone, as the checker types a
                // function name it meets in code.
                if (kind == eGmlType.Function && TryFindFunctionContext(project, specifier, out ResourceContext functionContext))
                    return new GmlType(eGmlType.Function, functionContext);
            }

            return new GmlType(kind, specifier);
        }

        private static string GetCanonicalSpecifier(eGmlType kind, string specifier)
        {
            if (kind == eGmlType.Constant && string.Equals(specifier, "Colour", StringComparison.OrdinalIgnoreCase))
                return "Color";

            foreach (string canonical in CanonicalSpecifiers)
            {
                if (string.Equals(specifier, canonical, StringComparison.OrdinalIgnoreCase))
                    return canonical;
            }

            return specifier;
        }

        private static bool TryFindStructContext(FeatherProject project, string name, out ResourceContext context)
        {
            // A constructor first, then an enum; an exact name wins over one that differs in case.
            if (project.Contexts.TryGetNamedFunction(name, out context) && context.Type == ContextType.Function)
                return true;

            if (project.Enums.TryGetValue(name, out context) && context != null)
                return true;

            foreach (ResourceContext candidate in project.Contexts)
            {
                if ((candidate.Type == ContextType.Function && !candidate.Meta.IsAnonymous || candidate.Type == ContextType.Enum)
                    && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    context = candidate;
                    return true;
                }
            }

            context = null;
            return false;
        }

        private static bool TryFindFunctionContext(FeatherProject project, string name, out ResourceContext context)
        {
            if (project.Contexts.TryGetNamedFunction(name, out context))
                return true;

            foreach (ResourceContext candidate in project.Contexts)
            {
                if (candidate.Type == ContextType.Function && !candidate.Meta.IsAnonymous
                    && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    context = candidate;
                    return true;
                }
            }

            context = null;
            return false;
        }

        #endregion
    }
}
