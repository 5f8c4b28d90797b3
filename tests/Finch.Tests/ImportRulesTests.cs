/*
 * Checks rules used when reading imported data: story ids lose their letters when read from JSON
 * so ids with different prefixes match, BimImportItem derives an optional story number from its
 * id, StoryContainerGroups flattens its groups, TokenProtector reads back an unprotected token,
 * and EditDistanceComparator ranks strings by closeness to a target.
 */
using System.Collections.Generic;
using System.Linq;
using Finch;
using Newtonsoft.Json;
using Xunit;

namespace Finch.Tests
{
    public class ImportRulesTests
    {
        [Fact]
        public void StoryIdsOfDownloadedJsonMatchWhateverTheirPrefix()
        {
            // "story12" and "s12" both read back as "12", so the transition points at the story.
            var story = JsonConvert.DeserializeObject<Story>("{\"id\":\"story12\"}");
            var transition = JsonConvert.DeserializeObject<Transition>("{\"id\":\"t1\",\"storyId\":\"s12\"}");

            Assert.Equal("12", story.Id);
            Assert.Equal(story.Id, transition.StoryId);
            // Only letters are removed; dashes and digits stay.
            Assert.Equal("-1-2", RemoveLetters.StripLetters("a-1-2"));
        }

        [Fact]
        public void StoryIdWithoutDigitsGivesAnItemWithNoStoryNumber()
        {
            // "b1-03" gives story 4, while "b1-roof", with no digits after its dash, gives no
            // story number.
            Assert.Equal(4, new BimImportItem("b1", "b1-03", "House", null).Story);
            Assert.Null(new BimImportItem("b1", "b1-roof", "House", null).Story);
        }

        [Fact]
        public void AllContainersFlattensGroupsAndToleratesNullGroups()
        {
            var groups = JsonConvert.DeserializeObject<StoryContainerGroups>(
                "{\"groups\":{\"a\":[{\"id\":\"1\"},{\"id\":\"2\"}],\"b\":[{\"id\":\"3\",\"level\":2}]}}");

            Assert.Equal(new[] { "1", "2", "3" }, groups.AllContainers().Select(c => c.Id).OrderBy(i => i));
            // A container whose JSON has no level reads as level 0.
            Assert.Equal(0, groups.AllContainers().First().Level);
            // A null groups map gives an empty sequence rather than an exception.
            Assert.Empty(JsonConvert.DeserializeObject<StoryContainerGroups>("{\"groups\":null}").AllContainers());
        }

        [Fact]
        public void LegacyPlaintextTokenIsReadBackForMigration()
        {
            // A value not in protected form succeeds, is returned as-is and is flagged legacy, so
            // an old plaintext token can be read and stored again protected.
            Assert.True(TokenProtector.TryDecrypt("refresh-token", out var plaintext, out var legacy));
            Assert.Equal("refresh-token", plaintext);
            Assert.True(legacy);

            // An empty string succeeds with an empty result and is not flagged legacy.
            Assert.True(TokenProtector.TryDecrypt("", out plaintext, out legacy));
            Assert.Equal("", plaintext);
            Assert.False(legacy);
        }

        [Fact]
        public void EditDistanceOrdersClosestFirstAndNullsLast()
        {
            var items = new List<string> { null, "table", "bet", "bed", "bee" };
            items.Sort(new EditDistanceComparator<string>("BEE", s => s));

            // bed and bet are both one edit from bee; the expected order puts bed first, and null
            // goes after every string.
            Assert.Equal(new[] { "bee", "bed", "bet", "table", null }, items);
        }
    }
}
