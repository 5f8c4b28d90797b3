/*
 * Checks the equality rules of model types: FurnitureObject and Project match on id alone in a
 * HashSet, Mesh compares by content including whether vertex colors are null, and the
 * RemoveLetters converter strips letters from a JSON string but keeps null as null.
 */
using System.Collections.Generic;
using Finch.Geometry;
using Newtonsoft.Json;
using Xunit;

namespace Finch.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ObjectsEqualByIdHashAlike()
        {
            var furniture = new HashSet<FurnitureObject> { new FurnitureObject("Desk", "f1") };
            // The name differs and only the id matches, so the lookup needs both Equals and
            // GetHashCode to use the id.
            Assert.Contains(new FurnitureObject("Table", "f1"), furniture);

            var projects = new HashSet<Project> { new Project { Id = "p1", Name = "A", Tags = new List<Tag>() } };
            Assert.Contains(new Project { Id = "p1", Name = "B", Tags = new List<Tag>() }, projects);
        }

        private static Mesh Square(string[] colors) => new Mesh
        {
            vertices = new[] { new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, new double[] { 1, 1, 0 } },
            faces = new[] { new[] { 0, 1, 2 } },
            vertexColors = colors,
        };

        [Fact]
        public void MeshesEqualByContent()
        {
            Assert.True(Square(null).Equals(Square(null)));
            Assert.True(Square(new[] { "#000000" }).Equals(Square(new[] { "#000000" })));
            // Both orders are tested since either side of Equals may be the one holding null
            // colors.
            Assert.False(Square(null).Equals(Square(new[] { "#000000" })));
            Assert.False(Square(new[] { "#000000" }).Equals(Square(null)));
        }

        private class Holder
        {
            /// <summary>
            /// The attribute applies RemoveLetters to this property only.
            /// </summary>
            [JsonConverter(typeof(RemoveLetters))]
            public string StoryId { get; set; }
        }

        [Fact]
        public void RemoveLettersReadsNullAsNull()
        {
            // "a1-b2" loses both letters and becomes "1-2".
            Assert.Equal("1-2", JsonConvert.DeserializeObject<Holder>("{\"StoryId\":\"a1-b2\"}").StoryId);
            Assert.Null(JsonConvert.DeserializeObject<Holder>("{\"StoryId\":null}").StoryId);
        }
    }
}
