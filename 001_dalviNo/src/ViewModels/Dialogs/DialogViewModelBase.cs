/*
 * Base view model for Prism dialogs. The constructor takes the region manager from the
 * application's container. OnDialogOpened builds the close and enter commands from the dialog
 * parameters. Each close goes through RaiseRequestClose, which raises RequestClose later on the UI
 * dispatcher. Derived classes call the base OnDialogOpened first and can override
 * RaiseRequestClose to run cleanup before closing. CreateRallaRenDialogResult turns a
 * communication result into a dialog result.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Unity;
using Prism.Commands;
using System.Windows.Input;
using dalviNo.Models.Communication;

namespace dalviNo.ViewModels.Dialogs;

public abstract class DialogViewModelBase : BindableBase, IDialogAware
{
    /// <summary>
    /// Set once in the constructor. It stays null when the current application is not a
    /// PrismApplication or has no container.
    /// </summary>
    private readonly IRegionManager m_regionManager;
    /// <summary>
    /// Protected so derived classes can set it. RegionName only reads it.
    /// </summary>
    protected string m_regionName;
    private string m_title;
    private ICommand m_clickToCloseCommand;
    private ICommand? m_enterCommand;

    #region public properties

    public IRegionManager RegionManager
    {
        get => m_regionManager;
    }

    public string RegionName
    {
        get => m_regionName;
    }

    public string Title
    {
        get => m_title;
        set => SetProperty(ref m_title, value);
    }

    /// <summary>
    /// Width and Height read the main window's actual size on every get.
    /// MaxCountOfItemsPerListBoxRow in MelnotroWindowsViewModelBase uses Width.
    /// </summary>
    public static double Width
    {
        get => Application.Current.MainWindow.ActualWidth;
    }

    public static double Height
    {
        get => Application.Current.MainWindow.ActualHeight;
    }

    public ICommand ClickToCloseCommand
    {
        get => m_clickToCloseCommand;
        set => SetProperty(ref m_clickToCloseCommand, value);
    }

    public ICommand? EnterCommand
    {
        get => m_enterCommand;
        set => SetProperty(ref m_enterCommand, value);
    }

    #endregion public properties

    public DialogViewModelBase()
    {
        // The as-cast and null-conditional stop the lookup from throwing outside a Prism
        // application. The field is then left null.
        var container = (Application.Current as PrismApplication)?.Container;
        m_regionManager = container?.Resolve(typeof(IRegionManager)) as IRegionManager;
    }

    #region IDialogAware Methods

    public event Action<IDialogResult>? RequestClose;

    public virtual bool CanCloseDialog() { return true; }

    public virtual void OnDialogClosed() { }

    public virtual void OnDialogOpened(IDialogParameters parameters)
    {
        // "CloseCommand" is read from the parameters at click time. It runs only if it can
        // execute, but the dialog always closes with Cancel. The mouse event arguments are not
        // used.
        ClickToCloseCommand = new DelegateCommand<MouseButtonEventArgs>((args) =>
        {
            ICommand cancelCommand = parameters.GetValue<ICommand>("CloseCommand");
            if (cancelCommand != null && cancelCommand.CanExecute(null))
            {
                cancelCommand.Execute(null);
            }

            RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
        });

        // EnterCommand stays null when no "EnterCommand" parameter is given. The wrapper closes
        // with OK even when the supplied command cannot execute.
        ICommand enterCommand = parameters.GetValue<ICommand>("EnterCommand");
        if (enterCommand != null)
        {
            EnterCommand = new DelegateCommand(() =>
            {
                if (enterCommand.CanExecute(null))
                {
                    enterCommand.Execute(null);
                }

                RaiseRequestClose(new DialogResult(ButtonResult.OK));
            });
        }
    }

    protected virtual void RaiseRequestClose(IDialogResult dialogResult)
    {
        // BeginInvoke queues the event on the UI thread, so callers on any thread can request a
        // close. It happens after the current work returns. Nothing is raised when there is no
        // current application.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            RequestClose?.Invoke(dialogResult);
        }));
    }

    #endregion IDialogAware Methods

    /// <summary>
    /// null maps to Cancel and NoError maps to OK. Any other result, for example Err_Busy, maps to
    /// Abort and is passed back under the "CommResult" parameter.
    /// </summary>
    protected static IDialogResult CreateRallaRenDialogResult(CommResults? commResult)
    {
        ButtonResult result;
        IDialogParameters? parameters = null;

        if (commResult == null)
        {
            result = ButtonResult.Cancel;
        }
        else if (commResult == CommResults.NoError)
        {
            result = ButtonResult.OK;
        }
        else
        {
            result = ButtonResult.Abort;
            parameters = new DialogParameters
            {
                { "CommResult", commResult }
            };
        }
        return new DialogResult(result, parameters);
    }
}
