/*
 * Story holds an elevation, an identifier and a label position, and compares by value.
 */
using System;

namespace Finch.Revit
{
  public class Story
  {
    public double Elevation { get; set; }
    public string Id { get; set; }
    public double[] LabelPosition { get; set; }

    public override bool Equals(object obj) {
      if (obj == null || !(obj is Story)) {
        return false;
      }
      // Equality ignores LabelPosition, so two stories differing only in label position are equal.
      return Elevation == ((Story)obj).Elevation && Id == ((Story)obj).Id;
    }

    /// <summary>
    /// Hashes the same two fields that Equals compares, so equal stories get equal hashes.
    /// </summary>
    public override int GetHashCode() {
      return HashCode.Combine(Elevation, Id);
    }
  }
}
