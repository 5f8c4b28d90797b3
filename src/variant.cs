/*
 * Variant holds an id, a name and a nullable archived flag, with equality and hashing based on Id
 * and Name together.
 */
using Newtonsoft.Json;
using System;

namespace Finch
{
    public class Variant
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Null when the key is absent, which is distinct from false.
        /// </summary>
        [JsonProperty("archived")]
        public bool? Archived { get; set; }

        /// <summary>
        /// Ignores Archived, so two variants are equal only when both Id and Name match. Renaming a
        /// variant makes it unequal to an earlier copy with the same Id.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is Variant))
            {
                return false;
            }
            var other = obj as Variant;
            return other.Id == Id &&
                other.Name == Name;
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal variants hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name);
        }
    }
}
