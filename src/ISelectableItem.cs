/*
 * Contract for items with a settable selection flag and read-only display text that raise
 * property-change notifications.
 */
using System.ComponentModel;

namespace Finch;

public interface ISelectableItem : INotifyPropertyChanged
{
  bool IsSelected { get; set; }

  string DisplayText { get; }
}
