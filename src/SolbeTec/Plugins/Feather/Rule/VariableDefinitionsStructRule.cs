/*
 * Lint rule for calls to instance_create_depth and instance_create_layer whose fourth argument
 * names an object and whose fifth is a struct literal. Each key in the struct must be either a
 * built-in variable visible in that object's context or one of the object's variable definitions
 * (properties). The object is found through ProjectAssetCache by the identifier's text. Every
 * unmatched key raises GM2064 with quick fixes that add the missing property and reparse the
 * context.
 */
using Feather.Logic;
using DalroMex.Feather;
using static DalroMex.Feather.ContextMetadata;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins.Feather.Utility;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.Feather.Rule
{
    [GmlVisitor]
    public sealed class VariableDefinitionsStructRule : ContextualVisitor
    {
        public VariableDefinitionsStructRule(ResourceContext context) : base(context)
        {
        }

        public override int Visit(CallExpression expression)
        {
            if (expression.Function == "instance_create_depth" || expression.Function == "instance_create_layer")
            {
                // ElementAtOrDefault yields null when there are too few arguments, and the casts
                // yield null for other expression kinds, such as a variable holding a struct;
                // either case skips the check.
                var identExpr   = expression.Arguments.ElementAtOrDefault(3) as IdentifierExpression;
                var structExpr  = expression.Arguments.ElementAtOrDefault(4) as StructLiteralExpression;
                MarkIfViolating(identExpr, structExpr);
            }

            return base.Visit(expression);
        }

        private void MarkIfViolating(IdentifierExpression identExpr, StructLiteralExpression varStructExpr)
        {
            if (identExpr == null || varStructExpr == null)
                return;

            // Names not in the cache, or naming a non-object asset such as a sprite, are not
            // checked.
            if (!ProjectAssetCache.TryGetValue(identExpr.Value, out var asset) ||
                asset is not GMObject gmObject)
                return;

            List<StructLiteralExpression.Definition> invalidDefs = null;
            for (int i = 0; i < varStructExpr.Definitions.Count; i++)
            {
                var varDef = varStructExpr.Definitions[i];
                var found = false;

                if (LanguageSpec.Spec.IsVariableVisibleIn(varDef.Key, Context.Project.Contexts[gmObject]) &&
                    LanguageSpec.Spec.TryGetVariable(varDef.Key, out _))
                    found = true;

                // The !found condition skips the property scan for keys already matched as
                // built-ins.
                for (int j = 0; !found && j < gmObject.properties.Count; j++)
                {
                    if (gmObject.properties[j].varName == varDef.Key)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    // Allocated lazily, so a struct whose keys all match allocates nothing.
                    invalidDefs ??= new List<StructLiteralExpression.Definition>(varStructExpr.Definitions.Count);
                    invalidDefs.Add(varDef);
                }
            }

            // no declarations with invalid properties!
            if (invalidDefs is null)
                return;

            for (int i = 0; i < invalidDefs.Count; i++)
            {
                var varDef = invalidDefs[i];

                Context.RaiseLintMessage(varDef.KeyToken, "GM2064", varDef.Key);
                // Example: struct {hp: 10, spd: 2} for an object defining only hp flags spd,
                // offering to add it alone or to add every flagged key at once.
                Context.RaiseQuickFix(varDef.KeyToken, $"Add missing Variable Definition '{varDef.Key}'", () =>
                {
                    ObjectUtility.AddNewProperty(gmObject, varDef.Key, varDef.Value);
                    // Reparsing makes the lint run again against the object's new properties.
                    DalroMex.Feather.FeatherRuntime.ParseContext(Context);
                }, group: "10_Ungrouped");

                if (invalidDefs.Count > 0)
                {
                    Context.RaiseQuickFix(varDef.KeyToken, $"Add all missing Variable Definitions to '{gmObject.name}'", () =>
                    {
                        for (int j = 0; j < invalidDefs.Count; j++)
                        {
                            var idDef = invalidDefs[j];
                            ObjectUtility.AddNewProperty(gmObject, idDef.Key, idDef.Value);
                        }
                        DalroMex.Feather.FeatherRuntime.ParseContext(Context);
                    }, group: "10_Ungrouped");
                }
            }
        }
    }
}
