using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml.Schema
{
    /// <summary>
    /// This class handles comprehending and manipulating our schemas, both the standard MindManager
    /// schema and the "Ace" schema. The Ace schema uses annotations to convey additional information
    /// about the objects and properties in the schema, that this class reads and interprets to conform to
    /// MindManager standards (such as setting up the transformation rules for our document).
    /// </summary>
    internal class SchemaCache
    {
        #region Constants
        // General Schema
        private const string ValueName = "Value";
        private const string GroupName = "Group";
        private const string ObjectName = "Object";
        private const string OneObjectName = "OneObject";
        private const string ObjectsName = "Objects";
        private const string LinkName = "Link";

        // Schema namespaces
        private const string CoreSchemaNamespace = "http://schemas.example/MindManager/Core/2003";
        private const string ApplicationSchemaNamespace = "http://schemas.elnerex.com/MindManager/Application/2003";

        // Annotations
        private const string ContextAnnotation = "Context";
        private const string UnindexedRepeatableAnnotation = "UnindexedRepeatableProperty";
        private const string MirroredAnnotation = "Mirrored";
        private const string ExtensionXPathAnnotation = "ExtensionXPath";
        private const string ContainingPropertyRequiredAnnotation = "ContainingPropertyRequired";
        private const string ImmutableAnnotation = "Immutable";
        private const string PerUserNoContextAnnotation = "PerUserNoContext";
        private const string TimestampedAnnotation = "Timestamped";
        private const string CacheAvailabilityAnnotation = "CacheAvailability";
        private const string TimestampAttributeNameAnnotation = "TimestampAttributeName";
        private const string UniqueIndexAttributeNameAnnotation = "UniqueIndexAttributeName";
        private const string IndexAttributeNameAnnotation = "IndexAttributeName";
        private const string UserAttributeNameAnnotation = "UserAttributeName";
        private const string AlwaysForeignAnnotation = "AlwaysForeign";
        private const string ProcessGroupWhenInitFromCacheAnnotation = "ProcessGroupWhenInitFromCache";
        private const string WithExtractsAnnotation = "WithExtracts";
        private const string SkippableAttributesAnnotation = "SkippableAttributes";
        private const string MissingUniqueIndexXPathAnnotation = "MissingUniqueIndexXPath";
        private const string ExtractAnnotation = "Extract";
        private const string NotGenericAnnotation = "NotGeneric";
        private const string PrePopulateAnnotation = "PrePopulate";
        private const string WeightedAnnotation = "Weighted";
        private const string SkippableDuringExportAnnotation = "SkippableDuringExport";
        private const string ValidForExternalRootAnnotation = "ValidForExternalRoot";
        private const string NamespacePrefixAnnotation = "NamespacePrefix";
        private const string DenaliOnlyPropertyAnnotation = "DenaliOnlyProperty";
        private const string SortByAttributeAnnotation = "SortByAttribute";

        // Annotation structure constants
        private const string PropertyAnnotationsElementName = "PropertyAnnotations";
        private const string TypeAnnotationElementName = "TypeAnnotation";

        // Annotation value constants
        private const string ActiveValue = "active";
        private const string IsolatedValue = "isolated";
        private const string PrivateValue = "private";
        private const string SharedValue = "shared";
        private const string TrueValue = "true";
        private const string FalseValue = "false";
        private const string GlobalValue = "global";
        private const string LocalValue = "local";

        // Xml element path constant parts
        private const string PathSeparator = "/";
        private const string PathAttributeSeparator = "/@";
        #endregion

        #region Private members
        private XmlSchemaSet _schemaSet;
        private bool _schemaInitialized;
        private IDictionary<XmlQualifiedName, IDictionary<string, SchemaTypeInfo>> _objectSchemaCache = new Dictionary<XmlQualifiedName, IDictionary<string, SchemaTypeInfo>>();
        private IDictionary<XmlQualifiedName, IList<SchemaTypeParticle>> _schemaOrder = new Dictionary<XmlQualifiedName, IList<SchemaTypeParticle>>();
        private IDictionary<XmlQualifiedName, XmlQualifiedName> _nameToTypeDictionary = new Dictionary<XmlQualifiedName, XmlQualifiedName>();
        private IDictionary<XmlQualifiedName, IDictionary<string, IList<string>>> _objectContainersByParent = new Dictionary<XmlQualifiedName, IDictionary<string, IList<string>>>();
        private IDictionary<XmlQualifiedName, IDictionary<XmlQualifiedName, string>> _containersByObject = new Dictionary<XmlQualifiedName, IDictionary<XmlQualifiedName, string>>();
        private Dictionary<XmlQualifiedName, Dictionary<string, Dictionary<string, string>>> _annotations = new Dictionary<XmlQualifiedName, Dictionary<string, Dictionary<string, string>>>();
        private Dictionary<XmlQualifiedName, Dictionary<string, string>> _typeAnnotations = new Dictionary<XmlQualifiedName, Dictionary<string, string>>();
        private IList<XmlQualifiedName> _linkTypes = new List<XmlQualifiedName>();

        private XmlSchemaComplexType _corValueType;
        private XmlSchemaComplexType _corGroupType;
        private XmlSchemaComplexType _corObjectType;
        private XmlSchemaComplexType _corOneObjectType;
        private XmlSchemaComplexType _corObjectsType;
        private XmlSchemaComplexType _apLinkType;

        #endregion

        #region Public (internal) methods
        public void AddSchema(byte[] schemaBytes)
        {
            if (_schemaSet == null)
            {
                _schemaSet = new XmlSchemaSet();
                // Null resolver is the key for speeding up the schema loading.
                _schemaSet.XmlResolver = null;
            }
            using (MemoryStream memoryStream = new MemoryStream(schemaBytes))
            {
                using (XmlTextReader textReader = new XmlTextReader(memoryStream))
                {
                    // The reader also gets no resolver, so DTDs and external entities are not
                    // fetched while the bytes are parsed.
                    textReader.XmlResolver = null;
                    // Passing null as the namespace makes the set take the target namespace from
                    // the schema document itself.
                    _schemaSet.Add(null, textReader);
                }
            }
        }

        public void InitializeSchemas()
        {
            // The caches are built once for the schemas added. With no schema added this does
            // nothing, and later calls return without rebuilding until DropSchemas is called.
            if (_schemaSet != null && !_schemaInitialized)
            {
                InitializeSchema();
                _schemaInitialized = true;
            }
        }

        internal IDictionary<XmlQualifiedName, IDictionary<string, SchemaTypeInfo>> ObjectTypes
        {
            get { return _objectSchemaCache; }
        }

        internal IDictionary<XmlQualifiedName, IDictionary<XmlQualifiedName, string>> ContainersByObject
        {
            get { return _containersByObject; }
        }

        #endregion

        #region Public methods for schema mangling

        /// <summary>
        /// New collections are created instead of the old ones being cleared. References obtained
        /// earlier through the properties still see the old contents.
        /// </summary>
        public void DropSchemas()
        {
            _schemaSet = null;
            _schemaInitialized = false;
            _schemaOrder = new Dictionary<XmlQualifiedName, IList<SchemaTypeParticle>>();
            _nameToTypeDictionary = new Dictionary<XmlQualifiedName, XmlQualifiedName>();
            _annotations = new Dictionary<XmlQualifiedName, Dictionary<string, Dictionary<string, string>>>();
            _containersByObject = new Dictionary<XmlQualifiedName, IDictionary<XmlQualifiedName, string>>();
            _linkTypes = new List<XmlQualifiedName>();
            _typeAnnotations = new Dictionary<XmlQualifiedName, Dictionary<string, string>>();
            _objectContainersByParent = new Dictionary<XmlQualifiedName, IDictionary<string, IList<string>>>();
            _objectSchemaCache = new Dictionary<XmlQualifiedName, IDictionary<string, SchemaTypeInfo>>();
        }
        #endregion

        #region Private methods

        private void InitializeSchema()
        {
            // Compile must run first. GlobalTypes, ContentTypeParticle, AttributeUses and
            // ElementSchemaType are only filled in by compilation, and compilation throws if the
            // added schemas do not form a valid set.
            _schemaSet.Compile();

            // Our magical aliases for the base object/value/group/oneobject/objects.
            _corValueType = (XmlSchemaComplexType)_schemaSet.GlobalTypes[XmlQNameFactory.GetXmlQualifiedName(ValueName, CoreSchemaNamespace)];
            _corGroupType = (XmlSchemaComplexType)_schemaSet.GlobalTypes[XmlQNameFactory.GetXmlQualifiedName(GroupName, CoreSchemaNamespace)];
            _corObjectType = (XmlSchemaComplexType)_schemaSet.GlobalTypes[XmlQNameFactory.GetXmlQualifiedName(ObjectName, CoreSchemaNamespace)];
            _corOneObjectType = (XmlSchemaComplexType)_schemaSet.GlobalTypes[XmlQNameFactory.GetXmlQualifiedName(OneObjectName, CoreSchemaNamespace)];
            _corObjectsType = (XmlSchemaComplexType)_schemaSet.GlobalTypes[XmlQNameFactory.GetXmlQualifiedName(ObjectsName, CoreSchemaNamespace)];
            _apLinkType = (XmlSchemaComplexType)_schemaSet.GlobalTypes[XmlQNameFactory.GetXmlQualifiedName(LinkName, ApplicationSchemaNamespace)];
            // This must come after the aliases are set, because CacheSchemaObjects tests
            // derivation against ObjectType and LinkType.
            CacheSchemaObjects();
        }

        private void CacheSchemaObjects()
        {
            // Every global complex type is visited in GlobalTypes order. That order decides which
            // entry wins wherever a later write overwrites an earlier one.
            foreach (object gt in _schemaSet.GlobalTypes.Values)
            {
                XmlSchemaComplexType parentComplexType = gt as XmlSchemaComplexType;

                if (parentComplexType != null)
                {
                    CacheSchemaComplexTypeAnnotations(parentComplexType);
                    // Types whose content is not a sequence, choice or all group get no order
                    // entry and no path cache.
                    XmlSchemaGroupBase groupBase = parentComplexType.ContentTypeParticle as XmlSchemaGroupBase;
                    if (groupBase != null)
                    {
                        CacheComplexTypeOrder(parentComplexType, groupBase);
                    }

                    // Only types derived from the core Object type get property path caches,
                    // container relations and link registration. Order and type annotations are
                    // cached for every complex type.
                    if (SchemaTypeInfo.IsDerivedFrom(parentComplexType, ObjectType))
                    {
                        // An object type with no group content still gets an empty path
                        // dictionary, so lookups by its name succeed.
                        _objectSchemaCache[parentComplexType.QualifiedName] = new Dictionary<string, SchemaTypeInfo>();
                        
                        // A link type is also an object type, so it gets both a path cache and a
                        // place in _linkTypes.
                        if (SchemaTypeInfo.IsDerivedFrom(parentComplexType, LinkType))
                        {
                            _linkTypes.Add(parentComplexType.QualifiedName);
                        }

                        if (groupBase != null)
                        {
                            CacheSchemaComplexTypeGroupBase(parentComplexType, groupBase);    
                        }
                    }
                }
            }
        }

        private void CacheComplexTypeOrder(XmlSchemaType complexType, XmlSchemaGroupBase groupBase)
        {
            // A type's order is captured only the first time it is seen. Later calls with the same
            // name keep the first list.
            if (!_schemaOrder.ContainsKey(complexType.QualifiedName))
            {
                _schemaOrder[complexType.QualifiedName] = new List<SchemaTypeParticle>();
                ProcessSchemaCollection(groupBase.Items, _schemaOrder[complexType.QualifiedName]); 
            }
        }

        private void ProcessSchemaCollection(XmlSchemaObjectCollection collection, ICollection<SchemaTypeParticle> result)
        {
            foreach (XmlSchemaObject item in collection)
            {
                XmlSchemaElement schemaElement = item as XmlSchemaElement;
                XmlSchemaAny any = item as XmlSchemaAny;
                XmlSchemaChoice choice = item as XmlSchemaChoice;

                if (schemaElement != null)
                {
                    SchemaTypeParticle particle = new SchemaTypeParticle(schemaElement.QualifiedName,
                        schemaElement.SchemaTypeName);
                    result.Add(particle);
                    // Element names map to one type across all schemas. If two types declare an
                    // element with the same qualified name, the one processed last wins.
                    _nameToTypeDictionary[schemaElement.QualifiedName] = schemaElement.SchemaTypeName;
                }
                else if (any != null)
                {
                    // The Any particle has no name. It only marks the position where any element
                    // may appear.
                    result.Add(new SchemaTypeParticle(SchemaTypeParticleType.Any));
                }
                else if (choice != null)
                {
                    SchemaTypeParticle particle = new SchemaTypeParticle(SchemaTypeParticleType.Choice);
                    result.Add(particle);
                    // Choice options are collected recursively into the particle's own list, so
                    // nested choices keep their structure.
                    ProcessSchemaCollection(choice.Items, particle.Options);
                }
            }
        }

        private void CacheSchemaComplexTypeAnnotations(XmlSchemaType complexType)
        {
            if (complexType.Annotation != null)
            {
                foreach (XmlSchemaObject annotationObject in complexType.Annotation.Items)
                {
                    XmlSchemaAppInfo appInfo = annotationObject as XmlSchemaAppInfo;
                    if (appInfo != null)
                    {
                        foreach (XmlNode node in appInfo.Markup)
                        {
                            if (node.LocalName.Equals(PropertyAnnotationsElementName))
                            {
                                Dictionary<string, Dictionary<string, string>> annotationCache =
                                    new Dictionary<string, Dictionary<string, string>>();
                                // A second PropertyAnnotations block for the same type replaces
                                // the first one's dictionary rather than merging with it.
                                _annotations[complexType.QualifiedName] = annotationCache;
                                foreach (XmlNode childNode in node.ChildNodes)
                                {
                                    DoNode(childNode, annotationCache);
                                }
                            }
                            if (node.LocalName.Equals(TypeAnnotationElementName))
                            {
                                // A TypeAnnotation element with no attributes leaves any earlier
                                // type annotations for this type in place.
                                if (node.Attributes.Count > 0)
                                {
                                    Dictionary<string, string> annotationCache = new Dictionary<string, string>();
                                    _typeAnnotations[complexType.QualifiedName] = annotationCache;
                                    foreach (XmlAttribute attr in node.Attributes)
                                    {
                                        // attr.Name is the qualified attribute name. A prefixed
                                        // attribute is therefore stored under "prefix:name" and
                                        // will not match the unprefixed annotation constants.
                                        annotationCache[attr.Name] = attr.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // This function populates the cache of annotations.  If the node has attributes and children, we know it's a property with annotations
        // If the node is missing either attributes or children, then we're just passing through. Remember we're storing this all in a double
        // dictionary, so we can look-up annotations via the Object and the Property name. Properties on Groups are recursed as well.
        // Change: We're saving annotations for everything, so we can access it more generically and check for annotations on properties
        // without specifically knowing them.
        private void DoNode(XmlNode node, Dictionary<string,Dictionary<string, string>> objectCache)
        {
            DoNode(node, objectCache, string.Empty);
        }

        // Recurse over the nodes, over-writing if we don't have the property already, but adding if we haven't.
        private void DoNode(XmlNode node, Dictionary<string, Dictionary<string, string>> objectCache, string keySoFar)
        {
            // Annotation keys are built the same way as the schema paths in DoSchemaElement: local
            // names joined by "/". This lets GetAnnotation use one path for both. Nested
            // annotation elements Outer and Inner give the key "Outer/Inner".
            string newKey = keySoFar + node.LocalName;

            // Only nodes that carry attributes get a dictionary. A node with no attributes still
            // passes its name into the keys of its children; comments and text have none.
            if (node.Attributes != null && node.Attributes.Count > 0)
            {
                // When the same path appears more than once, its attributes are merged into one
                // dictionary. A repeated attribute name keeps the last value read.
                if (!objectCache.ContainsKey(newKey))
                {
                    objectCache[newKey] = new Dictionary<string, string>();
                }

                foreach (XmlAttribute attr in node.Attributes)
                {
                    objectCache[newKey][attr.Name] = attr.Value;
                }
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                // The separator is appended here rather than in newKey, so a leaf key never ends
                // with "/".
                DoNode(childNode, objectCache, newKey + PathSeparator);
            }
        }

        // Caches types (Group, Object derived, Value derived
        //  allowing us to find a container for a specific type,
        // while walking a tree
        // and to find a Cor:Group specific information.
        private void CacheSchemaComplexTypeGroupBase(XmlSchemaType complexType, XmlSchemaGroupBase groupBase)
        {
            foreach (XmlSchemaObject item in groupBase.Items)
            {
                XmlSchemaElement schemaElement = item as XmlSchemaElement;
                if (schemaElement != null)
                {
                    // Each top-level element starts with an empty path and a fresh stack, so
                    // recursion guarding is per branch.
                    DoSchemaElement(schemaElement, complexType.QualifiedName, string.Empty, new Stack<XmlQualifiedName>());
                }
            }
        }

        private void DoSchemaElement(XmlSchemaElement element, XmlQualifiedName objectTypeName, string schemaPathSoFar, Stack<XmlQualifiedName> processedTypes)
        {
            // Paths are element local names joined by "/", with no namespace. For example,
            // schemaPathSoFar "AttachmentGroup/" and element "AttachmentData" give
            // "AttachmentGroup/AttachmentData", and the parent path is "AttachmentGroup". A
            // top-level element gets an empty parent path.
            string schemaPath = schemaPathSoFar + element.QualifiedName.Name;
            // Only the trailing separator is removed, so a deeper parent keeps its inner
            // separators. For example, "A/B/" becomes "A/B".
            string parentPath = schemaPathSoFar.TrimEnd(PathSeparator.ToCharArray());

            // The entry for objectTypeName must already exist. CacheSchemaObjects creates it
            // before calling CacheSchemaComplexTypeGroupBase, so the indexer does not throw for
            // paths reached from there.
            IDictionary<string, SchemaTypeInfo> objectPathInfo = _objectSchemaCache[objectTypeName];
            
            // Don't process types we've already visited to avoid infinite recursion.
            if (!processedTypes.Contains(element.SchemaTypeName))
            {
                SchemaTypeInfo typeInfo = new SchemaTypeInfo(element, this);
                objectPathInfo[schemaPath] = typeInfo;

                // group has to be checked first because groups are values
                if (typeInfo.EntryType == SchemaEntryType.Group)
                {
                    CacheAttributes(element.ElementSchemaType, schemaPath, objectPathInfo);
                    CacheElements(element.ElementSchemaType, objectTypeName, schemaPath, processedTypes);
                }
                else if (typeInfo.EntryType == SchemaEntryType.ObjectsContainer || typeInfo.EntryType == SchemaEntryType.SingleObjectContainer)
                {
                    RelatePaths(objectTypeName, parentPath, schemaPath, typeInfo.ContainedTypeName);
                }
                else if (typeInfo.EntryType == SchemaEntryType.Value)
                {
                    CacheAttributes(element.ElementSchemaType, schemaPath, objectPathInfo);
                    CacheElements(element.ElementSchemaType, objectTypeName, schemaPath, processedTypes);
                }
                else
                {
                    CacheAttributes(element.ElementSchemaType, schemaPath, objectPathInfo);
                    CacheElements(element.ElementSchemaType, objectTypeName, schemaPath, processedTypes);
                }
            }
        }

        private void CacheAttributes(XmlSchemaType schemaType, string schemaPath, IDictionary<string, SchemaTypeInfo> typeDictionary)
        {
            XmlSchemaComplexType complexType = schemaType as XmlSchemaComplexType;
            if (complexType != null)
            {
                // Concrete types use their own compiled attribute uses, which include inherited
                // ones after compilation.
                if (!complexType.IsAbstract)
                {
                    foreach (XmlQualifiedName name in complexType.AttributeUses.Names)
                    {
                        XmlSchemaAttribute attributeType = complexType.AttributeUses[name] as XmlSchemaAttribute;
                        if (attributeType != null)
                        {
                            var attributeTypeInfo = new SchemaTypeInfo(attributeType);
                            // Attribute keys extend the element path with "/@". For example, path
                            // "A/B" and attribute "Id" give "A/B/@Id".
                            typeDictionary[schemaPath + PathAttributeSeparator + attributeType.Name] = attributeTypeInfo;
                        }
                    }
                }
                else  // current complex type is abstract, check in derived complex types;
                {
                    // An abstract type has no usable attribute uses of its own. So the attributes
                    // of every global complex type that IsDerivedFrom reports as derived from it
                    // are merged under the same element path. When two derived types share an
                    // attribute name, the one met later overwrites the earlier, and the
                    // enumeration order of GlobalTypes decides which that is.
                    foreach (object gt in _schemaSet.GlobalTypes.Values)
                    {
                        XmlSchemaComplexType derivedComplexType = gt as XmlSchemaComplexType;

                        if (derivedComplexType != null && 
                            SchemaTypeInfo.IsDerivedFrom(derivedComplexType, schemaType))
                        {
                            foreach (XmlQualifiedName name in derivedComplexType.AttributeUses.Names)
                            {
                                XmlSchemaAttribute attributeType = derivedComplexType.AttributeUses[name] as XmlSchemaAttribute;
                                if (attributeType != null)
                                {
                                    SchemaTypeInfo attributeTypeInfo = new SchemaTypeInfo(attributeType);
                                    typeDictionary[schemaPath + PathAttributeSeparator + attributeType.Name] = attributeTypeInfo;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void CacheElements(XmlSchemaType schemaType, XmlQualifiedName objectTypeName, string schemaPath, Stack<XmlQualifiedName> processedTypes)
        {
            XmlSchemaComplexType complexType = schemaType as XmlSchemaComplexType;
            if (complexType != null)
            {
                XmlSchemaGroupBase groupBase = complexType.ContentTypeParticle as XmlSchemaGroupBase;
                if (groupBase != null)
                {
                    foreach (XmlSchemaObject item in groupBase.Items)
                    {
                        XmlSchemaElement schemaElement = item as XmlSchemaElement;
                        if (schemaElement != null)
                        {
                            // The pushed type is that of the enclosing element, so a child of the
                            // same type is skipped by DoSchemaElement.
                            processedTypes.Push(schemaType.QualifiedName);
                            DoSchemaElement(schemaElement, objectTypeName, schemaPath + PathSeparator, processedTypes);
                            processedTypes.Pop();
                        }
                    }
                }
            }
        }

        private void RelatePaths(XmlQualifiedName objectTypeName, string parentPath, string childPath, XmlQualifiedName containedObjectType)
        {
            if (!_objectContainersByParent.ContainsKey(objectTypeName))
            {
                _objectContainersByParent[objectTypeName] = new Dictionary<string, IList<string>>();
            }
            if (!_objectContainersByParent[objectTypeName].ContainsKey(parentPath))
            {
                _objectContainersByParent[objectTypeName][parentPath] = new List<string>();
            }
            // Children are appended without a duplicate check. The same child path reached twice
            // appears twice in the list.
            _objectContainersByParent[objectTypeName][parentPath].Add(childPath);
            if (!_containersByObject.ContainsKey(objectTypeName))
            {
                _containersByObject[objectTypeName] = new Dictionary<XmlQualifiedName, string>();
            }
            // Each contained type maps to a single container path. If an object has two containers
            // for the same type, only the last one recorded is kept.
            _containersByObject[objectTypeName][containedObjectType] = childPath;

        }

        #endregion

        #region Public Methods

        // Obtains a namespace prefix to use on an annotation
        public string GetNamespacePrefix(XmlQualifiedName typeName, string path)
        {
            string annotationValue = GetAnnotation(typeName, path, NamespacePrefixAnnotation);

            // A missing annotation comes back as an empty string, and that is replaced by the
            // default prefix.
            if (annotationValue.Equals(string.Empty))
            {
                return "c"; // By default most annotations use c
            }
            return annotationValue;
        }

        public PropertyContext GetPropertyContext(XmlQualifiedName typeName, string path)
        {
            
            // default value if no annotation specified is public
            switch (GetAnnotation(typeName, path, ContextAnnotation))
            {
                case ActiveValue:
                    return PropertyContext.Active;
                case IsolatedValue:
                    return PropertyContext.Isolated;
                case PrivateValue:
                    return PropertyContext.Private;
                case SharedValue:
                    return PropertyContext.Shared;
                default:
                    return PropertyContext.Public;
            }
        }

        /// <summary>
        /// Globality of a root/property
        /// </summary>
        /// <param name="typeName">Object type</param>
        /// <param name="path">Path to the property</param>
        /// <returns></returns>
        public CacheAvailability GetCacheAvailability(XmlQualifiedName typeName, string path)
        {
            string annotationValue = GetAnnotation(typeName, path, CacheAvailabilityAnnotation);

            // Binary data of attachments and custom icons is always cached globally
            if (path == "AttachmentGroup/AttachmentData/Base64")
            {
                return CacheAvailability.Global;
            }
            if (path == "IconsGroup/CustomIconImageData/Base64")
            {
                return CacheAvailability.Global;
            }

            // A missing or unrecognised value gives None. Only exact lowercase "global" and
            // "local" are accepted.
            switch (annotationValue)
            {
                case GlobalValue:
                    return CacheAvailability.Global;
                case LocalValue:
                    return CacheAvailability.Local;
                default:
                    return CacheAvailability.None;
            }
            
        }

        /// <summary>
        /// Is this property mirrored from another object?
        /// </summary>
        /// <param name="typeName">Type name of the object</param>
        /// <param name="path">Property path</param>
        /// <returns></returns>
        public bool IsMirrored(XmlQualifiedName typeName, string path)
        {
            // Like every boolean annotation here, only the exact lowercase string "true" counts.
            // "True", or a missing annotation, gives false.
            return GetAnnotation(typeName, path, MirroredAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Is property an unindexed repeatable?
        /// </summary>
        /// <param name="typeName">Type name of the object</param>
        /// <param name="path">Property path</param>
        /// <returns></returns>
        public bool IsUnindexedRepeatableProperty(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, UnindexedRepeatableAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Is valid for external root?
        /// </summary>
        /// <param name="typeName">Type name of the object</param>
        /// <param name="path">Property path</param>
        /// <returns></returns>
        public bool IsValidForExternalRoot(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, ValidForExternalRootAnnotation).Equals(TrueValue);
        }
 
        /// <summary>
        /// Does this property have an associated extension?
        /// </summary>
        /// <param name="typeName">Object type name</param>
        /// <param name="path">Path to the object</param>
        /// <returns></returns>
        public bool HasExtensionAttribute(XmlQualifiedName typeName, string path)
        {
            // An empty annotation value is treated the same as no extension.
            return !GetExtensionXPath(typeName, path).Equals(string.Empty);
        }

        /// <summary>
        /// Gets the extension X path for this property/value.
        /// </summary>
        /// <param name="typeName">Object type name.</param>
        /// <param name="path">Path.</param>
        /// <returns></returns>
        public string GetExtensionXPath(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, ExtensionXPathAnnotation);
        }

        /// <summary>
        /// Is this property a Denali only property?
        /// </summary>
        /// <param name="typeName">Object type nmae</param>
        /// <param name="path">Path to the object</param>
        /// <returns></returns>
        public bool IsDenaliOnlyProperty(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, DenaliOnlyPropertyAnnotation).Equals(TrueValue);
        }

        // Can only be annotated on types see: TypeAnnotation in Transformations_2003.xsd and Publish_2005.xsd
        public bool IsWeighted(XmlQualifiedName typeName)
        {
            return GetTypeAnnotation(typeName, WeightedAnnotation).Equals(TrueValue);
        }

        // Can only be annotated on types see: TypeAnnotation in Transformations_2003.xsd and Publish_2005.xsd
        public string GetSortByAttribute(XmlQualifiedName typeName)
        {
            return GetTypeAnnotation(typeName, SortByAttributeAnnotation);
        }

        /// <summary>
        /// This overload reads the property-level annotation for one element path. The overload
        /// above reads the type-level annotation.
        /// </summary>
        public string GetSortByAttribute(XmlQualifiedName typeName, string elementToSort)
        {
            return GetAnnotation(typeName, elementToSort, SortByAttributeAnnotation);
        }

        /// <summary>
        /// Checks to see if this child object has a type annotation stating its containing property is required during object construction.
        /// </summary>
        /// <param name="typeName">Type name of the object</param>
        /// <param name="containingProperty">the containing property</param>
        /// <returns>True if required</returns>
        public bool IsContainingPropertyRequired(XmlQualifiedName typeName, string containingProperty)
        {
            return GetAnnotation(typeName, containingProperty, ContainingPropertyRequiredAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Checks to see if this object is annotated as being immutable.
        /// </summary>
        /// <param name="typeName">Name of object type</param>
        /// <param name="path">Path to the object</param>
        /// <returns>True if this type is immutable.</returns>
        public bool IsImmutable(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, ImmutableAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Checks to see if this property value is per user without context.
        /// </summary>
        /// <param name="typeName">Name of the containing Object type</param>
        /// <param name="path">The property path, if group the property root of that group</param>
        /// <returns>True if a per user no context property, false otherwise.</returns>
        public bool IsPropertyPerUserNoContext(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, PerUserNoContextAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Is this property timestamped?
        /// </summary>
        /// <param name="typeName">Object type name</param>
        /// <param name="path">Property path</param>
        /// <returns></returns>
        public bool IsTimestamped(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, TimestampedAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Obtains the timestamp attribute name for a transformer. This value is what the
        /// timestamp extension is named in the target object model.
        /// </summary>
        /// <param name="typeName">Property type name</param>
        /// <param name="path">Property path</param>
        /// <returns>Coordinated extension timestamp name</returns>
        public string GetTimestampAttributeName(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, TimestampAttributeNameAnnotation);
        }

        /// <summary>
        /// Obtains the unique index attribute name for a transformer. This value is what the
        /// unique index extension is named in the target object model.
        /// </summary>
        /// <param name="typeName">Property type name</param>
        /// <param name="path">Property path</param>
        /// <returns>Coordinated extension unique index name</returns>
        public string GetUniqueIndexAttributeName(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, UniqueIndexAttributeNameAnnotation);
        }

        /// <summary>
        /// Obtains the index attribute name for a transformer. This value is what the
        /// index extension is named in the target object model.
        /// </summary>
        /// <param name="typeName">Property type name</param>
        /// <param name="path">Property path</param>
        /// <returns>Coordinated extension index name</returns>
        public string GetIndexAttributeName(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, IndexAttributeNameAnnotation);
        }

        /// <summary>
        /// Obtains the user attribute name for a transformer. This value is what the
        /// user extension is named in the target object model.
        /// </summary>
        /// <param name="typeName">Property type name</param>
        /// <param name="path">Property path</param>
        /// <returns>Coordinated extension user name</returns>
        public string GetUserAttributeName(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, UserAttributeNameAnnotation);
        }

        /// <summary>
        /// Is a particular property / value skippable during export?
        /// </summary>
        /// <param name="typeName">Object type name</param>
        /// <param name="path">Path to the attribute / element</param>
        /// <returns>True if skippable.</returns>
        public bool IsSkippableDuringExport(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, SkippableDuringExportAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Is this property always foreign?
        /// </summary>
        /// <param name="typeName">Object type name</param>
        /// <param name="path">Path to the object</param>
        /// <returns></returns>
        public bool IsAlwaysForeign(XmlQualifiedName typeName, string path)
        {
            // A mirrored property always counts as foreign, even without its own AlwaysForeign
            // annotation.
            return GetAnnotation(typeName, path, AlwaysForeignAnnotation).Equals(TrueValue) || IsMirrored(typeName, path);
        }

        /// <summary>
        /// Should this group be processed when init from cache - most subproperties work the same, 
        /// but a few require processing the group for proxying.
        /// </summary>
        /// <param name="typeName">Object type name</param>
        /// <param name="path">Path to the object</param>
        /// <returns></returns>
        public bool ProcessGroupWhenInitFromCache(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, ProcessGroupWhenInitFromCacheAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Gets the with extracts array for this property/value.
        /// </summary>
        /// <param name="typeName">Object type name.</param>
        /// <param name="path">Path.</param>
        /// <returns></returns>
        public string GetWithExtracts(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, WithExtractsAnnotation);
        }

        /// <summary>
        /// Gets the skippable attributes for this group if this property/value is a group 
        /// </summary>
        /// <param name="typeName">Object type name.</param>
        /// <param name="path">The path or property name of a group, if not a group, will not exist on the XSD path.</param>
        /// <returns></returns>
        public string GetSkippableAttributes(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, SkippableAttributesAnnotation);
        }

        /// <summary>
        /// Gets the missing unique index X path (Highest Subject java type)
        /// </summary>
        /// <param name="typeName">Type name of the object</param>
        /// <param name="path">The path to this property</param>
        /// <returns>XPath expression</returns>
        public string GetMissingUniqueIndexXPath(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, MissingUniqueIndexXPathAnnotation);
        }

        /// <summary>
        /// Gets the extract annotation of the specified property.
        /// </summary>
        /// <param name="typeName">Name of the type of the containing object</param>
        /// <param name="path">The path to this property</param>
        /// <returns>
        /// The extract annotation value if specified, string.empty otherwise.
        /// </returns>
        public string GetExtract(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, ExtractAnnotation);
        }

        /// <summary>
        /// Determines whether the element is included in the automatic transformation.
        /// </summary>
        /// <param name="typeName">Name of the containing type.</param>
        /// <param name="elementPath">The path for the element.</param>
        /// <returns>
        ///   <c>false</c> if the element is annotated as not generic;
        ///   otherwise, <c>true</c>.
        /// </returns>
        internal bool IncludeElementForAutomaticTransformation(XmlQualifiedName typeName, string elementPath)
        {
            // With no annotation, or any value other than "true", the element is included.
            return !GetAnnotation(typeName, elementPath, NotGenericAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Should this node always be pre-populated?
        /// </summary>
        /// <param name="typeName">Name of the type of the containing object</param>
        /// <param name="path">The path to this property</param>
        /// <returns>
        /// True if the property should always be pre-populated
        /// </returns>
        internal bool PrePopulate(XmlQualifiedName typeName, string path)
        {
            return GetAnnotation(typeName, path, PrePopulateAnnotation).Equals(TrueValue);
        }

        /// <summary>
        /// Method to get annotations by name in our properties model.
        /// </summary>
        /// <param name="complexTypeName">Name of owning complex type.</param>
        /// <param name="propertyPath">Path of the annotated value.</param>
        /// <param name="annotationName">Name of annotation.</param>
        /// <returns>Value if specified, string.empty otherwise.</returns>
        public string GetAnnotation(XmlQualifiedName complexTypeName, string propertyPath, string annotationName)
        {
            // Each level is checked before it is indexed, so an unknown type, path or name yields
            // an empty string instead of throwing.
            if (_annotations.ContainsKey(complexTypeName) &&
                _annotations[complexTypeName].ContainsKey(propertyPath) &&
                _annotations[complexTypeName][propertyPath].ContainsKey(annotationName))
            {
                return _annotations[complexTypeName][propertyPath][annotationName];
            }
            return string.Empty;
        }

        /// <summary>
        /// Method to get annotations by name in our properties model.
        /// </summary>
        /// <param name="complexTypeName">Name of owning complex type.</param>
        /// <param name="annotationName">Name of annotation.</param>
        /// <returns>Value if specified, string.empty otherwise.</returns>
        public string GetTypeAnnotation(XmlQualifiedName complexTypeName, string annotationName)
        {
            // An unknown type or annotation name yields an empty string.
            if (_typeAnnotations.ContainsKey(complexTypeName) &&
                _typeAnnotations[complexTypeName].ContainsKey(annotationName))
            {
                return _typeAnnotations[complexTypeName][annotationName];
            }
            return string.Empty;
        }

        public bool IsLink(XmlQualifiedName objectType)
        {
            // The list is searched linearly, and only types cached by CacheSchemaObjects are
            // found.
            if (_linkTypes.Contains(objectType))
            {
                return true;
            }
            return false;
        }

        public XmlSchemaComplexType ValueType
        {
            get { return _corValueType; }
            
        }

        public XmlSchemaComplexType GroupType
        {
            get { return _corGroupType; }
            
        }

        public XmlSchemaComplexType ObjectType
        {
            get { return _corObjectType; }
            
        }

        public XmlSchemaComplexType OneObjectType
        {
            get { return _corOneObjectType; }
            
        }

        public XmlSchemaComplexType ObjectsType
        {
            get { return _corObjectsType; }
            
        }

        public XmlSchemaComplexType LinkType
        {
            get { return _apLinkType; }
            
        }

        public IDictionary<XmlQualifiedName, IDictionary<string, IList<string>>> ObjectContainersByParent
        {
            get { return _objectContainersByParent; }
        }

        private Dictionary<XmlQualifiedName, Dictionary<string, Dictionary<string, string>>> Annotations
        {
            get { return _annotations; }
        }

        public IList<XmlQualifiedName> LinkTypes
        {
            get { return _linkTypes; }
        }

        public XmlSchemaSet SchemaSet
        {
            get { return _schemaSet; }
        }

        public IDictionary<XmlQualifiedName, XmlQualifiedName> NameToTypeDictionary
        {
            get { return _nameToTypeDictionary; }
        }

        public IDictionary<XmlQualifiedName, IList<SchemaTypeParticle>> SchemaOrder { get { return _schemaOrder; } }
        #endregion
    }
}
