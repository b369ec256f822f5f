using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace InternetExplorerModule
{
    // Event interface implemented by IEModuleDelegate.
    public interface IModuleEvents_Event
    {
        // The script host adds and removes handlers through add_{event-name} and remove_{event-name},
        // so the event accessors are implemented explicitly in the class.
        event PluginDelegate PluginEvent;
    }
    
    // Delegate for our event, need to have an Invoke method same as this one
    public delegate void PluginDelegate(string text);

    // This is our own event condition enum used in AddEventHandler & RemoveEventHandler method,
    // You can change the method and enum in what ever way you want.
    public enum EventCondition
    {
        /// <summary>
        /// FireToNoSubscriber only changes the subscription. FireToCurrentSubscriber also calls the
        /// given handler with the last fired text, and FireToAllSubscribers fires every subscriber
        /// again with it.
        /// </summary>
        FireToNoSubscriber,
        FireToCurrentSubscriber,
        FireToAllSubscribers,
    };

    /// <summary>
    /// Holds a multicast PluginDelegate together with the last text fired, which handlers
    /// subscribing later can be given through an EventCondition.
    /// </summary>
    [ComVisibleAttribute(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IModuleEvents))]
    public class IEModuleDelegate : IModuleEvents_Event
    {
        // Wrapper for MulticastDelegate
        public event PluginDelegate PluginEvent
        {
            add { AddEventHandler(value, EventCondition.FireToNoSubscriber); }
            remove { RemoveEventHandler(value, EventCondition.FireToNoSubscriber); }
        }

        // Need to override the default constructor
        public IEModuleDelegate()
        {
            m_lastData = null;
        }

        // Need to implement a copy constructor otherwise the "+=" operator won't work.
        public IEModuleDelegate(IEModuleDelegate other)
        {
            if (other == null)
            {
                m_pluginDelegate = null;
                m_lastData = null;
            }
            else
            {
                // Note that MulticastDelegate is immutable, we don't need to clone anything here.
                m_pluginDelegate = other.m_pluginDelegate;
                m_lastData = other.m_lastData;
            }
        }

        // Implement the "+=" operator
        static public IEModuleDelegate operator +(IEModuleDelegate del, PluginDelegate handler)
        {
            // The operators work on a copy and leave del unchanged; a null del yields an instance
            // with no handlers and no last text.
            IEModuleDelegate copy = new IEModuleDelegate(del);
            copy.AddEventHandler(handler, EventCondition.FireToNoSubscriber);
            return copy;
        }

        // Implement the "-=" operator
        static public IEModuleDelegate operator -(IEModuleDelegate del, PluginDelegate handler)
        {
            IEModuleDelegate copy = new IEModuleDelegate(del);
            copy.RemoveEventHandler(handler, EventCondition.FireToNoSubscriber);
            return copy;
        }

        public void AddEventHandler(PluginDelegate handler, EventCondition condition)
        {
            string tmpData;
            lock (m_EventLock)
            {
                // Only this read of m_lastData is locked, so a fire running at the same time may
                // replace the value before it is used.
                tmpData = m_lastData;
            }
            AddEventHandler(handler, condition, tmpData);
        }

        public void RemoveEventHandler(PluginDelegate handler, EventCondition condition)
        {
            string tmpData;
            lock (m_EventLock)
            {
                tmpData = m_lastData;
            }
            RemoveEventHandler(handler, condition, tmpData);
        }

        public void AddEventHandler(PluginDelegate handler, EventCondition condition, string valueToFire)
        {
            // The handler is fired after the lock is released, so a slow handler does not block
            // other threads from subscribing or firing.
            lock (m_EventLock)
            {
                if (m_pluginDelegate == null)
                {
                    m_pluginDelegate = handler;
                }
                else
                {
                    // Change the multicast event
                    m_pluginDelegate += handler;
                }
            }

            switch (condition)
            {
                case EventCondition.FireToCurrentSubscriber:
                    handler(valueToFire);
                    break;
                case EventCondition.FireToAllSubscribers:
                    TriggerEvent(valueToFire);
                    break;
            }
        }

        public void RemoveEventHandler(PluginDelegate handler, EventCondition condition, string valueToFire)
        {
            // On removal the fire comes first, so with FireToCurrentSubscriber the handler still
            // receives the text before it is taken out.
            switch (condition)
            {
                case EventCondition.FireToCurrentSubscriber:
                    handler(valueToFire);
                    break;
                case EventCondition.FireToAllSubscribers:
                    TriggerEvent(valueToFire);
                    break;
            }

            lock (m_EventLock)
            {
                // Removing a handler that was never added leaves the delegate unchanged, and
                // removing the last one sets it to null.
                if (m_pluginDelegate != null)
                {
                    // Change the multicast event
                    m_pluginDelegate -= handler;
                }
            }
        }

        // Script callback object invoked through its default member when the event fires.
        public object ScriptCallbackObject
        {
            get { return m_scriptCallbackObject; }
            set
            {
                m_scriptCallbackObject = value;
                if (m_scriptCallbackObject != null)
                {
                    // once only: a callback set again replaces the object, not the subscription
                    RemoveEventHandler(TriggerScriptCallback, EventCondition.FireToNoSubscriber);
                    AddEventHandler(TriggerScriptCallback, EventCondition.FireToNoSubscriber);
                }
                else
                {
                    RemoveEventHandler(TriggerScriptCallback, EventCondition.FireToNoSubscriber);
                }
            }
        }

        private void TriggerScriptCallback(string text)
        {
            // This unlocked check is only a fast exit; the field is read again under the lock and
            // checked once more.
            if (m_scriptCallbackObject == null)
            {
                return;
            }

            object tmpScriptObject = null;
            lock (m_EventLock)
            {
                tmpScriptObject = m_scriptCallbackObject;
            }
            if (tmpScriptObject == null)
            {
                return;
            }

            Type thisType = tmpScriptObject.GetType();

            try
            {
                // An empty member name with InvokeMethod calls the object's default member, which
                // is how a script function object is called.
                thisType.InvokeMember(
                    "" /* Name, we want to invoke the default member*/,
                    BindingFlags.InvokeMethod,
                    null /* Binder, this thing let us specify more detailed way to look for method name, type etc.*/,
                    tmpScriptObject /* Callback script object*/,
                    new object[] { text } /* Argument list for the invoke method*/
                    );
            }
            catch (Exception)
            {
                // A callback that throws is dropped and unsubscribed, so later events no longer
                // reach it.
                m_scriptCallbackObject = null;
                RemoveEventHandler(TriggerScriptCallback, EventCondition.FireToNoSubscriber);
            }
        }

        /// <summary>
        /// The lock is static, so it is shared by every instance.
        /// </summary>
        private static object m_EventLock = new object();
        private object m_scriptCallbackObject;

        private PluginDelegate m_pluginDelegate;
        private string m_lastData;

        // This is the our trigger 
        public void TriggerEvent(string text)
        {
            // The delegate is copied under the lock and called outside it. Handlers added or
            // removed meanwhile take effect from the next fire. The text is kept as m_lastData for
            // later subscribers.
            PluginDelegate tmpDel = null;
            lock (m_EventLock)
            {
                tmpDel = m_pluginDelegate;
                m_lastData = text;
            }

            if (tmpDel != null)
            {
                tmpDel(text);
            }
        }
        
    }
}
