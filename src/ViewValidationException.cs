using System;

namespace Finch
{
    /// <summary>
    /// Thrown when the active view can't be used for furniture extraction; the message is shown
    /// to the user as it is.
    /// </summary>
    public class ViewValidationException : Exception
    {
        public ViewValidationFailureReason Reason { get; }
        public string ViewName { get; }
        public string ViewType { get; }

        public ViewValidationException(ViewValidationFailureReason reason, string message, string viewName, string viewType)
            : base(message)
        {
            Reason = reason;
            ViewName = viewName;
            ViewType = viewType;
        }
    }
}
