/*
 * Holds one structure field read from XML: a name, a type kept as the Type attribute's string and
 * parsed on demand, Get and Set flags, a locale and the element's text as its description.
 * ToCodeCompItem turns it into an InstanceVariable completion entry whose doc shows the parsed
 * type.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.GML
{
    public sealed class GMLSpecStructureField
    {
        [XmlAttribute]
        public string Name { get; set; }

        private GmlType type;

        [XmlIgnore]
        public GmlType Type {
            // Parsed on first read and cached, so setting TypeAsString afterwards does not change
            // the type returned here.
            get { return type ?? (type = GmlType.FromString(TypeAsString)); }
        }

        [XmlAttribute("Type")]
        public string TypeAsString { get; set; }

        [XmlAttribute]
        public bool Get { get; set; }

        [XmlAttribute]
        public bool Set { get; set; }

        [XmlAttribute]
        public GmlLocale Locale { get; set; }

        [XmlText]
        public string Description { get; set; }

        /// <summary>
        /// XmlSerializer finds this method by its naming convention, and writes the Locale
        /// attribute only when it differs from None.
        /// </summary>
        public bool ShouldSerializeLocale()
        {
            return Locale != GmlLocale.None;
        }

        public static GUI.Intellisense.FeatherCompletionItem ToCodeCompItem(GMLSpecStructureField value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            string doc;
            // An empty or whitespace-only description leaves just the type block, with no trailing
            // newline.
            if (String.IsNullOrWhiteSpace(value.Description))
                doc = $"```feather\n{value.Type}\n```";
            else
                doc = $"```feather\n{value.Type}\n```\n{value.Description}";
            return new GUI.Intellisense.FeatherCompletionItem(GUI.Intellisense.FeatherCompletionItemKind.InstanceVariable, value.Type, value.Name, () => doc);
        }
    }
}
