using System;
using System.Collections.Generic;

namespace GarnevioBL
{
    /// <summary>
    /// Keeps the error listeners and passes each notified error on to all of them.
    /// </summary>
    [Serializable]
    public class ErrorObserver
    {
        private List<IErrorListener> errorListeners = new List<IErrorListener>();

        public virtual void notifyListeners(object sender, EnumError type, string strError, bool toUser)
        {
            foreach (IErrorListener listener in errorListeners)
                listener.notifyError(sender, type, strError, toUser);
        }

        public virtual void addErrorListener(IErrorListener listener)
        {
            errorListeners.Add(listener);
        }

        public virtual void removeAllErrorListeners()
        {
            errorListeners.Clear();
        }
    }
}
