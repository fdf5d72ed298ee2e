/*
 * Declares a view model that raises SourcesChanged for its capture sources.
 */
using System;

namespace dalviNo.Interfaces
{
    internal interface ISourcesContentViewModel
    {

        event EventHandler SourcesChanged;
    }
}
