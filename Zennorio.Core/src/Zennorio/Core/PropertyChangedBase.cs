using System;
using System.ComponentModel;

namespace Zennorio.Core
{
    /// <summary>
    /// Base of the view models: property notifications always reach their handlers on the UI thread. Raised on it,
    /// the handlers run at once; raised on another thread, they are posted through the UI handler.
    /// </summary>
    public abstract class PropertyChangedBase : INotifyPropertyChanged
    {
        protected readonly IUIThreadHandler uiHandler;

        protected PropertyChangedBase(IUIThreadHandler uiHandler)
        {
            this.uiHandler = uiHandler ?? throw new ArgumentNullException(nameof(uiHandler));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            this.RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.uiHandler.IsOnUIThread)
            {
                this.PropertyChanged?.Invoke(this, e);
            }
            else
            {
                this.uiHandler.BeginInvoke(() => this.PropertyChanged?.Invoke(this, e));
            }
        }

        /// <summary>
        /// Drops every subscriber.
        /// </summary>
        protected void ClearPropertyChanged()
        {
            this.PropertyChanged = null;
        }
    }
}
