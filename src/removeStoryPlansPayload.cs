/*
 * Carries story ids for removal, and the StoryPlans list is written under the "storyIds" key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Finch
{

  public class RemoveStoryPlansPayload
  {
    [JsonProperty("storyIds")]
    public List<string> StoryPlans { get; set; }

  }
}
