/*
 * Declares one method that receives debug message strings.
 */
namespace Finch
{
  public interface IFinchDebug
  {
    void Debug (string message);
  }
}
