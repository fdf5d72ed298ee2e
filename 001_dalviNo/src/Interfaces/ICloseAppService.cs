/*
 * Adds a busy flag and a nullable CancelEventArgs to ISubject.
 */
using System;
using System.ComponentModel;

namespace dalviNo.Interfaces
{
    public interface ICloseAppService : ISubject
    {
        bool IsAppBusy { get; set; }
        CancelEventArgs? EventArgs { get; set; }
    }
}
