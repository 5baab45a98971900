/*
 * Links parsed code to object resources. One helper turns a pair of event expressions into a
 * GMEvent, one adds a new event to the object that owns a context, and one appends a property to
 * an object and reports it through FeatherRuntime.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.Rule.Compiler;
using SolbeTec.Resources;
using DalroMex.Feather.Rule.Rewriting;

namespace DalroMex.Feather.Utility
{
    static class ObjectUtility
    {
        public static GMEvent EventFromExpressions(Expression exprEventType, Expression exprEventNumber)
        {
            // Only identifier expressions supply names; any other kind of expression passes null
            // for that part.
            string eventType = (exprEventType as IdentifierExpression)?.Value;
            string eventNumber = (exprEventNumber as IdentifierExpression)?.Value;
            var result = EventNames.EventFromConstantStrings(eventType, eventNumber);
            if (result is null) {
                return null;
            }
            // When the number part is not a known constant name but is a numeric literal, the
            // literal's value is used, cast to int.
            if (result.eventNum == -1 && exprEventNumber is NumberExpression num) {
                result.eventNum = (int)num.Value;
            }
            return result;
        }

        public static GMEvent CreateEvent(ResourceContext selfContext, int eventtype, int enumb)
        {
            GMObject gmObject = null;
            // An object context uses its own container, and an event context uses its owning
            // object's container. Any other context, or a container that is not a GMObject,
            // returns null without creating anything.
            if (selfContext.Type == ContextType.Object) {
                gmObject = selfContext.Container as GMObject;
            } else if (selfContext.Type == ContextType.Event && selfContext.Project.Contexts.TryGetObjectFromEvent(selfContext, out var objectContext)) {
                gmObject = objectContext.Container as GMObject;
            }

            if (gmObject == null) {
                return null;
            }

            return gmObject.AddNewEvent(eventtype, enumb, null);
        }

        /// <summary>
        /// Adds a new property to the specified object.
        /// </summary>
        public static void AddNewProperty(GMObject gmObject, string name, Expression defaultValue)
        {
            if (gmObject is null) {
                throw new ArgumentNullException(nameof(gmObject));
            }
            if (name is null) {
                throw new ArgumentNullException(nameof(name));
            }
            
            GMObjectProperty prop = new GMObjectProperty()
            {
                parent = gmObject
            };
            List<GMObjectProperty> properties = gmObject.properties;
            // The property is added and the change raised before varName is set.
            properties.Add(prop);
            gmObject.Throw_Change("properties", null, true);
            prop.varName = name;

            if (defaultValue != null) {
                // The type follows the literal kind of the default, and any other expression kind
                // becomes Real. A null default leaves the new property's initial type unchanged.
                prop.varType = defaultValue switch
                {
                    NumberExpression => eObjectPropertyType.Real,
                    StringExpression => eObjectPropertyType.String,
                    BooleanExpression => eObjectPropertyType.Boolean,
                    ArrayLiteralExpression => eObjectPropertyType.List,
                    _ => eObjectPropertyType.Real
                };
               
            }
            FeatherRuntime.HACK_NotifyAddNewProperty(gmObject, name, prop.varType, null);
        }
    }
}
