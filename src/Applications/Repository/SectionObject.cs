/*
 * Names an application section or a folder, together with its type, so Reorder can take the items
 * to move and a reference item. Equality and hashing use both fields, so an application and a
 * folder with the same name stay distinct.
 */
using System;
using System.Collections.Generic;

namespace Api.Applications.Repository
{
    public class SectionObject
    {
        public string Name;
        public SectionObjectType Type;

        public override bool Equals(object obj)
        {
            SectionObject other = obj as SectionObject;

            return other != null && this.Name == other.Name && this.Type == other.Type;
        }

        public override int GetHashCode()
        {
            var hashCode = -243844509;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + Type.GetHashCode();
            return hashCode;
        }

        public override string ToString()
        {
            return "[Type: " + Enum.GetName(typeof(SectionObjectType), Type) + ", Name: " + Name + "]";
        }
    }
}
