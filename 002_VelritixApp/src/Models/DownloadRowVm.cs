using System.ComponentModel;
using Velritix.Core.Models;

namespace Velritix.App.Models
{
    /// <summary>
    /// A row of the download list or a card, over a DownloadItem. The item raises no change
    /// events, so Refresh tells the bindings to read its current values.
    /// </summary>
    public sealed class DownloadRowVm : INotifyPropertyChanged
    {
        private bool _isSelected;

        public DownloadRowVm(DownloadItem model)
        {
            Model = model;
        }

        public DownloadItem Model { get; }
        public string Id => Model.Id;
        public string FileName => Model.FileName;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>An empty property name refreshes every binding on this row, Model.* paths included.</summary>
        public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}
