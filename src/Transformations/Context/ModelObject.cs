/*
 * Keeps one schema-described object's place in a tree: its identity, its parent, the children it
 * holds grouped by containing property, its relationships, and a 64-bit weight that orders it
 * among its siblings. Schema questions about a property path are passed to the shared SchemaCache,
 * keyed by this object's type name. Index paths built by InbindIndex fill a tree of ModelGroup and
 * ModelValue entries. The First/Next group and value methods walk that tree using enumerator state
 * held on the object, so each walk must start with a First call and read the current entry between
 * calls. RemoveSelf removes children, then detaches from the parent, then removes relationships.
 * ModelLink adds a link target to the base object.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Collections.Generic;
using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Transformations.Xml;
using SchemaCache = Elnerex.Wildcat.AceClient.Transformations.Xml.Schema.SchemaCache;
using SchemaTypeInfo = Elnerex.Wildcat.AceClient.Transformations.Xml.Schema.SchemaTypeInfo;
using PropertyContext = Elnerex.Wildcat.AceClient.Transformations.Xml.Schema.PropertyContext;
using SchemaEntryType = Elnerex.Wildcat.AceClient.Transformations.Xml.Schema.SchemaEntryType;
using CacheAvailability = Elnerex.Wildcat.AceClient.Transformations.Xml.Schema.CacheAvailability;

namespace Elnerex.Wildcat.AceClient.Transformations.Context
{
	/// <summary>
	/// A class representing information about an ApModelObject retrieved from schema documents
	/// </summary>
	internal class ModelObject
	{
		#region Private Members
		internal class ModelObjectComparer : Comparer<ModelObject>
		{
			internal ModelObjectComparer() :
				base()
			{

			}

			/// <summary>
			/// Orders by Weight first and breaks ties with a culture-sensitive comparison of
			/// IdString, so siblings with equal weights still sort in a repeatable order.
			/// </summary>
			public override int Compare(ModelObject x, ModelObject y)
			{
				if (x.Weight != y.Weight)
					return x.Weight.CompareTo(y.Weight);
				else
					return x.IdString.CompareTo(y.IdString);
			}
		}

		/// <summary>
		/// Lock object for the double-checked creation of the single shared comparer in the
		/// Comparer property.
		/// </summary>
		private static object _comparerGuard = new object();
		private static ModelObjectComparer _comparer = null;
		/// <summary>
		/// Per-type schema entries keyed by property path, looked up once on first use of MySchema.
		/// </summary>
		private IDictionary<string, SchemaTypeInfo> _mySchemaCache;
		protected Guid _id;
		protected string _idString;
		protected string _documentId;
		protected ModelObject _parent;
		/// <summary>
		/// Each list here is also the Siblings list of every object in it (see AddModelObject), so
		/// sorting a list here reorders those siblings.
		/// </summary>
		protected IDictionary<XmlQualifiedName, List<ModelObject>> _objectsByContainingProperty =
			new Dictionary<XmlQualifiedName, List<ModelObject>>();
		private List<ModelObject> _siblings;
		protected List<ModelObject> _rebalancedObjects;
		private SchemaCache _schemaCache;
		private XmlQualifiedName _complexTypeName;
		/// <summary>
		/// One enumerator per level of group nesting; the top enumerator's Current is the group
		/// being visited. Null means no group walk is in progress.
		/// </summary>
		private Stack<IEnumerator<ModelGroup>> _groupEnumeratorStack;
		private IEnumerator<ModelValue> _valueEnumerator;
		/// <summary>
		/// Cursor over the object-container element names, set by FirstObjectObjectsProperty and
		/// cleared when it runs out.
		/// </summary>
		private IEnumerator<XmlQualifiedName> _objectObjectsPropertiesEnumerator;
		private long _weight;
		private List<ModelRelationship> _relationships;
		/// <summary>
		/// Read position for GetNextRelationshipId; each call advances it by one.
		/// </summary>
		private int _currentRelationshipIndex;
		// Maps from XmlQualifiedName of group element to ModelGroup
		private Dictionary<string, ModelGroup> _groups;
		private List<ModelValue> _values;
		internal const string RelationshipName = "Relationship";
		internal const string IconMarkerElementName = "IconMarker";
		internal const string StockIconMarkerElementName = "StockIconMarker";
		internal const string CustomIconMarkerElementName = "CustomIconMarker";
		internal const string IconElementName = "Icon";
		internal const string IconsElementName = "Icons";
		internal const string IconMarkersElementName = "IconMarkers";
		internal const string PathSeparator = "/";
		internal const string Dot = ".";
		internal const string PathAttributeSeparator = "/@";
		/// <summary>
		/// Gap between neighbouring weights, 2^32, after an equal-spacing pass.
		/// </summary>
		private const long WeightIncrement = 0x100000000;
		/// <summary>
		/// Limits the list length so that (position - 1 - count / 2) * 2^32 fits in a long. At the
		/// maximum count the largest weight is (2^31 - 1) * 2^32, which is just below
		/// long.MaxValue.
		/// </summary>
		private const long WeightCountMaximum = 0xffffffff;
		private const string ApNamespace = "http://schemas.elnerex.com/MindManager/Application/2003";
		private const string LogCategoryName = "XSLT";


		#endregion

		#region Construction
		internal ModelObject(Guid id, ModelObject parent, string documentId, SchemaCache schemaCache)
		{
			_id = id;
			_documentId = documentId;
			// Sixteen Guid bytes encode to a 24-character base64 string. The comparer uses it as
			// the tie-breaker and the log messages print it.
			_idString = Convert.ToBase64String(_id.ToByteArray());
			_parent = parent;
			_schemaCache = schemaCache;
		}

		internal ModelObject(Guid id, ModelObject parent, string documentId, XmlQualifiedName complexTypeName, SchemaCache schemaCache) :
			this(id, parent, documentId, schemaCache)
		{
			// The constructor without a type name leaves this null, and the schema lookups and
			// MySchema all key on TypeName.
			_complexTypeName = complexTypeName;
			ClientLogManager.LogWriter.Log(LogLevel.Debug, LogCategoryName, () =>
					{
						string text = string.Format("{2}: New Model Object {0} {1}", TypeName.Name, _idString, _documentId);
						return LogFormatter.LogWithDescription(LogLevel.Debug, text, LogCategoryName, text);
					});
		}

		#endregion


		#region Weighting functions

		/// <summary>
		/// Sets the weight of this using the object's position in a list and how
		/// many objects are in the list. This should be performed before adding
		/// the object to a list.  After adding objects to the list the list
		/// should be rebalanced to ensure equal spacing.
		/// </summary>
		/// <param name="position">1 corresponds to the first object in an unordered
		/// list.</param>
		/// <param name="count">The length of the list</param>
		/// <returns>The new weight</returns>
		internal long WeightByPositionAndCount(long position, long count)
		{
			// Guards the multiplication on the next line against long overflow.
			if (count > WeightCountMaximum)
				throw new InvalidOperationException("ErrorWeightingCountExceededMax");
			// Spreads the weights around zero. For count 4, positions 1 to 4 give -2, -1, 0 and 1
			// times 2^32. For count 3 they give -1, 0 and 1 times 2^32.
			_weight = ((position - 1) - (count / 2)) * WeightIncrement;
			return _weight;
		}

		/// <summary>
		/// Rebalance weights for a list.  This should be used any time the list needs resorted.
		/// </summary>
		internal bool WeightByPosition(int position)
		{
			// A true result means there was no free integer weight at the requested slot, so
			// _weight was left unchanged and the list needs a Rebalance.
			bool tooCloseToRebalance = false;
			bool wasInList = false;
			// With no sibling list, nothing changes and the method returns false.
			if (Siblings != null)
			{
				// Takes this object out first so that position indexes only the other siblings and
				// its old weight does not narrow the gaps.
				if (Siblings.Contains(this))
				{
					wasInList = true;
					Siblings.Remove(this);
				}
				// The only member of a list gets the central weight 0.
				if (Siblings.Count == 0)
					_weight = 0;
				else
				{
					ulong positiveSpace;
					if (position == 0)
					{
						// Distance from long.MinValue to the first weight. In an unchecked context
						// the long subtraction wraps and the cast to ulong recovers the true
						// distance; for a first weight of 0 the result is 2^63.
						positiveSpace = (ulong)(Siblings[0].Weight - long.MinValue);
						if (positiveSpace > WeightIncrement)
							// Plenty of space, use normal equal spacing
							_weight = Siblings[0].Weight - WeightIncrement;
						else if (positiveSpace > 0)
							_weight = long.MinValue + (long)positiveSpace / 2;
						else
							tooCloseToRebalance = true;
					}
					else if (position >= Siblings.Count)
					{
						// Room left above the last weight, computed the same way as at the front.
						positiveSpace = (ulong)(long.MaxValue - Siblings[Siblings.Count - 1].Weight);
						if (positiveSpace > WeightIncrement)
							// Plenty of space, use normal equal spacing
							_weight = Siblings[Siblings.Count - 1].Weight + WeightIncrement;
						else if (positiveSpace > 0)
							_weight = Siblings[Siblings.Count - 1].Weight + (long)positiveSpace / 2;
						else
							tooCloseToRebalance = true;
					}
					else
					{
						// Inserting between neighbours position-1 and position. The gap must
						// exceed 1 for the midpoint to differ from both. Weights 0 and 2^32 give
						// 2^31; weights 5 and 6 leave no room, so the result is true.
						positiveSpace = (ulong)(Siblings[position].Weight - Siblings[position - 1].Weight);
						if (positiveSpace > 1)
							_weight = Siblings[position - 1].Weight + (long)positiveSpace / 2;
						else
							tooCloseToRebalance = true;
					}
				}
				// An object that was not already in Siblings gets a weight here but is not added
				// to the list.
				if (wasInList)
					Siblings.Add(this);
				// Re-sorting puts the re-added object at its new weight's place.
				_siblings.Sort(Comparer);
			}
			return tooCloseToRebalance;
		}


		#endregion

		#region Public methods

		/// <summary>
		/// Recursively removes all child relationships and children objects, and then itself
		/// from the specified collection.
		/// Should be overridden if objects can contain an object by a means outside 
		/// of _siblings.
		/// </summary>
		/// <param name="modelObjects"></param>
		/// <param name="relationships"></param>
		internal virtual void RemoveSelf(Dictionary<Guid, ModelObject> modelObjects, List<ModelRelationship> relationships)
		{
			// Removal order: the object leaves the lookup map, then its children are removed
			// recursively, then it detaches from its parent, then its relationships are removed.
			ClientLogManager.LogWriter.Log(LogLevel.Debug, LogCategoryName, () =>
				{
					string text = string.Format("{2}: Remove {0} {1}", TypeName.Name, IdString, _documentId);
					return LogFormatter.LogWithDescription(LogLevel.Debug, text, LogCategoryName, text);
				});
			modelObjects.Remove(_id);
			foreach (List<ModelObject> propertyObjects in _objectsByContainingProperty.Values)
			{
				// Takes a copy because each child's RemoveSelf calls back into this object's
				// RemoveChild, which would change the list while the loop runs.
				ModelObject[] dependents = new ModelObject[propertyObjects.Count];
				propertyObjects.CopyTo(dependents);
				foreach (ModelObject dependent in dependents)
					dependent.RemoveSelf(modelObjects, relationships);
			}

			// Detaching from the parent removes this object from the parent's property lists and,
			// for a relationship, from the parent's relationship list.
			if (Parent != null)
			{
				Parent.RemoveChild(this);
			}

			if (_relationships != null)
			{
				// Copies for the same reason as the children: a relationship's own removal may
				// change _relationships during the loop.
				ModelRelationship[] dependentRelationships = new ModelRelationship[_relationships.Count];
				_relationships.CopyTo(dependentRelationships);
				foreach (ModelRelationship dependent in dependentRelationships)
					dependent.RemoveSelf(modelObjects, relationships);
				_relationships = null; // to speed up cleanup
			}
		}

		internal virtual void RemoveChild(ModelObject modelObject)
		{
			// Searches every property list, because the caller does not say which property held
			// the child. List.Remove takes out only the first match and does nothing if the child
			// is absent.
			foreach (List<ModelObject> objectsViaProperty in _objectsByContainingProperty.Values)
				objectsViaProperty.Remove(modelObject);

			// Relationships are ModelObjects too, so one detach call also clears them from
			// _relationships.
			ModelRelationship relationship = modelObject as ModelRelationship;

			if (_relationships != null && relationship != null)
				_relationships.Remove(relationship);
		}

		internal Guid GetNextRelationshipId()
		{
			// Returns Guid.Empty once the list is absent or exhausted, so callers loop until they
			// get the empty Guid.
			if (_relationships == null || _currentRelationshipIndex >= _relationships.Count)
				return Guid.Empty;

			return _relationships[_currentRelationshipIndex++].Id;
		}



		internal virtual void AddModelObject(ModelObject simpleObject, XmlQualifiedName containingProperty)
		{
			// The list for a property is created on first use. The same object added twice appears
			// twice.
			if (!_objectsByContainingProperty.Keys.Contains(containingProperty))
				_objectsByContainingProperty.Add(containingProperty, new List<ModelObject>());
			_objectsByContainingProperty[containingProperty].Add(simpleObject);
			// Sharing the list reference lets WeightByPosition find and reorder the child's
			// siblings directly.
			simpleObject.Siblings = _objectsByContainingProperty[containingProperty];
		}

		/// <summary>
		/// Rebalances and orders the ApModelObjects contained by the
		/// specified containing property.
		/// </summary>
		/// <param name="propertyName">The name of the containing property.</param>
		internal void Rebalance(XmlQualifiedName propertyName)
		{
			// Assigns evenly spaced weights in the list's current order, 1-based. The dictionary
			// indexer throws if no object was ever added under propertyName.
			for (int i = 1; i <= _objectsByContainingProperty[propertyName].Count; i++)
				_objectsByContainingProperty[propertyName][i - 1].WeightByPositionAndCount(i, _objectsByContainingProperty[propertyName].Count);
			// The new weights strictly increase with list index, so this sort keeps the existing
			// order.
			_objectsByContainingProperty[propertyName].Sort(Comparer);
			_rebalancedObjects = _objectsByContainingProperty[propertyName];
		}

		#endregion
		#region Schema data retrieval

		internal string GetNamespacePrefix(string path)
		{
			return _schemaCache.GetNamespacePrefix(TypeName, path);
		}

		internal PropertyContext GetPropertyContext(string path)
		{
			return _schemaCache.GetPropertyContext(TypeName, path);
		}

		internal bool IsUnindexedRepeatableProperty(string path)
		{
			return _schemaCache.IsUnindexedRepeatableProperty(TypeName, path);
		}

		internal bool IsMirrored(string path)
		{
			return _schemaCache.IsMirrored(TypeName, path);
		}

		internal bool IsValidForExternalRoot(string path)
		{
			return _schemaCache.IsValidForExternalRoot(TypeName, path);
		}

		internal bool HasExtensionAttribute(string path)
		{
			return _schemaCache.HasExtensionAttribute(TypeName, path);
		}

		internal bool IsDenaliOnlyProperty(string path)
		{
			return _schemaCache.IsDenaliOnlyProperty(TypeName, path);
		}

		internal string GetExtractExtension(string path, XPathNodeIterator parentPropertyNode)
		{
			string value = String.Empty;
			string xPath = _schemaCache.GetExtensionXPath(TypeName, path);
			// An empty extension XPath means the schema defines no extension for this path, and
			// the result is empty.
			if (!xPath.Equals(String.Empty))
			{
				// This moves the caller's iterator forward by one node. Only that node is
				// searched.
				if (parentPropertyNode.MoveNext())
				{
					XPathNavigator extensionAttributeNode =
						parentPropertyNode.Current.SelectSingleNode(xPath, NamespaceManager.Manager);
					if (extensionAttributeNode != null)
					{
						value = extensionAttributeNode.Value;
					}
				}
			}

			// Keeps the text from the last dot on, dot included: "a.b.pdf" becomes ".pdf". A value
			// without a dot comes back whole.
			if (value.Contains(Dot))
				value = value.Substring(value.LastIndexOf(Dot));
			return value;
		}

		internal bool IsWeighted()
		{
			return _schemaCache.IsWeighted(TypeName);
		}

		internal bool IsContainingPropertyRequired(string path)
		{
			return _schemaCache.IsContainingPropertyRequired(TypeName, path);
		}

		internal bool IsImmutable(string path)
		{
			return _schemaCache.IsImmutable(TypeName, path);
		}

		internal bool IsPropertyPerUserNoContext(string path)
		{
			return _schemaCache.IsPropertyPerUserNoContext(TypeName, path);
		}

		internal bool IsTimestamped(string path)
		{
			return _schemaCache.IsTimestamped(TypeName, path);
		}

		internal CacheAvailability GetCacheAvailability(string path)
		{
			return _schemaCache.GetCacheAvailability(TypeName, path);
		}

		internal string GetTimestampAttributeName(string path)
		{
			return _schemaCache.GetTimestampAttributeName(TypeName, path);
		}

		internal string GetUniqueIndexAttributeName(string path)
		{
			return _schemaCache.GetUniqueIndexAttributeName(TypeName, path);
		}

		internal string GetIndexAttributeName(string path)
		{
			return _schemaCache.GetIndexAttributeName(TypeName, path);
		}

		internal string GetUserAttributeName(string path)
		{
			return _schemaCache.GetUserAttributeName(TypeName, path);
		}

		internal bool IsSkippableDuringExport(string path)
		{
			return _schemaCache.IsSkippableDuringExport(TypeName, path);
		}

		internal bool IsAlwaysForeign(string path)
		{
			return _schemaCache.IsAlwaysForeign(TypeName, path);
		}

		internal bool ProcessGroupWhenInitFromCache(string path)
		{
			return _schemaCache.ProcessGroupWhenInitFromCache(TypeName, path);
		}

		internal string GetWithExtracts(string path)
		{
			return _schemaCache.GetWithExtracts(TypeName, path);
		}

		internal string GetSkippableAttributes(string path)
		{
			return _schemaCache.GetSkippableAttributes(TypeName, path);
		}

		internal string GetMissingUniqueIndexAttributeValue(string path, XPathNodeIterator iterator)
		{
			string value = string.Empty;
			string xpath = _schemaCache.GetMissingUniqueIndexXPath(TypeName, path);
			// The result is empty unless the schema gives an XPath and the iterator yields a node;
			// in that case the iterator is advanced by one.
			if (!xpath.Equals(String.Empty))
			{
				if (iterator.MoveNext())
				{
					XPathNavigator uniqueIndexAttributeNode =
						iterator.Current.SelectSingleNode(xpath, NamespaceManager.Manager);
					if (uniqueIndexAttributeNode != null)
					{
						value = uniqueIndexAttributeNode.Value;
					}
					else
					{
						// When the node lacks the attribute, a fresh Guid in base64 form is used,
						// so repeated calls give different values.
						value = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
					}
				}
			}
			return value;
		}

		internal string GetExtract(string path)
		{
			return _schemaCache.GetExtract(TypeName, path);
		}

		internal bool IncludeElementForAutomaticTransformation(string path)
		{
			return _schemaCache.IncludeElementForAutomaticTransformation(TypeName, path);
		}

		internal bool PrePopulate(string path)
		{
			return _schemaCache.PrePopulate(TypeName, path);
		}

		#endregion
		#region Type Info

		internal XmlQualifiedName GetObjectName()
		{
			// Stock and custom icon markers report the shared IconMarker name in the application
			// namespace. Every other object reports its own type name.
			if (TypeName.Name.Equals(StockIconMarkerElementName) || TypeName.Name.Equals(CustomIconMarkerElementName))
				return XmlQNameFactory.GetXmlQualifiedName(IconMarkerElementName, ApNamespace);
			else
				return TypeName;
		}

		internal bool IsTyped()
		{
			if (TypeName.Name.Equals(StockIconMarkerElementName) || TypeName.Name.Equals(CustomIconMarkerElementName))
				return true;
			else
				return false;
		}

		internal bool IsSingleObjectProperty(string path)
		{
			bool isSingleObject = false;
			// Paths that are not in the schema count as not single-object.
			if (MySchema.ContainsKey(path))
			{
				isSingleObject = MySchema[path].EntryType == SchemaEntryType.SingleObjectContainer;
			}
			return isSingleObject;
		}

		internal static bool IsTypedElement(XmlQualifiedName elementName)
		{
			// Only the local name is compared; the namespace is ignored. The same holds in
			// PropertyContainsTypedObjects.
			if (elementName.Name.Equals(IconElementName))
				return true;
			else
				return false;
		}

		internal static bool PropertyContainsTypedObjects(XmlQualifiedName elementName)
		{
			if (elementName.Name.Equals(IconMarkersElementName) || elementName.Name.Equals(IconsElementName))
				return true;
			else
				return false;
		}

		#endregion

		#region Enumeration routines

		/// <summary>
		/// Creating _groups first matters: InbindIndex calls this method whenever _groups is null,
		/// so assigning it here keeps the nested InbindIndex calls below from starting it again.
		/// </summary>
		private void PrePopulateGroups()
		{
			// Prepopulate groups with elements with PrePopulate=true
			_groups = new Dictionary<string, ModelGroup>();

			List<string> notPrepopulatedPaths = new List<string>();
			foreach (string schemaPath in MySchema.Keys)
			{
				// A path is excluded when its own PrePopulate flag is false or its parent path is
				// already excluded. The parent check only sees paths visited earlier, so it
				// depends on parents coming before children in key order.
				if (!PrePopulate(schemaPath))
					notPrepopulatedPaths.Add(schemaPath);
				else if (schemaPath.Contains(PathSeparator))
				{
					string parentPath = schemaPath.Substring(0, schemaPath.LastIndexOf(PathSeparator));
					if (notPrepopulatedPaths.Contains(parentPath))
						notPrepopulatedPaths.Add(schemaPath);
				}

				if (!notPrepopulatedPaths.Contains(schemaPath))
				{
					SchemaTypeInfo typeInfo = MySchema[schemaPath];
					if (typeInfo.EntryType == SchemaEntryType.Value ||
						typeInfo.EntryType == SchemaEntryType.SingleObjectContainer ||
						typeInfo.EntryType == SchemaEntryType.ObjectsContainer ||
						typeInfo.EntryType == SchemaEntryType.Group)
					{
						string propertyElementName;
						int lastPathSeperatorIndex = schemaPath.LastIndexOf(PathSeparator);
						if (lastPathSeperatorIndex != -1)
							propertyElementName = schemaPath.Substring(lastPathSeperatorIndex + 1);
						else
							propertyElementName = schemaPath;
						// Top-level paths, which have no separator, are not indexed here; only
						// nested value, container and group entries marked for automatic
						// transformation are.
						if (schemaPath.Contains(PathSeparator) && IncludeElementForAutomaticTransformation(schemaPath))
							InbindIndex(propertyElementName, SchemaPathToIndexPath(schemaPath));
					}
				}
			}
		}

		/// <summary>
		/// Builds an index path by dropping the leaf name, listing the enclosing names innermost
		/// first, and setting every index to "0". For "A/B/C" the result is "0#B#0#A#0"; for a
		/// single name "A" it is empty.
		/// </summary>
		internal static string SchemaPathToIndexPath(string schemaPath)
		{
			StringBuilder indexPath = new StringBuilder();
			string[] pathElementNames = schemaPath.Split(PathSeparator[0]);
			if (pathElementNames.Length > 1)
			{
				indexPath.Append("0");
				for (int i = pathElementNames.Length - 2; i >= 0; i--)
					indexPath.Append("#").Append(pathElementNames[i]).Append("#0");
			}
			return indexPath.ToString();
		}

		/// <summary>
		/// Reverses SchemaPathToIndexPath by reading the names at odd positions from the end back
		/// to the start. For "0#B#0#A#0" and "C" it builds "A/B/C". An index path without '#'
		/// yields the element name alone.
		/// </summary>
		internal static string IndexPathToSchemaPath(string indexPath, string elementName)
		{
			StringBuilder schemaPath = new StringBuilder();
			string[] indexPathParts = indexPath.Split('#');
			if (indexPathParts.Length != 1)
				for (int i = indexPathParts.Length - 2; i > 0; i -= 2)
				{
					schemaPath.Append(indexPathParts[i]);
					if (i > 2)
						schemaPath.Append(PathSeparator);
				}
			if (schemaPath.Length > 0)
				schemaPath.Append(PathSeparator);
			schemaPath.Append(elementName);
			return schemaPath.ToString();
		}

		/// <summary>
		/// Places a value into the group tree according to its index path. The index path
		/// alternates index and group name, with the value's own index first and the outermost
		/// group last.
		/// </summary>
		internal void InbindIndex(string propertyElementName, string propertyIndex)
		{
			if (_values == null)
				_values = new List<ModelValue>();
			// An empty index path marks a top-level value with no index; its Index and IndexPath
			// stay null.
			if (propertyIndex.Length == 0)
			{
				ModelValue value = new ModelValue(XmlQNameFactory.GetXmlQualifiedName(propertyElementName, ApNamespace));
				// ModelValue is a struct, so Contains compares name, index and index path. A value
				// that is already present is not added again.
				if (!_values.Contains(value))
					_values.Add(value);
			}
			else
			{
				string[] indexPathElements = propertyIndex.Split('#');

				// A single part is an index with no enclosing group, so the value stays at top
				// level.
				if (indexPathElements.Length == 1)
				{
					ModelValue value = new ModelValue(
						XmlQNameFactory.GetXmlQualifiedName(propertyElementName, ApNamespace),
						indexPathElements[0],
						propertyIndex);
					if (!_values.Contains(value))
						_values.Add(value);
				}
				else
				{
					// The schema-driven groups are filled in only when the first grouped value
					// arrives.
					if (_groups == null)
						PrePopulateGroups();

					// Loop starting at 1st group through n-th group
					Dictionary<string, ModelGroup> currentGroupContainer = _groups;
					// Walks the (name, index) pairs from outermost to innermost. For "0#B#0#A#0":
					// at i=4 it finds or creates group A with index "0" and descends; at i=2 it
					// finds or creates group B with index "0" and adds the value with index "0".
					for (int i = indexPathElements.Length - 1; i > 0; i -= 2)
					{
						XmlQualifiedName groupType = XmlQNameFactory.GetXmlQualifiedName(indexPathElements[i - 1], ApNamespace);
						string groupIndex = indexPathElements[i];

						// The key joins the group's qualified name and its index with '#', so the
						// same group type can appear once per index.
						string key = ModelGroup.FormatKey(groupType, groupIndex);
						ModelGroup group;
						if (!currentGroupContainer.TryGetValue(key, out group))
						{
							group = new ModelGroup(groupType, groupIndex);
							currentGroupContainer.Add(key, group);
						}

						// ModelGroup is a struct and the local variable is a copy, but its Groups
						// and Values are shared references, so changes made through the copy reach
						// the stored group.
						if (i > 2)
							currentGroupContainer = group.Groups;
						else
						// Add value to group
						{
							ModelValue value = new ModelValue(
								XmlQNameFactory.GetXmlQualifiedName(propertyElementName, ApNamespace),
								indexPathElements[0],
								propertyIndex);
							if (!group.Values.Contains(value))
								group.Values.Add(value);
						}
					}
				}
			}
			return;
		}

		internal bool IsContainedObject(string path, XmlQualifiedName objectName)
		{
			// IconMarker is special case since they are contained in IconMarkers rather than iconmarkers
			if(objectName.Name.EndsWith(IconMarkerElementName))
			{
				if(path.EndsWith(IconMarkersElementName))
				return true;
			}
			else if (MySchema.ContainsKey(path))
			{
				// XmlQualifiedName equality compares both the local name and the namespace.
				if (MySchema[path].ContainedTypeName == objectName)
					return true;
			}
			return false;
		}

		internal XmlQualifiedName FindContainingProperty(XmlQualifiedName objectType)
		{
			// Looks up the schema path of the property that holds objectType for this type and
			// returns that property's element name, or null if this type holds no such objects.
			if (_schemaCache.ContainersByObject[TypeName].ContainsKey(objectType))
			{
				// this is the path
				string path = _schemaCache.ContainersByObject[TypeName][objectType];
				// return the element name
				return MySchema[path].ElementName;
			}
			else
				return null;
		}

		internal string FindContainingPropertyPath(XmlQualifiedName objectType)
		{
			if (_schemaCache.ContainersByObject[TypeName].ContainsKey(objectType))
			{
				return _schemaCache.ContainersByObject[TypeName][objectType];
			}
			else
				return string.Empty;
		}
		internal bool Exists(string path)
		{
			if (MySchema.ContainsKey(path))
				return true;
			else
				return false;
		}

		internal XmlQualifiedName GetApTypeByPath(string path)
		{
			if (MySchema.ContainsKey(path))
				return MySchema[path].TypeName;
			else
				return null;
		}

		internal bool IsGroupProperty(string path)
		{
			if (MySchema.ContainsKey(path))
				return MySchema[path].EntryType == SchemaEntryType.Group;
			else
				return false;
		}

		internal bool IsOneObjectOrObjectsProperty(string path)
		{
			bool returnVal = false;
			if (MySchema.ContainsKey(path))
			{
				SchemaEntryType type = MySchema[path].EntryType;
				returnVal = type == SchemaEntryType.SingleObjectContainer || type == SchemaEntryType.ObjectsContainer;
			}
			return returnVal;
		}

		internal bool IsAttribute(string path, string attributeName)
		{
			// Attributes are stored in the schema under "path/@name".
			string key = path + PathAttributeSeparator + attributeName;
			return MySchema.ContainsKey(key);
		}

		internal bool IsKnown(string path, string attributeName)
		{
			bool returnVal = IsAttribute(path, attributeName);
			// Falls back to a child element key, "path/name", so the method accepts either an
			// attribute or an element.
			if (!returnVal)
				returnVal = MySchema.ContainsKey(path + "/" + attributeName);
			return returnVal;
		}

		internal IEnumerator<XmlQualifiedName> GetObjectObjectsElementNames(string parentPath, XPathNodeIterator existingObjectContainers)
		{
			List<XmlQualifiedName> objectObjectsElementNames = new List<XmlQualifiedName>();

			// Starts with the schema's object containers under parentPath that are marked for
			// automatic transformation.
			if (_schemaCache.ObjectContainersByParent.ContainsKey(TypeName) &&
				_schemaCache.ObjectContainersByParent[TypeName].ContainsKey(parentPath))
			{
				foreach (string path in _schemaCache.ObjectContainersByParent[TypeName][parentPath])
				{
					if (IncludeElementForAutomaticTransformation(path))
						objectObjectsElementNames.Add(MySchema[path].ElementName);
				}
			}

			// Only at the root, where parentPath is empty, are containers found in the document
			// added. The caller's iterator is consumed, and each node's inner XML is used as a
			// local name in the application namespace. Names already listed are skipped.
			if (String.IsNullOrEmpty(parentPath) && existingObjectContainers != null)
				while (existingObjectContainers.MoveNext())
				{
					XmlQualifiedName existingContainer = XmlQNameFactory.GetXmlQualifiedName(existingObjectContainers.Current.InnerXml, ApNamespace);
					if (!objectObjectsElementNames.Contains(existingContainer))
						objectObjectsElementNames.Add(existingContainer);
				}

			return objectObjectsElementNames.GetEnumerator();
		}

		/// <summary>
		/// Either starts a group walk at the top level or, when called while a group is current,
		/// descends into that group's child groups. Example with top groups A (child B) and C:
		/// First gives A, First gives B, Next gives null and pops back to A's level, Next gives C,
		/// and Next gives null and ends the walk.
		/// </summary>
		internal XmlQualifiedName FirstGroupProperty()
		{
			if (_groups == null)
				return null;

			if (_groupEnumeratorStack == null)
			{
				// first group property, so construct stack and push enumerator of groups
				_groupEnumeratorStack = new Stack<IEnumerator<ModelGroup>>();
				_groupEnumeratorStack.Push(_groups.Values.GetEnumerator());
			}
			else if (_groupEnumeratorStack.Peek().Current.Groups.Count > 0)
			{
				// child group property, so push enumerator of groups for the child group
				_groupEnumeratorStack.Push(_groupEnumeratorStack.Peek().Current.Groups.Values.GetEnumerator());
			}
			else
				return null;

			// If the new level turns out empty the enumerator is still pushed; the next
			// NextGroupProperty call pops it.
			if (_groupEnumeratorStack.Peek().MoveNext())
				return _groupEnumeratorStack.Peek().Current.Name;
			else
				return null;
		}

		internal XmlQualifiedName NextGroupProperty()
		{
			if (_groupEnumeratorStack != null)
			{
				if (_groupEnumeratorStack.Peek().MoveNext())
					// more groups of same type, so return current group instead
					return _groupEnumeratorStack.Peek().Current.Name;
				else
				{
					// No more groups of that type, so remove the enumerator from the stack
					//  Do it here because FirstGroupProperty would have to check for an empty enumerator first (to support an empty property)
					_groupEnumeratorStack.Pop();
					if (_groupEnumeratorStack.Count == 0)
						_groupEnumeratorStack = null;
				}
			}
			// A null result after a pop does not move the parent level forward; the caller must
			// call NextGroupProperty again to advance it.
			return null;
		}

		/// <summary>
		/// Valid only while a group walk is positioned on a group, after a non-null result from
		/// FirstGroupProperty or NextGroupProperty.
		/// </summary>
		internal string GetCurrentGroupIndex()
		{
			if (_groupEnumeratorStack != null)
				return _groupEnumeratorStack.Peek().Current.Index;
			else
				return null;
		}

		internal XmlQualifiedName FirstValueProperty()
		{
			// During a group walk the values of the current group are listed; otherwise the
			// top-level values are listed.
			if (_groupEnumeratorStack != null)
				_valueEnumerator = _groupEnumeratorStack.Peek().Current.Values.GetEnumerator();
			else
			{
				if (_values == null)
					return null;
				_valueEnumerator = _values.GetEnumerator();
			}

			if (_valueEnumerator.MoveNext())
				return _valueEnumerator.Current.Name;
			else
				return null;
		}

		/// <summary>
		/// Clears the enumerator when it runs out, so the GetCurrentValue methods then return null.
		/// </summary>
		internal XmlQualifiedName NextValueProperty()
		{
			if (_valueEnumerator != null)
			{
				if (_valueEnumerator.MoveNext())
					return _valueEnumerator.Current.Name;
				else
					_valueEnumerator = null;
			}
			return null;
		}

		internal string GetCurrentValueIndexPath()
		{
			if (_valueEnumerator != null)
				return _valueEnumerator.Current.IndexPath;
			else
				return null;
		}

		internal XmlQualifiedName GetCurrentValueName()
		{
			if (_valueEnumerator != null)
				return _valueEnumerator.Current.Name;
			else
				return null;
		}

		internal string GetCurrentValueIndex()
		{
			if (_valueEnumerator != null)
				return _valueEnumerator.Current.Index;
			else
				return null;
		}

		/// <summary>
		/// Gets the first property of the xml.
		/// </summary>
		/// <returns></returns>
		internal XmlQualifiedName FirstObjectObjectsProperty(string path, XPathNodeIterator existingObjectContainers)
		{
			// Replaces any earlier walk; the element names are collected up front by
			// GetObjectObjectsElementNames.
			_objectObjectsPropertiesEnumerator = GetObjectObjectsElementNames(path, existingObjectContainers);
			if (_objectObjectsPropertiesEnumerator.MoveNext())
				return _objectObjectsPropertiesEnumerator.Current;
			else
			{
				_objectObjectsPropertiesEnumerator = null;
				return null;
			}
		}

		internal XmlQualifiedName NextObjectObjectsProperty()
		{
			if (_objectObjectsPropertiesEnumerator != null && _objectObjectsPropertiesEnumerator.MoveNext())
				return _objectObjectsPropertiesEnumerator.Current;
			else
			{
				_objectObjectsPropertiesEnumerator = null;
				return null;
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Cached after the first read. TypeName cannot change after construction, so the cached
		/// entries stay valid.
		/// </summary>
		private IDictionary<string, SchemaTypeInfo> MySchema
		{
			get
			{
				if (_mySchemaCache == null)
					_mySchemaCache = _schemaCache.ObjectTypes[TypeName];
				return _mySchemaCache;
			}
		}

		internal List<ModelObject> Siblings
		{
			get { return _siblings; }
			set { _siblings = value; }
		}

		internal long Weight
		{
			get { return _weight; }
			set { _weight = value; }
		}
		/// <summary>
		/// Double-checked locking: the unlocked test avoids the lock once the comparer exists, and
		/// the test inside the lock stops two threads from each creating one.
		/// </summary>
		internal static Comparer<ModelObject> Comparer
		{
			get
			{
				if (_comparer == null)
				{
					lock (_comparerGuard)
					{
						if (_comparer == null)
							_comparer = new ModelObjectComparer();
					}
				}
				return _comparer;
			}
		}

		internal Guid Id
		{
			get { return _id; }
		}

		internal string IdString
		{
			get { return _idString; }
		}

		internal XmlQualifiedName TypeName
		{
			get { return _complexTypeName; }
		}

		internal ModelObject Parent
		{
			get { return _parent; }
		}
		#endregion

		#region Relationships


		internal void AddRelationship(ModelRelationship relationship)
		{
			// The list is created on first use. Adding the same relationship again gives a
			// duplicate entry.
			if (_relationships == null)
				_relationships = new List<ModelRelationship>();
			_relationships.Add(relationship);
		}

		internal bool HasRelationship(ModelRelationship relationship)
		{
			bool hasRelationship = false;

			if (_relationships != null && _relationships.Find(delegate(ModelRelationship relationshipToTest)
			{
				// Matches by Id rather than by reference, so a different instance with the same Id
				// counts as present.
				return relationshipToTest.Id == relationship.Id;
			}) != null)
				hasRelationship = true;
			return hasRelationship;
		}

		#endregion
	}
	/// <summary>
	/// A leaf entry in the group tree. Index holds the value's own index (the first part of its
	/// index path) and IndexPath holds the full path; both are null for top-level values.
	/// </summary>
	internal struct ModelValue
	{
		private XmlQualifiedName _name;
		// groupContainer could overlap with group or value nodes, but should be kept on full value path
		private string _index;
		private string _indexPath;

		internal ModelValue(XmlQualifiedName name, string index, string indexPath)
		{
			_name = name;
			_index = index;
			_indexPath = indexPath;
		}

		internal ModelValue(XmlQualifiedName name)
		{
			_name = name;
			_index = null;
			_indexPath = null;
		}

		internal XmlQualifiedName Name
		{
			get { return _name; }
		}
		internal string Index
		{
			get { return _index; }
		}

		internal string IndexPath
		{
			get { return _indexPath; }
		}
	}

	/// <summary>
	/// A node in the group tree. As a struct it is copied on every read from a dictionary, but its
	/// Groups and Values collections are shared between copies. A default instance has null
	/// collections.
	/// </summary>
	internal struct ModelGroup
	{
		private XmlQualifiedName _name;
		// groupContainer could overlap with group or value nodes, but should be kept on full value path
		private string _index;
		private Dictionary<string, ModelGroup> _groups;
		private List<ModelValue> _values;

		internal ModelGroup(XmlQualifiedName name, string index)
		{
			_name = name;
			_index = index;
			_groups = new Dictionary<string, ModelGroup>();
			_values = new List<ModelValue>();
		}

		internal XmlQualifiedName Name
		{
			get { return _name; }
		}
		// groupContainer could overlap with group or value nodes, but should be kept on full group path
		internal string Index
		{
			get { return _index; }
		}

		internal Dictionary<string, ModelGroup> Groups
		{
			get { return _groups; }
		}

		internal List<ModelValue> Values
		{
			get { return _values; }
		}

		/// <summary>
		/// Builds the dictionary key from the qualified name's string form and the index, joined by
		/// '#'.
		/// </summary>
		internal static string FormatKey(XmlQualifiedName name, string index)
		{
			return string.Format("{0}#{1}", name, index);
		}
	}

	/// <summary>
	/// A class representing information about a model link
	/// </summary>
	internal class ModelLink : ModelObject
	{
		#region Construction
		/// <summary>
		/// Stores the target's Guid, space id and the inherited-access flag. The target fields can
		/// be changed later; the inherited flag is fixed at construction.
		/// </summary>
		internal ModelLink(Guid id, ModelObject parent, string documentId, Guid targetId, int targetSpaceId, bool isAccessInherited, XmlQualifiedName complexTypeName, SchemaCache schemaCache)
			: base(id, parent, documentId, complexTypeName, schemaCache)
		{
			_targetId = targetId;
			_targetSpaceId = targetSpaceId;
			_isAccessInherited = isAccessInherited;
		}
		#endregion

		#region Properties

		/// <summary>
		/// The ID of the object that the model link is linked to.
		/// </summary>
		internal Guid TargetId
		{
			get { return _targetId; }
			set { _targetId = value; }
		}

		/// <summary>
		/// The space ID of the object that the model link is linked to.
		/// </summary>
		internal int TargetSpaceId
		{
			get { return _targetSpaceId; }
			set { _targetSpaceId = value; }
		}

		/// <summary>
		/// Whether the ApModelObject is an inherited link.
		/// </summary>
		internal bool IsAccessInherited
		{
			get { return _isAccessInherited; }
		}
		#endregion

		private bool _isAccessInherited;
		private Guid _targetId;
		private int _targetSpaceId;
	}
}
