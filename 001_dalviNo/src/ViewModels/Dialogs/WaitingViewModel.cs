/*
 * View model for a waiting dialog that closes itself when the work it waits for ends.
 * OnDialogOpened reads a title and text from the dialog parameters. It then either starts a
 * supplied task and closes with OK once that task completes, or subscribes CloseWindow to a
 * supplied event object. With no parameters, or with neither a task nor an event, it closes at
 * once with Abort.
 */
using System;
using System.ComponentModel;
using System.Runtime;
using System.Threading.Tasks;
using dalviNo.Interfaces;
using System.Windows;

using NLog;
using Prism.Events;
using Prism.Services.Dialogs;

namespace dalviNo.ViewModels.Dialogs
{
    public class WaitingViewModel : DialogViewModelBase
    {
        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

        private readonly IEventAggregator m_eventAggregator;
        private string m_text;

        public string Text
        {
            get => m_text;
            set => SetProperty(ref m_text, value);
        }

        /// <summary>
        /// Marked obsolete with error set, so code cannot call it; it fills sample text only when
        /// running in the designer.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public WaitingViewModel()
        {
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                Title = "Waiting dialog";
                Text = "Subtext on waiting dialog";
            }
        }

        public WaitingViewModel(IEventAggregator eventAggregator)
        {
            m_eventAggregator = eventAggregator;
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            if (parameters != null && parameters.Count > 0)
            {
                Title = parameters.GetValue<String>("Title");
                Text = parameters.GetValue<String>("Text");

                var task = parameters.GetValue<Task>("Task");
                if (task != null)
                {
                    // The continuation is attached before Start so it cannot miss completion, and
                    // it runs whether the task succeeds, faults or is cancelled; Start needs a
                    // task not yet started, otherwise it throws.
                    task.ContinueWith((t) =>
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            RaiseRequestClose(new DialogResult(ButtonResult.OK));
                        });
                    });
                    task.Start();
                    return;
                }
                else
                {
                    string srMethodName = $"{nameof(WaitingViewModel)}.{nameof(OnDialogOpened)}";
                    var closeWaitingWindowEvent = parameters.GetValue<IWaitingWindowEvent>("Event");
                    if (closeWaitingWindowEvent != null)
                    {
                        closeWaitingWindowEvent.SubscribeCloseWaitingWindowAction(CloseWindow);
                        return;
                    }
                    else
                    {
                        m_logger.Error($"{srMethodName}: Event not provided");
                    }
                }
            }

            // BeginInvoke queues the Abort close rather than running it inside the open callback.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                RaiseRequestClose(new DialogResult(ButtonResult.Abort));
            });
        }

        public void CloseWindow()
        {
            // Invoke blocks the caller until the close request has run on the UI thread; without a
            // current Application nothing happens.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                RaiseRequestClose(new DialogResult(ButtonResult.OK));
            });
        }
    }
}
