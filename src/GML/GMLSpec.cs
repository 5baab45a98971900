/*
 * Describes specification entries read by XmlSerializer for structure fields, enumerations and
 * enumeration members, and turns each one into an editor completion item through its static
 * ToCodeCompItem. XmlSerializer fills the attribute and text properties. Types are derived from
 * those properties on first request and cached in private fields. Each completion item carries a
 * documentation callback that renders the type in a feather code fence, followed by any
 * description.
 */
using DalroMex.Feather.GML;
using DalroMex.Feather.GUI.Intellisense;
using DalroMex.Feather.Rule.Compiler;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DalroMex.Feather.GML
{

  public sealed class GMLSpecStructureField
  {
    /// <summary>
    /// Cache for Type. It is filled from TypeAsString on the first read of Type and never reset, so
    /// changing TypeAsString after that read does not change Type.
    /// </summary>
    private GmlType type;

    [XmlAttribute]
    public string Name { get; set; }

    [XmlIgnore]
    public GmlType Type
    {
      get
      {
        return type ?? (type = GmlType.FromString(TypeAsString, null));
      }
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
    /// XmlSerializer calls this by naming convention, so Locale is written only when it is non-zero
    /// and the enum's zero value is left out of the XML.
    /// </summary>
    public bool ShouldSerializeLocale()
    {
      return Locale != 0;
    }

    public static FeatherCompletionItem ToCodeCompItem(GMLSpecStructureField value)
    {
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }
      // The text is built here, once, before the item exists, and the callback only returns it.
      // With no description, only the fenced type is shown, with no trailing newline after the
      // fence.
      string documentation;
      if (string.IsNullOrWhiteSpace(value.Description))
      {
        documentation = $"```feather\n{value.Type}\n```";
      }
      else
      {
        documentation = $"```feather\n{value.Type}\n```\n{value.Description}";
      }
      return new FeatherCompletionItem(FeatherCompletionItemKind.InstanceVariable, value.Type, value.Name, () => documentation);
    }

  }

  public sealed class GMLSpecEnumeration : IGMLHideableItem
  {
    /// <summary>
    /// Cached struct type built by ToGmlType. The context passed on the first call decides its
    /// contents, and contexts passed on later calls are ignored.
    /// </summary>
    private GmlType type;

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

    public GmlType ToGmlType(ResourceContext context)
    {
      if (context == null)
      {
        throw new ArgumentNullException("context");
      }
      if (type == null)
      {
        // A new enum context named after this enumeration, taking container and project from the
        // caller's context. Every member is registered on it as an instance variable of type Real,
        // and the returned type is a struct over that context.
        ResourceContext resourceContext = new ResourceContext(ContextType.Enum, context.Container, context.Project, Name);
        GmlType type = new GmlType(eGmlType.Real, resourceContext);
        foreach (GMLSpecEnumerationMember member in Members)
        {
          resourceContext.Meta.InstanceVariables[member.Name] = new GmlVariable(member.Name, type, resourceContext);
        }
        this.type = new GmlType(eGmlType.Struct, resourceContext);
      }
      return type;

    }

    public static FeatherCompletionItem ToCodeCompItem(GMLSpecEnumeration value)
    {
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }
      // The documentation is built only when the callback runs, so it reads Name and Description
      // at that moment. A null Description leaves just the fenced header and its newline.
      return new FeatherCompletionItem(FeatherCompletionItemKind.Enum, new GmlType(eGmlType.Struct, value.Name), value.Name, () => "```feather\nEnum." + value.Name + "\n```\n" + value.Description);
    }
  }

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

    public static FeatherCompletionItem ToCodeCompItem(GMLSpecEnumerationMember value)
    {
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }
      // Members are always reported as Real, whatever their integer Value.
      return new FeatherCompletionItem(FeatherCompletionItemKind.EnumMember, GmlType.Real, value.Name, () => "```feather\nReal\n```\n" + value.Description);
    }

  }

}
