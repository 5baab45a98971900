/*
 * Describes an extension function's signature for analysis: its parameter types, return type,
 * whether it takes variable arguments and whether it is pure. When JSDoc parsing is requested and
 * the function carries documentation, these values come from the parsed JSDoc; otherwise they come
 * from the raw argument count and the numeric type codes.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;

namespace DalroMex.Feather;

public sealed class GMExtensionFunctionContext
{
    public GMExtensionFunction Function { get; private set; }
    public JsDoc Documentation { get; private set; }
    public GmlType ReturnType { get; private set; }
    public IReadOnlyList<GmlCompositeType> Parameters { get; private set; }
    public bool IsVarArg { get; private set; }
    public bool IsPure { get; private set; }

    public GMExtensionFunctionContext(GMExtensionFunction function, FeatherProject project, bool parseJsDoc)
    {
        if (function == null)
            throw new ArgumentNullException(nameof(function));
        if (project == null)
            throw new ArgumentNullException(nameof(project));
        Function = function;
        if (parseJsDoc && !string.IsNullOrWhiteSpace(function.documentation))
        {
            var documentation = function.documentation;
            // Documentation without comment markers is turned into triple-slash lines so the JSDoc
            // parser can read it, e.g. "a\nb" becomes "/// a\n/// b".
            if (!documentation.Contains("/*") && !documentation.Contains("//"))
                documentation = "/// " + documentation.Replace("\n", "\n/// ");
            Documentation = JsDocParser.Parse(documentation, project);
        }

        if (Documentation != null)
        {
            IsVarArg = false;
            var parameters = new List<GmlCompositeType>();
            foreach (var docParameter in Documentation.Parameters)
                parameters.Add(docParameter.Type);
            Parameters = parameters;
            ReturnType = Documentation.ReturnType.Type.AsSingleOrDefault(eGmlType.ArgumentIdentity);
            IsPure = Documentation.Pure;
        }
        else
        {
            // An argument count of -1 marks a variadic function; type code 1 maps to Real and any
            // other code maps to String.
            IsVarArg = function.argCount == -1;
            var parameters = new List<GmlCompositeType>(function.args.Count);
            foreach (var parameter in function.args)
                parameters.Add(parameter == 1 ? eGmlType.Real : eGmlType.String);
            Parameters = parameters;
            ReturnType = function.returnType == 1 ? eGmlType.Real : eGmlType.String;
            IsPure = false;
        }
    }
}
