/*
 * Enumerations for geometry dimensionality, view validation failure reasons, and import step
 * progress.
 */
namespace Finch
{
  public enum GeometryTypes
  {
    Unknown,
    TwoD,
    ThreeD
  }
  public enum ViewValidationFailureReason
  {
    ViewIsNull,
    ViewIsInvalid,
    NotAFloorPlan
  }

  public enum ImportStepStatus { Pending, InProgress, Completed }

} // namespace Finch
