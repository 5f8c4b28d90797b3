/*
 * Maps JSON story containers, each with a level, a level id and plan attachments, plus groups of
 * containers keyed by string; AllContainers flattens every group into one sequence.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Finch
{
    public class StoryContainer
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("level")]  
        public int Level { get; set; } = 0;

        [JsonProperty("levelId")]
        public string LevelId { get; set; }

        [JsonProperty("planAttachments")]
        public List<PlanAttachment> PlanAttachments { get; set; } = new List<PlanAttachment>();

    }

    public class StoryContainerGroups
    {
        public IEnumerable<StoryContainer> AllContainers()
        {
            // If Groups was set to null, for instance by a JSON null, this returns an empty
            // sequence instead of throwing.
            return Groups?.Values.SelectMany(x => x) ?? Enumerable.Empty<StoryContainer>();
        }

        [JsonProperty("groups")]
        public Dictionary<string, List<StoryContainer>> Groups { get; set; } = new Dictionary<string, List<StoryContainer>>();

    }
}
