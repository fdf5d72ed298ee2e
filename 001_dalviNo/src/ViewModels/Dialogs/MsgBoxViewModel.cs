/*
 * Shows a configurable message box. OnDialogOpened copies the title, message, icon, icon colour,
 * button list and toggle flag from the dialog parameters. It then rewires each button so a click
 * closes the dialog with that button's ButtonResult. When the toggle is shown, the close result
 * also carries the ShowMessageAgain choice. An optional close button and the Enter key are wired
 * to close the dialog as well.
 */
using Prism.Commands;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using dalviNo.Common;
using dalviNo.Models.Controls;
using dalviNo.Properties;
using Colors = dalviNo.Common.Colors;

namespace dalviNo.ViewModels.Dialogs
{
    public class MsgBoxViewModel : DialogViewModelBase
    {
        private string m_message;
        private string m_icon;
        private Brush m_iconColor;
        /// <summary>
        /// Starts as an empty list, so bindings have a list before OnDialogOpened replaces it.
        /// </summary>
        private List<LabelLabelItem> m_buttons = [];
        private bool m_showToggleButton;
        /// <summary>
        /// Defaults to true and goes back to the caller only when ShowToggleButton is set.
        /// </summary>
        private bool m_showMessageAgain = true;

        public string Message
		{
			get => m_message;
			set => SetProperty(ref m_message, value);
		}

        public string Icon
        {
            get => m_icon;
            set => SetProperty(ref m_icon, value);
        }

        public Brush IconColor
        {
            get => m_iconColor;
            set => SetProperty(ref m_iconColor, value);
        }

        public List<LabelLabelItem> Buttons
        {
            get => m_buttons;
            set => SetProperty(ref m_buttons, value);
        }

        public bool ShowToggleButton
        {
            get => m_showToggleButton;
            set => SetProperty(ref m_showToggleButton, value);
        }

        public bool ShowMessageAgain
        {
            get => m_showMessageAgain;
            set => SetProperty(ref m_showMessageAgain, value);
        }

        public ICommand CloseCommand { get; set; }


        /// <summary>
        /// Marked obsolete as an error, so any call from C# code fails to compile. The body fills
        /// sample content only inside the designer.
        /// </summary>
        [Obsolete("Use only for DesignInstance", true)]
        public MsgBoxViewModel()
        {
            // Test content for XAML design
            if (DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                Title = "Message Title";
                Message = "TestMessageMessageMessageMessageMessageMessageMessageMessage";
                Icon = Icons.ExclamationCircle;

                Buttons = [
                    new LabelLabelItem
                    {
                        Icon = Icons.icon_v3_home,
                        Text = Resources.common__actions__change,
                        Background = Colors.Melnotro_Orange,
                        TextColorDefault = Colors.Gray_900,
                        IconColorDefault = Colors.Gray_900
                    },
                    new LabelLabelItem
                    {
                        Icon = Icons.icon_v3_close,
                        Text = Resources.common__actions__cancel,
                        Background = Colors.Melnotro_Orange,
                        TextColorDefault = Colors.Gray_900,
                        IconColorDefault = Colors.Gray_900
                    },
                    new LabelLabelItem
                    {
                        Icon = Icons.icon_v3_settings,
                        Text = Resources.common__actions__ok,
                        Background = Colors.Gray_600,
                        TextColorDefault = Colors.Gray_300,
                        IconColorDefault = Colors.Gray_300
                    }
                ];

                CloseCommand = new DelegateCommand(() => System.Console.WriteLine());
                ShowToggleButton = true;
            }
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // Without parameters the button list stays empty and no commands are wired.
            if (parameters == null || parameters.Count <= 0)
                return;

            Title = parameters.GetValue<string>("Title");
            Message = parameters.GetValue<string>("Message");
            Icon = parameters.GetValue<string>("Icon");
            IconColor = parameters.GetValue<Brush>("IconColor");
            Buttons = parameters.GetValue<List<LabelLabelItem>>("Buttons");
            ShowToggleButton = parameters.GetValue<bool>("ShowToggleButton");

            // The caller's LabelLabelItem objects are changed in place, each getting a new
            // ClickCommand. A foreach variable is fresh on each pass, so every lambda keeps its
            // own btn and therefore its own ButtonResult.
            foreach (LabelLabelItem btn in Buttons)
            {
                if (btn.ClickCommand != null)
                {
                    // Wrap another command in a new one, so the RequestClose can be raised also
                    ICommand oldClickCommand = btn.ClickCommand;
                    btn.ClickCommand = new DelegateCommand(() =>
                    {
                        // The caller's command runs first, and only if it can execute. The dialog
                        // closes either way.
                        if (oldClickCommand.CanExecute(null))
                            oldClickCommand.Execute(null);

                        // ShowMessageAgain is read at click time, so it reflects the toggle as the
                        // user left it.
                        RaiseRequestClose(ShowToggleButton
                            ? new DialogResult(btn.ButtonResult, new DialogParameters
                            {
                                { "ShowMessageAgain", ShowMessageAgain }
                            })
                            : new DialogResult(btn.ButtonResult));
                    });
                }
                else if (ShowToggleButton)
                {
                    btn.ClickCommand = new DelegateCommand(() => RaiseRequestClose(new DialogResult(btn.ButtonResult, new DialogParameters
                    {
                        { "ShowMessageAgain", ShowMessageAgain }
                    })));
                }
                else
                {
                    btn.ClickCommand = new DelegateCommand(() => RaiseRequestClose(new DialogResult(btn.ButtonResult)));
                }
            }

            // The caller's "CloseCommand" is looked up when the close button is clicked, not when
            // the dialog opens. This path always closes with Cancel and without ShowMessageAgain.
            if (parameters.GetValue<bool>("ShowCloseButton"))
            {
                CloseCommand = new DelegateCommand(() =>
                {
                    ICommand notifierCommand = parameters.GetValue<ICommand>("CloseCommand");

                    if (notifierCommand != null && notifierCommand.CanExecute(null))
                        notifierCommand.Execute(null);

                    RaiseRequestClose(new DialogResult(ButtonResult.Cancel));
                });
            }

            // Left alone if it is already set. With buttons [Change, Cancel, OK], Enter runs OK's
            // wrapped command through Buttons[^1]. With a single button, Enter uses
            // ClickToCloseCommand instead.
            if (EnterCommand == null)
            {
                // Multiple buttons defined: On Enter execute command of last button
                // Only one button defined: On Enter execute ClickToCloseCommand
                EnterCommand = Buttons.Count == 1 ? ClickToCloseCommand : Buttons[^1].ClickCommand;
            }
        }
    }
}
