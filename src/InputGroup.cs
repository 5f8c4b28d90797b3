/*
 * Describes an input group by id, location and direction, and defines equality by position and
 * facing alone.
 */
using Newtonsoft.Json;
using System;

namespace Finch
{
    public class InputGroup
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Defaults to {1, 0, 0} when the key is absent. An explicit JSON null still leaves it
        /// null, a case Equals handles.
        /// </summary>
        [JsonProperty("direction")]
        public double[] Direction { get; set; } = new double[] { 1, 0, 0 };

        [JsonProperty("location")]
        public double[] Location { get; set; }

        /// <summary>
        /// Compares the first three values of Location and Direction and ignores Id. Location must
        /// be non-null with at least three values on both sides, or indexing throws. Example: same
        /// location, with one Direction null and the other {1, 0, 0}, gives false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is InputGroup))
            {
                return false;
            }

            var other = (InputGroup)obj;
            return Location[0] == other.Location[0] &&
                Location[1] == other.Location[1] &&
                Location[2] == other.Location[2] &&
                ((Direction == null && other.Direction == null) ||
                (Direction != null && other.Direction != null && Direction[0] == other.Direction[0] &&
                    Direction[1] == other.Direction[1] &&
                    Direction[2] == other.Direction[2]));
        }

        /// <summary>
        /// Every instance returns the same value, so instances that Equals treats as equal always
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return -1;
        }
    }
}
