/*
 * Represents a hierarchy keyed by its name and dimension. Two instances are equal when both
 * strings match ignoring case, so it can serve as a dictionary or set key.
 */
namespace Pelbedex.TM1.DB
{
    using System;

    public class Hierarchy : IEquatable<Hierarchy>
    {
        private string name;
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
            }
        }

        private string dimension;
        public string Dimension
        {
            get
            {
                return this.dimension;
            }

            set
            {
                this.dimension = value;
            }
        }

        public bool Equals(Hierarchy other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (other == null)
            {
                return false;
            }
            // A null name or dimension matches only another null, because string.Equals treats two
            // nulls as equal.
            return string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(this.Dimension, other.Dimension, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals(object obj)
        {
            return this.Equals(obj as Hierarchy);
        }

        public override int GetHashCode()
        {
            // Lowercasing before hashing puts names that differ only in case, such as Cube and
            // CUBE, in the same bucket, and a null part adds 0.
            return (((17 * 23) + (this.Name?.ToLowerInvariant().GetHashCode() ?? 0)) * 23)
                + (this.Dimension?.ToLowerInvariant().GetHashCode() ?? 0);
        }
    }
}
