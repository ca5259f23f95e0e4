/*
 * Raises the collection's change notifications on the WPF application's dispatcher, so bound
 * controls get them on the UI thread whichever thread changed the collection. Dispatcher.Invoke
 * blocks the caller until the handlers have run at Background priority. When no Application or
 * dispatcher exists, the notifications are not raised at all.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Specialized;

namespace Sydevan.ALDETIX
{
    public class BindableObservableCollection<T> : SynchronizedObservableCollection<T>
    {
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if ((Application.Current is not null) && (Application.Current.Dispatcher is not null))
            {
                Application.Current.Dispatcher.Invoke((Action)(() => { base.OnCollectionChanged(e); }), DispatcherPriority.Background, null);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if ((Application.Current is not null) && (Application.Current.Dispatcher is not null))
            {
                Application.Current.Dispatcher.Invoke((Action)(() => { base.OnPropertyChanged(e); }), DispatcherPriority.Background, null);
            }
        }
    }
}
