/*
 * Builds, from a TM1 cellset, a lookup of each hierarchy's member names, subset names and
 * attribute values. For every axis, Build first registers the axis's hierarchies with their public
 * and private subsets under a normalized unique name. It then walks the axis's tuples, adding each
 * member and, the first time a member is seen, its attribute values. Every stored string passes
 * through Helper.ToLowerAndRemoveSpaces, so lookups must normalize names the same way. Hierarchy
 * is a separate key type whose equality ignores case.
 */
namespace Pelbedex.TM1.DB
{
    using System;
    using System.Collections.Generic;
    using Pelbedex.TM1.API;

    /// <summary>
    /// Identifies a hierarchy by name and dimension, compared without regard to case, so that it
    /// can key dictionaries and sets.
    /// </summary>
    public class Hierarchy : IEquatable<Hierarchy>
    {
        public string Name { get; set; }
        public string Dimension { get; set; }

        public bool Equals(Hierarchy other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (other is null)
                return false;

            return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Dimension, other.Dimension, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Hierarchy);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                // Lower-casing before hashing keeps the hash consistent with the case-insensitive
                // Equals, so Region and REGION hash alike; a null part contributes 0.
                hash = hash * 23 + (Name?.ToLowerInvariant().GetHashCode() ?? 0);
                hash = hash * 23 + (Dimension?.ToLowerInvariant().GetHashCode() ?? 0);
                return hash;
            }
        }
    }

    public class HierarchyValidMembers
    {
        public string Name { get; set; }
        public string UniqueName { get; set; }
        public HashSet<string> Members { get; set; } = new HashSet<string>();
        public HashSet<string> Subsets { get; set; } = new HashSet<string>();
        public HashSet<string> Attributes { get; set; } = new HashSet<string>();

        /// <summary>
        /// An exact, case-sensitive set lookup; pass a name already normalized the same way as the
        /// stored ones.
        /// </summary>
        public bool ContainsMember(string memberName)
        {
            return Members.Contains(memberName);
        }

        public bool ContainsSubset(string subsetName)
        {
            return Subsets.Contains(subsetName);
        }

        /// <summary>
        /// Build fills Attributes with attribute values such as aliases, not attribute names, so
        /// this checks for a value.
        /// </summary>
        public bool ContainsAttribute(string attributeName)
        {
            return Attributes.Contains(attributeName);
        }
    }

    public static class HierarchyValidMembersLookup
    {
        public static Dictionary<string, HierarchyValidMembers> Build(Cellset cellset)
        {
            var hierarchiesDic = new Dictionary<string, HierarchyValidMembers>();
            foreach (var axis in cellset.Axes)
            {
                foreach (var hier in axis.Hierarchies)
                {
                    var hierMembers = new HierarchyValidMembers();
                    hierMembers.Name = hier.Name;
                    hierMembers.UniqueName = Helper.ToLowerAndRemoveSpaces(hier.UniqueName);

                    if (hier.Subsets != null)
                    {
                        foreach (var subset in hier.Subsets)
                        {
                            hierMembers.Subsets.Add(Helper.ToLowerAndRemoveSpaces(subset.Name));
                        }
                    }
                    if (hier.PrivateSubsets != null)
                    {
                        foreach (var subset in hier.PrivateSubsets)
                        {
                            hierMembers.Subsets.Add(Helper.ToLowerAndRemoveSpaces(subset.Name));
                        }
                    }

                    // When two axes share a hierarchy, the first registration is kept, and later
                    // tuples add their members to it.
                    if (!hierarchiesDic.ContainsKey(hierMembers.UniqueName))
                    {
                        hierarchiesDic.Add(hierMembers.UniqueName, hierMembers);
                    }
                }

                for (int i = 0; i < axis.Tuples.Length; i++)
                {
                    var tuple = axis.Tuples[i];

                    // Member j of a tuple belongs to hierarchy j of the axis, whose entry was
                    // registered above, so the dictionary lookup finds it.
                    for (int j = 0; j < tuple.Members.Length; j++)
                    {
                        var tupleHierUniqueName = Helper.ToLowerAndRemoveSpaces(axis.Hierarchies[j].UniqueName);

                        var member = tuple.Members[j];
                        var memberName = Helper.ToLowerAndRemoveSpaces(member.Name);

                        // HashSet.Add returns false for a member already seen, so attributes are
                        // collected once per distinct member even when it repeats across tuples.
                        if (hierarchiesDic[tupleHierUniqueName].Members.Add(memberName))
                        {
                            var cellDefs = axis.Hierarchies[j].ElementAttributes;
                            var attributes = hierarchiesDic[tupleHierUniqueName].Attributes;

                            CollectAttributes(attributes, member.Attributes, cellDefs);

                            if (member.LocalizedAttributes != null)
                            {
                                foreach (var localizedAttribute in member.LocalizedAttributes)
                                {
                                    CollectAttributes(attributes, localizedAttribute.Attributes, cellDefs);

                                    // The ECAlias:Eng value is added from every localized set,
                                    // even when ECAlias:Eng is not one of the hierarchy's element
                                    // attributes.
                                    if (localizedAttribute.Attributes != null
                                        && localizedAttribute.Attributes.TryGetValue("ECAlias:Eng", out var ecEnglish))
                                        attributes.Add(Helper.ToLowerAndRemoveSpaces(ecEnglish));
                                }
                            }
                        }
                    }
                }
            }
            return hierarchiesDic;
        }

        // Adds every non-empty attribute value whose name is one of the hierarchy's element attributes.
        private static void CollectAttributes(HashSet<string> target, Dictionary<string, string> attributes, ElementAttribute[] cellDefs)
        {
            // Does nothing for members without attribute values or for hierarchies without
            // attribute definitions.
            if (attributes == null || attributes.Count == 0 || cellDefs == null)
                return;

            foreach (var def in cellDefs)
            {
                // Only attributes defined on the hierarchy count, and empty values are skipped.
                // With definitions Caption and Code, and values Caption=US Total and Code empty,
                // only the caption value is added.
                if (attributes.TryGetValue(def.Name, out var value) && !string.IsNullOrEmpty(value))
                    target.Add(Helper.ToLowerAndRemoveSpaces(value));
            }
        }
    }
}
