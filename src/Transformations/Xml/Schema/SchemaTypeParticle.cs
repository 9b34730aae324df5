/*
 * Describes schema content for the transformation layer: how particles match element names and how
 * schema elements and attributes are classified. SchemaTypeParticle is a small content-model node.
 * It is an element that matches one exact name, a wildcard that matches any name, or a choice that
 * matches when any nested option does. SchemaTypeInfo reads a compiled XmlSchemaElement or
 * XmlSchemaAttribute. It tests the element's type for derivation from base types held by a
 * SchemaCache and records the entry kind, the type and element names, and for object containers
 * the type of the contained element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml.Schema
{
    /// <summary>
    /// One node of a content model; Options is only created for Choice particles, and Name and
    /// TypeName are only set by the name-based constructor.
    /// </summary>
    internal class SchemaTypeParticle
    {
        public XmlQualifiedName Name, TypeName;
        public SchemaTypeParticleType ParticleType;
        public IList<SchemaTypeParticle> Options;

        public SchemaTypeParticle(XmlQualifiedName name, XmlQualifiedName typeName)
        {
            Name = name;
            TypeName = typeName;
            ParticleType = SchemaTypeParticleType.SequentialElement;
        }

        /// <summary>
        /// Choice recurses into its options, so nested choices are searched depth-first; a choice
        /// with no options added returns false. For example, a choice holding elements A and B
        /// matches B on its second option.
        /// </summary>
        public bool Matches(XmlQualifiedName name)
        {
            switch (ParticleType)
            {
                case SchemaTypeParticleType.Any:
                    return true;
                case SchemaTypeParticleType.SequentialElement:
                    return Name.Equals(name);
                case SchemaTypeParticleType.Choice:
                    foreach (SchemaTypeParticle option in Options)
                        if (option.Matches(name))
                            return true;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a Choice or Any particle only; an element particle needs names, so it must come
        /// from the other constructor.
        /// </summary>
        public SchemaTypeParticle(SchemaTypeParticleType type)
        {
            ParticleType = type;
            switch (type)
            {
                case SchemaTypeParticleType.SequentialElement:
                    throw new NotSupportedException();
                case SchemaTypeParticleType.Choice:
                    Options = new List<SchemaTypeParticle>();
                    break;
                case SchemaTypeParticleType.Any:
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }

    /// <summary>
    /// Reads only schemas already compiled, since it relies on ElementSchemaType.
    /// </summary>
    internal struct SchemaTypeInfo
    {
        private SchemaEntryType _entryType;
        private XmlQualifiedName _containedTypeName;
        private XmlQualifiedName _typeName;
        private XmlQualifiedName _elementName;

        public SchemaTypeInfo(System.Xml.Schema.XmlSchemaElement element, SchemaCache schemaCache)
        {
            _typeName = element.ElementSchemaType.QualifiedName;
            _elementName = element.QualifiedName;
            _containedTypeName = null;
            // The checks run in order Group, Value, object containers, then the fallback, so a
            // type derived from several of these bases takes the first kind that matches.
            if (IsDerivedFrom(element.ElementSchemaType, schemaCache.GroupType))
            {
                _entryType = SchemaEntryType.Group;
            }
            else if (IsDerivedFrom(element.ElementSchemaType, schemaCache.ValueType))
            {
                _entryType = SchemaEntryType.Value;
            }
            else if (IsDerivedFrom(element.ElementSchemaType, schemaCache.OneObjectType)
                       || IsDerivedFrom(element.ElementSchemaType, schemaCache.ObjectsType))
            {
                // OneObjectType is tested before ObjectsType, so a type derived from both is
                // classified as SingleObjectContainer.
                if (IsDerivedFrom(element.ElementSchemaType, schemaCache.OneObjectType))
                {
                    _entryType = SchemaEntryType.SingleObjectContainer;
                }
                else
                {
                    _entryType = SchemaEntryType.ObjectsContainer;
                }
                System.Xml.Schema.XmlSchemaComplexType complexType = element.ElementSchemaType as System.Xml.Schema.XmlSchemaComplexType;
                if (complexType != null)
                {
                    System.Xml.Schema.XmlSchemaGroupBase group = complexType.ContentTypeParticle as System.Xml.Schema.XmlSchemaGroupBase;
                    if (group != null)
                    {
                        // Only the first item of the content group is inspected. ContainedTypeName
                        // stays null when the type is not complex, its particle is not a group, or
                        // that item is not an element.
                        System.Xml.Schema.XmlSchemaElement singlePossibleElement = group.Items[0] as System.Xml.Schema.XmlSchemaElement;
                        if (singlePossibleElement != null)
                        {
                            // SchemaTypeName is the element's declared type attribute, which is
                            // empty for an element whose type is defined inline.
                            _containedTypeName = singlePossibleElement.SchemaTypeName;
                        }
                    }
                }
            }
            else
            {
                // abstract element
                System.Xml.Schema.XmlSchemaComplexType complexType = element.ElementSchemaType as System.Xml.Schema.XmlSchemaComplexType;

                // Abstract complex types become AbstractElement; in both fallback branches the
                // type name is replaced with the declared SchemaTypeName rather than the compiled
                // type's name.
                if (complexType != null && complexType.IsAbstract)
                {
                    _entryType = SchemaEntryType.AbstractElement;
                    _typeName = element.SchemaTypeName;
                    _elementName = element.QualifiedName;
                }
                else
                {
                    // simple element
                    _entryType = SchemaEntryType.SimpleElement;
                    _typeName = element.SchemaTypeName;
                    _elementName = element.QualifiedName; 
                }
            }
        }

        public SchemaTypeInfo(System.Xml.Schema.XmlSchemaAttribute attribute)
        {
            _entryType = SchemaEntryType.Attribute;
            _typeName = attribute.SchemaTypeName;
            _elementName = attribute.QualifiedName;
            _containedTypeName = null;
        }

        public SchemaEntryType EntryType
        {
            get { return _entryType; }
        }

        public XmlQualifiedName ContainedTypeName
        {
            get { return _containedTypeName; }
        }

        public XmlQualifiedName TypeName
        {
            get { return _typeName; }
        }

        public XmlQualifiedName ElementName
        {
            get { return _elementName; }
        }

        /// <summary>
        /// Passing None excludes no derivation method, so both extension and restriction count as
        /// derivation.
        /// </summary>
        public static bool IsDerivedFrom(System.Xml.Schema.XmlSchemaType type, System.Xml.Schema.XmlSchemaType presumedBase)
        {
            return System.Xml.Schema.XmlSchemaType.IsDerivedFrom(type, presumedBase, System.Xml.Schema.XmlSchemaDerivationMethod.None);
        }
    }


}
