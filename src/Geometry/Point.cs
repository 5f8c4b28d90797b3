/*
 * A single 3D coordinate serialized as kind "point". Two points are equal only when all three
 * coordinates match exactly, and the hash mixes in the kind name.
 */
using Newtonsoft.Json;

namespace Finch.Geometry
{
    public class Point : GeometryBase
    {
        public override string Type
        {
            get { return "point"; }
        }

        public double x;
        public double y;
        public double z;

        public override bool Equals(object obj)
        {
            return obj is Point point &&
                   x == point.x &&
                   y == point.y &&
                   z == point.z;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Type, x, y, z);
        }
    }
}
