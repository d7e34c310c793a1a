/*
 * An observable collection that raises change notifications on the right thread for WPF. Each
 * subscriber is checked in turn. If its target is a DispatcherObject and the calling thread lacks
 * access to that object's dispatcher, the call is queued on that dispatcher at DataBind priority.
 * Every other handler is called at once, with the original arguments.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace Rusty
{
    public class MTObservableCollection<T> : ObservableCollection<T>
    {
        public override event NotifyCollectionChangedEventHandler CollectionChanged;
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            var eh = CollectionChanged;
            if (eh != null)
            {
                foreach (NotifyCollectionChangedEventHandler nh in eh.GetInvocationList())
                {
                    var dispObj = nh.Target as DispatcherObject;
                    if (dispObj != null)
                    {
                        Dispatcher dispatcher = dispObj.Dispatcher;
                        if (dispatcher != null && dispatcher.CheckAccess() == false)
                        {
                            // The queued call gets a Reset rather than e. By the time it runs the
                            // collection may have changed again, and a Reset makes the handler
                            // re-read the whole collection.
                            dispatcher.BeginInvoke(
                                (Action)(() => nh.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset))),
                                DispatcherPriority.DataBind);
                            continue;
                        }
                    }

                    nh.Invoke(this, e);
                }
            }
        }
    }
}
