using System;
using System.Collections.Generic;
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.Utility
{
    /// <summary>
    /// Parsed doc comments of one declaration, plus the surrounding text needed to write them back.
    /// </summary>
    public sealed class JsDoc
    {
        /// <summary>
        /// Gets or sets the content this jsdoc was parsed from.
        /// </summary>
        public string WhitespaceSource { get; set; }

        /// <summary>
        /// Gets or sets the format of the doc comments.
        /// </summary>
        public JsDocCommentStyle CommentStyle { get; set; }

        /// <summary>
        /// Gets or sets the content before the doc comments.
        /// </summary>
        public string Preamble { get; set; }

        /// <summary>
        /// Gets or sets the content after the doc comments.
        /// </summary>
        public string Postamble {  get; set; }



        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }
        
        /// <summary>
        /// Gets or sets the list of parameters.
        /// </summary>
        public List<JsDocType> Parameters { get; set; }
        
        /// <summary>
        /// Gets or sets the return type.
        /// </summary>
        public JsDocType ReturnType { get; set; }

        /// <summary>
        /// Gets or sets the URL to reference.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets whether this function is pure.
        /// </summary>
        public bool Pure { get; set; }

        /// <summary>
        /// Gets or sets whether this declaration is ignored.
        /// </summary>
        public bool Ignore { get; set; }

        /// <summary>
        /// Gets or sets whether this declaration is deprecated.
        /// </summary>
        public bool Deprecated { get; set; }

        /// <summary>
        /// Gets or sets the evaluation context for this declaration.
        /// </summary>
        public string Context { get; set; }

        /// <summary>
        /// Gets the set of variable names that are defined as ignored.
        /// </summary>
        public HashSet<string> IgnoredVariables { get; private set; }

        /// <summary>
        /// Context and IgnoredVariables start as null; the set is created only by
        /// AddIgnoredVariable.
        /// </summary>
        public JsDoc()
        {
            Description = "";
            Parameters = new List<JsDocType>();
            ReturnType = new JsDocType();
            Url = "";
            Pure = false;
            Ignore = false;
            Deprecated = false;
            Context = null;
            IgnoredVariables = null;
        }

        /// <summary>
        /// The parse-source fields (WhitespaceSource, CommentStyle, Preamble, Postamble) are kept
        /// by Reset.
        /// </summary>
        public void Reset()
        {
            Description = "";
            Parameters.Clear();
            ReturnType = new JsDocType();
            Url = "";
            Pure = false;
            Ignore = false;
            Deprecated = false;
            Context = null;
            IgnoredVariables?.Clear();
        }

        public void AddIgnoredVariable(string ident)
        {
            if (ident is null) {
                throw new ArgumentNullException(nameof(ident));
            }
            IgnoredVariables ??= new HashSet<string>(4);
            IgnoredVariables.Add(ident);
        }
    }
    
    public sealed class JsDocType
    {
        public GmlCompositeType Type { get; set; }
        public string MalformedTypeName { get; set; }
        public string Name { get; set; }
        public string Default { get; set; }
        public string Description { get; set; }
        public bool IsOptional { get; set; }
        
        /// <summary>
        /// Set when the type text could not be parsed as a composite type.
        /// </summary>
        public bool IsMalformed => MalformedTypeName != null;
        
        public JsDocType()
        {
            Type = GmlCompositeType.Unset;
            MalformedTypeName = null;
            Name = "";
            Description = "";
            Default = null;
            IsOptional = false;
        }
    }
}
