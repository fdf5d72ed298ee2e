using System.Collections.Generic;
using Prism.Mvvm;
using dalviNo.Interfaces;

namespace dalviNo.Models
{
    /// <summary>
    /// Base of the services that observers watch: Notify calls Update on every attached observer
    /// with this subject as the sender.
    /// </summary>
    public abstract class Subject : BindableBase, ISubject
    {
        private readonly List<IObserver> m_observers = new List<IObserver>();

        public void Attach(IObserver observer)
        {
            lock (m_observers)
            {
                if (!m_observers.Contains(observer))
                {
                    m_observers.Add(observer);
                }
            }
        }

        public void Detach(IObserver observer)
        {
            lock (m_observers)
            {
                m_observers.Remove(observer);
            }
        }

        /// <summary>
        /// Works on a copy, so an observer may detach itself from within Update.
        /// </summary>
        protected void Notify()
        {
            IObserver[] observers;
            lock (m_observers)
            {
                observers = m_observers.ToArray();
            }
            foreach (IObserver observer in observers)
            {
                observer.Update(this);
            }
        }
    }
}
