/*
 * Sends per-level heights for one building. SortedDictionary orders the level keys as strings, so
 * "10" comes before "2".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Finch
{
	public class StoryHeightPayLoad
	{
		[JsonProperty("buildingId")]
		public string BuildingId { get; set; }
		[JsonProperty("levelHeights")]
		public SortedDictionary<string, double> LevelHeights { get; set; }
	}
}
