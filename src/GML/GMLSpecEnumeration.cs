/*
 * Describes one enumeration read from an XML spec, with its attributes and Member elements.
 * ToGmlType turns it into a struct type whose members are Real variables in a new Enum context
 * named after it, and ToCodeCompItem turns it into an Enum completion entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GML
{
    public sealed class GMLSpecEnumeration : IGMLHideableItem
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlElement("Member")]
        public List<GMLSpecEnumerationMember> Members { get; set; }

        [XmlAttribute]
        public GmlLocale Locale { get; set; }

        [XmlAttribute]
        public bool Deprecated { get; set; }

        [XmlAttribute]
        public string FeatureFlag { get; set; }

        private GmlType type;
        /// <summary>
        /// Built on the first call and cached in the type field, so later calls return that same
        /// object whatever context they pass; only the first context's container and project are
        /// used.
        /// </summary>
        public GmlType ToGmlType(ResourceContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (type == null) {
                var ctx = new ResourceContext(ContextType.Enum, context.Container, context.Project, Name);
                var mtype = new GmlType(eGmlType.Real, ctx);
                foreach (var member in Members) {
                    // Assigning by name means a repeated member name keeps only its last entry.
                    ctx.Meta.InstanceVariables[member.Name] = new GmlVariable(member.Name, mtype, ctx);
                }
                type = new GmlType(eGmlType.Struct, ctx);
            }
            return type;
        }

        public static GUI.Intellisense.FeatherCompletionItem ToCodeCompItem(GMLSpecEnumeration value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // The doc text is built only when the lambda runs, reading Name and Description at
            // that time; for an enum named Color it opens with a feather code block holding
            // Enum.Color.
            return new GUI.Intellisense.FeatherCompletionItem(
                GUI.Intellisense.FeatherCompletionItemKind.Enum,
                new GmlType(eGmlType.Struct, value.Name),
                value.Name,
                () =>
                    String.Concat(
                        "```feather\nEnum.", value.Name,"\n```\n",
                        value.Description
                    )
                );
        }
    }
}
