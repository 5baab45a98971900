/*
 * Works out an extension function's parameter types, return type, and variadic and pure flags for
 * analysis. When parsing is requested and documentation text exists, these come from the text
 * parsed as JsDoc. Otherwise they come from the function's raw argument and return codes.
 */
using System.Collections.Generic;
using SolbeTec.Resources;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather;

public sealed class GMExtensionFunctionContext
{
	public GMExtensionFunction Function
	{
		get;
		private set;
	}

	public JsDoc Documentation
	{
		get;
		private set;
	}

	public GmlType ReturnType
	{
		get;
		private set;
	}

	public IReadOnlyList<GmlCompositeType> Parameters
	{
		get;
		private set;
	}

	public bool IsVarArg
	{
		get;
		private set;
	}

	public bool IsPure
	{
		get;
		private set;
	}

	public GMExtensionFunctionContext ( GMExtensionFunction function, FeatherProject project, bool parseJsDoc )
	{
		if ( function == null )
		{
			throw new System.ArgumentNullException( nameof( function ) );
		}

		if ( project == null )
		{
			throw new System.ArgumentNullException( nameof( project ) );
		}

		Function = function;

		if ( parseJsDoc && !string.IsNullOrWhiteSpace( function.documentation ) )
		{
			var jsdocText = function.documentation;
			// Text without comment markers gets "/// " before every line so the JsDoc parser sees
			// doc comments; for example "@pure\n@returns {Real}" becomes "/// @pure\n/// @returns
			// {Real}".
			if ( !jsdocText.Contains( "/*" ) && !jsdocText.Contains( "//" ) )
			{
				jsdocText = "/// " + jsdocText.Replace( "\n", "\n/// " );
			}

			Documentation = JsDocParser.Parse( jsdocText, project );
		}

		if ( Documentation == null )
		{
			// An argCount of -1 marks the function variadic, and each code of 1 maps to Real while
			// any other code maps to Any.
			IsVarArg = function.argCount == -1;

			var parameters = new List<GmlCompositeType>( function.args.Count );
			foreach ( var it in function.args )
			{
				parameters.Add( ( it == 1 ? eGmlType.Real : eGmlType.Any ) );
			}

			Parameters = parameters;

			ReturnType = function.returnType == 1 ? eGmlType.Real : eGmlType.Any;
			IsPure = false;
		}
		else
		{
			// Functions with parsed documentation are never variadic here, and a return type that
			// is not a single type falls back to ArgumentIdentity.
			IsVarArg = false;
			var parameters = new List<GmlCompositeType>();
			foreach ( var docType in Documentation.Parameters )
			{
				parameters.Add( docType.Type );
			}

			Parameters = parameters;

			ReturnType = Documentation.ReturnType.Type.AsSingleOrDefault( eGmlType.ArgumentIdentity );
			IsPure = Documentation.Pure;
		}
	}
}
