using System;
using System.Collections.Generic;
using System.Text;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml
{
  /// <summary>
  /// A light weight lookalike for <see cref="System.Xml.Linq.XElement"/> used to
  /// create igniter templates.
  /// </summary>
  /// <remarks>The tags and attributes have the namespace already inlined as they were in serverform.</remarks>
  /// <see cref="System.Xml.Linq.XElement"/>
  internal class XmlStringElement
  {
    /// <summary>
    /// A null name turns the element into a raw text node. Write then emits _content without any
    /// tags.
    /// </summary>
    private string _qualifiedName;
    /// <summary>
    /// Content is appended without escaping, so callers must pass text that is already valid XML.
    /// </summary>
    private string _content;
    private List<XmlStringElement> _elements = new List<XmlStringElement>();
    private List<XmlStringAttribute> _attributes = new List<XmlStringAttribute>();

    /// <summary>
    /// Initializes a new instance of the <see cref="XmlStringElement"/> class.
    /// </summary>
    /// <param name="qualifiedName">The qualified name for the element (name + prefix).</param>
    internal XmlStringElement(string qualifiedName)
    {
      _qualifiedName = qualifiedName;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="XmlStringElement"/> class.
    /// </summary>
    /// <param name="qualifiedName">The qualified name for the element (name + prefix).</param>
    /// <param name="content">The content of the element, generally used for leaf elements.</param>
    internal XmlStringElement(string qualifiedName, string content)
    {
      _qualifiedName = qualifiedName;
      _content = content;
    }

    /// <summary>
    /// Gets the child elements of this element.
    /// </summary>
    /// <value>The elements.</value>
    internal IList<XmlStringElement> Elements
    {
      get
      {
        return _elements;
      }
    }

    /// <summary>
    /// Gets the attributes of this element.
    /// </summary>
    /// <value>The attributes.</value>
    internal IList<XmlStringAttribute> Attributes
    {
      get
      {
        return _attributes;
      }
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents the current <see cref="XmlStringElement"/>.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents the current <see cref="XmlStringElement"/>.
    /// </returns>
    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      Write(builder);
      return builder.ToString();
    }

    /// <summary>
    /// Writes the specified string builder.
    /// </summary>
    /// <param name="builder">The string builder.</param>
    internal void Write(StringBuilder builder)
    {
      if (_qualifiedName == null)
      {
        // A null _content is appended as nothing, so a text node with no content writes an empty
        // string.
        builder.Append(_content);
        return;
      }
      builder.Append("<");
      builder.Append(_qualifiedName);
      foreach (XmlStringAttribute attribute in _attributes)
      {
        attribute.Write(builder);
      }
      // Content that is an empty string, not null, produces an open and a close tag instead of a
      // self-closing tag.
      if (_elements.Count == 0 && _content == null)
      {
        builder.Append("/>");
        return;
      }
      builder.Append(">");
      if (_content != null)
      {
        builder.Append(_content);
      }
      else
      {
        foreach (XmlStringElement element in _elements)
        {
          // Null entries in Elements are skipped, not treated as an error.
          if (element != null)
            element.Write(builder);
        }
      }
      builder.Append("</");
      builder.Append(_qualifiedName);
      builder.Append(">");
    }

    /// <summary>
    /// Gets the creation info.
    /// </summary>
    /// <value>The creation info element.</value>
    internal static XmlStringElement CreationInfo
    {
      get
      {
        if(__creationInfo == null)
        {
          __creationInfo = new XmlStringElement("c:CreationInfo", "1");
          __creationInfo.Attributes.Add(XmlStringAttribute.ContextShared);
          __creationInfo.Attributes.Add(XmlStringAttribute.Timestamp);
          __creationInfo.Attributes.Add(XmlStringAttribute.Mirror);
        }
        return __creationInfo;
      }
    }


    /// <summary>
    /// Gets the new element.
    /// </summary>
    /// <value>The new element.</value>
    internal static XmlStringElement NewElement
    {
      get
      {
        if(__new == null)
        {
          __new = new XmlStringElement("c:New");
          __new.Attributes.Add(XmlStringAttribute.ContextPrivate);
          __new.Elements.Add(new XmlStringElement("c:IsNew", "false"));
        }
        return __new;
      }
    }


    /// <summary>
    /// Gets the access.
    /// </summary>
    /// <value>The access.</value>
    internal static XmlStringElement Access
    {
      get
      {
        if(__access == null)
        {
          __access = new XmlStringElement("m:Access", "1");
          __access.Attributes.Add(XmlStringAttribute.Mirror);
        }
        return __access;
      }
    }


    /// <summary>
    /// Gets the with all hashes.
    /// </summary>
    /// <value>The with all hashes.</value>
    internal static XmlStringElement WithAllHashes
    {
      get
      {
        if(__withAllHashes == null)
        {
          __withAllHashes = new XmlStringElement("m:WithKnownHashes", "*");
          __withAllHashes.Attributes.Add(XmlStringAttribute.ModelNamespace);
        }
        return __withAllHashes;
      }
    } 

    /// <summary>
      /// Gets the select count.
      /// </summary>
      /// <value>The select count.</value>
    internal static XmlStringElement SelectCount
    {
      get
      {
        if (__selectCount == null)
        {
          __selectCount = new XmlStringElement("m:SelectCount", "*");
          __selectCount.Attributes.Add(XmlStringAttribute.ModelNamespace);
        }
        return __selectCount;
      }
    }

    /// <summary>
    /// Inner's content is the already rendered string "&lt;m:Select&gt;*&lt;/m:Select&gt;", so it
    /// is stored as content and not as a child element.
    /// </summary>
    internal static XmlStringElement InnerSelectStar = new XmlStringElement("m:Inner", new XmlStringElement("m:Select", "*").ToString());

    /// <summary>
    /// Gets the role power.
    /// </summary>
    /// <value>The role power.</value>
    internal static XmlStringElement RolePower=new XmlStringElement("c:RoleName", "urn:elnerex:Power");

    #region Private Fields

    private static XmlStringElement __creationInfo = null;
    private static XmlStringElement __new = null;
    private static XmlStringElement __access =null;
    private static XmlStringElement __withAllHashes = null;
    private static XmlStringElement __selectCount = null;
    #endregion

  }
}
