/*
 * Holds one enumeration member read from XML, with its name, integer value and deprecation flag as
 * attributes and its description as the element's text, and turns it into an EnumMember completion
 * entry.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GML
{
    public sealed class GMLSpecEnumerationMember
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public int Value { get; set; }

        [XmlAttribute]
        public bool Deprecated { get; set; }

        [XmlText]
        public string Description { get; set; }

        public static GUI.Intellisense.FeatherCompletionItem ToCodeCompItem(GMLSpecEnumerationMember value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // The entry's type and doc header are always Real; the member's Value is not shown.
            return new GUI.Intellisense.FeatherCompletionItem(
                GUI.Intellisense.FeatherCompletionItemKind.EnumMember,
                GmlType.Real,
                value.Name,
                () =>
                    String.Concat(
                        "```feather\nReal\n```\n",
                        value.Description
                    )
                );
        }
    }
}
