using Newtonsoft.Json;
using System;

namespace Finch
{
    /// <summary>
    /// Input group position; Direction defaults to the +X unit vector when the JSON leaves it out.
    /// </summary>
    public class InputGroup
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("direction")]
        public double[] Direction { get; set; } = new double[] { 1, 0, 0 };

        [JsonProperty("location")]
        public double[] Location { get; set; }

        /// <summary>
        /// Compares the first three elements, so Location must hold at least three values on both
        /// sides; Id is ignored.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (!(obj is InputGroup))
            {
                return false;
            }

            var computeObj = (InputGroup)obj;
            return Location[0] == computeObj.Location[0] &&
                Location[1] == computeObj.Location[1] &&
                Location[2] == computeObj.Location[2] &&
                ((Direction == null && computeObj.Direction == null) ||
                (Direction != null && computeObj.Direction != null && Direction[0] == computeObj.Direction[0] &&
                    Direction[1] == computeObj.Direction[1] &&
                    Direction[2] == computeObj.Direction[2]));
        }

        /// <summary>
        /// A constant hash keeps equal groups in one bucket, but every hash lookup becomes a linear
        /// scan.
        /// </summary>
        public override int GetHashCode()
        {
            return -1;
        }
    }
}
