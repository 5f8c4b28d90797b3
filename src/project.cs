/*
 * Project maps a project with its variants, tags, space types and programs, and looks up a tag or
 * space type by id. Two projects are equal when their Id strings match, and GetHashCode hashes
 * that same Id, so equal projects hash alike in sets and dictionaries. Tag and SpaceType are list
 * element types, and SpaceType keeps unmodelled keys in AdditionalData. The nested Project.Program
 * is the type that Programs uses, not Finch.Program.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch
{
    /// <summary>
    /// A tag with id, name, colour and a niaExclude flag that is false when absent.
    /// </summary>
    public class Tag
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("color")]
        public string Color { get; set; }

        [JsonProperty("niaExclude")]
        public bool NiaExclude { get; set; }
    }

    /// <summary>
    /// Only display name, id and class are typed here.
    /// </summary>
    public class SpaceType
    {

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("class")]
        public string Class { get; set; }

        /// <summary>
        /// Keys that no property names (colour, slabCut, exclusion flags) are kept here, so they
        /// are not lost when the space type is written back out.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class Project
    {
        /// <summary>
        /// Inside Project the name Program resolves to this nested type, so Programs holds this
        /// two-flag shape rather than Finch.Program.
        /// </summary>
        public class Program
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("gfaExclude")]
            public bool GfaExclude { get; set; }

            [JsonProperty("niaExclude")]
            public bool NiaExclude { get; set; }

            [JsonProperty("displayName")]
            public string DisplayName { get; set; }
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Id alone drives Equals and GetHashCode, so changing it on a project held in a HashSet
        /// strands it under its old hash.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("variants")]
        public List<Variant> Variants { get; set; }

        [JsonProperty("pipelineId")]
        public string PipelineId { get; set; }

        /// <summary>
        /// False when the key is absent.
        /// </summary>
        [JsonProperty("restricted")]
        public bool Restricted { get; set; }

        [JsonProperty("tags")]
        public List<Tag> Tags { get; set; }

        [JsonProperty("spaceTypes")]
        public List<SpaceType> SpaceTypes { get; set; }

        [JsonProperty("programs")]
        public List<Program> Programs { get; set; }

        [JsonProperty("ownerType")]
        public string OwnerType { get; set; }

        [JsonProperty("ownerId")]
        public string OwnerId { get; set; }

        /// <summary>
        /// Compares Id only and ignores name, variants and all other fields. Two projects whose Ids
        /// are both null are equal. A null or non-Project argument gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var other = obj as Project;
            if (other == null)
            {
                return false;
            }
            return Id == other.Id;
        }

        /// <summary>
        /// Returns the first tag whose Id equals tagId by ordinal comparison and skips null
        /// entries. Gives null when nothing matches or Tags is null, and with duplicate ids the
        /// earliest wins.
        /// </summary>
        public Tag GetTag(string tagId)
        {
            if (Tags == null)
            {
                return null;
            }
            return Tags.Find(tag => tag != null && tag.Id == tagId);
        }

        /// <summary>
        /// Same search as GetTag over SpaceTypes: first match wins, and null entries and a null
        /// list give null.
        /// </summary>
        public SpaceType GetSpaceType(string spaceTypeId)
        {
            if (SpaceTypes == null)
            {
                return null;
            }
            return SpaceTypes.Find(spaceType => spaceType != null && spaceType.Id == spaceTypeId);
        }

        /// <summary>
        /// Hashes Id alone, as Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Id);
        }
    }
}
